namespace Zenlatro.Common.Enums.ActivityStreams
{
    /// <summary>
    /// Predefined resource types - there may be more, but for now these are only supported;
    /// </summary>
    public enum MonitoredResourceType : byte
    {
        /// <summary>
        /// Values start at 1, so 0 is not a defined member.
        /// </summary>
        OutlookCalendar = 1,
        SharePointList
    }
}
