/*
 * Takes a message that was moved to a poison queue, deserializes it into QueueData, and puts it
 * back on the tenant's sync task queue. Run gets a cached PeopleSyncConfigManager through
 * GetEnvironmentConfig and looks up the tenant's configuration to derive the queue names. It then
 * hands the request to Enqueue with a visibility delay of 1. All configuration fields are read
 * from environment variables once, when the class is first used, and are shared by every
 * invocation in the process.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

namespace Zenlatro.PeopleSync.AzureFunctions.Core
{
    public static class PeopleSyncTaskPoisonQueueProcessor
    {
        private static readonly string PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
        private static readonly string ZenlatroConnection = Environment.GetEnvironmentVariable("ZenlatroConnection") ?? string.Empty;
        private static readonly bool IsCloudHosted = !string.IsNullOrEmpty(PortalConnectionString);
        /// <summary>
        /// Falls back to 6 when MaxSearchIndexCount is unset. A non-numeric value makes int.Parse
        /// throw during static initialization, and every later use of the class then fails with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly int MaxSearchIndexCount = int.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");
        private static readonly string Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
        private static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
        private static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, PeopleSyncConfigManager> _envConfigs = new Dictionary<string, PeopleSyncConfigManager>();
        /// <summary>
        /// Cloud hosting is detected purely by a non-empty PortalConnectionString; otherwise the
        /// local ZenlatroConnection is used.
        /// </summary>
        private static ConfigurationSettings _config = new ConfigGenerator(IsCloudHosted, IsCloudHosted ? PortalConnectionString : ZenlatroConnection, MaxSearchIndexCount, DnsName, EnvironmentName).Configuration;

        /// <summary>
        /// Builds the manager on first use and checks again under Lock, so concurrent first calls
        /// add the key only once. The ILogger of that first call is the one given to the new
        /// manager. Example key: with DNSName unset and EnvironmentName "dev", the key is
        /// "local-dev".
        /// </summary>
        private static PeopleSyncConfigManager GetEnvironmentConfig(ILogger log)
        {
            var key = $"{DnsName}-{EnvironmentName}";
            if (!_envConfigs.ContainsKey(key))
            {
                lock (Lock)
                {
                    if (!_envConfigs.ContainsKey(key))
                    {
                        _envConfigs.Add(key, new PeopleSyncConfigManager(_config, DnsName, EnvironmentName, MaxSearchIndexCount, log));
                    }
                }
            }

            return _envConfigs[key];
        }

        public static void Run(string myQueueItem, ILogger log)
        {
            var request = JsonConvert.DeserializeObject<QueueData>(myQueueItem);
            var config = GetEnvironmentConfig(log);
            var tenantConfig = config.GetTenantConfig(request.TenantId);
            var queues = new Zenlatro.Portal.Common.Entities.QueueNames(Region, tenantConfig.PeopleSyncQueue);

            // RequestId is a new GUID for each invocation, so it identifies this run and not the
            // original request.
            using (log.BeginScope(new Dictionary<string, object> { ["QueueTrigger"] = queues.SyncQueueName, ["TenantId"] = request.TenantId, ["RequestId"] = Guid.NewGuid().ToString() }))
            {
                int visibilityDelay = 1;
                log.LogInformation($"Request moved to {tenantConfig.PeopleSyncQueue} queue from Poison queue : ({tenantConfig?.TenantId} - {tenantConfig?.CurrentRequestId}) - {DnsName} - {EnvironmentName}");
                Enqueue(config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, request, queues.SyncTaskQueueName, visibilityDelay);
            }
        }
        /// <summary>
        /// Opens a QueueManager for the named queue on each call and inserts the request with the
        /// given visibility delay, which defaults to 0.
        /// </summary>
        private static void Enqueue(string connection, dynamic request, string queueName, int visibilityDelay = 0)
        {
            var manager = new QueueManager(connection, queueName);
            manager.InsertEntity(request, visibilityDelay);
        }
    }
}
