/*
 * Notification choices with fixed values: All is 0, Choice 1, None 2.
 */
namespace Zenlatro.Interchange.Core.Entities.Collaboration
{
    public enum NotificationType
    {
        All = 0,
        Choice = 1,
        None = 2
    }
}
