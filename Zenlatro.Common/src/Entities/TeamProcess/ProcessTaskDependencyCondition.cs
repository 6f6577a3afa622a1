using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// Meant to be used as the value associated with a key in a dictionary whose keys correspond to
    /// <c>ProcessTask.Id</c> properties in a <c>ProcessMetadata</c> object. The key names the task;
    /// the corresponding value names some other task...
    /// </summary>
    public class ProcessTaskDependencyCondition : IValidatable
    {
        #region Constructors

        public ProcessTaskDependencyCondition()
        {
        }

        /// <summary>
        /// When true, the dependency holds if the dependent task's status equals
        /// DependentTaskStatus; the comparison itself is done by callers.
        /// </summary>
        public bool IsEqualToDependentTaskStatus { get; set; } = true;

        #endregion Constructors

        public string DependentTaskId { get; set; }
        public ProcessTaskStatus DependentTaskStatus { get; set; }

        /// <summary>
        /// In the form of Key is the property name in this db
        /// Value is the condition to check for e.g Status=1
        /// Status=1,Project=true
        /// </summary>
        public Dictionary<string, string> DependentPropertyValues { get; set; }

        /// <summary>
        /// Validate all the properties of an <c>ProcessTaskDependencyCondition</c> object
        /// </summary>
        /// <param name="prefix">optional prefix to apply to property names</param>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse ret = new ValidationResponse();
            ret.CheckRequired(prefix + nameof(DependentTaskId), DependentTaskId);
            // DependentTaskStatus is an enum value, so this check cannot see whether it was ever
            // set.
            ret.CheckRequired(prefix + nameof(DependentTaskStatus), DependentTaskStatus);

            return ret;
        }

        public override int GetHashCode()
        {
            // Uses the same fields as Equals. DependentPropertyValues contributes an
            // order-independent hash of its key/value pairs, so two equal dictionaries held in
            // different objects give the same hash code. When DependentPropertyValues is null,
            // the nullable sum is null and the hash is 0.
            int hashCode = Validator.Nvl(DependentTaskId, "x").GetHashCode();
            int? hashCode2 = DependentPropertyValues?.Aggregate(0, (h, p) => h ^ p.Key.GetHashCode() ^ (p.Value?.GetHashCode() ?? 0));
            int? hashCode3 = (hashCode + hashCode2);
            return hashCode3 ?? default;
        }

        /// <summary>
        /// In order to compare two separate objects for equality, implement IEquatable.
        ///
        /// This is a shallow equality.
        /// </summary>
        /// <param name="obj">Object to compare</param>
        /// <returns>True if current and target objects can be deemd to be equivalent</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is ProcessTaskDependencyCondition))
            {
                return false;
            }
            return Equals((ProcessTaskDependencyCondition)obj);
        }

        public bool Equals(ProcessTaskDependencyCondition ptdc)
        {
            // The different null substitutes, "x" and "y", make two conditions that both lack a
            // DependentTaskId unequal. The task id comparison is case-sensitive.
            if (ptdc == null || ! Validator.Nvl(DependentTaskId, "x").Equals(Validator.Nvl(ptdc.DependentTaskId, "y")))
            {
                return false;
            }
            if (DependentPropertyValues == null && ptdc.DependentPropertyValues == null)
            {
                return true;
            }
            // Equal only when exactly one side is null fails here; both-null was handled just
            // above.
            if ((DependentPropertyValues == null) ^ (ptdc.DependentPropertyValues == null))
            {
                return false;
            }
            // With equal counts, every key/value pair on this side must exist on the other side.
            // DependentTaskStatus and IsEqualToDependentTaskStatus are not compared.
            return DependentPropertyValues.Count == ptdc.DependentPropertyValues.Count
                && ! DependentPropertyValues.Except(ptdc.DependentPropertyValues).Any();
        }

        public override string ToString()
        {
            return $"{DependentTaskId}.{DependentTaskStatus}";
        }
    }
}
