using System;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Scheduler
{
    /// <summary>
    /// SHARED POJO: MUST match the Azure Queue Message step for workers and scheduled requests
    /// <para>
    /// Represents the values of the scheduled request call to block / delay task execution until
    /// the desired execution time.
    /// </para>
    /// </summary>
    public class ScheduledRequestQueueMessage : BaseQueueMessage
    {
        /// <summary>
        /// The scheduled request queue name to use for all the scheduled request that are successfully submitted
        /// </summary>
        public static readonly string QueueName = "scheduler";

        /// <summary>
        /// The default step of a queue message. When a queue message is retrieved by the worker queue, it uses the current step to execute
        /// the corresponding handler.
        /// </summary>
        public static readonly string StepCall = "call";

        /// <summary>
        /// If a queue message fails to be process and partitioned, it is expected that the queue message step is changed to 'fail' before
        /// sending it back to the queue for retry. This is mandatory to prevent the message from being reprocessed a second time.  If the
        /// step is not updated, there is a chance that a message will be processed twice.
        /// </summary>
        public static readonly string StepFail = "fail";

        /// <summary>
        /// If a queue message fails after initial processing it is expected that the queue message step is changed to 'complete'
        /// before sending it back to the queue for final clean. This is mandatory to prevent the message from being reprocessed
        /// a second time.  If the step is not updated, there is a chance that a message will be processed twice.
        /// </summary>
        public static readonly string StepComplete = "complete";

        /// <summary>
        /// The maximum time for an Azure message can be invisible in a queue
        /// </summary>
        public static readonly TimeSpan MaxQueueDelay = new TimeSpan(6, 23, 59, 59);

        /// <summary>
        /// The target date time when the request should be called.
        /// </summary>
        public DateTime ScheduledDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The item partition key that the message was referencing in table storage.
        /// </summary>
        public string DbMessagePartitionKey { get; set; }

        /// <summary>
        /// The item row key that the message was referencing in table storage.
        /// </summary>
        public string DbMessageId { get; set; }

        /// <summary>
        /// The current queue message step: e.g. call, retry, fail, complete, etc.
        /// </summary>
        public string Step { get; set; } = StepCall;

        /// <summary>
        /// The default Zenlatro SiteId for the queue
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// The default API base URL for the queue
        /// </summary>
        public string ZenlatroApiBaseUrl { get; set; }

        /// <summary>
        /// This constructor is called by the JSON deserializer 
        /// </summary>
        public ScheduledRequestQueueMessage() : base() { }

        /// <summary>
        /// Concatenated database message partition key along with the database message id. Provided as a convenience
        /// to describe the message database location.
        /// </summary>
        /// <returns>string</returns>
        public override string ToString()
        {
            // Written as "partitionKey:rowKey". This locates the table storage record, not the
            // queue message.
            return DbMessagePartitionKey + ":" + DbMessageId;
        }

        /// <summary>
        /// Converts the current object into a JSON string -- see <see cref="ValueOf(string)"/>
        /// </summary>
        /// <returns>JSON string</returns>
        public string AsStringValue()
        {
            // Serializes the whole message, including the base fields. ValueOf reverses this.
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Converts the incoming JSON string into a ScheduledRequestQueueMessage
        /// </summary>
        /// <param name="message">JSON string</param>
        /// <returns>ScheduledRequestQueueMessage initialized from the JSON string</returns>
        public static ScheduledRequestQueueMessage ValueOf(string message)
        {
            // A null or empty string gives null instead of throwing. Malformed JSON still throws
            // from the deserializer.
            if (string.IsNullOrEmpty(message)) {
                return null;
            }

            return JsonConvert.DeserializeObject<ScheduledRequestQueueMessage>(message);
        }
    }
}
