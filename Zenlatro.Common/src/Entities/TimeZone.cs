using System;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// A SharePoint time zone id with the matching .NET time zone.
    /// </summary>
    [Serializable]
    public class TimeZone
    {
        public int Id { get; set; }

        public TimeZoneInfo Info { get; set; }
    }

    /// <summary>
    /// Time zone in the shape SharePoint's regional settings use (biases in minutes).
    /// </summary>
    [Serializable]
    public class SPTimeZoneInfo
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public int Bias { get; set; }
        public int DaylightBias { get; set; }
        public int StandardBias { get; set; }
        public SPTimeZoneDate DaylightDate { get; set; }
        public SPTimeZoneDate StandardDate { get; set; }
    }

    /// <summary>
    /// A transition date of an SPTimeZoneInfo; Day is the week of the month.
    /// </summary>
    [Serializable]
    public class SPTimeZoneDate
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public int DayOfWeek { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Milliseconds { get; set; }
    }
}
