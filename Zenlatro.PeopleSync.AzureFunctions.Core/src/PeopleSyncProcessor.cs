using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common.Enums.PeopleSync;

namespace Zenlatro.PeopleSync.AzureFunctions.Core
{
    /// <summary>
    /// All state is static and read once from environment variables when the type initializes, so
    /// every invocation in the process shares the same settings, the same ConfigurationSettings and
    /// the same cached config manager.
    /// </summary>
    public static class PeopleSyncProcessor
    {
        /// <summary>
        /// An unset variable becomes an empty string, which makes IsCloudHosted false and sends
        /// ZenlatroConnection to the ConfigGenerator instead.
        /// </summary>
        private static readonly string PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
        private static readonly string ZenlatroConnection = Environment.GetEnvironmentVariable("ZenlatroConnection") ?? string.Empty;
        private static readonly bool IsCloudHosted = !string.IsNullOrEmpty(PortalConnectionString);
        /// <summary>
        /// Numeric settings use int.Parse, so a non-numeric value throws while the type initializes
        /// and no invocation can run; unset falls back to 6 here.
        /// </summary>
        private static readonly int MaxSearchIndexCount = int.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");
        private static readonly string Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
        private static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
        /// <summary>
        /// Defaults to "local" when unset; together with EnvironmentName it forms the key for the
        /// cached config manager.
        /// </summary>
        private static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";
        /// <summary>
        /// Upper bound on the running ProcessedCount in one sync invocation; once reached, the
        /// group or user loop stops and the rest is picked up by a requeued message.
        /// </summary>
        private static readonly int ProcessCount = int.Parse(Environment.GetEnvironmentVariable("ProcessCount") ?? "49999");
        /// <summary>
        /// Time budget for one group or user sync invocation, checked after each page; defaults to
        /// 7.
        /// </summary>
        private static readonly int SyncTimeoutInMinutes = int.Parse(Environment.GetEnvironmentVariable("SyncTimeoutInMinutes") ?? "7");
        /// <summary>
        /// The variable is read in minutes and stored in seconds: unset gives 60 * 60 = 3600, and
        /// "15" gives 900. The value goes as the last numeric argument to every sync and
        /// mark-as-deleted call.
        /// </summary>
        private static readonly int CosmosDbTTLInSecs = int.Parse(Environment.GetEnvironmentVariable("CosmosDbTTLInMinutes") ?? "60") * 60;
        /// <summary>
        /// Taken by GetEnvironmentConfig and RemoveEnvironmentConfig before they add or remove a
        /// cache entry.
        /// </summary>
        private static readonly object Lock = new();
        /// <summary>
        /// DnsName and EnvironmentName never change after startup, so this dictionary only ever
        /// holds the single key built from them.
        /// </summary>
        private static readonly Dictionary<string, PeopleSyncConfigManager> _envConfigs = new();
        /// <summary>
        /// Cloud hosting is taken to be on whenever PortalConnectionString is set, and that
        /// connection string is used in place of ZenlatroConnection.
        /// </summary>
        private static readonly ConfigurationSettings _config = new ConfigGenerator(IsCloudHosted, IsCloudHosted ? PortalConnectionString : ZenlatroConnection, MaxSearchIndexCount, DnsName, EnvironmentName).Configuration;

        /// <summary>
        /// Returns the cached PeopleSyncConfigManager for this process, building it on first use
        /// from _config, the DNS and environment names and MaxSearchIndexCount.
        /// </summary>
        private static PeopleSyncConfigManager GetEnvironmentConfig(ILogger log)
        {
            // With DnsName unset and EnvironmentName "prod" the key is "local-prod"; with both
            // unset it is "local-".
            var key = DnsName + "-" + EnvironmentName;

            if (!_envConfigs.ContainsKey(key))
            {
                lock (Lock)
                {
                    // Checked again inside the lock so that two callers that both passed the outer
                    // check create and add only one manager.
                    if (!_envConfigs.ContainsKey(key))
                    {
                        _envConfigs.Add(key, new PeopleSyncConfigManager(_config, DnsName, EnvironmentName, MaxSearchIndexCount, log));
                    }
                }
            }

            // Reads the entry after the lock is released; a RemoveEnvironmentConfig call between
            // the add and this read would make the key lookup throw.
            return _envConfigs[key];
        }

