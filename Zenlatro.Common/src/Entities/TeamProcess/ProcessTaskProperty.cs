/*
 * Declares how a task uses a named process property: required, optional or read-only, held as the
 * short codes R, O and RO. A property can also depend on other properties holding given values.
 * Validate upper-cases the name and rejects a property that depends on itself or is required while
 * having dependencies. IsPropertyDependencyMet decides whether a list of property values satisfies
 * the dependency.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessTaskProperty : IValidatable
    {
        public const string PropertyUsageRequired = "R";
        public const string PropertyUsageOptional = "O";
        public const string PropertyUsageReadOnly = "RO";

        public string PropertyUsage { get; set; } = PropertyUsageOptional;
        /// <summary>
        /// The setter is private, so this attribute lets Newtonsoft.Json fill in the name during
        /// deserialization.
        /// </summary>
        [JsonProperty]
        public string PropertyName { get; private set; }
        public Dictionary<string, string> DependentPropertyValues { get; set; }

        public ProcessTaskProperty()
        {
        }

        public ProcessTaskProperty(string propertyName)
        {
            PropertyName = propertyName;
        }

        /// <summary>
        /// A call with one argument binds to the one-parameter constructor above, not to this one;
        /// both leave the usage as Optional.
        /// </summary>
        public ProcessTaskProperty(string propertyName, string usage = PropertyUsageOptional)
        {
            PropertyName = propertyName;
            PropertyUsage = usage;
        }

        public ProcessTaskProperty(ProcessTaskProperty copy)
        {
            PropertyName = copy.PropertyName;
            PropertyUsage = copy.PropertyUsage;
            DependentPropertyValues = copy.DependentPropertyValues;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            if (response.CheckRequired(prefix + "PropertyName", PropertyName))
                PropertyName = PropertyName.ToUpper();
            // Runs after upper-casing, so the self-reference check compares the upper-cased name
            // against the dictionary keys.
            response.CheckIsFalse(PropertyName != null && DependentPropertyValues != null && DependentPropertyValues.ContainsKey(PropertyName), prefix + PropertyName, $"property dependency cannot reference itself");
            // Any non-null dependency dictionary, even an empty one, conflicts with Required.
            response.CheckIsTrue(!IsRequired() || DependentPropertyValues == null, prefix + PropertyName, $"task property cannot be both Required and have Dependencies");
            return response;
        }

        public bool IsRequired()
        {
            return PropertyUsageRequired == PropertyUsage;
        }

        public bool IsReadOnly()
        {
            return PropertyUsageReadOnly == PropertyUsage;
        }

        public bool IsDependentProperty()
        {
            return DependentPropertyValues != null && DependentPropertyValues.Count > 0;
        }

        public bool IsPropertyDependencyMet(List<Entities.ActivityStreams.CustomPropertyValue> propertyValues)
        {
            // A property without dependencies counts as met.
            if (!IsDependentProperty())
                return true;
            if (Validator.IsNullOrEmpty(propertyValues))
                return false;

            // Dependencies are combined with OR, so one matching name with an exact value is
            // enough. Example: {STATUS: Closed} with STATUS=Closed in the list returns true, while
            // an empty list returns false.
            foreach (Entities.ActivityStreams.CustomPropertyValue cpv in propertyValues)
            {
                if (DependentPropertyValues.ContainsKey(cpv.Name) && DependentPropertyValues[cpv.Name].Equals(cpv.Value))
                    return true;
            }

            return false;
        }
    }
}
