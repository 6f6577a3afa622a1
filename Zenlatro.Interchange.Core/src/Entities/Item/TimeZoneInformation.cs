/*
 * Time zone data as integer biases for standard and daylight time, plus a type id string.
 */
namespace Zenlatro.Interchange.Core.Entities.Item
{
    using System;

    [Serializable]
    public class TimeZoneInformation
    {
        public int Bias { get; set; }
        public int DaylightBias { get; set; }
        public int StandardBias { get; set; }
        public string TypeId { get; set; }
    }
}