        /// <summary>
        /// Entry point for one queue message; the step that runs is chosen by its QueueType, and
        /// the next step is expressed by changing that field and requeuing the same object.
        /// </summary>
        public static async Task Run(string myQueueItem, ILogger log)
        {
            // Get Queue Data
            var request = JsonConvert.DeserializeObject<PeopleSyncQueueData>(myQueueItem);
            // The manager is fetched before the tenant lookup because the tenant config and every
            // step use it.
            var config = GetEnvironmentConfig(log);
            var tConfig = config.GetTenantConfig(request!.TenantId, true);
            // A message whose id differs from the tenant row's is dropped without requeue, so once
            // a step has issued a new id any older message for that tenant stops here. A missing
            // tenant config gives null on the left, so a message carrying an id is dropped.
            if (tConfig?.CurrentRequestId != request!.CurrentRequestId)
            {
                log.LogInformation($"Invalid Request Id : {request.CurrentRequestId} ({tConfig?.CurrentRequestId}) - {DnsName} - {EnvironmentName}");
                return;
            }

            // The queue built from Region and the tenant's PeopleSyncQueue is also where the next
            // step is enqueued at the end of Run.
            var queueName = new QueueNames(Region, tConfig!.PeopleSyncQueue!);
            // The scope's RequestId is a new GUID per invocation for log correlation; it is
            // unrelated to the CurrentRequestId checked above.
            using var _ = log.BeginScope(new Dictionary<string, object>
            {
                { "QueueTrigger", queueName.SyncQueueName },
                { "TenantId", request.TenantId },{ "RequestId", Guid.NewGuid().ToString() }
            });

            // Cases that do not set a delay requeue their next step with 0.
            var visibilityDelay = 0;
            switch (request.QueueType)
            {
                // SyncGroup keeps its QueueType while pages remain, so the continuation goes out
                // with delay 3 and the switch to SyncGroupStart goes out with delay 5.
                case QueueType.SyncGroup: // Invoked singly or by Reset Group Process
                    request = await SyncGroup(request, config, log);
                    visibilityDelay = request!.QueueType == QueueType.SyncGroup ? 3 : 5;
                    break;
                case QueueType.SyncGroupStart:
                    // On a cloud-hosted initial sync with no tenant reset running, the chain ends
                    // after the group sync and no mark-as-deleted pass follows; otherwise deletion
                    // marking starts for groups.
                    if (IsCloudHosted && request.InitialSync && !tConfig!.IsResetTenantInprogress)
                    {
                        request = null;
                    }
                    else
                    {
                        request.QueueType = QueueType.MarkGroupAsDeleted;
                        request.Title = "Mark Group Delete";
                    }
                    break;
                case QueueType.SyncUser:
                    // Same delay rule as SyncGroup: 3 while user pages remain, 5 once SyncUser has
                    // moved on to SyncUserStart.
                    request = await SyncUser(request, config, log);
                    visibilityDelay = request!.QueueType == QueueType.SyncUser ? 3 : 5;
                    break;
                case QueueType.SyncUserStart:
                    // Same rule as SyncGroupStart: a cloud-hosted initial sync outside a reset
                    // stops here, otherwise stale users are marked as deleted next.
                    if (IsCloudHosted && request.InitialSync && !tConfig!.IsResetTenantInprogress)
                    {
                        request = null;
                    }
                    else
                    {
                        request.QueueType = QueueType.MarkUserAsDeleted;
                        request.Title = "Mark User Delete";
                    }
                    break;
                // The mark steps chain MarkUserAsDeleted to MarkUserGroupAsDeleted and then on to
                // the schema, persona or persona-delete steps, each requeued with delay 0.
                case QueueType.MarkUserAsDeleted: // Chained Function
                    request = await MarkUserAsDeleted(request, config, log);
                    break;
                case QueueType.MarkUserGroupAsDeleted: // Chained Function
                    request = await MarkUserGroupAsDeleted(request, config, log);
                    break;
                case QueueType.MarkGroupAsDeleted: // Chained Function
                    request = await MarkGroupAsDeleted(request, config, log);
                    break;
                case QueueType.ResetGroupStart:
                    // Drops the cached environment config here and in the three task processors
                    // before a reset, so each builds a fresh one on its next use.
                    PeopleSyncProcessor.RemoveEnvironmentConfig();
                    PeopleSyncTaskProcessor.RemoveEnvironmentConfig();
                    PersonaTaskProcessor.RemoveEnvironmentConfig();
                    VectorTaskProcessor.RemoveEnvironmentConfig();
                    // Rebuilds the manager at once so that the Enqueue call below reads its
                    // storage connection from the new config.
                    config = GetEnvironmentConfig(log);
                    request.QueueType = QueueType.ResetGroup;
                    request.Title = "Reset Group";
                    break;
                // The reset chain runs ResetGroup, ResetNestedGroup, ResetUserStart,
                // ResetUserGroupStart and ResetUserPersona in that order; each step sets the next
                // QueueType on the request it holds.
                case QueueType.ResetGroup:
                    await ResetGroup(request, config, log);
                    break;
                case QueueType.ResetUserStart:
                    await ResetUser(request, config, log);
                    break;
                case QueueType.ResetUserGroupStart:
                    await ResetUserGroup(request, config, log);
                    break;
                // The last reset step; it either restarts a full initial group sync or hands over
                // to the delete chain when tenant data is being deleted.
                case QueueType.ResetUserPersona:
                    await ResetUserPersona(request, config, log);
                    break;
                case QueueType.AddUpdatePersonaQueryField:
                    request = await AddUpdatePersonaPropertiesAsync(request, config, log);
                    // A failed persona field update leaves the QueueType unchanged, so the same
                    // step is retried with delay 5; success moves on with delay 0.
                    visibilityDelay = request?.QueueType == QueueType.AddUpdatePersonaQueryField ? 5 : 0;
                    break;
                case QueueType.AddUpdateTableProperties:
                    // Keeps delay 0 for both the next step and a retry of this one.
                    request = await AddUpdateTableProperties(request, config, log);
                    break;
                case QueueType.AddUpdatePersonaFiles:
                    request = await AddUpdatePersonaFiles(request, config, log);
                    break;
                case QueueType.QueuePersona:
                    // QueuePersonaForProcessing never returns null in the shown code, so the check
                    // below only tells success (QueuePersonaCompleted, delay 5) from a retry after
                    // an exception (QueuePersona, delay 0).
                    request = QueuePersonaForProcessing(request, config, log);
                    visibilityDelay = request?.QueueType == QueueType.QueuePersona ? 0 : 5;
                    break;
                case QueueType.QueuePersonaCompleted:
                    // Polls the persona settings; the message moves to persona deletion only once
                    // no active persona is left unfinished.
                    if (IsPersonaProcessCompleted(request, config, log))
                    {
                        request.QueueType = QueueType.MarkUserPersonaAsDeleted;
                        request.Title = "Mark Persona Delete";
                    }
                    else
                    {
                        // While personas are still processing the same message is requeued
                        // unchanged with delay 15, so it keeps polling until
                        // IsPersonaProcessCompleted returns true.
                        visibilityDelay = 15;
                    }
                    break;
                case QueueType.MarkUserPersonaAsDeleted: // Chained Function
                    request = await MarkUserPersonaAsDeleted(request, config, log);
                    break;
                case QueueType.AddUpdateSearchIndex:
                    request = AddUpdateSearchIndex(request, config, log);
                    // As with persona fields, a failed index update keeps this QueueType and
                    // retries with delay 5.
                    visibilityDelay = request?.QueueType == QueueType.AddUpdateSearchIndex ? 5 : 0;
                    break;
                case QueueType.MarkNestedGroupAsDeleted: // Chained Function
                    request = await MarkNestedGroupAsDeleted(request, config, log);
                    break;
                case QueueType.ResetNestedGroup:
                    await ResetNestedGroup(request, config, log);
                    break;
                default:
                    // An unknown QueueType throws out of Run, so nothing is requeued by this
                    // method for that message.
                    throw new Exception($"Invalid Queue Type \"{request.QueueType}\".");
            }

            // A null request ends the chain for this tenant; otherwise the updated message, with
            // its new QueueType and any new request id, goes back on the sync queue.
            if (request is not null)
            {
                // The connection string comes from the current environment config, which after
                // ResetGroupStart is the rebuilt one.
                Enqueue(config.Config!.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, request, queueName.SyncQueueName, visibilityDelay);
            }
        }

