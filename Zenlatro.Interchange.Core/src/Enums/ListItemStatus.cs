/*
 * Item states numbered 0 to 4, matching SPModerationStatusType except Rejected for Denied.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    public enum ListItemStatus
    {

        Approved,
        Rejected,
        Pending,
        Draft,
        Scheduled
    }
}
