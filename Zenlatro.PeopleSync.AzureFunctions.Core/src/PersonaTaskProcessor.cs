/*
 * Runs a persona update for a tenant as a chain of queue messages that move through three stages:
 * detach the persona from all users, attach it to all users, then remove personas marked as
 * deleted. Run reads the stage from the message, lets the matching worker process batches for
 * about five minutes, and re-enqueues the same settings object. The message stays on the same
 * stage while a continuation token remains and moves to the next stage once the token is empty.
 * After the removal stage finishes, the settings are saved as completed and no further message is
 * queued. A semaphore limits concurrent Run calls in the process, and Run and the workers share
 * one configuration cache.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.Portal.Common.Entities;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Common.Enums.PeopleSync;
using System.Threading;
using System.Collections.Concurrent;

namespace Zenlatro.PeopleSync.AzureFunctions.Core
{
    public static class PersonaTaskProcessor
    {
       

        static readonly string PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
        static readonly string ZenlatroConnection = Environment.GetEnvironmentVariable("ZenlatroConnection") ?? string.Empty;
        static readonly bool IsCloudHosted = !string.IsNullOrEmpty(PortalConnectionString);
        static readonly int MaxSearchIndexCount = int.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");
        static readonly string Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
        static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
        static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";
        /// <summary>
        /// Run compares the delivery count with this value to decide when a failure is final; the
        /// default is 5.
        /// </summary>
        static readonly int MaxDequeueCount = int.Parse(Environment.GetEnvironmentVariable("MaxDequeueCount") ?? "5");
        /// <summary>
        /// Read in minutes and converted to seconds: the default of 60 gives 3600, which is passed
        /// to the removal step.
        /// </summary>
        static readonly int CosmosDbTTLInSecs = int.Parse(Environment.GetEnvironmentVariable("CosmosDbTTLInMinutes") ?? "60")*60;

        static readonly object Lock = new object();
 
        /// <summary>
        /// Keyed by DnsName and EnvironmentName, which are fixed for the process, so at most one
        /// configuration is cached; Run and all three workers share it.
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

 
        /// <summary>
        /// Drops the cached configuration, so the next GetEnvironmentConfig call builds a fresh one
        /// through ConfigGenerator.
        /// </summary>
        public static void RemoveEnvironmentConfig()
        {
            var dictionaryKey = DnsName + "-" + EnvironmentName;
            if (_envConfigs.ContainsKey(dictionaryKey))
            {
                lock (Lock)
                {
                    if (_envConfigs.ContainsKey(dictionaryKey))
                    {
                        _envConfigs.Remove(dictionaryKey);
                    }
                }
            }
        }

        /// <summary>
        /// Caps concurrent Run calls in this process at PersonaProcessCount, or at one when the
        /// variable is unset or empty; extra calls wait in WaitAsync.
        /// </summary>
        static SemaphoreSlim semaphoreSlim = new SemaphoreSlim(
            String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PersonaProcessCount"))
            ? 1
            : Convert.ToInt32(Environment.GetEnvironmentVariable("PersonaProcessCount"))
          );

        public static async Task Run(string myQueueItem, ILogger log, int dequeueCount)
        {
            // The semaphore is taken before parsing, so every exit path below must release it
            // exactly once: the first catch releases it on a parse or configuration failure before
            // rethrowing, and the finally covers everything after that.
            await semaphoreSlim.WaitAsync();

            QueueData request;
            PeopleSyncConfigManager config;
            try
            {
                // Parsed as QueueData only for the tenant id, stage and row key; each stage parses
                // the same text again as PersonaSettings to get the full settings.
                request = JsonConvert.DeserializeObject<QueueData>(myQueueItem);

                config = GetEnvironmentConfig(log);
            }
            catch
            {
                semaphoreSlim.Release();
                throw;
            }

            try
            {
               
                var tenantConfig = config.GetTenantConfig(request.TenantId,true);
                var queues = new QueueNames(Region, tenantConfig.PeopleSyncPersonaQueue);
                using (log.BeginScope(new Dictionary<string, object> { ["QueueTrigger"] = queues.SyncQueueName, ["TenantId"] = request.TenantId, ["RequestId"] = Guid.NewGuid().ToString() }))

                {
                
                    // The stage order is Detach, Attach, then RemovePersonaMarkedAsDeleted. Each
                    // case moves on only when the continuation token is empty; otherwise the same
                    // stage is queued again with the saved token.
                    switch (request.QueueType)
                    {
                        case QueueType.DetachPersonaForAllUsers:

                            var detachPersonaSettings = JsonConvert.DeserializeObject<PersonaSettings>(myQueueItem);

                            // Detaching runs only for a reprocess or a removed persona; otherwise
                            // a message without a token passes straight on to the attach stage.
                            if (detachPersonaSettings.IsReProcessRequire || detachPersonaSettings.IsPersonaRemoved)
                            {
                                await DetachPersonaForAllUsers(detachPersonaSettings, request, log);
                            }
                            if (string.IsNullOrEmpty(detachPersonaSettings.ContinuationToken))
                            {
                                detachPersonaSettings.QueueType = QueueType.AttachPersonaForAllUsers;
                            }

                            if (detachPersonaSettings != null)
                                Enqueue(detachPersonaSettings,
                                        config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString,
                                        queues.SyncPersonaTaskQueueName);

                            break;
                        case QueueType.AttachPersonaForAllUsers:
                            var attachPersonaSettings = JsonConvert.DeserializeObject<PersonaSettings>(myQueueItem);
                            // Attaching runs for a reprocess or a new persona, but never for a
                            // persona being removed, which still moves on to the removal stage.
                            if (attachPersonaSettings.IsReProcessRequire || attachPersonaSettings.IsPersonaNew)
                            {
                                if (!attachPersonaSettings.IsPersonaRemoved)
                                    await AttachPersonaForAllUsers(attachPersonaSettings, request, log);
                            }
                            if (string.IsNullOrEmpty(attachPersonaSettings.ContinuationToken))
                            {
                                attachPersonaSettings.QueueType = QueueType.RemovePersonaMarkedAsDeleted;
                            }

                            if (attachPersonaSettings != null)
                                Enqueue(attachPersonaSettings,
                                        config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString,
                                        queues.SyncPersonaTaskQueueName);
                            break;
                        case QueueType.RemovePersonaMarkedAsDeleted:
                            var PersonaRemovePersonaSettings = JsonConvert.DeserializeObject<PersonaSettings>(myQueueItem);

                            if (PersonaRemovePersonaSettings.IsReProcessRequire || PersonaRemovePersonaSettings.IsPersonaRemoved)
                            {
                                await RemovePersonaMarkedAsDeleted(PersonaRemovePersonaSettings, request, log);

                            }
                            // An empty token ends the chain: the settings are saved as completed
                            // with the failure message cleared, and setting the variable to null
                            // skips the Enqueue below.
                            if (string.IsNullOrEmpty(PersonaRemovePersonaSettings.ContinuationToken))
                            {
                                PersonaRemovePersonaSettings.IsPersonaProcessCompleted = true;
                                PersonaRemovePersonaSettings.PersonaFailureMessage = string.Empty;
                                config.UpdatePersonaSettings(PersonaRemovePersonaSettings);
                                PersonaRemovePersonaSettings = null;
                            }

                            if (PersonaRemovePersonaSettings != null)
                                Enqueue(PersonaRemovePersonaSettings,
                                        config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString,
                                        queues.SyncPersonaTaskQueueName);
                            break;
                        default:
                            // An unknown stage throws inside the try, so it goes through the same
                            // failure handling as a processing error.
                            throw new Exception($"Invalid Queue Type \"{request.QueueType}\".");

                    }
                }
              
                  
            }
            catch (Exception ex)
            {
               
                // Only the final allowed delivery writes the failure back. With the default
                // MaxDequeueCount of 5, deliveries 1 to 4 only log and rethrow, and delivery 5
                // marks the settings as completed but needing reprocessing.
                if (dequeueCount == MaxDequeueCount)
                {
                    var personaSetting = config.GetPersonaSettingByRowKey(request.RowKey);
                    if (personaSetting != null)
                    {
                        personaSetting.IsPersonaProcessCompleted = true;
                        personaSetting.IsReProcessRequire = true;
                        // The stored message is cut to its first 32000 characters, so a
                        // 40000-character message is saved as 32000.
                        personaSetting.PersonaFailureMessage = ex.Message.Length > 32000 ? ex.Message.Substring(0, 32000) : ex.Message;
                        config.UpdatePersonaSettings(personaSetting);
                    }
                }
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                // The wrapped exception keeps only the original message text; the full exception
                // with its stack trace is in the log line above.
                throw new Exception($"Run Persona failed for tenant id = {request.TenantId}. \"Exception: {ex.Message}\"");

            }
            finally
            {
                semaphoreSlim.Release();
            }
           
           
        }

        /// <summary>
        /// Calls DetachPersonaForAllUsersAsync repeatedly on the same settings object and reads its
        /// ContinuationToken after each call, so the loop ends early only when a call leaves the
        /// token empty. The time check runs after each call, so a call that starts at 4:59 still
        /// completes and the last batch can end past five minutes. Any remaining token goes back to
        /// Run inside request.
        /// </summary>
        static async Task<PersonaSettings> DetachPersonaForAllUsers(PersonaSettings request, QueueData q, ILogger log)
        {
            log.LogInformation($"DetachPersonaForAllUsers: Detaching Persona for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}) is started");

            try
            {
                var config = GetEnvironmentConfig(log);
                var tenantConfig = config.GetTenantConfig(request.TenantId);
                var psManager = await config.GetPeopleSyncManager(q, Region, EnvironmentName);

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    await psManager.DetachPersonaForAllUsersAsync(request);
                    if (string.IsNullOrEmpty(request.ContinuationToken)) { break; }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception($"Detaching Persona failed for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}). \"Exception: {ex.Message}\"");
            }
            if (string.IsNullOrEmpty(request.ContinuationToken))
            {
                log.LogInformation($"DetachPersonaForAllUsers: Detaching Persona for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}) is completed");
            }
            return request;
        }

        /// <summary>
        /// Unlike the other workers, this one takes the settings returned by
        /// AttachPersonaForAllUsersAsync as the new request. When the token comes back empty, it
        /// stamps PersonaDataGenerated, clears IsPersonaNew and the failure message, and saves the
        /// settings; this happens once, on the batch that finishes.
        /// </summary>
        static async Task<PersonaSettings> AttachPersonaForAllUsers(PersonaSettings request, QueueData q, ILogger log)
        {
            log.LogInformation($"AttachPersonaForAllUsers: Attaching Persona for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}) is started");

            try
            {
                
                var config = GetEnvironmentConfig(log);
                var tenantConfig = config.GetTenantConfig(request.TenantId);
                var psManager = await config.GetPeopleSyncManager(q, Region, EnvironmentName);

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                bool breakLoop = false;
                do
                {
                    request = await psManager.AttachPersonaForAllUsersAsync(request);
                    breakLoop = string.IsNullOrEmpty(request.ContinuationToken);
                    if (breakLoop)
                    {
                        request.PersonaDataGenerated = DateTime.Now;
                        request.IsPersonaNew = false;
                        request.PersonaFailureMessage = string.Empty;
                        config.UpdatePersonaSettings(request);
                    };
                } while (!breakLoop && stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();
                if (breakLoop)
                {
                    log.LogInformation($"AttachPersonaForAllUsers: Attaching Persona for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}) is completed");
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception($"Attaching Persona failed for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}). \"Exception: {ex.Message}\"");
            }
          
            return request;
        }



        /// <summary>
        /// Uses the same five-minute batch loop as the other workers, then finishes a removal or
        /// reprocess once the token is empty. It deletes the bookmark entry for
        /// request.BookmarkType, sets IsDeleted from the old IsPersonaRemoved value, and clears the
        /// four state flags before saving the settings as completed.
        /// </summary>
        static async Task<PersonaSettings> RemovePersonaMarkedAsDeleted(PersonaSettings request, QueueData q, ILogger log)
        {
            log.LogInformation($"RemovePersonaMarkedAsDeleted: Removing Detached Persona for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}) is started");

            try
            {
                var config = GetEnvironmentConfig(log);
                var bookmark = new BookmarkAdmin(q, config, log);
                var tenantConfig = config.GetTenantConfig(request.TenantId);
                var psManager = await config.GetPeopleSyncManager(q, Region, EnvironmentName);

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    // CosmosDbTTLInSecs, 3600 by default, is handed to the manager with each
                    // batch.
                    await psManager.RemovePersonaMarkedAsDeleted(request, CosmosDbTTLInSecs);
                    if (string.IsNullOrEmpty(request.ContinuationToken)) { break; }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();
                if (string.IsNullOrEmpty(request.ContinuationToken) && (request.IsPersonaRemoved||request.IsReProcessRequire))
                {
                    bookmark.DeletePersonaSettings(request.BookmarkType);
                    // The order matters: IsDeleted must copy IsPersonaRemoved before the next line
                    // clears it.
                    request.IsDeleted = request.IsPersonaRemoved;
                    request.IsPersonaRemoved = request.IsPersonaUpdated = request.IsReProcessRequire = request.IsPersonaNew = false;
                    request.IsPersonaProcessCompleted = true;
                    request.PersonaFailureMessage = string.Empty;
                    config.UpdatePersonaSettings(request);

                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception($"Removing Detached Persona failed for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}). \"Exception: {ex.Message}\"");
            }
            if (string.IsNullOrEmpty(request.ContinuationToken))
            {
                log.LogInformation($"RemovePersonaMarkedAsDeleted: Removing Detached Persona for tenant id = {request.TenantId}; Persona Name = {request.PersonaName}; Site Id = ({request.SiteId}) is completed");
            }
            return request;
        }


        /// <summary>
        /// The cast to dynamic makes the InsertEntity overload be chosen at run time from the
        /// object's actual type, here PersonaSettings, rather than object.
        /// </summary>
        static void Enqueue(object request, string connectionstring, string queueName, int visibilityDelay = 0)
        {
            var queue = new QueueManager(connectionstring, queueName);
            queue.InsertEntity((dynamic)request, visibilityDelay);

        }

    }

}
