/*
 * Converts TimeZoneInfo data into two shapes: an XML timeZoneRule string and SPTimeZoneInfo
 * objects. Both read the adjustment rule with the latest DateEnd and express offsets as negated
 * minutes. Both map daylight end to the standard date and daylight start to the daylight date. The
 * XML path turns day and week numbers into short words through GetDayOfWeek and GetWeekOfMonth,
 * while SPTimeZoneInfo keeps them numeric. The AsUtc helpers bring DateTime values to UTC kind.
 */
namespace Zenlatro.Common.Utilities
{
    using Zenlatro.Common.Entities;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class TimeZoneUtility
    {
        /// <summary>
        /// Fallback rule with zero biases and both transitions at 0:0:0 on the first Sunday of
        /// January. It is used for Id 0, for a zone without adjustment rules, and for any failure.
        /// </summary>
        public const string DefaultTimeZoneXml = "<timeZoneRule><standardBias>0</standardBias><additionalDaylightBias>0</additionalDaylightBias><standardDate><transitionRule month='1' day='su' weekdayOfMonth='first' /><transitionTime>0:0:0</transitionTime></standardDate><daylightDate><transitionRule month='1' day='su' weekdayOfMonth='first' /><transitionTime>0:0:0</transitionTime></daylightDate></timeZoneRule>";
        public const int DefaultTimeZoneId = 0;

        public static string BuildTimeZoneXml(Entities.TimeZone timeZone)
        {
            try
            {
                if (timeZone.Id != DefaultTimeZoneId)
                {
                    // Ordering by DateEnd descending picks the most recent daylight schedule.
                    var rule = timeZone.Info.GetAdjustmentRules().OrderByDescending(t => t.DateEnd).FirstOrDefault();

                    // A zone with no adjustment rules falls through to the default.
                    if (rule != null)
                    {
                        // Biases are negated: a base offset of -5:00 gives standardBias 300, and a
                        // one-hour DaylightDelta gives additionalDaylightBias -60. DayOfWeek is 0
                        // for Sunday, so +1 maps it onto GetDayOfWeek's 1–7.
                        var xmlString = string.Format(
                            "<timeZoneRule><standardBias>{0}</standardBias><additionalDaylightBias>{1}</additionalDaylightBias><standardDate><transitionRule month='{2}' day='{3}' weekdayOfMonth='{4}' /><transitionTime>{5}</transitionTime></standardDate><daylightDate><transitionRule month='{6}' day='{7}' weekdayOfMonth='{8}' /><transitionTime>{9}</transitionTime></daylightDate></timeZoneRule>",
                            -timeZone.Info.BaseUtcOffset.TotalMinutes,
                            -rule.DaylightDelta.TotalMinutes,
                            rule.DaylightTransitionEnd.Month,
                            GetDayOfWeek((int)rule.DaylightTransitionEnd.DayOfWeek + 1),
                            GetWeekOfMonth(rule.DaylightTransitionEnd.Week),
                            GetTransitionTime(rule.DaylightTransitionEnd.TimeOfDay),
                            rule.DaylightTransitionStart.Month,
                            GetDayOfWeek((int)rule.DaylightTransitionStart.DayOfWeek + 1),
                            GetWeekOfMonth(rule.DaylightTransitionStart.Week),
                            GetTransitionTime(rule.DaylightTransitionStart.TimeOfDay));

                        return xmlString;
                    }
                }
            }
            catch
            {
                //catch and just return the default if anything goes off the rails
                return DefaultTimeZoneXml;
            }

            return DefaultTimeZoneXml;
        }

        /// <summary>
        /// Maps 1–7 to "su" through "sa"; any other value gives "su".
        /// </summary>
        public static string GetDayOfWeek(int day)
        {
            switch (day)
            {
                case 1:
                    return "su";
                case 2:
                    return "mo";
                case 3:
                    return "tu";
                case 4:
                    return "we";
                case 5:
                    return "th";
                case 6:
                    return "fr";
                case 7:
                    return "sa";
                default:
                    return "su";
            }
        }

        /// <summary>
        /// Fields are not zero-padded: 2:30 AM gives "2:30:0".
        /// </summary>
        public static string GetTransitionTime(DateTime dateTime)
        {
            return $"{dateTime.Hour}:{dateTime.Minute}:{dateTime.Second}";
        }

        /// <summary>
        /// Week numbers 1–6 become ordinal words and any other value gives "first";
        /// TransitionTime.Week uses 5 for the last week of the month.
        /// </summary>
        public static string GetWeekOfMonth(int week)
        {
            switch (week)
            {
                case 1:
                    return "first";
                case 2:
                    return "second";
                case 3:
                    return "third";
                case 4:
                    return "fourth";
                case 5:
                    return "fifth";
                case 6:
                    return "sixth";
                default:
                    return "first";
            }
        }

        public static SPTimeZoneInfo BuildSPTimeZoneInfo(Entities.TimeZone timeZone)
        {
            SPTimeZoneInfo tzinfo = new SPTimeZoneInfo();
            // A null zone or null Info yields a blank result with an empty description and empty
            // dates instead of throwing.
            if (timeZone?.Info == null) return new SPTimeZoneInfo() { Description = "", DaylightDate = new SPTimeZoneDate(), StandardDate = new SPTimeZoneDate() };
            // Without a rule, the null-conditional chains below fall back to 0, so the daylight
            // bias and every field of both dates are zero.
            TimeZoneInfo.AdjustmentRule rule = timeZone.Info.GetAdjustmentRules().OrderByDescending(r => r.DateEnd).FirstOrDefault();


            // +5:30 gives 5 × -60 - 30 = -330; -3:30 gives -3 × -60 - (-30) = 210.
            tzinfo.Bias = timeZone.Info.BaseUtcOffset.Hours * -60 - timeZone.Info.BaseUtcOffset.Minutes;
            // A one-hour DaylightDelta gives -60.
            tzinfo.DaylightBias = ((rule?.DaylightDelta.Hours ?? 0) * -60 - (rule?.DaylightDelta.Minutes ?? 0));
            // Day holds the week-of-month number and DayOfWeek the raw enum value with Sunday as
            // 0, unlike the 1-based mapping in the XML path.
            tzinfo.DaylightDate = new SPTimeZoneDate()
            {
                Day = rule?.DaylightTransitionStart.Week ?? 0,
                DayOfWeek = (int?)rule?.DaylightTransitionStart.DayOfWeek ?? 0,
                Hour = rule?.DaylightTransitionStart.TimeOfDay.Hour ?? 0,
                Milliseconds = rule?.DaylightTransitionStart.TimeOfDay.Millisecond ?? 0,
                Minute = rule?.DaylightTransitionStart.TimeOfDay.Minute ?? 0,
                Month = rule?.DaylightTransitionStart.Month ?? 0,
                Second = rule?.DaylightTransitionStart.TimeOfDay.Second ?? 0,
                Year = 0
            };
            tzinfo.Description = timeZone.Info.DisplayName;
            tzinfo.Id = timeZone.Id;
            // StandardBias is fixed at 0, so the base offset is carried only by Bias.
            tzinfo.StandardBias = 0;
            tzinfo.StandardDate = new SPTimeZoneDate()
            {
                Day = rule?.DaylightTransitionEnd.Week ?? 0,
                DayOfWeek = (int?)rule?.DaylightTransitionEnd.DayOfWeek ?? 0,
                Hour = rule?.DaylightTransitionEnd.TimeOfDay.Hour ?? 0,
                Milliseconds = rule?.DaylightTransitionEnd.TimeOfDay.Millisecond ?? 0,
                Minute = rule?.DaylightTransitionEnd.TimeOfDay.Minute ?? 0,
                Month = rule?.DaylightTransitionEnd.Month ?? 0,
                Second = rule?.DaylightTransitionEnd.TimeOfDay.Second ?? 0,
                Year = 0
            };

            return tzinfo;
        }

        public static List<SPTimeZoneInfo> BuildSPTimeZoneInfos(List<Entities.TimeZone> timeZones)
        {
            // Adds one entry per input zone, in order; null elements give blank entries, and a
            // null list throws.
            List<SPTimeZoneInfo> timeZoneInfos = new List<SPTimeZoneInfo>();

            foreach (Entities.TimeZone tz in timeZones)
            {
                timeZoneInfos.Add(BuildSPTimeZoneInfo(tz));
            }

            return timeZoneInfos;
        }

        /// <summary>
        /// A Utc value is returned as is; Local and Unspecified values go through ToUniversalTime,
        /// which treats Unspecified as local time.
        /// </summary>
        public static DateTime AsUtc(DateTime dt) => dt.Kind == DateTimeKind.Utc ? dt : dt.ToUniversalTime();

        /// <summary>
        /// Null stays null.
        /// </summary>
        public static DateTime? AsUtc(DateTime? dt) => dt.HasValue ? AsUtc(dt.Value) : null;

        /// <summary>
        /// This function will safely check datetime value and return utc format
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime? AsUtcSafe(DateTime? dt)
        {
            // Null or exactly DateTime.MinValue returns null, so an unset default date never turns
            // into a shifted UTC value.
            return (dt.HasValue && dt.Value > DateTime.MinValue) ? AsUtc(dt) : null;
        }
    }
}
