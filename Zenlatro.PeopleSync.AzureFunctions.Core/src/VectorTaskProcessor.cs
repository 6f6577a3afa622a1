/*
 * Handles queued vector tasks: Run throttles concurrent messages with a process-wide semaphore,
 * deserializes the QueueData, resolves the tenant's vector queue name and opens a logging scope,
 * then ProcessUserVectorMessage merges vector data for the user through a PeopleSyncManager. The
 * PeopleSyncConfigManager is built on first use and cached in a static dictionary under the
 * "<DNSName>-<EnvironmentName>" key; RemoveEnvironmentConfig drops it so the next message rebuilds
 * it. A failure is logged in full and rethrown as a new exception naming the tenant and object
 * ids.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core
{
    public static class VectorTaskProcessor
    {
        private static readonly string PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
        private static readonly string ZenlatroConnection = Environment.GetEnvironmentVariable("ZenlatroConnection") ?? string.Empty;
        /// <summary>
        /// Cloud hosting is inferred from a non-empty PortalConnectionString; it decides which
        /// connection string the config generator receives.
        /// </summary>
        private static readonly bool IsCloudHosted = !String.IsNullOrEmpty(PortalConnectionString);
        /// <summary>
        /// Defaults to 6 when unset; a non-numeric value makes Int32.Parse throw during type
        /// initialization.
        /// </summary>
        private static readonly int MaxSearchIndexCount = Int32.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");
        private static readonly string Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
        private static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
        private static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";

        private static readonly object Lock = new object();
        /// <summary>
        /// Guarded by Lock for additions and removals; only one key is ever used, so it holds at
        /// most one entry.
        /// </summary>
        private static readonly Dictionary<string, PeopleSyncConfigManager> _envConfigs = new Dictionary<string, PeopleSyncConfigManager>();

        /// ---------------------------------------------------
        /// <summary>
        /// Gets the environment configuration.
        /// </summary>
        /// <param name="log">The logger</param>
        /// <returns>The tenant configuration manager instance.</returns>
        /// ----------------------------------------------------
        private static PeopleSyncConfigManager GetEnvironmentConfig(ILogger log)
        {
            // Both parts are fixed per process, e.g. DNSName unset and EnvironmentName "prod" give
            // "local-prod".
            var envName = $"{DnsName}-{EnvironmentName}";
            if (!_envConfigs.ContainsKey(envName))
            {
                lock (Lock)
                {
                    // Re-checked inside the lock so two threads that both saw the key missing do
                    // not both build and Add, which would throw on the duplicate key.
                    if (!_envConfigs.ContainsKey(envName))
                    {
                        // The generated configuration, plus the same DNS, environment and
                        // index-count values, seeds the manager.
                        _envConfigs.Add(envName, new PeopleSyncConfigManager(new ConfigGenerator(IsCloudHosted, IsCloudHosted ? PortalConnectionString : ZenlatroConnection, MaxSearchIndexCount, DnsName, EnvironmentName).Configuration, DnsName, EnvironmentName, MaxSearchIndexCount, log));
                    }

                }

            }
            return _envConfigs[envName];
        }
        /// ---------------------------------------------------
        /// <summary>
        /// Remove environment configuration.
        /// </summary>
        /// ----------------------------------------------------
        public static void RemoveEnvironmentConfig()
        {
            var envName = $"{DnsName}-{EnvironmentName}";
            if (_envConfigs.ContainsKey(envName))
            {
                lock (Lock)
                {
                    // After removal, the next GetEnvironmentConfig call builds a fresh manager.
                    if (_envConfigs.ContainsKey(envName))
                    {
                        _envConfigs.Remove(envName);
                    }

                }

            }
        }

		/// <summary>
		/// Initial count from VectorProcessCount, default 1, so at most that many Run calls process
		/// messages at once in this process.
		/// </summary>
		private static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(String.IsNullOrEmpty(Environment.GetEnvironmentVariable("VectorProcessCount"))?1:Convert.ToInt32(Environment.GetEnvironmentVariable("VectorProcessCount")));
		public static async Task Run(string myQueueItem, ILogger log)
        {
			// Waits for a free slot; the finally block returns it even when processing throws.
			await semaphoreSlim.WaitAsync();
			try
			{
				QueueData request = JsonConvert.DeserializeObject<QueueData>(myQueueItem);
				TenantConfig tenantConfiguration = GetEnvironmentConfig(log).GetTenantConfig(request.TenantId, true);
				// The vector queue name comes from the tenant configuration; here it is used only
				// to label the logging scope.
				QueueNames queues = new QueueNames(Region, null, tenantConfiguration.VectorQueue);
				// Every log entry written during processing carries the queue name, tenant id and
				// a fresh request id for this message.
				using (log.BeginScope(new Dictionary<string, object>()
				{
					{"QueueTrigger", queues.VectorTaskQueueName}, {"TenantId", request.TenantId},{ "RequestId", Guid.NewGuid().ToString() }
				}))
				{
					await ProcessUserVectorMessage(request, log, queues);
				}
			}
			finally { semaphoreSlim.Release(); }
        }
        /// ---------------------------------------------------
        /// <summary>
        /// Processes the specified message.
        /// </summary>
        /// <param name="request">The queue entry.</param>
        /// <param name="log">log object for logging</param>
        /// <param name="queues">The queues.</param>
        /// ----------------------------------------------------
        private async static System.Threading.Tasks.Task ProcessUserVectorMessage(QueueData request, ILogger log, QueueNames queues
			)
		{
			log.LogInformation($"ProcessUserVectorMessage: Process User Vector Message for tenant id = {request.TenantId}; Object Id = {request.ObjectId} is started");

			try
			{
				var pm = GetEnvironmentConfig(log);
				TenantConfig tenantConfiguration = pm.GetTenantConfig(request.TenantId, false);

				// The manager is resolved for this request, region and environment before the
				// merge runs.
				var peopleSyncManager = await pm.GetPeopleSyncManager(request, Region, EnvironmentName);

				await peopleSyncManager.MergeVectorDataForUser(request);
			}
			catch (Exception e)
			{
                log.LogError($"Exception:Type-{e.GetType()} - {e}");
                // The thrown exception carries the ids and the original message text; the full
                // exception details appear only in the log entry above.
                throw new Exception($"Process User Vector Message failed for tenant id = {request.TenantId}; Object Id = {request.ObjectId}. \"Exception: {e.Message}\"");
			}

			// Reached only when the merge completed without throwing.
			log.LogInformation($"ProcessUserVectorMessage: Process User Vector Message for tenant id = {request.TenantId}; Object Id = {request.ObjectId} is completed");
		}
	}
}
