/*
 * Wraps Azure Storage queues behind IQueueService and passes messages as plain objects, so callers
 * never handle storage SDK types. Queue references come from one static client, built from the
 * app's storage connection string in the static constructor. They are cached per name in a
 * lock-guarded dictionary shared by every instance. A message received through GetMessageAsync or
 * GetMessagesAsync stays hidden for its visibility timeout and is removed by handing that same
 * object back to DeleteMessageAsync. Retrying a poison message re-adds its text to the working
 * queue and then deletes it from the poison queue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.Upgrade;
using Zenlatro.Common.Interfaces;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Microsoft.Azure.Storage.RetryPolicies;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Services.Storage
{
    // https://github.com/Azure/azure-storage-net/blob/master/Lib/WindowsRuntime/Queue/CloudQueue.cs
    public class AzureQueueService : IQueueService
    {
        private static readonly TimeSpan OneSecond = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan TwoMinutes = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Shared by all instances; if the connection string fails to parse in the static
        /// constructor, every later use of this type throws a TypeInitializationException.
        /// </summary>
        private static readonly CloudQueueClient _client;
        /// <summary>
        /// Holds references only; the dictionary's default comparer is case-sensitive, so "Tasks"
        /// and "tasks" get separate entries.
        /// </summary>
        private static readonly Dictionary<string, CloudQueue> _queues = new Dictionary<string, CloudQueue>();
        /// <summary>
        /// Public so callers can pass it as queueOptions to AddMessageAsync: it retries with a
        /// two-minute backoff base, for at most 3 attempts.
        /// </summary>
        public static readonly QueueRequestOptions TwoMinExponentialRetry;
        public const string TasksQueueName = "tasks";
        public const string TasksPoisonQueueName = "tasks-poison";
        public const string ActivityStreamQueueName = "activity-stream";
        public const string ActivityStreamPoisonQueueName = "activity-stream-poison";
        public const string NotificationDigestQueueName = "notification-digest";
        public const string NotificationDigestPoisonQueueName = "notification-digest-poison";
        public const string CalendarEventsQueueName = "calendar-events";
        public const string CalendarEventsPoisonQueueName = "calendar-events-poison";
        public const string SharePointEventsQueueName = "sharepoint-events";
        public const string SharePointEventsPoisonQueueName = "sharepoint-events-poison";

        public const string UserChangesQueueName = "user-changes";

        static AzureQueueService()
        {
            TwoMinExponentialRetry = new QueueRequestOptions
            {
                RetryPolicy = new ExponentialRetry(TwoMinutes, 3)
            };
            _client = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudQueueClient();
        }

        public object ToQueueMessage(string json)
        {
            // The JSON must have the shape of a serialized CloudQueueMessage; the result is
            // returned as object to keep SDK types out of the interface.
            return JsonConvert.DeserializeObject<CloudQueueMessage>(json);
        }

        public async Task<object> GetMessageAsync(string queueName)
        {
            var queue = GetQueue(queueName);
            // The visibility timeout is configured in minutes; the SDK yields null when the queue
            // is empty.
            return await queue.GetMessageAsync(TimeSpan.FromMinutes(AppSettings.QueueItemVisibilityTimeoutInMin), null, null);
        }

        public async Task<IEnumerable<object>> GetMessagesAsync(string queueName, int limit = 32, TimeSpan? visibilityTimeout = null)
        {
            var queue = GetQueue(queueName);
            // With the one-second default, a message that is not deleted becomes visible to other
            // readers again almost at once.
            visibilityTimeout = visibilityTimeout ?? OneSecond;
            // returns a maximum of 32 messages
            return await queue.GetMessagesAsync(limit, visibilityTimeout, null, null);
        }

        public async Task AddMessageAsync(string queueName, string message)
        {
            await AddMessageAsync(queueName, message, null, null);
        }

        public async Task AddMessageAsync(string queueName, string message, TimeSpan? timeToLive, TimeSpan? visibilityDelay, object queueOptions = null)
        {
            var q = GetQueue(queueName);
            // The dynamic cast lets the runtime bind queueOptions to the SDK's QueueRequestOptions
            // parameter; null time-to-live and delay leave the service defaults.
            await q.AddMessageAsync(new CloudQueueMessage(message), timeToLive, visibilityDelay, (dynamic)queueOptions, null);
        }

        public async Task AddMessageAsync(string storageAccountConnString, string queueName, string message, TimeSpan? timeToLive, TimeSpan? visibilityDelay, object queueOptions = null)
        {
            // Skips the shared client and the cache, building a new client for the given account
            // on each call.
            var q = CloudStorageAccount.Parse(storageAccountConnString).CreateCloudQueueClient().GetQueueReference(queueName);
            await q.AddMessageAsync(new CloudQueueMessage(message), timeToLive, visibilityDelay, (dynamic)queueOptions, null);
        }

        /// <summary>
        /// The queues asset: every working queue and its poison queue exists afterwards.
        /// </summary>
        public async Task Upgrade(UpgradeAsset asset, IdName user)
        {
            foreach (var name in new[] { TasksQueueName, TasksPoisonQueueName, ActivityStreamQueueName, ActivityStreamPoisonQueueName,
                         NotificationDigestQueueName, NotificationDigestPoisonQueueName, CalendarEventsQueueName, CalendarEventsPoisonQueueName,
                         SharePointEventsQueueName, SharePointEventsPoisonQueueName, UserChangesQueueName })
            {
                // CreateIfNotExistsAsync leaves existing queues and their messages untouched, so
                // Upgrade can run repeatedly.
                await GetQueue(name).CreateIfNotExistsAsync();
            }
        }

        public async Task DeleteMessageAsync(string queueName, object message)
        {
            var q = GetQueue(queueName);
            var msg = (dynamic)message;
            // The message must expose Id and PopReceipt, as one returned by a Get call does;
            // peeked messages carry no pop receipt.
            await q.DeleteMessageAsync(msg.Id, msg.PopReceipt);
        }

        public async Task<int> GetMessageCount(string queueName)
        {
            // This check sits outside the try, so an empty name throws instead of yielding -1.
            Validator.AssertNotEmpty("queueName", queueName);
            try
            {
                var q = GetQueue(queueName);
                if (q == null) return 0;

                // fetch msg count from that queue
                await q.FetchAttributesAsync();
                // The count is approximate; a missing value becomes 0, while any failure, such as
                // a nonexistent queue, returns -1 below.
                return q.ApproximateMessageCount.GetValueOrDefault();
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public async Task<IEnumerable<object>> PeekMessagesAsync(string queueName, int limit = 32)
        {
            Validator.AssertNotEmpty("queueName", queueName);
            // Clamps to the service maximum, e.g. 50 becomes 32; peeking does not hide or lock the
            // messages.
            limit = Math.Min(limit, 32);
            var q = GetQueue(queueName);
            // Retrieve specified number of messages from the working queue.
            var messages = await q.PeekMessagesAsync(limit);
            return new List<object>(messages);
        }

        /*
         * Used to take a poison message that was received from the poison queue
         * and append it to the tail of the working queue to give it another chance to be processed.
         */

        public async Task RetryPoisonMessageAsync(string poisonQueueName, string workingQueueName, object msg)
        {
            Validator.AssertNotEmpty("poisonQueueName", poisonQueueName);
            Validator.AssertNotEmpty("workingQueueName", workingQueueName);
            Validator.AssertNotNull("msg", (dynamic)msg);

            // Adding before deleting means a failure between the two steps leaves a duplicate
            // rather than losing the message.
            await AddMessageAsync(workingQueueName, ((dynamic)msg).AsString, null, null);
            await DeleteMessageAsync(poisonQueueName, (dynamic)msg);
        }

        private static CloudQueue GetQueue(string queueName)
        {
            lock (_queues)
            {
                if (!_queues.ContainsKey(queueName))
                {
                    // GetQueueReference makes no network call; the lock exists because Dictionary
                    // is not thread-safe under concurrent writes.
                    _queues[queueName] = _client.GetQueueReference(queueName);
                }
                return _queues[queueName];
            }
        }
    }
}
