/*
 * Holds the app id, API key and endpoint for sending push notifications; the endpoint has a
 * default.
 */
namespace Zenlatro.Common.Entities.Notifications
{
    public class OneSignalConfig
    {
        public string AppId { get; set; }
        public string ApiKey { get; set; }
        public string ApiEndpointUri { get; set; } = "https://onesignal.com/api/v1/notifications?c=push";
    }
}
