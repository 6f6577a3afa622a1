/*
 * Queue payload pointing at one activity subscription and its event subscription for a site. It is
 * built from an ActivitySubscription, sent as JSON and rebuilt by ValueOf.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    public class CalendarEventsQueueMessage : BaseQueueMessage
    {
        public CalendarEventsQueueMessage() { }

        /// <summary>
        /// Copies identifiers only; aSub.EventSubscription must be set or reading its Id throws.
        /// </summary>
        public CalendarEventsQueueMessage(ActivitySubscription aSub)
        {
            ActivitySubscriptionId = aSub.id;
            ActivitySubscriptionPartitionKey = aSub.PartitionKey;
            EventSubscriptionId = aSub.EventSubscription.Id;
            TenantId = aSub.TenantId;
            SiteId = aSub.SiteId;
        }
        public string ActivitySubscriptionId { get; set; }

        public string ActivitySubscriptionPartitionKey { get; set; }

        public string EventSubscriptionId { get; set; }

        public string SiteId { get; set; }

        public static CalendarEventsQueueMessage ValueOf(string message)
        {
            // A null or empty message yields null instead of a deserialisation error.
            return string.IsNullOrEmpty(message) ? null : JsonConvert.DeserializeObject<CalendarEventsQueueMessage>(message);
        }

        /// <summary>
        /// Site comes first, followed by the inherited Id and the subscription keys, on one line.
        /// </summary>
        public override string ToString() => $"{SiteId}, Id:{Id}, EventSubscriptionId:{EventSubscriptionId}, ActivitySubscriptionPartitionKey: {ActivitySubscriptionPartitionKey}, ActivitySubscriptionId: {ActivitySubscriptionId}";
    }
}
