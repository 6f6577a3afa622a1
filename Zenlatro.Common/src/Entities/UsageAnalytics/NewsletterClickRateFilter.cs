/*
 * Query parameters for a newsletter's click rate: the newsletter Id and optional start and end
 * strings. Only NewsletterId is required.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.UsageAnalytics
{
    public class NewsletterClickRateFilter : IValidatable
    {
        public string NewsletterId { get; set; }
        public string DateStart { get; set; }
        public string DateEnd { get; set; }
        public virtual ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(NewsletterId), NewsletterId);
            return vr;
        }

        public bool IsOneDayDateRange()
        {
            // Checks whether DateEnd begins with the first ten characters of DateStart. Both must
            // be non-empty and DateStart must have at least ten characters; otherwise the range is
            // not treated as one day.
            return !Validator.IsNullOrEmpty(DateStart) && !Validator.IsNullOrEmpty(DateEnd) && DateStart.Length >= 10 && DateEnd.StartsWith(DateStart.Substring(0, 10));
        }

        public override string ToString()
        {
            // base.ToString() is the one from object, so the text starts with the full name of the
            // type.
            return base.ToString() + "; NewsletterId = " + NewsletterId
                + "; DateStart = " + DateStart + "; DateEnd = " + DateEnd + ";";
        }
    }
}
