using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Event Grid envelope for an SMS delivery report; Data holds the report itself.
    /// </summary>
    public class DeliveryReceiptMessage
    {
        public string Id { get; set; }
        public string Topic { get; set; }
        public string Subject { get; set; }
        public DeliveryReceitMessageData Data { get; set; }
        public string EventType { get; set; }
        public string DataVersion { get; set; }
        public string MetadataVersion { get; set; }
        /// <summary>
        /// Times are kept as raw strings and are not parsed here.
        /// </summary>
        public string EventTime { get; set; }

        public static DeliveryReceiptMessage ValueOf(string message)
        {
            if (string.IsNullOrEmpty(message))
                return null;

            return JsonConvert.DeserializeObject<DeliveryReceiptMessage>(message);
        }
    }

    /// <summary>
    /// Delivery report details; Tag links the report back to the sent message.
    /// </summary>
    public class DeliveryReceitMessageData
    {
        public string MessageId { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string DeliveryStatus { get; set; }
        public string DeliveryStatusDetails { get; set; }
        public string ReceivedTimestamp { get; set; }
        public List<DeliveryAttempts> DeliveryAttempts { get; set; }
        public string Tag { get; set; }
    }

    /// <summary>
    /// Segment counts arrive as strings and are not converted here.
    /// </summary>
    public class DeliveryAttempts
    {
        public string Timestamp { get; set; }
        public string SegmentsSucceeded { get; set; }
        public string SegmentsFailed { get; set; }
    }
}
