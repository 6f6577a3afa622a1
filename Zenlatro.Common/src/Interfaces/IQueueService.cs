using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Upgrade;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Queue Service
    /// </summary>
    public interface IQueueService
    {
        /// <summary>
        /// To Queue Message
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        object ToQueueMessage(string json);

        /// <summary>
        /// Get Message
        /// </summary>
        /// <param name="queueName"></param>
        /// <returns></returns>
        Task<object> GetMessageAsync(string queueName);

        /// <summary>
        /// Get Messages
        /// </summary>
        /// <param name="queueName"></param>
        /// <param name="limit">the maximum number of messages to retrieve</param>
        /// <param name="visibilityTimeout"></param>
        /// <returns></returns>
        Task<IEnumerable<object>> GetMessagesAsync(string queueName, int limit, TimeSpan? visibilityTimeout);

        /// <summary>
        /// Add Message
        /// </summary>
        /// <param name="queueName"></param>
        /// <param name="messageText"></param>
        /// <returns></returns>
        Task AddMessageAsync(string queueName, string messageText);

        /// <summary>
        /// Adds a message with an optional time to live and an optional visibility delay.
        /// </summary>
        Task AddMessageAsync(string queueName, string messageText, TimeSpan? timeToLive, TimeSpan? visibilityDelay, object queueOptions = null);

        /// <summary>
        /// Same as the overload above, but sends to the storage account named by the given
        /// connection string.
        /// </summary>
        Task AddMessageAsync(string storageAccountConnString, string queueName, string message, System.TimeSpan? timeToLive, System.TimeSpan? visibilityDelay, object queueOptions = null);

        /// <summary>
        /// Delete Message
        /// </summary>
        /// <param name="queueName"></param>
        /// <param name="queueMessage"></param>
        /// <returns></returns>
        Task DeleteMessageAsync(string queueName, object queueMessage);

        /// <summary>
        /// Get count of messages
        /// </summary>
        /// <param name="queueName"></param>
        /// <returns></returns>
        Task<int> GetMessageCount(string queueName);

        /// <summary>
        /// Reads up to limit messages without taking them off the queue.
        /// </summary>
        Task<IEnumerable<object>> PeekMessagesAsync(string queueName, int limit);

        /// <summary>
        /// Moves a message from the poison queue back to the working queue.
        /// </summary>
        Task RetryPoisonMessageAsync(string poisonQueueName, string workingQueueName, object queueMessage);

        /// <summary>
        /// Upgrades queue assets, acting as the given user.
        /// </summary>
        Task Upgrade(UpgradeAsset asset, IdName user);
    }
}
