/*
 * Wraps one Azure Storage queue behind IPeopleQueue, using the connection string and queue name
 * from the sync request, with blocking calls to get and add messages.
 */
using System;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    public class CloudQueueAction : IPeopleQueue
    {
        private readonly CloudQueue _queue;
        private readonly SyncRequest _syncRequest;
        public CloudQueueAction(SyncRequest configuration)
        {
            _syncRequest = configuration;
            // The connection string is parsed and the queue reference is resolved once, here; this
            // does not create the queue.
            var queueClient = CloudStorageAccount.Parse(_syncRequest.AzureStorageConnectionString).CreateCloudQueueClient();
            _queue = queueClient.GetQueueReference(_syncRequest.QueueName);
        }
        public dynamic GetMessage()
        {
            // The received message stays hidden from other readers for the configured number of
            // minutes, and becomes visible again if it is not deleted in that time.
            return _queue.GetMessageAsync(TimeSpan.FromMinutes(_syncRequest.QueueItemVisibilityTimeoutInMin), null, null).Result;
        }

        public void AddMessage(string message)
        {
            _queue.AddMessageAsync(new CloudQueueMessage(message)).GetAwaiter().GetResult();
        }

        public void DeleteMessage(dynamic message)
        {
            // Expects the message object returned by GetMessage.
            _queue.DeleteMessageAsync(message);
        }
    }
}
