/*
 * Base for analytics events: a name plus an optional map of custom dimensions, which stays null
 * unless set. Validate only requires the event name, and subclasses override it to add their own
 * checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.UsageAnalytics
{
    public class CustomEventBase : IValidatable
    {
        public CustomEventBase(string eventName)
        {
            EventName = eventName;
        }

        public string EventName { get; set; }
        public Dictionary<string, string> CustomDimension { get; set; }

        public virtual ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(EventName), EventName);
            return vr;
        }

        public override string ToString()
        {
            return nameof(EventName) + ":" + EventName;
        }
    }
}