        /// <summary>
        /// Pulls group data page by page from the current bookmark until the data, the count cap or
        /// the time budget runs out, storing the bookmark after each page in the request, the
        /// BookmarkAdmin store and the tenant row.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> SyncGroup(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Group Sync process started for : " + request.RowKey);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var bookmark = new BookmarkAdmin(request, config, log);
                // Only an explicit false skips; a missing FetchOptions or flag gives null, which
                // is not equal to false, so the sync proceeds. The check reads the first entry of
                // TenantConfigurations.
                if (config.TenantConfigurations![0]?.FetchOptions?.SyncGroups == false)
                {
                    log.LogInformation("Group Sync process is not configured for : " + request.RowKey);
                    // No bookmark is passed, so the stored bookmarks stay unchanged while the
                    // status is marked completed and the chain moves to SyncGroupStart.
                    request.CurrentRequestId = UpdateRequestStatus(request, request.InitialSync ? PeopleSyncRequstStatus.GroupInitialSyncCompleted : PeopleSyncRequstStatus.GroupDeltaSyncCompleted);
                    request.QueueType = QueueType.SyncGroupStart;
                    request.Title = "Group Sync Skipped";
                    return request;
                }

                // Times the paging loop so it can stop after SyncTimeoutInMinutes and hand the
                // rest to a requeued message.
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                var result = new QueryResult();
                do
                {
                    // On an initial sync with no group bookmark in the message, a bookmark saved
                    // earlier through BookmarkAdmin is used to resume. It seeds both the initial
                    // and delta bookmarks so a later delta sync starts from the same point; the
                    // lookup repeats only while GroupBookmark is still empty.
                    if (request.InitialSync && string.IsNullOrEmpty(request.Bookmark!.GroupBookmark))
                    {
                        var groupBookmark = await bookmark.GetBookmark("group");
                        if (!string.IsNullOrEmpty(groupBookmark))
                        {
                            log.LogInformation("Group Bookmark from Storage saved for processing.");
                            request.Bookmark!.GroupBookmark = groupBookmark;
                            request.Bookmark!.GroupDeltaBookmark = groupBookmark;
                            request.Bookmark!.GroupLastSyncedOn = new DateTimeOffset(DateTime.UtcNow);
                            request.Bookmark!.GroupDataChangedOn = new DateTimeOffset(DateTime.UtcNow);
                        }
                    }

                    // An initial sync pages through GroupBookmark, while a delta sync reads
                    // changes from GroupDeltaBookmark.
                    var bookmarkToUse = request.InitialSync ? request.Bookmark!.GroupBookmark : request.Bookmark!.GroupDeltaBookmark;

                    // The second argument is true when the previous result's ProcessedCount is
                    // zero, which on the first pass is the fresh QueryResult created above.
                    result = await psManager.GetGroupSyncData(bookmarkToUse, result.ProcessedCount == 0, CosmosDbTTLInSecs);
                    log.LogInformation($"Group Processed Data for {request.TenantId} - Count {result.Count} / Total Process Count {result.ProcessedCount}");
                    // During an initial sync only GroupBookmark advances, and the delta bookmark
                    // keeps the value it had, including any value seeded from storage.
                    if (request.InitialSync)
                    {
                        request.Bookmark!.GroupBookmark = result.Link;
                    }
                    else
                    {
                        // A delta sync always stamps the sync time but stamps the data-changed
                        // time only when the page held at least one item.
                        request.Bookmark!.GroupLastSyncedOn = new DateTimeOffset(DateTime.UtcNow);
                        if (result.Count > 0)
                        {
                            request.Bookmark!.GroupDataChangedOn = new DateTimeOffset(DateTime.UtcNow);
                        }
                        request.Bookmark!.GroupDeltaBookmark = result.Link;
                    }

                    // Stores result.Link, or GroupDeltaBookmark when the link is empty. On a delta
                    // sync the delta bookmark was just set to that same link, so the fallback only
                    // changes anything during an initial sync.
                    await bookmark.SetBookmark("group", !string.IsNullOrEmpty(result.Link) ? result.Link : request.Bookmark!.GroupDeltaBookmark);
                } while (result.HasMore && result.ProcessedCount < ProcessCount && stopWatch.Elapsed.TotalMinutes <= SyncTimeoutInMinutes);
                stopWatch.Stop();

