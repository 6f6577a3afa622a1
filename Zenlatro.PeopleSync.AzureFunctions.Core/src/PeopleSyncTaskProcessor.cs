/*
 * Handles one people-sync task message: decodes it from Base64 when needed, deserializes it into
 * QueueData, and dispatches on QueueType to group sync, user sync, group soft delete, membership
 * soft delete or user delete. Every branch gets a per-request manager from the cached
 * PeopleSyncConfigManager, which also holds a Microsoft Graph availability flag shared by later
 * messages in the process. Soft deletes run in time-bounded batches driven by a continuation
 * token. Unfinished work, and the membership delete that follows a group delete, are put back on
 * the tenant's sync task queue. Failures are logged in full and rethrown as a plain Exception, so
 * the invocation fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.AzureFunctions.Core
{
    /// <summary>
    /// People Sync process orchestration
    /// </summary>
    public static class PeopleSyncTaskProcessor
    {
        private static readonly string PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
        private static readonly string ZenlatroConnection = Environment.GetEnvironmentVariable("ZenlatroConnection") ?? string.Empty;
        private static readonly bool IsCloudHosted = !string.IsNullOrEmpty(PortalConnectionString);
        private static readonly int MaxSearchIndexCount = int.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");
        private static readonly string Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
        private static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
        private static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";
        private static readonly EmailSettings EmailSetting = JsonConvert.DeserializeObject<EmailSettings>(Environment.GetEnvironmentVariable("EmailSettings"));
        /// <summary>
        /// CosmosDbTTLInMinutes is converted to seconds, so the default of 60 minutes gives 60 * 60
        /// = 3600. This value is passed to the sync manager's ProcessGroup and ProcessUser.
        /// </summary>
        private static readonly int CosmosDbTTLInSecs = Convert.ToInt32(Environment.GetEnvironmentVariable("CosmosDbTTLInMinutes") ?? "60")*60;
        private static readonly object Lock = new object();
        private static EmailManager _mail;
        /// <summary>
        /// The key is built from DnsName and EnvironmentName, which are both fixed for the process,
        /// so this cache holds at most one manager.
        /// </summary>
        private static readonly Dictionary<string, PeopleSyncConfigManager> _envConfigs = new Dictionary<string, PeopleSyncConfigManager>();
        private static readonly ConfigurationSettings _config = new ConfigGenerator(IsCloudHosted, IsCloudHosted ? PortalConnectionString : ZenlatroConnection, MaxSearchIndexCount, DnsName, EnvironmentName).Configuration;

        /// <summary>
        /// Static field initializers run before this constructor body, so EmailSetting is already
        /// parsed when _mail is built.
        /// </summary>
        static PeopleSyncTaskProcessor()
        {
            _mail = new EmailManager(EmailSetting);
        }
        /// <summary>
        /// Creates the manager on first use, with a second check under Lock so concurrent first
        /// calls add it once. The cached instance, including its Graph availability state, is then
        /// reused by every later message.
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

        /// <summary>
        /// Drops the cached manager so the next GetEnvironmentConfig call builds a new one from
        /// _config. This discards any state held on the old one, such as the Graph availability
        /// flag and retry time set by ProcessUser.
        /// </summary>
        public static void RemoveEnvironmentConfig()
        {
            var key = $"{DnsName}-{EnvironmentName}";
            if (_envConfigs.ContainsKey(key))
            {
                lock (Lock)
                {
                    if (_envConfigs.ContainsKey(key))
                    {
                        _envConfigs.Remove(key);
                    }
                }
            }
        }
        /// <summary>
        /// Processes the People Sync task.
        /// </summary>
        /// <param name="myQueueItem">My queue item.</param>
        /// <param name="log">The log.</param>
        /// <returns>A Task.</returns>
        public static async Task Run(string myQueueItem, ILogger log)
        {
            // Messages may arrive as plain JSON or Base64-encoded. Only strings that
            // Utility.IsBase64String accepts are decoded before deserialization.
            if (Utility.IsBase64String(myQueueItem))
            {
                myQueueItem = Utility.DecodeBase64QueueMessage(myQueueItem);
                log.LogInformation("Decoded Base64 Message and Start Processing:" + myQueueItem);
            }

            var request = JsonConvert.DeserializeObject<QueueData>(myQueueItem);

            var config = GetEnvironmentConfig(log);
            var tenantConfiguration = config.GetTenantConfig(request.TenantId);
            // Region plus the tenant's PeopleSyncQueue gives the queue names. SyncQueueName labels
            // the log scope, and SyncTaskQueueName is where follow-up messages are enqueued.
            var queues = new Zenlatro.Portal.Common.Entities.QueueNames(Region, tenantConfiguration.PeopleSyncQueue);

            // RequestId is a fresh GUID for each invocation and is not taken from the message.
            using (log.BeginScope(new Dictionary<string, object> { ["QueueTrigger"] = queues.SyncQueueName, ["TenantId"] = request.TenantId, ["RequestId"] = Guid.NewGuid().ToString() }))
            {
                switch (request.QueueType)
                {
                    case QueueType.GROUP_ADD_UPDATE:
                        request = await ProcessGroup(request, config, log);
                        break;
                    case QueueType.GROUP_DELETE:
                        // The helper returns the request on every path that does not throw, so
                        // this always enqueues. If a token remains, the message stays GROUP_DELETE
                        // and resumes; if none remains, its type has been switched to
                        // USERGROUP_DELETE to start the membership delete.
                        request = await MarkGroupAsSoftDeleteWithContinuation(request, config, log);
                        if (request != null)
                        {
                            Enqueue(config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, request, queues.SyncTaskQueueName);
                        }
                        break;
                    case QueueType.USERGROUP_DELETE:
                        // A non-null result carries an unfinished continuation token and is
                        // requeued so the next message resumes the membership delete.
                        request = await MarkUserGroupAsSoftDeleteWithContinuation(request, config, log);
                        if (request != null)
                        {
                            Enqueue(config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, request, queues.SyncTaskQueueName);
                        }
                        break;
                    case QueueType.USER_ADD_UPDATE:
                        // Graph back-off: when ProcessUser hits a 429 or 503, it marks Graph
                        // unavailable until two minutes later. Example: a failure at 10:00 sets
                        // the retry time to 10:02. A message at 10:01 is requeued with delay 2 and
                        // skipped, while one at 10:03 clears the flag and is processed.
                        if (!config.IsMicrosoftGraphServiceAvailable)
                        {
                            if (config.MicrosoftGraphRetryAfter < DateTime.Now)
                            {
                                config.IsMicrosoftGraphServiceAvailable = true;
                            }
                            else
                            {
                                log.LogInformation("User message not processed due to Microsoft Graph service unavailable for tenant : " + request.TenantId + " and title : " + request.Title);
                                Enqueue(config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, request, queues.SyncTaskQueueName, 2);
                                // Leaves the switch without calling ProcessUser; the requeued copy
                                // is what gets processed later.
                                break;
                            }
                        }

                        request = await ProcessUser(request, config, log);

                        break;
                    case QueueType.USER_DELETE:
                        // The returned value is not used here, and no message is requeued for user
                        // deletes.
                        request = await ProcessUserDelete(request, config, log);
                        break;
                    default:
                        // Unknown queue types fail the invocation instead of being dropped.
                        throw new Exception($"Invalid Queue Type \"{request.QueueType}\".");
                }
            }
        }

        private static async Task<QueueData> ProcessGroup(QueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Process Group started for tenant id = " + request.TenantId + "; title = " + request.Title);

            try
            {
                // Resolves the per-request sync manager, then awaits its group processing with the
                // TTL in seconds.
                await (await config.GetPeopleSyncManager(request, Region, EnvironmentName)).ProcessGroup(request, CosmosDbTTLInSecs);
            }
            catch (Exception ex)
            {
                // The full exception is logged here because the rethrown Exception carries only
                // ex.Message and no inner exception.
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception($"Process Group failed for tenant id = {request.TenantId}; title = {request.Title}. \"Exception: {ex.Message}\"");
            }

            log.LogInformation("Group Sync process finished for : " + request.RowKey);
            return request;
        }

        private static async Task<QueueData> ProcessUser(QueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("User Sync process started for tenant id = " + request.TenantId + "; title = " + request.Title);
            try
            {
                await (await config.GetPeopleSyncManager(request, Region, EnvironmentName)).ProcessUser(request, CosmosDbTTLInSecs);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests || ex.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex.Message} - {ex.InnerException}");
                config.IsMicrosoftGraphServiceAvailable = false;
                // Uses local time, which matches the DateTime.Now comparison in Run.
                config.MicrosoftGraphRetryAfter = DateTime.Now.AddMinutes(2);
                throw new Exception($"Process User failed for tenant id = {request.TenantId}; title = {request.Title}. \"Exception: {ex.Message}\"");
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception($"Process User failed for tenant id = {request.TenantId}; title = {request.Title}. \"Exception: {ex.Message}\"");
            }

            log.LogInformation("User Sync process finished for : " + request.RowKey);
            return request;
        }

        /// <summary>
        /// Soft-deletes the group's rows in "groups" in batches, matching the ObjectId field
        /// against request.ObjectId and resuming from request.ContinuationToken. It loops while a
        /// token remains and the elapsed time is at most 5 minutes. If time runs out, the token
        /// stays on the request so the requeued message continues where this one stopped.
        /// </summary>
        private static async Task<QueueData> MarkGroupAsSoftDeleteWithContinuation(QueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Mark Group as Soft Delete process started for tenant id = " + request.TenantId + "; title = " + request.Title);
            try
            {
                var continuation = string.Empty;
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();
                // The do-while always makes at least one call, and that first call uses whatever
                // token the message carried, empty or not.
                do
                {
                    continuation = await psManager.MarkEntityAsSoftDeleteWithContinuation(_config.EnvironmentConfiguration.StorageConfiguration.Fields.ObjectId, request.ObjectId, "groups", request.ContinuationToken);
                    request.ContinuationToken = continuation;
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5); //durable azure function max execution time    
                stopWatch.Stop();

                // An empty token means all matching group rows are marked, so the same message
                // becomes the membership delete that Run then enqueues.
                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    request.QueueType = QueueType.USERGROUP_DELETE;
                    log.LogInformation("Mark Group as Soft Delete process completed for tenant id = " + request.TenantId + "; title = " + request.Title);
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception($"Mark Group as Soft Delete failed for tenant id = {request.TenantId}; title = {request.Title}. \"Exception: {ex.Message}\"");
            }

            log.LogInformation("Mark Group as Soft Delete process finished for : " + request.Title);
            return request;
        }

        /// <summary>
        /// Uses the same batching as the group delete, but over "usergroups" matched on the GroupId
        /// field against request.ObjectId, so the group's memberships are marked. Returns null when
        /// the token is exhausted, which tells Run not to enqueue anything; otherwise it returns
        /// the request with its token for another pass.
        /// </summary>
        private static async Task<QueueData> MarkUserGroupAsSoftDeleteWithContinuation(QueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Mark UserGroup as Soft Delete process started for tenant id = " + request.TenantId + "; title = " + request.Title);
            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();
                var continuation = string.Empty;
                do
                {
                    continuation = await psManager.MarkEntityAsSoftDeleteWithContinuation(_config.EnvironmentConfiguration.StorageConfiguration.Fields.GroupId, request.ObjectId, "usergroups", request.ContinuationToken);
                    request.ContinuationToken = continuation;
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5); //durable azure function max execution time
                stopWatch.Stop();
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception($"Mark UserGroup as Soft Delete failed for tenant id = {request.TenantId}; title = {request.Title}. \"Exception: {ex.Message}\"");
            }

            if (string.IsNullOrEmpty(request.ContinuationToken))
            {
                log.LogInformation("Mark UserGroup as Soft Delete process finished for tenant id = " + request.TenantId + "; title = " + request.Title);
                return null;
            }
            else
            {
                return request;
            }
        }

        /// <summary>
        /// Only resolves the sync manager, so failures in getting it are wrapped and rethrown. The
        /// result is null when the request has no continuation token and the unchanged request
        /// otherwise.
        /// </summary>
        private static async Task<QueueData> ProcessUserDelete(QueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("User Delete process started for tenant id = " + request.TenantId + "; title = " + request.Title);
            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception($"User Delete process failed for tenant id = {request.TenantId}; title = {request.Title}. \"Exception: {ex.Message}\"");
            }
            if (string.IsNullOrEmpty(request.ContinuationToken))
            {
                log.LogInformation("User Delete process finished for tenant id = " + request.TenantId + "; title = " + request.Title);
                return null;
            }
            else
            {
                return request;
            }
        }

        /// <summary>
        /// Creates a QueueManager on each call and inserts the request with the given visibility
        /// delay. Run uses the default of 0 for continuations and 2 for Graph back-off requeues.
        /// </summary>
        private static void Enqueue(string connection, dynamic request, string queueName, int visibilityDelay = 0)
        {
            var manager = new QueueManager(connection, queueName);

            manager.InsertEntity(request, visibilityDelay);
        }
    }
}
