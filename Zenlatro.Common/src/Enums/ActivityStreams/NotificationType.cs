/*
 * Lists the channels a notification can use, numbered 1 to 3.
 */
namespace Zenlatro.Common.Enums.ActivityStreams
{
    public enum NotificationType : byte
    {
        Browser = 1,
        Email,
        Mobile
    }
}