                // With data left the QueueType stays SyncGroup, so Run requeues the message and
                // the next invocation resumes from the saved bookmark, carrying the new request id
                // so it passes the id check.
                if (result.HasMore)
                {
                    request.CurrentRequestId = UpdateRequestStatus(request, request.InitialSync ? PeopleSyncRequstStatus.GroupInitialSync : PeopleSyncRequstStatus.GroupDeltaSync, request.Bookmark);
                }
                else
                {
                    // Saves the final bookmarks with the completed status and moves on to
                    // SyncGroupStart, which decides whether stale groups get marked as deleted.
                    request.CurrentRequestId = UpdateRequestStatus(request, request.InitialSync ? PeopleSyncRequstStatus.GroupInitialSyncCompleted : PeopleSyncRequstStatus.GroupDeltaSyncCompleted, request.Bookmark);
                    request.QueueType = QueueType.SyncGroupStart;
                    request.Title = "Group Sync Completed";
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; the request returns with whatever QueueType
                // and bookmarks it held at that point, and Run queues it again.
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Group Sync process finished for : " + request.RowKey);
            return request;
        }

        /// <summary>
        /// Same paging, bookmark and status logic as SyncGroup, applied to users with the user
        /// bookmarks, the "user" BookmarkAdmin key and the SyncUsers fetch option.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> SyncUser(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("User Sync process started for : " + request.RowKey);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var bookmark = new BookmarkAdmin(request, config, log);
                // Only an explicit false for SyncUsers in the first tenant configuration skips the
                // user sync; it then jumps straight to SyncUserStart.
                if (config.TenantConfigurations![0]?.FetchOptions?.SyncUsers == false)
                {
                    log.LogInformation("User Sync process is not configured for : " + request.RowKey);
                    request.CurrentRequestId = UpdateRequestStatus(request, request.InitialSync ? PeopleSyncRequstStatus.UserInitialSyncCompleted : PeopleSyncRequstStatus.UserDeltaSyncCompleted);
                    request.QueueType = QueueType.SyncUserStart;
                    request.Title = "User Sync Skipped";
                    return request;
                }

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                var result = new QueryResult();
                do
                {
                    // Resumes an initial user sync from the stored "user" bookmark when the
                    // message has none, seeding the delta bookmark as well.
                    if (request.InitialSync && string.IsNullOrEmpty(request.Bookmark!.UserBookmark))
                    {
                        var userBookmark = await bookmark.GetBookmark("user");
                        if (!string.IsNullOrEmpty(userBookmark))
                        {
                            log.LogInformation("User Bookmark from Storage saved for processing.");
                            request.Bookmark!.UserBookmark = userBookmark;
                            request.Bookmark!.UserDeltaBookmark = userBookmark;
                            request.Bookmark!.UserLastSyncedOn = new DateTimeOffset(DateTime.UtcNow);
                            request.Bookmark!.UserDataChangedOn = new DateTimeOffset(DateTime.UtcNow);
                        }
                    }

                    var bookmarkToUse = request.InitialSync ? request.Bookmark!.UserBookmark : request.Bookmark!.UserDeltaBookmark;

                    result = await psManager.GetUserSyncData(bookmarkToUse, result.ProcessedCount == 0, CosmosDbTTLInSecs);
                    log.LogInformation($"User Processed Data for {request.TenantId} - Count {result.Count} / Total Process Count {result.ProcessedCount}");
                    if (request.InitialSync)
                    {
                        request.Bookmark!.UserBookmark = result.Link;
                    }
                    else
                    {
                        request.Bookmark!.UserLastSyncedOn = new DateTimeOffset(DateTime.UtcNow);
                        if (result.Count > 0)
                        {
                            request.Bookmark!.UserDataChangedOn = new DateTimeOffset(DateTime.UtcNow);
                        }
                        request.Bookmark!.UserDeltaBookmark = result.Link;
                    }

                    // As for groups, the empty-link fallback to UserDeltaBookmark only differs
                    // from result.Link during an initial sync.
                    await bookmark.SetBookmark("user", !string.IsNullOrEmpty(result.Link) ? result.Link : request.Bookmark!.UserDeltaBookmark);
                }
                while (result.HasMore && result.ProcessedCount < ProcessCount && stopWatch.Elapsed.TotalMinutes <= SyncTimeoutInMinutes);
                stopWatch.Stop();

                // Remaining pages keep the QueueType SyncUser for a requeue; otherwise the
                // completed status is written and the chain moves to SyncUserStart.
                if (result.HasMore)
                {
                    request.CurrentRequestId = UpdateRequestStatus(request, request.InitialSync ? PeopleSyncRequstStatus.UserInitialSync : PeopleSyncRequstStatus.UserDeltaSync, request.Bookmark);
                }
                else
                {
                    request.CurrentRequestId = UpdateRequestStatus(request, request.InitialSync ? PeopleSyncRequstStatus.UserInitialSyncCompleted : PeopleSyncRequstStatus.UserDeltaSyncCompleted, request.Bookmark);
                    request.QueueType = QueueType.SyncUserStart;
                    request.Title = "User Sync Completed";
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("User Sync process finished for : " + request.RowKey);
            return request;
        }

