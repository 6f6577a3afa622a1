using Zenlatro.Ai.Common.Interfaces;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.Common.Utilities;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos;
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        /// <summary>
        /// Walks each group record in the batch; items must be a JArray. A record is stored and
        /// queued only when it is not removed, not disabled, not skipped and accepted; otherwise
        /// the group is removed, except during an initial sync.
        /// </summary>
        public async Task GroupSyncTaskInsert(dynamic items, int cosmosDbTTLInSecs)
        {
            foreach (var item in (JArray)items)
            {
                var dispalyNameVal = item[_environmentConfig.StorageConfiguration.Fields.DisplayName] != null ? item[_environmentConfig.StorageConfiguration.Fields.DisplayName].ToString() : string.Empty;
                bool isRemovedGroup = item["@removedreason"] != null ? true : false;
                var groupId = item[_environmentConfig.StorageConfiguration.Fields.ObjectId].ToString();

                // An all-zero or empty id is skipped unless the record is a removal, and an id
                // already stored in this run is never handled twice.
                if (((groupId == "00000000-0000-0000-0000-000000000000" || string.IsNullOrEmpty(groupId)) && !isRemovedGroup) || _processedIds.Contains(groupId))
                {
                    continue;
                }
                if (item["members@delta"] != null)
                {
                    // Member deltas are queued only on incremental runs, since an initial sync
                    // fetches every member anyway.
                    if (!_isInitialSync)
                    {
                        // Each delta entry is read as "id|change|kind" joined by commas; an entry
                        // with fewer than three parts throws here.
                        var members = item["members@delta"].ToString().Split(',');
                        foreach (var member in members)
                        {
                            var memberInfo = member.Split('|');
                            if (memberInfo[2] == "users") //users
                            {
                                _queueManager.InsertEntity(new QueueData(_tenantConfig.PartitionKey, _tenantConfig.RowKey, _request.TenantId, QueueType.USER_ADD_UPDATE, memberInfo[0], $"{dispalyNameVal} - Members Delta", _isInitialSync));
                                _log.LogInformation($"GroupSyncTaskInsert : queued user message on task queue for TenantId = {_request.TenantId}; ObjectId = {memberInfo[0]}; Title = {_request.Title}");

                                //Track the User removed from the Group
                                if (_tenantConfig.FetchOptions.TrackUserGroupChange && memberInfo[1].ToLower().Contains("delete"))
                                {
                                    UserChangeQueueMessage userChangeQueueMessage = new() { TenantId = _tenantConfig.TenantId, UserId = memberInfo[0], ChangeType = "UG", ChangeAction = "DELETE", PreviousValue = groupId };
                                    _userChangeQueue.AddQueueMessage(JsonConvert.SerializeObject(userChangeQueueMessage));
                                    _log.LogInformation($"GroupSyncTaskInsert : queued message on user change queue for TenantId = {userChangeQueueMessage.TenantId}; UserId = {userChangeQueueMessage.UserId} and SiteId = {userChangeQueueMessage.SiteId}");
                                }
                            }
                            else
                            {
                                _queueManager.InsertEntity(new QueueData(_tenantConfig.PartitionKey, _tenantConfig.RowKey, _request.TenantId, QueueType.GROUP_ADD_UPDATE, memberInfo[0], $"{dispalyNameVal} - Members Group Delta", _isInitialSync));
                                _log.LogInformation($"GroupSyncTaskInsert : queued group message on task queue for TenantId = {_request.TenantId}; ObjectId = {memberInfo[0]}; Title = {_request.Title}");
                            }
                        }
                    }
                    // The delta property is stripped in every case, so it is never written into
                    // the stored group record.
                    item["members@delta"].Parent.Remove();
                }
                // A group on the skip list is handled exactly like a removed group and goes down
                // the removal branch.
                if (Utility.Skip(_fetchPropertyList.SkipGroupsList, item, groupId))
                {
                    isRemovedGroup = true;
                }

                // Any AccountEnabled value other than "true", compared case-insensitively, counts
                // as deleted; a missing field counts as enabled.
                var isGroupDeleted = item[_environmentConfig.StorageConfiguration.Fields.AccountEnabled] != null && item[_environmentConfig.StorageConfiguration.Fields.AccountEnabled].ToString().ToLower() != "true";
                if (!(isRemovedGroup || isGroupDeleted) && Utility.AcceptGroup(_fetchPropertyList.AcceptGroupsList, groupId, dispalyNameVal))
                {
                    item[_environmentConfig.StorageConfiguration.Fields.SearchIndexSuffix] = _tenantConfig.SearchIndexSuffix;
                    item[_environmentConfig.StorageConfiguration.Fields.IsDeleted] = "false";

                    // The tag extension wins when both are set; the type extension is used only
                    // when there is no tag extension.
                    var groupTags = _groupTagExtension ?? _groupTypeExtension;
                    if (groupTags is not null)
                    {
                        // Matching uses Contains on the key, so a key that embeds the group id
                        // also matches; only the first match is applied because of the break
                        // below.
                        var tagOrTypeExtension = groupTags.Where(t => t.Key.Contains(groupId));
                        foreach (var data in tagOrTypeExtension)
                        {
                            item[_environmentConfig.StorageConfiguration.Fields.Visibility] = data.Value.visibility;
                            item[_environmentConfig.StorageConfiguration.Fields.CreationDate] = Convert.ToDateTime(data.Value.createdDate);
                            if (_groupTagExtension != null)
                            {
                                item[_environmentConfig.StorageConfiguration.Fields.Tags] = data.Value.tags;
                                // With tag data in use, types still come from the type extension
                                // by a separate lookup.
                                item[_environmentConfig.StorageConfiguration.Fields.Types] = GetTagOrTypeExtension(_groupTypeExtension, groupId, "types");
                            }
                            else if (_groupTypeExtension != null)
                            {
                                item[_environmentConfig.StorageConfiguration.Fields.Types] = data.Value.types;
                                // With type data only, tags are set to an empty string rather than
                                // left absent.
                                item[_environmentConfig.StorageConfiguration.Fields.Tags] = "";
                            }
                            break;
                        }
                    }

                    //Write custom Group Filter 
                    try
                    {
                        _log.LogInformation($"GroupSyncTaskInsert : Invoke Custom Group Filter for TenantId = {_request.TenantId}; Title = {_request.Title}");
                        // A null result from the custom filter drops the group: it is not stored,
                        // not queued and not marked processed.
                        dynamic jsonItem = _customFilter.GroupFilter(item);
                        if (jsonItem == null)
                        {
                            continue; //skip this item.                         
                        }
                    }
                    catch (Exception e)
                    {
                        _log.LogError($"Error while Invoking Custom Group Filter for {_request.TenantId} - {_request.ObjectId} - {e.Message}:{e.InnerException}.");
                    }

                    await _storage.Group.InsertOrReplace("groups", Utility.ConvertToLowerCase(_fetchPropertyList.ConvertValueToLowerCaseList, item));
                    _queueManager.InsertEntity(new QueueData(_tenantConfig.PartitionKey, _tenantConfig.RowKey, _request.TenantId, QueueType.GROUP_ADD_UPDATE, groupId, dispalyNameVal, _isInitialSync));
                    // Marking the id after storing keeps a repeat of this group later in the run
                    // from being stored again.
                    _processedIds.Add(groupId);
                    _log.LogInformation($"GroupSyncTaskInsert : Queued group message for TenantId = {_request.TenantId}; Title = {_request.Title}");
                }
                else
                {
                    if (!_isInitialSync)
                    {
                        // The removal uses the group id of this record.
                        await RemoveGroupAsync(_request.TenantId, groupId, cosmosDbTTLInSecs);
                    }
                }
            }
        }

