/*
 * Builds per-instance copies of task properties, either from a task's property definitions or from
 * custom property values. Each copy carries the entered value or the selected valid values
 * alongside the usage code.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessTaskInstanceProperty : ProcessTaskProperty, IValidatable
    {
        public ProcessTaskInstanceProperty()
        {
        }

        public ProcessTaskInstanceProperty(ProcessTaskProperty taskProperty) : base(taskProperty)
        {
        }

        /// <summary>
        /// Read-only takes priority over required, so a value flagged as both becomes RO; otherwise
        /// the usage is R or O. Only the one-argument base constructor runs, which leaves
        /// DependentPropertyValues null.
        /// </summary>
        public ProcessTaskInstanceProperty(CustomPropertyValue cpv) : base(cpv.Name)
        {
            if (cpv.IsReadOnly)
                PropertyUsage = PropertyUsageReadOnly;
            else if (cpv.IsRequired)
                PropertyUsage = PropertyUsageRequired;
            else
                PropertyUsage = PropertyUsageOptional;
            Value = cpv.Value;
            Values = cpv.SelectedValidValues;
        }

        public string Value { get; set; }
        public ISet<string> Values { get; set; }

        /// <summary>
        /// Hides the base method, and because this class re-declares IValidatable, interface calls
        /// land here; it adds no checks of its own.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            return base.Validate(prefix);
        }

        public static List<ProcessTaskInstanceProperty> BuildInstanceProperties(List<ProcessTaskProperty> taskProperties)
        {
            // Null or empty input yields null rather than an empty list, so callers must check for
            // null.
            if (Validator.IsNullOrEmpty(taskProperties))
                return null;

            List<ProcessTaskInstanceProperty> props = new List<ProcessTaskInstanceProperty>(taskProperties.Count);
            taskProperties.ForEach(tp => props.Add(new ProcessTaskInstanceProperty(tp)));
            return props;
        }

        public static List<ProcessTaskInstanceProperty> BuildInstanceProperties(List<CustomPropertyValue> cpvs)
        {
            if (Validator.IsNullOrEmpty(cpvs))
                return null;

            List<ProcessTaskInstanceProperty> props = new List<ProcessTaskInstanceProperty>(cpvs.Count);
            cpvs.ForEach(cpv => props.Add(new ProcessTaskInstanceProperty(cpv)));
            return props;
        }
    }
}
