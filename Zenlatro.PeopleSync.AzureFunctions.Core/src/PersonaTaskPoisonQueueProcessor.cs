/*
 * Takes a failed persona-task message, finds the tenant's queue names through a configuration
 * cached for the process, and puts the unchanged message text back on the tenant's persona task
 * queue with a visibility delay of 1. The message is parsed only to read its tenant id; the queued
 * payload is the raw input string, not a re-serialized object. The configuration is built once for
 * each DNS name and environment pair under a lock, and later calls reuse it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Portal.Common.Entities;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Common.Enums.PeopleSync;
using System.Threading;
using System.Collections.Concurrent;

namespace Zenlatro.PeopleSync.AzureFunctions.Core
{
    public static class PersonaTaskPoisonQueueProcessor
    {
   
      
        static readonly string PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
        static readonly string ZenlatroConnection = Environment.GetEnvironmentVariable("ZenlatroConnection") ?? string.Empty;
        /// <summary>
        /// A non-empty portal connection string selects cloud hosting, which makes
        /// GetEnvironmentConfig pass that string to ConfigGenerator instead of ZenlatroConnection.
        /// </summary>
        static readonly bool IsCloudHosted = !string.IsNullOrEmpty(PortalConnectionString);
        /// <summary>
        /// Read once when the class is first used; a non-numeric value makes int.Parse throw and
        /// type initialization fail.
        /// </summary>
        static readonly int MaxSearchIndexCount = int.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");
        static readonly string Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
        static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
        static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";
      

        static readonly object Lock = new object();
        /// <summary>
        /// Keyed by DnsName and EnvironmentName, which are fixed for the process, so it holds at
        /// most one entry.
        /// </summary>
        static readonly Dictionary<string, PeopleSyncConfigManager> _envConfigs = new Dictionary<string, PeopleSyncConfigManager>();

        /// <summary>
        /// Double-checked creation: the unlocked ContainsKey lets later calls skip the lock, and
        /// the repeat check inside the lock keeps two first callers from both calling Add, which
        /// throws on a duplicate key. With DNSName and EnvironmentName unset the key is "local-".
        /// </summary>
        static PeopleSyncConfigManager GetEnvironmentConfig(ILogger log)
        {
            var dictionaryKey = DnsName + "-" + EnvironmentName;
            if (!_envConfigs.ContainsKey(dictionaryKey))
            {
                lock (Lock)
                {
                    if (!_envConfigs.ContainsKey(dictionaryKey))
                    {
                        _envConfigs.Add(dictionaryKey,
                                new PeopleSyncConfigManager(
                                    new ConfigGenerator(IsCloudHosted, IsCloudHosted ? PortalConnectionString : ZenlatroConnection, MaxSearchIndexCount, DnsName, EnvironmentName).Configuration,
                                    DnsName,
                                    EnvironmentName, MaxSearchIndexCount, log)
                            );
                    }
                }
            }
            return _envConfigs[dictionaryKey];
        }


        public static void Run(string myQueueItem, ILogger log)
        {


            var request = JsonConvert.DeserializeObject<QueueData>(myQueueItem);

            var config = GetEnvironmentConfig(log);

            var tenantConfig = config.GetTenantConfig(request.TenantId,true);
            
            var queues = new QueueNames(Region, tenantConfig.PeopleSyncPersonaQueue);

            // Each invocation gets a fresh RequestId, so its log lines can be grouped.
            using (log.BeginScope(new Dictionary<string, object> { ["QueueTrigger"] = queues.SyncQueueName, ["TenantId"] = request.TenantId, ["RequestId"] = Guid.NewGuid().ToString() }))
            {
                var _visibilityDelay = 1;
                log.LogInformation($"Request moved to {tenantConfig.PeopleSyncPersonaQueue} queue from Poison queue : ({tenantConfig?.TenantId} - {tenantConfig?.CurrentRequestId}) - {DnsName} - {EnvironmentName}");

                // The original message is re-sent whole, so its persona settings, stage and
                // continuation token carry over and processing resumes where it failed.
                Enqueue(config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, myQueueItem, queues.SyncPersonaTaskQueueName, _visibilityDelay);
            }


        }

        /// <summary>
        /// Creates a new queue manager on every call; nothing is kept between messages.
        /// </summary>
        static void Enqueue(string connection, string message, string queueName, int visibilityDelay = 0)
        {
            var queue = new QueueManager(connection, queueName);
            queue.AddQueueMessage(message, visibilityDelay);
        }

    }

}
