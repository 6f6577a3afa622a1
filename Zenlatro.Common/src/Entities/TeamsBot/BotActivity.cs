/*
 * Mirrors the JSON shape of an incoming bot activity as plain settable properties. Sender,
 * conversation and recipient are split into small nested classes. Every field is a string,
 * Timestamp included, so no date parsing happens here.
 */
using System;

namespace Zenlatro.Common.Entities.TeamsBot
{
    public class BotActivity
    {
        public BotActivity()
        {
        }

        public string Action { get; set; }
        public string Type { get; set; }
        public string Timestamp { get; set; }
        public string Id { get; set; }
        public string ChannelId { get; set; }
        public string ServiceUrl { get; set; }
        public ActivityFrom From { get; set; }
        public ActivityConversation Conversation { get; set; }
        public ActivityRecipient Recipient { get; set; }
        public string Locale { get; set; }
    }

    public class ActivityFrom
    {
        public string Id { get; set; }
        public string AadObjectId { get; set; }
    }

    public class ActivityConversation
    {
        public string ConversationType { get; set; }
        public string TenantId { get; set; }
        public string Id { get; set; }
    }

    public class ActivityRecipient
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
