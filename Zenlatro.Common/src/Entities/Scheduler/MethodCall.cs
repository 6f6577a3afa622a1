/*
 * Holds what a method call needs: assembly, type and method names, whether the method is static,
 * constructor and method argument values, the full names of the parameter types, and a try limit.
 * Validation requires the three names and equal counts of parameter types and values.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Scheduler
{
    /// <summary>
    /// A .NET method to invoke by reflection: assembly, type and method, the method's parameter
    /// types (full names) and values and, for instance methods, the constructor's values.
    /// </summary>
    public class MethodCall : IValidatable
    {
        public MethodCall() { }

        public MethodCall(MethodCall src)
        {
            AssemblyPath = src.AssemblyPath;
            TypePath = src.TypePath;
            MethodName = src.MethodName;
            IsMethodStatic = src.IsMethodStatic;
            // Clone gives the copy its own arrays, but the elements are shared, so changing a
            // mutable argument object through one copy shows in the other.
            ConstructorParameterValues = (object[])src.ConstructorParameterValues?.Clone();
            MethodParameterTypes = (string[])src.MethodParameterTypes?.Clone();
            MethodParameterValues = (object[])src.MethodParameterValues?.Clone();
            MaxTries = src.MaxTries;
        }

        public string AssemblyPath { get; set; }

        public string TypePath { get; set; }

        public string MethodName { get; set; }

        public bool IsMethodStatic { get; set; }

        public object[] ConstructorParameterValues { get; set; }

        public string[] MethodParameterTypes { get; set; }

        public object[] MethodParameterValues { get; set; }

        public uint MaxTries { get; set; } = 1;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(AssemblyPath), AssemblyPath);
            vr.CheckRequired(prefix + nameof(TypePath), TypePath);
            vr.CheckRequired(prefix + nameof(MethodName), MethodName);
            // A null array counts as length 0, so two nulls, or a null and an empty array, pass,
            // while two types with one value fail.
            vr.CheckIsTrue((MethodParameterTypes?.Length ?? 0) == (MethodParameterValues?.Length ?? 0), prefix + nameof(MethodParameterValues), "must match MethodParameterTypes");
            return vr;
        }

        /// <summary>
        /// E.g. "Jobs.dll:Jobs.Cleanup.Run".
        /// </summary>
        public override string ToString() => AssemblyPath + ":" + TypePath + "." + MethodName;
    }
}
