/*
 * Builds a message-type reply carrying one adaptive card as its only attachment, addressed to the
 * activity id stored in the user's Teams settings. The card object is wrapped unchanged in
 * AdaptiveCardContent, which adds the fixed adaptive-card content type for serialization.
 */
using Zenlatro.Common.Entities.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamsBot
{
    public class BotAdaptiveCardMessage
    {
        public BotAdaptiveCardMessage()
        {
        }

        public BotAdaptiveCardMessage(UserTeamsSettings uts, object adaptiveCard)
        {
            Type = "message";
            // uts is dereferenced directly, so it must not be null.
            ReplyToId = uts.TeamsActivityId;

            Attachments = new List<object>
            {
                new AdaptiveCardContent(adaptiveCard)
            };
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("attachments")]
        public List<object> Attachments { get; set; }

        public string ReplyToId { get; set; }
    }

    public class AdaptiveCardContent
    {
        public AdaptiveCardContent(object adaptiveCard)
        {
            Content = adaptiveCard;
        }

        [JsonProperty("contentType")]
        public string ContentType => "application/vnd.microsoft.card.adaptive";

        [JsonProperty("content")]
        public object Content { get; set; }
    }
}
