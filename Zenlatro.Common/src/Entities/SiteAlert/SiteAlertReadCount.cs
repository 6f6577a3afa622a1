/*
 * Read-receipt count for site alerts, tagged with ReadType "SiteAlert" at construction and
 * extended with a count of recipients.
 */
using Zenlatro.Common.Entities.Notifications;

namespace Zenlatro.Common.Entities.SiteAlert
{
    public class SiteAlertReadCount : ItemReadReceiptCount
    {
        public SiteAlertReadCount() : base()
        {
            ReadType = "SiteAlert";
        }

        public uint RecipientCount { get; set; }
    }
}
