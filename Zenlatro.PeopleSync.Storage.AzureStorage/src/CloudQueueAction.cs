/*
 * Sends and receives JSON work items through Azure Storage queues. One base queue, named in
 * QueueProperties, serves the single-message receive, send and delete calls, while Write and
 * IsEmpty use per-stage queues named from the base name and a stage enum value. The constructor
 * creates the base queue, and each stage queue is created the first time this instance touches it,
 * tracked in a name set. SetQueueType must come before IsEmpty, because it chooses which stage
 * queue is checked and starts its run-time clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Azure.Identity;
using Azure.Storage.Queues;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Storage.AzureStorage
{
    public class CloudQueueAction : IPeopleSyncQueue
    {
        private readonly QueueProperties _queueProperties;
        private readonly QueueServiceClient _queueServiceClient;
        private readonly QueueClient _queueClient;
        /// <summary>
        /// Names of the stage queues this instance has already ensured, so CreateIfNotExistsAsync
        /// runs once per name instead of on every write.
        /// </summary>
        private readonly HashSet<string> _createdQueues = new HashSet<string>();
        private Enum _queueType;
        /// <summary>
        /// This stays DateTime.MinValue until SetQueueType runs, so IsEmpty reports true at once
        /// before that.
        /// </summary>
        private DateTime _queueTypeSetAt;

        public CloudQueueAction(QueueProperties properties)
        {
            _queueProperties = properties;
            var isManagedIdentity = !CommonUtility.TryGetValueByKey(_queueProperties.ConnectionString, ';', "AccountKey", out var accountKey);
            var connectionSettings = Utility.ParseConnectionString(_queueProperties.ConnectionString);
            var accountName = connectionSettings["AccountName"];
            var endpointSuffix = connectionSettings["EndpointSuffix"];

            _queueServiceClient = isManagedIdentity ?
                new QueueServiceClient(
                    new Uri($"https://{accountName}.queue.{endpointSuffix}"),
                    new DefaultAzureCredential())
                : new QueueServiceClient(_queueProperties.ConnectionString);
            // This base queue has no stage suffix, and it is the queue that GetMessage, AddMessage
            // and DeleteMessage work on.
            _queueClient = _queueServiceClient.GetQueueClient(_queueProperties.QueueName);

            // The queue is created before the constructor returns, so it exists when the first call arrives.
            _queueClient.CreateIfNotExists();
        }

        public dynamic GetMessage()
        {
            // Receives at most one message and hides it from other receivers for VisibilityTimeout
            // minutes. If the message is not deleted in that time it becomes visible again, and an
            // empty queue yields null.
            return _queueClient.ReceiveMessages(1, visibilityTimeout: System.TimeSpan.FromMinutes(_queueProperties.VisibilityTimeout))
                .Value.FirstOrDefault();
        }

        public void AddMessage(string message)
        {
            _queueClient.SendMessage(message);
        }
        public void DeleteMessage(dynamic message)
        {
            // Both the MessageId and the PopReceipt from the receive are needed, and a receipt no
            // longer matches once the message has been received again.
            _queueClient.DeleteMessageAsync(message.MessageId, message.PopReceipt);
        }
        public void RemoveObjects(string startswith)
        {
            // A separate service client is built the same way as in the constructor; it covers the
            // whole account rather than one queue.
            var isManagedIdentity = !CommonUtility.TryGetValueByKey(_queueProperties.ConnectionString, ';', "AccountKey", out var accountKey);
            var connectionSettings = Utility.ParseConnectionString(_queueProperties.ConnectionString);
            var accountName = connectionSettings["AccountName"];
            var endpointSuffix = connectionSettings["EndpointSuffix"];

            var cloudQueueClient = isManagedIdentity
                ? new QueueServiceClient(
                    new Uri($"https://{accountName}.queue.{endpointSuffix}"),
                    new DefaultAzureCredential())
                : new QueueServiceClient(_queueProperties.ConnectionString);

            var queueList = cloudQueueClient.GetQueues();


            foreach (var item in queueList)
            {
                // The match is a plain prefix on the queue name, so "sync" would also remove
                // "synchronize" and any stage queues derived from a matching base name.
                if (item.Name.StartsWith(startswith))
                {
                    cloudQueueClient.GetQueueClient(item.Name).DeleteIfExistsAsync().Wait();
                }
            }
        }

        /// <summary>
        /// The entry is JSON of the entity kind, the stage, the tenant and the action; it goes to
        /// the stage's queue, "{QueueName}-{stage}" in lower case (e.g. "akqueue-profilesync").
        /// </summary>
        public async Task Write(Enum queueOperation, Enum queueOperationType, string tenantId, object dataAction)
        {
            var queue = await GetStageQueue(queueOperationType);
            await queue.SendMessageAsync(JsonConvert.SerializeObject(new
            {
                Operation = queueOperation.ToString(),
                OperationType = queueOperationType.ToString(),
                TenantId = tenantId,
                Action = dataAction
            }));
        }

        public void SetQueueType(Enum queueOperationType)
        {
            _queueType = queueOperationType;
            _queueTypeSetAt = DateTime.UtcNow;
        }

        public async Task<bool> IsEmpty(int runTimeInMins)
        {
            // For example, if SetQueueType ran 31 minutes ago and runTimeInMins is 30, this
            // returns true without asking Azure; after 20 minutes it checks the stage queue
            // instead.
            if (DateTime.UtcNow - _queueTypeSetAt > TimeSpan.FromMinutes(runTimeInMins))
                return true;
            var queue = await GetStageQueue(_queueType);
            // ApproximateMessagesCount is an estimate, and messages hidden by a visibility timeout
            // still count toward it.
            return (await queue.GetPropertiesAsync()).Value.ApproximateMessagesCount == 0;
        }

        public async Task CheckAndCreateContainer()
        {
            // Enum.GetValues covers every QueueOperationType member, so all stage queues exist
            // before any Write targets them.
            foreach (QueueOperationType stage in Enum.GetValues(typeof(QueueOperationType)))
                await GetStageQueue(stage);
        }

        private async Task<QueueClient> GetStageQueue(Enum stage)
        {
            // Enum.ToString gives the member name, and lowering it keeps the name within Azure's
            // rule that queue names be lower case.
            var name = $"{_queueProperties.QueueName}-{stage}".ToLowerInvariant();
            var queue = _queueServiceClient.GetQueueClient(name);
            // HashSet.Add returns false for a name seen before, which skips the service call.
            if (_createdQueues.Add(name))
                await queue.CreateIfNotExistsAsync();
            return queue;
        }
    }
}
