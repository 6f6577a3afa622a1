/*
 * Defines the one message type carried on the activity-stream queue, in six kinds: syncing users,
 * fanning out a stream activity, pushing one to listed users, retrying a user stream activity,
 * deleting user activities, and running an event-subscription workflow. Each constructor stamps
 * MessageType with a short code, sets CreatedDate to UTC now, copies tenant and site ids, and
 * fills only the payload fields its kind uses. Consumers parse the JSON text with ValueOf and
 * branch on the Is* tests, which compare MessageType with the same codes. ProcessingGroup and
 * ContinuationToken let one kind of work be split across several messages.
 */
using Zenlatro.Common.Enums.ActivityStreams;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class ActivityStreamQueueMessage : BaseQueueMessage
    {
        /// <summary>
        /// These codes are what goes into MessageType and what the Is* methods compare against.
        /// Changing one means queued messages that carry the old code match no kind.
        /// </summary>
        private const string MESSAGE_TYPE_SYNC_USERS = "SU";
        private const string MESSAGE_TYPE_STREAM_ACTIVITY = "SA";
        private const string MESSAGE_TYPE_PUSHUSER_STREAM_ACTIVITY = "PUSA";
        private const string MESSAGE_TYPE_RETRYUSER_STREAM_ACTIVITY = "RUSA";
        private const string MESSAGE_TYPE_DELETE = "DA";
        private const string MESSAGE_TYPE_EVENTSUBSCRIPTION_WORKFLOW = "ES";

        /// <summary>
        /// Queue name used for these messages.
        /// </summary>
        public const string AzureQueueName = "activity-stream";
        /// <summary>
        /// Counters start at 0 in every constructor; here they are only read by ToString.
        /// </summary>
        public uint ContinuationTries { get; set; } = 0;
        public uint FailedTries { get; set; } = 0;
        /// <summary>
        /// A public field rather than a property; Json.NET serializes public fields too, so it
        /// travels with the message. Only the retry constructor sets it.
        /// </summary>
        public UserStreamActivity UserStreamActivity;

        /// <summary>
        /// Json.NET uses this parameterless constructor when ValueOf deserializes, then sets
        /// MessageType and the payload through the property setters.
        /// </summary>
        public ActivityStreamQueueMessage() { }


        /// <summary>
        /// used for background work of fan-out UserStreamActivity processing
        /// </summary>
        /// <param name="sa"></param>
        /// <param name="processingGroup"></param>
        /// <param name="continuationToken"></param>
        public ActivityStreamQueueMessage(StreamActivity sa, string processingGroup, string continuationToken)
        {
            StreamActivity = sa;
            MessageType = MESSAGE_TYPE_STREAM_ACTIVITY;
            ContinuationToken = continuationToken;
            ProcessingGroup = processingGroup;
            CreatedDate = DateTime.UtcNow;
            TenantId = sa.TenantId;
            SiteId = sa.SiteId;

        }
        /// <summary>
        /// used for background work of "pushing" the StreamActivity message individually to users indicated by IAM user group; typically used for "highest priority" EventSubscriptions
        /// </summary>
        /// <param name="sa"></param>
        /// <param name="userEmailAddresses"></param>
        public ActivityStreamQueueMessage(StreamActivity sa, HashSet<string> userEmailAddresses)
        {
            StreamActivity = sa;
            MessageType = MESSAGE_TYPE_PUSHUSER_STREAM_ACTIVITY;
            CreatedDate = DateTime.UtcNow;
            TenantId = sa.TenantId;
            SiteId = sa.SiteId;
            // A fresh set, so the caller's set is never held or changed by the message.
            UserEmailAddresses = new HashSet<string>();
            foreach (string email in userEmailAddresses)
            {
                UserEmailAddresses.Add(email.ToLower());
            }
        }

        /// <summary>
        /// Retry kind: carries one already-built UserStreamActivity instead of a StreamActivity,
        /// and takes tenant and site from it.
        /// </summary>
        public ActivityStreamQueueMessage(UserStreamActivity usa)
        {
            UserStreamActivity = usa;
            MessageType = MESSAGE_TYPE_RETRYUSER_STREAM_ACTIVITY;
            CreatedDate = DateTime.UtcNow;
            TenantId = usa.TenantId;
            SiteId = usa.SiteId;
        }

        /// <summary>
        /// used for syncing the "user activities"
        /// </summary>
        /// <param name="es"></param>
        /// <param name="processingGroup"></param>
        /// <param name="continuationToken"></param>
        /// <param name="deletedCount"></param>
        public ActivityStreamQueueMessage(EventSubscription es, string processingGroup, string continuationToken, int deletedCount)
        {
            EventSubscription = es;
            ProcessingGroup = processingGroup;
            ContinuationToken = continuationToken;
            MessageType = MESSAGE_TYPE_SYNC_USERS;
            CreatedDate = DateTime.UtcNow;
            // The deletedCount argument is stored unchanged so it travels with the message.
            DeletedCount = deletedCount;
            TenantId = es.TenantId;
            SiteId = es.SiteId;
        }
        /// <summary>
        /// used for deleting the "user activities"
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="siteId"></param>
        /// <param name="esId"></param>
        /// <param name="processingGroup"></param>
        /// <param name="continuationToken"></param>
        public ActivityStreamQueueMessage(string tenantId, string siteId, string esId, string processingGroup, string continuationToken)
        {
            // The delete kind takes plain ids instead of an EventSubscription, so
            // EventSubscription stays null and DeleteEventSubscriptionId names the subscription.
            TenantId = tenantId;
            SiteId = siteId;
            DeleteEventSubscriptionId = esId;
            ProcessingGroup = processingGroup;
            ContinuationToken = continuationToken;
            MessageType = MESSAGE_TYPE_DELETE;
            CreatedDate = DateTime.UtcNow;
        }
        /// <summary>
        /// used for EventSubscription workflow processing
        /// </summary>
        /// <param name="es"></param>
        public ActivityStreamQueueMessage(EventSubscription es)
        {
            EventSubscription = es;
            MessageType = MESSAGE_TYPE_EVENTSUBSCRIPTION_WORKFLOW;
            CreatedDate = DateTime.UtcNow;
            TenantId = es.TenantId;
            SiteId = es.SiteId;
        }
        public string MessageType { get; set; }
        public DateTime CreatedDate { get; set; }
        public StreamActivity StreamActivity { get; set; }
        public HashSet<string> UserEmailAddresses { get; set; }
        public EventSubscription EventSubscription { get; set; }
        public int DeletedCount { get; set; }
        public string DeleteEventSubscriptionId { get; set; }
        public string ProcessingGroup { get; set; }
        public string ContinuationToken { get; set; }

        public string SiteId { get; set; }



        public bool IsSyncUsers()
        {
            // Calling Equals on the constant returns false for a null MessageType instead of
            // throwing.
            return MESSAGE_TYPE_SYNC_USERS.Equals(MessageType);
        }
        public bool IsStreamActivity()
        {
            return MESSAGE_TYPE_STREAM_ACTIVITY.Equals(MessageType);
        }
        public bool IsDelete()
        {
            return MESSAGE_TYPE_DELETE.Equals(MessageType);
        }
        public bool IsPushUserStreamActivity()
        {
            return MESSAGE_TYPE_PUSHUSER_STREAM_ACTIVITY.Equals(MessageType);
        }
        public bool IsRetryUserStreamActivity()
        {
            return MESSAGE_TYPE_RETRYUSER_STREAM_ACTIVITY.Equals(MessageType);
        }
        public bool IsEventSubscriptionWorkflow()
        {
            return MESSAGE_TYPE_EVENTSUBSCRIPTION_WORKFLOW.Equals(MessageType);
        }
        public override string ToString()
        {
            return string.Format("Customer:{0} MessageType:{1}, Tries:{2}/{3}", SiteId, MessageType, ContinuationTries, FailedTries);
        }

        /// <summary>
        /// Null or empty text gives null rather than an exception; malformed JSON makes Json.NET
        /// throw.
        /// </summary>
        public static ActivityStreamQueueMessage ValueOf(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ActivityStreamQueueMessage>(message);
        }
    }
}
