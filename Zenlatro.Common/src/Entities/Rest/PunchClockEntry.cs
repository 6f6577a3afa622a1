using System;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// Who did something and when (UTC), with an optional comment such as the action taken.
    /// </summary>
    [Serializable]
    public class PunchClockEntry : IValidatable
    {
        public PunchClockEntry() { }

        public PunchClockEntry(IdName person, string comments = null)
        {
            Person = person;
            Comments = comments;
        }

        public IdName Person { get; set; }

        public DateTime Time { get; set; } = DateTime.UtcNow;

        public string Comments { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequiredAndValid(prefix + nameof(Person), Person);
            return vr;
        }
    }
}
