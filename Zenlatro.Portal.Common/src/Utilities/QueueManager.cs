using Zenlatro.Common.Utilities;
using Zenlatro.Portal.Common.Interfaces;
using Azure.Identity;
using Azure.Storage.Queues;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Portal.Common.Utilities
{
    /// <summary>
    /// Class to manage Queue operations 
    /// </summary>
    public class QueueManager : IQueueManager
    {
        /// <summary>
        /// Queue used for this instance
        /// </summary>
        private readonly QueueClient _queue;
        private readonly bool _storageAccountLocalAuthDisabled;

        /// <summary>
        /// Manager class constructor
        /// </summary>
        /// <param name="ConnectionString">Queue Connection String</param>
        /// <param name="QueueName">Queue name</param>
        public QueueManager(string ConnectionString, string QueueName)
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new ArgumentNullException(nameof(ConnectionString), "Connection can't be empty");
            }

            if (string.IsNullOrEmpty(QueueName))
            {
                throw new ArgumentNullException(nameof(QueueName), "Queue Name can't be empty");
            }
            // Local auth is treated as disabled when the connection string has no AccountKey. In
            // that case the queue URI is built from AccountName and EndpointSuffix, and
            // DefaultAzureCredential is used.
            _storageAccountLocalAuthDisabled = !CommonUtility.TryGetValueByKey(ConnectionString, ';', "AccountKey", out _);
            if (!_storageAccountLocalAuthDisabled)
            {
                // Messages are Base64-encoded. Consumers must use the same encoding, or they will
                // read the encoded text instead of the original message.
                _queue = new QueueClient(ConnectionString, QueueName, new QueueClientOptions(QueueClientOptions.ServiceVersion.V2025_01_05) { MessageEncoding = QueueMessageEncoding.Base64 });
            }
            else
            {
                var connectionStringParts = Utility.ParseConnectionString(ConnectionString);
                // Both keys must be present, or the indexer throws.
                string accountName = connectionStringParts["AccountName"];
                string endpointSufix = connectionStringParts["EndpointSuffix"];
                Uri queueUri = new($"https://{accountName}.queue.{endpointSufix}/{QueueName}");
                var credential = new DefaultAzureCredential();
                _queue = new QueueClient(queueUri, credential, new QueueClientOptions(QueueClientOptions.ServiceVersion.V2025_01_05) { MessageEncoding = QueueMessageEncoding.Base64 });
            }
            // Makes a network call from the constructor; missing permissions surface here as an
            // exception.
            _queue.CreateIfNotExists();
        }

        /// <summary>
        /// Api to insert a object in Queue
        /// </summary>
        /// <typeparam name="T">Polymorphic type parameter</typeparam>
        /// <param name="entity">Queue Entity to be inserted</param>
        /// <param name="VisibilityDelayInMin">Visibility delay in min if required</param>
        public void InsertEntity<T>(T entity, int VisibilityDelayInMin = 0) where T : new()
        {
            this.AddQueueMessage(JsonConvert.SerializeObject(entity), VisibilityDelayInMin);
        }

        /// <summary>
        /// Api to insert a message in Queue
        /// </summary>
        /// <param name="message">Queue message to be inserted</param>
        /// <param name="VisibilityDelayInMin">Visibility delay in min if required</param>
        /// <returns></returns>
        public void AddQueueMessage(string message, int VisibilityDelayInMin = 0)
        {
            // The delay is the time before the message becomes visible, given in minutes. Zero
            // makes it visible at once.
            _queue.SendMessage(message, TimeSpan.FromMinutes(VisibilityDelayInMin));
        }

        /// <summary>
        /// Api to insert a object in Queue, visible at once
        /// </summary>
        /// <param name="entity">Queue Entity to be inserted</param>
        public async Task Enqueue<T>(T entity)
        {
            await _queue.SendMessageAsync(JsonConvert.SerializeObject(entity));
        }

        /// <summary>
        /// Api to insert a object in Queue with visibility delay in milliseconds
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity">Queue Entity to be inserted</param>
        /// <param name="VisibilityDelayInMs">Visibility delay in ms</param>
        /// <returns></returns>
        public void InsertEntityWithVisibilityDelay<T>(T entity, int VisibilityDelayInMs) where T : new()
        {
            this.AddQueueMessageWithVisibilityDelay(JsonConvert.SerializeObject(entity), VisibilityDelayInMs);
        }

        /// <summary>
        /// Api to insert a message in Queue with visibility delay in milliseconds
        /// </summary>
        /// <param name="message">Queue message to be inserted</param>
        /// <param name="VisibilityDelayInMs">Visibility delay in ms if required</param>
        /// <returns></returns>
        public void AddQueueMessageWithVisibilityDelay(string message, int VisibilityDelayInMs)
        {
            // Same as AddQueueMessage, but the delay is given in milliseconds.
            _queue.SendMessage(messageText: message, visibilityTimeout: TimeSpan.FromMilliseconds(VisibilityDelayInMs));
        }
    }
}
