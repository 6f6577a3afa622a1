/*
 * Keeps one user's Teams bot conversation details: the bot, the user ids, the channel, service
 * URL, last activity, conversation and locale. Values come from another instance or from an
 * incoming BotActivity, and Validate reports which required values are missing.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.TeamsBot;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.Settings
{
    public class UserTeamsSettings : IValidatable
    {
        public UserTeamsSettings()
        {

        }

        public UserTeamsSettings(UserTeamsSettings src)
        {
            BotId = src.BotId;
            BotName = src.BotName;
            UserId = src.UserId;
            ChannelId = src.ChannelId;
            ServiceUrl = src.ServiceUrl;
            TeamsActivityId = src.TeamsActivityId;
            TeamsUserId = src.TeamsUserId;
            TeamsConversationType = src.TeamsConversationType;
            TeamsConversationId = src.TeamsConversationId;
            Locale = src.Locale;
        }

        /// <summary>
        /// Recipient, From and Conversation on the activity must be non-null, because their members
        /// are read directly.
        /// </summary>
        public UserTeamsSettings(BotActivity activity)
        {
            // Replace removes every "28:" in the recipient id, not only a leading one, so "28:abc"
            // becomes "abc".
            BotId = activity.Recipient.Id.Replace("28:", "");
            BotName = activity.Recipient.Name;
            ChannelId = activity.ChannelId;
            ServiceUrl = activity.ServiceUrl;
            // UserId comes from the sender's AadObjectId and TeamsUserId from From.Id, so the two
            // hold different identifiers.
            UserId = activity.From.AadObjectId;
            TeamsActivityId = activity.Id;
            TeamsUserId = activity.From.Id;
            TeamsConversationType = activity.Conversation.ConversationType;
            TeamsConversationId = activity.Conversation.Id;
            Locale = activity.Locale;
        }

        public string BotId { get; set; }
        public string BotName { get; set; }

        //Standard Hub User Id
        public string UserId { get; set; }

        //Teams Channel 
        public string ChannelId { get; set; }

        //Teams Service Url
        public string ServiceUrl { get; set; }

        //Last Activity Id
        public string TeamsActivityId { get; set; }

        //Teams User Id
        public string TeamsUserId { get; set; }

        //Teams Conversation Type
        public string TeamsConversationType { get; set; }

        //Teams Conversation Id
        public string TeamsConversationId { get; set; }

        //User Locale
        public string Locale { get; set; }

        /// <summary>
        /// Checks the nine fields other than BotId, each reported as prefix plus its name; BotId is
        /// not checked. Unlike HeadlessSiteSettings.Validate, prefix has no default value.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            var validation = new ValidationResponse();
            validation.CheckRequired(prefix + "BotName", BotName);
            validation.CheckRequired(prefix + "UserId", UserId);
            validation.CheckRequired(prefix + "ChannelId", ChannelId);
            validation.CheckRequired(prefix + "ServiceUrl", ServiceUrl);
            validation.CheckRequired(prefix + "TeamsActivityId", TeamsActivityId);
            validation.CheckRequired(prefix + "TeamsUserId", TeamsUserId);
            validation.CheckRequired(prefix + "TeamsConversationType", TeamsConversationType);
            validation.CheckRequired(prefix + "TeamsConversationId", TeamsConversationId);
            validation.CheckRequired(prefix + "Locale", Locale);
            return validation;
        }
    }
}
