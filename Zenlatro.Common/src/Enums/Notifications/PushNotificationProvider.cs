/*
 * Push providers, with Firebase at zero as the default.
 */
namespace Zenlatro.Common.Enums.Notifications
{
    public enum PushNotificationProvider
    {
        Firebase,
        OneSignal
    }
}
