/*
 * Destination kinds starting at 1, so zero matches neither.
 */
namespace Zenlatro.Common.Enums.TeamProcess
{
    public enum NotificationDestinationType
    {
        Notification=1,
        Email
    }
}
