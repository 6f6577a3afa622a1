/*
 * Builds a plain-text reply of type message from the bot. It copies bot, conversation, user and
 * activity values from the user's Teams settings into the nested sender, conversation and
 * recipient objects.
 */
using Zenlatro.Common.Entities.Settings;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamsBot
{
    public class BotReplyMessage
    {
        public BotReplyMessage()
        {
        }

        public BotReplyMessage(UserTeamsSettings uts, string messageText)
        {
            // uts must be non-null; every field below is read from it.
            Type = "message";

            From = new MessageFrom
            {
                Id = uts.BotId,
                Name = uts.BotName
            };

            // The conversation's Name receives TeamsConversationType, not a title.
            Conversation = new MessageConversation
            {
                Id = uts.TeamsConversationId,
                Name = uts.TeamsConversationType
            };

            // The user id fills both Id and Name, since no display name is read from the settings.
            Recipient = new MessageRecipient
            {
                Id = uts.TeamsUserId,
                Name = uts.TeamsUserId
            };

            ReplyToId = uts.TeamsActivityId;
            Text = messageText;
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        public MessageFrom From { get; set; }

        public MessageConversation Conversation { get; set; }

        public MessageRecipient Recipient { get; set; }

        public string Text { get; set; }
        public string ReplyToId { get; set; }
    }

    public class MessageFrom
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class MessageConversation
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }

    public class MessageRecipient
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