#if OTHER_DESIGN // finds an index suffix through members of another design (SyncNodes, _reportingManager, WhereClauseBuilder, QueryHelper) that stand nowhere
        /// <summary>
        /// Finds which suffix a stored record lives under by probing the current tenant suffix,
        /// then an empty suffix, then the old suffix, returning the first that has a match.
        /// </summary>
        public async Task<string> GetIndexSuffix(string column, string value, string continuation, string type)
        {
            var searchIndexSuffix = _tenantConfig.SearchIndexSuffix;
            // A non-empty continuation means a paged query is in progress, so the current suffix
            // is returned without querying.
            if (!string.IsNullOrEmpty(continuation))
            {
                return searchIndexSuffix;
            }
            List<Dictionary<string, object>> response;
            (response, continuation) = await _storage.Group.QueryResults(_tenantConfig.PartitionKey, _tenantConfig.RowKey,
                                        BuildWhereClause(column, value, type, new PeopleDataKeyFields { SearchIndexSuffix = searchIndexSuffix }), new[] { SyncNodes.Name }, continuation: continuation);

            if (response.Count > 0)
            {
                return searchIndexSuffix;
            }
            (response, continuation) = await _storage.Group.QueryResults(_tenantConfig.PartitionKey, _tenantConfig.RowKey,
                                        BuildWhereClause(column, value, type, new PeopleDataKeyFields { SearchIndexSuffix = string.Empty }), new[] { SyncNodes.Name }, continuation: continuation);
            if (response.Count > 0)
            {
                return string.Empty;
            }
            (response, continuation) = await _storage.Group.QueryResults(_tenantConfig.PartitionKey, _tenantConfig.RowKey,
                                        BuildWhereClause(column, value, type, new PeopleDataKeyFields { SearchIndexSuffix = SyncNodes.OldIndexSuffix }), new[] { SyncNodes.Name }, continuation: continuation);

            if (response.Count > 0)
            {
                return SyncNodes.OldIndexSuffix;
            }

            // Reached only when no suffix matched. During an initial sync, a group with no
            // failed-item record triggers one error report, guarded by exist so it is sent at most
            // once.
            if (_isInitialSync)
            {
                // The failed-item count is awaited synchronously through Result.
                if (response.Count == 0 && _storage.PeopleSyncFailedItem.QueryResultsCount(_tenantConfig.PartitionKey, _tenantConfig.RowKey,
                                            BuildWhereClause(column, value, type), new[] { SyncNodes.RowKey }).Result == 0 && type == LogConstants.Groups)
                {
                    if (exist == false)
                    {
                        BaseQueueMessage errorReport = new()
                        {
                            TenantId = _tenantConfig.TenantId,
                            NotificationType = "GROUP_SYNC"
                        };
                        _reportingManager.SendErrorToQueue(errorReport);
                        exist = true;
                        TelemetricsLogger.RegisterTraces($"{LogConstants.UPDATE_MEMBER_DELIVERY_LOG}" + errorReport.TenantId, errorReport.TenantId, ExceptionSeverityLevel.Critical.ToString());
                    }

                }


            }
            // When nothing matches, the current tenant suffix is the fallback.
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(_log, $"PeopleSyncManager.GetGroupIndexSuffix() Unable to determine the index suffix for {_tenantConfig.TenantId} - {_request.ObjectId}.");
            return searchIndexSuffix;

        }

        /// <summary>
        /// Filters by ObjectId equal to value, joined with the key columns for the type; when no
        /// key fields are given, no suffix is set, as in the failed-item lookup.
        /// </summary>
        private string BuildWhereClause(string column, string value, string type, PeopleDataKeyFields? peopleDataKeyFields = null)
        {
            return WhereClauseBuilder.CreateWhereClause(nameof(PeopleDataKeyFields.ObjectId),
                  QueryOperator.Equals, value, WhereClause.And,
                QueryHelper.BuildDataKeyColumns(_log, _tenantConfig, type, peopleDataKeyFields))
            + Environment.NewLine;
        }
#endif
    }
}
