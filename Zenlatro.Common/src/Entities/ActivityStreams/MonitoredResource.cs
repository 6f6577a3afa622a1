/*
 * A configured instance of a MonitoredResourceType, holding connection property values and the
 * actions it allows. Building one from a type copies that type's supported actions and fills
 * Properties with each connection property's default. Validate looks the type up by id and checks
 * properties and actions against it. Only when no errors are found does it work out Id and Name
 * from the property values. Equality compares ResourceType and Id, while hashing uses Id alone. Id
 * starts as "" and must be set by Validate before instances are used as distinct keys in hashed
 * collections.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class MonitoredResource : IdName, IValidatable
    {
        [JsonConstructor]
        public MonitoredResource() : base("", "") { }
        /// <summary>
        /// A connection property with no default is still added, with a null value. A type with no
        /// connection properties keeps the empty dictionary from the initializer.
        /// </summary>
        public MonitoredResource(MonitoredResourceType type) : base("", "")
        {
            ResourceType = new IdName(type);
            Actions = new HashSet<string>(type.SupportedActions);
            if (!Validator.IsNullOrEmpty(type.ConnectionProperties))
            {
                Properties = new Dictionary<string, string>();
                foreach (var item in type.ConnectionProperties)
                {
                    Properties.Add(item.Key, item.Value.DefaultValue);
                }
            }

        }

        public IdName ResourceType { get; set; } = null;
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public ISet<string> Actions { get; set; } = new HashSet<string>();

        /// <summary>
        /// Stops early if ResourceType is missing or invalid, or if its id names no known type.
        /// Property validation also writes checked values and defaults back into Properties. For
        /// example, a UserContent resource with ResourceName "News" gets Id "UC/News" and Name
        /// "UserContent: News".
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();
            if (!vr.CheckRequiredAndValid(prefix + nameof(ResourceType), ResourceType)) return vr;
            var type = MonitoredResourceType.FindById(ResourceType.Id);
            if (!vr.CheckRequired(prefix + nameof(ResourceType), type)) return vr;
            type.ValidateConnectionProperties(vr, prefix, Properties);
            type.ValidateActions(vr, prefix, Actions);
            if (!vr.IsError())
            {
                Id = type.BuildInstanceId(this);
                Name = type.BuildInstanceName(this);
            }
            return vr;
        }

        public TimeSpan RecurrenceTimeSpan()
        {
            var frequencyUnits = GetPropertyValue(MonitoredResourceType.RecurrenceFrequencyName, MonitoredResourceType.RecurrenceFrequencyMinute);
            var frequencyMagnitude = Convert.ToDouble(GetPropertyValue(MonitoredResourceType.RecurrenceIntervalName, "15"));
            return MonitoredResourceType.RecurrenceFrequencyMinute == frequencyUnits ? TimeSpan.FromMinutes(frequencyMagnitude) : TimeSpan.FromHours(frequencyMagnitude);
        }

        /// <summary>
        /// Copies only the type's updatable properties. A property that mr lacks is set to null
        /// here. Actions are replaced by reference. An unknown type leaves everything unchanged,
        /// including Actions.
        /// </summary>
        public void Update(MonitoredResource mr)
        {
            if (mr == null) return;
            var type = MonitoredResourceType.FindById(ResourceType.Id);
            if (type == null) return;
            foreach (var updatableProperty in type.UpdatableProperties)
            {
                SetPropertyValue(updatableProperty, mr.GetPropertyValue(updatableProperty, null));
            }
            Actions = mr.Actions;
        }

        /// <summary>
        /// A missing key and a stored null both give defaultValue.
        /// </summary>
        public string GetPropertyValue(string propertyName, string defaultValue = null)
        {
            Properties.TryGetValue(propertyName, out string propertyValue);
            return propertyValue ?? defaultValue;
        }

        public void SetPropertyValue(string propertyName, string propertyValue)
        {
            // Adds the key or overwrites an existing value.
            Properties[propertyName] = propertyValue;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return Equals((MonitoredResource)obj);
        }

        public bool Equals(MonitoredResource mr)
        {
            if (mr == null)
            {
                return false;
            }
            if (ResourceType != mr.ResourceType)
            {
                return false;
            }
            if (!Id.Equals(mr.Id))
            {
                return false;
            }
            return true;
        }

        // Use this instead of base GetHashCode to only hash Id, as it should be unique for each event subscription
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
