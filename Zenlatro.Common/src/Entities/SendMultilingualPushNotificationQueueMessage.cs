/*
 * Queue payload for sending a push notification with translated title and message to a set of
 * recipients. It carries PageSize (250 by default), a failure count, a continuation token, the
 * last user id and a status that starts as Started. Domain is computed from AppMgrUrl, and ValueOf
 * rebuilds the payload from JSON.
 */
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Enums.ActivityStreams;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class SendMultilingualPushNotificationQueueMessage : BaseQueueMessage
    {
        public UserRecipients Recipients { get; set; }
        public TextTranslations Title { get; set; }
        public TextTranslations Message { get; set; }
        public string ImageUrl { get; set; }
        public Dictionary<string, string> Data { get; set; }

        /// <summary>
        /// determine if push notification has a read receipt
        /// </summary>
        public ItemReadReceipt ReadReceipt { get; set; }

        public int PageSize { get; set; } = 250;

        public int Failures { get; set; } = 0;

        public string SiteId { get; set; }

        public string ContinuousToken { get; set; }

        public string LastUserId { get; set; }

        public string AppMgrUrl { get; set; }

        public string SourceId { get; set; }

        /// <summary>
        /// Recomputed on every read from AppMgrUrl.
        /// </summary>
        public string Domain => GetAppManagerDomain(AppMgrUrl);

        /// <summary>
        /// Returns only the host of an absolute URL, without scheme, port or path. An empty or
        /// unparsable value, including a relative URL that makes the Uri constructor throw, gives
        /// an empty string.
        /// </summary>
        private static string GetAppManagerDomain(string appMgrUrl)
        {
            if (string.IsNullOrEmpty(appMgrUrl))
                return string.Empty;

            try
            {
                var uriAddress = new System.Uri(appMgrUrl);
                return uriAddress.Host;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static SendMultilingualPushNotificationQueueMessage ValueOf(string message)
        {
            // Null or empty input returns null rather than throwing.
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<SendMultilingualPushNotificationQueueMessage>(message);
        }

        public NotificationStatus Status { get; set; } = NotificationStatus.Started;
    }
}