        /// <summary>
        /// Copies the tenant's schema properties into the tenant table and then routes to the
        /// search index step, the persona query field step or the end of the chain.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> AddUpdateTableProperties(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Add/Updating properties started for : " + request.RowKey);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var tenantSchemaList = await psManager.GetTenantSchemaProperties(request);

                // Falls back to a blank TenantConfig when none is found, so the routing flags
                // below all read their default values.
                var tConfig = config.GetTenantConfig(request.TenantId, true) ?? new TenantConfig();

                // An empty schema list is treated as a failed user or group sync; nothing is
                // written and the step is retried.
                if (tenantSchemaList.Count > 0)
                {
                    foreach (var tenantSchema in tenantSchemaList)
                    {
                        // Each schema row is inserted or merged one at a time, so rows written
                        // before an exception stay written when the step is retried.
                        _config.TenantTable!.InsertOrMergeEntity(tenantSchema);
                    }

                    request.CurrentRequestId = UpdateRequestStatus(request, PeopleSyncRequstStatus.TableSchemaPropGenerationCompleted);

                    log.LogInformation("Add/Updating properties finished for : " + request.RowKey);

                    // During a tenant reset the search index is always rebuilt, whatever the
                    // hosting; outside a reset only a non-cloud host with CreateSearchIndex set
                    // rebuilds it. The search index step then always moves on to the persona query
                    // fields.
                    if (tConfig.IsResetTenantInprogress || (tConfig.CreateSearchIndex && !IsCloudHosted))
                    {
                        request.QueueType = QueueType.AddUpdateSearchIndex;
                        request.Title = "Processing Add/Update Search Index";
                    }
                    else if (tConfig.CreatePersonaQueryField && !IsCloudHosted)
                    {
                        request.QueueType = QueueType.AddUpdatePersonaQueryField;
                        request.Title = "Processing Persona Query Field Generation";
                    }
                    else
                    {
                        // Returning null ends the chain here, so no persona steps follow from this
                        // path.
                        request = null;
                    }
                }
                else
                {
                    // The request comes back unchanged, so Run requeues this same step with delay
                    // 0.
                    log.LogError("Issue on User/Group Sync for : " + request.RowKey);
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Builds the persona files through the config manager, records that status and moves on to
        /// queuing personas; on an exception the request is requeued unchanged on this step.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> AddUpdatePersonaFiles(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Add/Updating Persona Files for : " + request.RowKey);

            try
            {
                var bookmark = new BookmarkAdmin(request, config, log);
                // The BookmarkAdmin for this request is passed along so the config manager can use
                // the tenant's stored bookmarks while generating the files.
                await config.AddUpdatePersonaFilesAsync(request.TenantId, bookmark);

                // The new request id is copied onto the message so the QueuePersona message that
                // follows passes the id check in Run.
                request.CurrentRequestId = UpdateRequestStatus(request, PeopleSyncRequstStatus.PersonaFilesGenerationCompleted);
                request.QueueType = QueueType.QueuePersona;
                request.Title = "Process Persona";

                log.LogInformation("Add/Updating Persona files finished for : " + request.RowKey);
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Adds or updates the persona query field properties from the tenant's "users" schema list
        /// and advances to persona file generation only when the update reports success.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> AddUpdatePersonaPropertiesAsync(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Adding or Updating Persona Query Field Properties for : " + request.RowKey);

            try
            {
                var tConfig = config.GetTenantConfig(request.TenantId, true) ?? new TenantConfig();
                // The schema list is taken for "users" only, so only user properties feed the
                // persona query fields.
                var tSchemaList = config.GetTenenatSchemaList(tConfig, "users");

                var response = await config.AddUpdatePropertiesAsync(tConfig, tSchemaList);

                // A false response leaves the request unchanged, which Run retries with delay 5.
                if (response)
                {
                    if (tConfig.CreatePersonaQueryField && !IsCloudHosted)
                    {
                        // The row is read fresh from the table before the flag is cleared, so the
                        // update writes the current stored values with only
                        // CreatePersonaQueryField changed. Once CreateSearchIndex is also clear,
                        // later non-reset runs skip the schema steps.
                        tConfig = _config.TenantTable!.RetrieveEntity<TenantConfig>(request.PartitionKey, request.RowKey) ?? new TenantConfig();
                        tConfig.CreatePersonaQueryField = false;
                        config.UpdateTenantConfiguration(tConfig);
                    }

                    // Records the completed status and carries the new request id onto the
                    // AddUpdatePersonaFiles message.
                    request.CurrentRequestId = UpdateRequestStatus(request, PeopleSyncRequstStatus.PersonaPropGenerationCompleted);
                    request.QueueType = QueueType.AddUpdatePersonaFiles;
                    request.Title = "Processing Persona Files";
                    log.LogInformation($"Completed Add or Update Persona Query Field Properties for : ({request.RowKey})");
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Sends every active persona that needs work to the persona task queue as its own message,
        /// then turns this request into a completion poll.
        /// </summary>
        private static PeopleSyncQueueData? QueuePersonaForProcessing(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Queue Persona files for processing is started for : " + request.RowKey);

            try
            {
                var personaSettingsList = config.GetPersonaSettings(request.TenantId);
                var tConfig = config.GetTenantConfig(request.TenantId, true);
                // Persona work goes to a queue named from Region and the tenant's
                // PeopleSyncPersonaQueue, separate from the sync queue Run uses.
                var queueNames = new QueueNames(Region, tConfig!.PeopleSyncPersonaQueue!);

                foreach (var persona in personaSettingsList)
                {
                    // Deleted personas are neither queued nor counted by the completion poll.
                    if (persona.IsDeleted)
                    {
                        continue;
                    }

                    // A persona is queued only when it is new, needs reprocessing or was removed;
                    // its progress fields are reset and saved before it is enqueued. Clearing
                    // IsPersonaProcessCompleted is what makes IsPersonaProcessCompleted return
                    // false until that flag is set again.
                    if (persona.IsPersonaNew || persona.IsReProcessRequire || persona.IsPersonaRemoved)
                    {
                        persona.QueueType = QueueType.SyncPersonaStart;
                        persona.Title = "Persona Detach Processing";
                        persona.InitialSync = false;
                        persona.IsPersonaProcessCompleted = false;
                        persona.PersonaFailureMessage = string.Empty;
                        persona.PersonaMappedCount = 0;
                        config.UpdatePersonaSettings(persona);
                        // Each persona is enqueued with delay 0, and the default Enqueue argument
                        // makes it visible at once.
                        Enqueue(config.Config!.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, persona, queueNames.SyncPersonaTaskQueueName);
                        log.LogInformation($"Queued Persona file : {persona.PersonaName} ({persona.SiteId})");
                    }
                }

                // No new request id is issued here, so the poll message keeps the id that
                // AddUpdatePersonaFiles stored.
                request.QueueType = QueueType.QueuePersonaCompleted; // Chained Processing
                request.Title = "Persona Invoke Completed";
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Queue Persona files for processing is completed for : " + request.RowKey);

            return request;
        }

        /// <summary>
        /// Marks all group entities as deleted in batches, resuming from request.ContinuationToken,
        /// and moves to the nested group reset once no token is left.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> ResetGroup(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Reset Group process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                // Each call returns the request with the next continuation token; an empty token
                // means every batch is done. The five-minute check runs after a batch, so a batch
                // in progress is allowed to finish past it.
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "groups", CosmosDbTTLInSecs);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                // A remaining token leaves the QueueType unchanged, so the same step runs again
                // from that token.
                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    request.QueueType = QueueType.ResetNestedGroup;
                    request.Title = "Nested Group Reset";
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Reset Group process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Same batch loop as ResetGroup, for "nestedgroups", and continues with the user reset.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> ResetNestedGroup(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Reset Nested Group process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "nestedgroups", CosmosDbTTLInSecs);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    request.QueueType = QueueType.ResetUserStart;
                    request.Title = "User Reset";
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Reset Nested Group process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Same batch loop for "users", followed by the user group reset.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> ResetUser(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Reset User process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "users", CosmosDbTTLInSecs);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    request.QueueType = QueueType.ResetUserGroupStart;
                    request.Title = "Reset User Group";
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Reset User process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Same batch loop for "usergroups", followed by the persona reset.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> ResetUserGroup(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Reset UserGroup process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "usergroups", CosmosDbTTLInSecs);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    request.QueueType = QueueType.ResetUserPersona;
                    request.Title = "Persona Reset";
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Reset UserGroup process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Marks personas as deleted and then either hands over to the delete chain or restarts the
        /// tenant with a full initial group sync from fresh bookmarks.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> ResetUserPersona(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Reset UserPersona process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var bookmark = new BookmarkAdmin(request, config, log);
                // The tenant row is read once before the loop; the flags read from it below decide
                // the next step after the loop.
                var tConfig = _config.TenantTable!.RetrieveEntity<TenantConfig>(request.PartitionKey, request.RowKey) ?? new TenantConfig();
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "persona", CosmosDbTTLInSecs);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    // When tenant data is being deleted, the reset continues into the
                    // mark-as-deleted chain starting with groups instead of syncing again.
                    if (tConfig.IsDeleteTenantDataInprogress)
                    {
                        request.QueueType = QueueType.MarkGroupAsDeleted;
                        request.Title = "Mark Group Delete";
                        tConfig.RequestStatus = 0;
                    }
                    else
                    {
                        // Otherwise the sync restarts as an initial group sync, and the stop flags
                        // are cleared so it is not halted.
                        request.QueueType = QueueType.SyncGroup;
                        request.Title = "Group Sync";
                        request.InitialSync = true;
                        tConfig.StopSyncProcess = false;
                        tConfig.IsSyncProcesStopped = false;
                        tConfig.RequestStatus = 0;
                    }
                    log.LogInformation("Reset tenant process - Clear bookmark.");
                    // Stored bookmarks are deleted before new initial bookmarks are fetched, so
                    // the restarted sync cannot resume from a stored position.
                    bookmark.DeleteBookmarks();
                    // The same initial bookmarks go into the tenant row and the message, so both
                    // agree on the starting point.
                    tConfig.SyncBookmarks = await psManager.GetInitialBookmarks();
                    request.Bookmark = tConfig.SyncBookmarks;
                    // The tenant config is saved before UpdateRequestStatus, which reads the row
                    // again and merges the status, new id and bookmarks on top of these changes.
                    config.UpdateTenantConfiguration(tConfig);
                    request.CurrentRequestId = UpdateRequestStatus(request, PeopleSyncRequstStatus.NotStarted, request.Bookmark);
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Reset UserPersona process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Marks groups as deleted in batches; the extra false argument separates this delete pass
        /// from the reset calls. Once done, it continues either the delete chain or the normal user
        /// sync.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> MarkGroupAsDeleted(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Mark Group as Deleted process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                // Reads the tenant row directly from the table so the deletion flag reflects the
                // stored value.
                var tConfig = _config.TenantTable!.RetrieveEntity<TenantConfig>(request.PartitionKey, request.RowKey) ?? new TenantConfig();
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    // Each batch returns the request with the next continuation token, and the
                    // loop stops once the token is empty or after five minutes.
                    request = await psManager.MarkAllEntityAsDeleted(request, "groups", CosmosDbTTLInSecs, false);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    // Only a tenant data deletion goes on to nested groups; the normal sync path
                    // goes straight to the user sync after groups.
                    if (tConfig.IsDeleteTenantDataInprogress)
                    {
                        request.QueueType = QueueType.MarkNestedGroupAsDeleted;
                        request.Title = "Mark Nested User Delete";
                    }
                    else
                    {
                        // The next step is a user sync with the request's current InitialSync
                        // value and bookmarks.
                        request.QueueType = QueueType.SyncUser;
                        request.Title = "User Delta Sync";
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Mark Group as Deleted process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Same batch loop for "nestedgroups"; it then moves to user deletion during a tenant data
        /// deletion, or to the user sync otherwise.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> MarkNestedGroupAsDeleted(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Mark Nested Group as Deleted process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var tConfig = _config.TenantTable!.RetrieveEntity<TenantConfig>(request.PartitionKey, request.RowKey) ?? new TenantConfig();
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "nestedgroups", CosmosDbTTLInSecs, false);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    // During a tenant data deletion the chain continues with users; otherwise it
                    // goes back to the user sync.
                    if (tConfig.IsDeleteTenantDataInprogress)
                    {
                        request.QueueType = QueueType.MarkUserAsDeleted;
                        request.Title = "Mark User Delete";
                    }
                    else
                    {
                        request.QueueType = QueueType.SyncUser;
                        request.Title = "User Delta Sync";
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Mark Nested Group as Deleted process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Same batch loop for "users", always followed by the user group pass whether it came from
        /// a sync or a tenant data deletion.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> MarkUserAsDeleted(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Mark User as Deleted process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "users", CosmosDbTTLInSecs, false);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                // Only an empty continuation token advances the chain; otherwise the same step
                // resumes from the token.
                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    request.QueueType = QueueType.MarkUserGroupAsDeleted;
                    request.Title = "Marking User Group Delete";
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Mark User as Deleted process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Same batch loop for "usergroups", and then the branch point where the delete chain meets
        /// the schema and persona steps.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> MarkUserGroupAsDeleted(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Mark UserGroup as Deleted process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                // Uses the config manager's tenant lookup, falling back to a blank TenantConfig
                // whose flags all take their default values.
                var tConfig = config.GetTenantConfig(request.TenantId, true) ?? new TenantConfig();

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "usergroups", CosmosDbTTLInSecs, false);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    // During a tenant data deletion, personas are marked as deleted next and the
                    // schema and persona file steps are skipped.
                    if (tConfig.IsDeleteTenantDataInprogress)
                    {
                        request.QueueType = QueueType.MarkUserPersonaAsDeleted;
                        request.Title = "Mark Persona Delete";
                    }
                    else
                    {
                        // Example: no reset, not cloud-hosted and CreateSearchIndex true leads to
                        // AddUpdateTableProperties; cloud-hosted with no reset leads to
                        // AddUpdatePersonaFiles whatever the flags are. A reset always goes
                        // through the table properties.
                        request.QueueType = tConfig.IsResetTenantInprogress || ((tConfig.CreateSearchIndex || tConfig.CreatePersonaQueryField) && !IsCloudHosted) ? QueueType.AddUpdateTableProperties : QueueType.AddUpdatePersonaFiles; // To Neighbour Function
                        request.Title = tConfig.IsResetTenantInprogress ? "Generating Table Properties" : "Processing Persona Files";
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Mark UserGroup as Deleted process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Marks personas as deleted in batches and, once done, clears the reset and delete flags
        /// and ends the chain for this tenant.
        /// </summary>
        private static async Task<PeopleSyncQueueData?> MarkUserPersonaAsDeleted(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Mark UserPersona as Deleted process started for : " + request.TenantId);

            try
            {
                var psManager = await config.GetPeopleSyncManager(request, Region, EnvironmentName);
                var tConfig = _config.TenantTable!.RetrieveEntity<TenantConfig>(request.PartitionKey, request.RowKey) ?? new TenantConfig();

                var stopWatch = new Stopwatch();
                stopWatch.Start();
                do
                {
                    request = await psManager.MarkAllEntityAsDeleted(request, "persona", CosmosDbTTLInSecs, false);
                    if (string.IsNullOrEmpty(request.ContinuationToken))
                    {
                        break;
                    }
                } while (stopWatch.Elapsed.TotalMinutes <= 5);
                stopWatch.Stop();

                if (string.IsNullOrEmpty(request.ContinuationToken))
                {
                    tConfig = _config.TenantTable!.RetrieveEntity<TenantConfig>(request.PartitionKey, request.RowKey) ?? new TenantConfig(); // refresh tenant config
                    request.QueueType = QueueType.ReSyncQueue;
                    request.Title = "ReSync Queue";
                    // The tenant row is read again after the loop, and these flag changes are made
                    // on that copy and saved.
                    tConfig.IsResetTenantInprogress = false;
                    tConfig.IsDeleteTenantDataInprogress = false;
                    tConfig.RequestStatus = (int)PeopleSyncRequstStatus.ReSyncQueued;
                    config.UpdateTenantConfiguration(tConfig);
                    // The request id returned here is not copied onto the message, since no
                    // message is requeued; UpdateRequestStatus still writes a new id and the
                    // ReSyncQueued status to the row.
                    UpdateRequestStatus(request, PeopleSyncRequstStatus.ReSyncQueued, request.Bookmark);
                    return null; // Wait for Next Trigger at timer
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            log.LogInformation("Mark UserPersona as Deleted process finished for : " + request.TenantId);

            return request;
        }

        /// <summary>
        /// Rebuilds the tenant's search index from the schema rows in the tenant table, clears the
        /// one-time CreateSearchIndex flag outside the cloud, and moves on to the persona query
        /// fields.
        /// </summary>
        private static PeopleSyncQueueData? AddUpdateSearchIndex(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation($"Add/Updating Search Index started for : {request.TenantId} ({request.RowKey})");

            try
            {
                var tConfig = config.GetTenantConfig(request.TenantId, true);
                log.LogInformation($"Retrieving properties of {request.TenantId}.");
                // Single quotes in the tenant id are doubled for the OData filter, so "a'b"
                // becomes 'a''b'; a null tenant id gives an empty string in the filter.
                var tSchemaList = _config.TenantTable!.RetrieveEntities<TenantSchema>($"PartitionKey eq '{nameof(TenantSchema)}' and TenantId eq '{request.TenantId?.Replace("'", "''")}'");

                log.LogInformation($"Updating Search Index of {request.TenantId} ({EnvironmentName}).");
                // A missing tenant config or a false result leaves the request unchanged, and Run
                // retries it with delay 5.
                if (tConfig is not null && config.AddUpdateSearchIndex(tConfig, tSchemaList))
                {
                    // The flag is cleared on a freshly read row so that the rest of the stored
                    // config is saved unchanged.
                    if (tConfig.CreateSearchIndex && !IsCloudHosted)
                    {
                        tConfig = _config.TenantTable!.RetrieveEntity<TenantConfig>(request.PartitionKey, request.RowKey) ?? new TenantConfig();
                        tConfig.CreateSearchIndex = false;
                        config.UpdateTenantConfiguration(tConfig);
                    }

                    request.CurrentRequestId = UpdateRequestStatus(request, PeopleSyncRequstStatus.SearchIndexGenerationCompleted);
                    // Every successful index update continues with the persona query fields,
                    // whether or not CreatePersonaQueryField is set.
                    request.QueueType = QueueType.AddUpdatePersonaQueryField;
                    request.Title = "Processing Persona Query Field Generation";
                    log.LogInformation("Add/Updating Search Index finished for : " + request.RowKey);
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Creates a QueueManager for the given connection and queue on every call and inserts one
        /// message with the given delay.
        /// </summary>
        private static void Enqueue(string connection, object request, string queueName, int visibilityDelay = 0)
        {
            var queueManager = new QueueManager(connection, queueName);
            // The cast to dynamic makes the InsertEntity overload be chosen from the runtime type,
            // which is PeopleSyncQueueData from Run and a persona settings object from
            // QueuePersonaForProcessing.
            queueManager.InsertEntity((dynamic)request, visibilityDelay);
        }

        /// <summary>
        /// Reads the tenant row for the request's keys, sets a new request id and the status,
        /// merges it back and returns the id so the caller can stamp it on the next message.
        /// </summary>
        private static string UpdateRequestStatus(PeopleSyncQueueData request, PeopleSyncRequstStatus status, SyncBookmarks? bookmark = null)
        {
            var tConfig = _config.TenantTable!.RetrieveEntity<TenantConfig>(request.PartitionKey, request.RowKey);
            // The new GUID makes any message still carrying the previous id fail the check in Run
            // from this point on.
            tConfig.CurrentRequestId = Guid.NewGuid().ToString();
            tConfig.RequestStatus = (int)status;
            // A null bookmark leaves the stored SyncBookmarks as they are, so status-only updates
            // do not overwrite the bookmarks.
            if (bookmark is not null)
            {
                tConfig.SyncBookmarks = bookmark;
            }
            // Insert-or-merge writes back the whole row read above, with the new id, status and
            // any bookmark.
            _config.TenantTable!.InsertOrMergeEntity(tConfig);
            return tConfig.CurrentRequestId;
        }

        /// <summary>
        /// Reports whether every active persona has finished processing, which gates the move from
        /// QueuePersonaCompleted to persona deletion.
        /// </summary>
        private static bool IsPersonaProcessCompleted(PeopleSyncQueueData request, PeopleSyncConfigManager config, ILogger log)
        {
            log.LogInformation("Check is persona processing completed : " + request.RowKey);

            try
            {
                var personaSettingsList = config.GetPersonaSettings(request.TenantId);

                // Null and deleted entries are ignored; an empty list has no unfinished persona,
                // so it counts as completed.
                if (personaSettingsList.Any(persona => persona is not null && !persona.IsDeleted && !persona.IsPersonaProcessCompleted))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                // A failed lookup counts as not completed, so the poll in Run waits 15 and tries
                // again.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Drops the cached manager so the next GetEnvironmentConfig builds a new one from the
        /// current configuration; Run calls it at the start of a tenant reset.
        /// </summary>
        private static void RemoveEnvironmentConfig()
        {
            var key = DnsName + "-" + EnvironmentName;

            if (_envConfigs.ContainsKey(key))
            {
                lock (Lock)
                {
                    // Checked again inside the lock so that concurrent callers do not both try to
                    // remove the same key.
                    if (_envConfigs.ContainsKey(key))
                    {
                        _envConfigs.Remove(key);
                    }
                }
            }
        }
    }
}
