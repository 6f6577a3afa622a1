/*
 * Pairs a numeric alert status with the number of alerts in it, as a plain data holder.
 */
namespace Zenlatro.Common.Entities.SiteAlert
{
    public class SiteAlertStatusCount
    {
        public uint Status { get; set; }
        public uint Total { get; set; }
        
        public SiteAlertStatusCount() : base()
        {
        }
    }
}
