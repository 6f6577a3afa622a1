/*
 * Queue payload for sending a translated adaptive card to recipients. It has the same paging,
 * failure, continuation and source fields as the push-notification payload. Domain is derived from
 * AppMgrUrl, and ValueOf reads the payload from JSON.
 */
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    public class SendMultilingualTeamsQueueMessage : BaseQueueMessage
    {
        public const string TaskStateExtendAdaptiveCard = "AdaptiveCard";

        public UserRecipients Recipients { get; set; }

        public TextTranslations AdaptiveCard { get; set; }

        public int PageSize { get; set; } = 250;

        public int Failures { get; set; } = 0;

        public string SiteId { get; set; }

        public string ContinuousToken { get; set; }

        public string LastUserId { get; set; }

        public string AppMgrUrl { get; set; }

        public string SourceId { get; set; }
        public string Domain => GetAppManagerDomain(AppMgrUrl);

        /// <summary>
        /// Host of an absolute AppMgrUrl; empty or malformed input returns an empty string instead
        /// of throwing.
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

        public static SendMultilingualTeamsQueueMessage ValueOf(string message)
        {
            // Null or empty input returns null.
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<SendMultilingualTeamsQueueMessage>(message);
        }

    }
}
