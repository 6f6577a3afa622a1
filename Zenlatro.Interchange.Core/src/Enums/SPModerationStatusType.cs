/*
 * Moderation states numbered from Approved as 0 through Scheduled as 4.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    public enum SPModerationStatusType
    {
        Approved = 0,
        Denied,
        Pending,
        Draft,
        Scheduled
    }

}
