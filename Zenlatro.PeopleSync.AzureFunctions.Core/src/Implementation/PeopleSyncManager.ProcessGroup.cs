/*
 * Synchronizes one group from a queue request into storage. It requires the group to already exist
 * in the stored group data, adds extended properties from the sync source, and runs a custom
 * filter. It then applies skip and accept rules, and either removes or skips a rejected group or
 * normalizes and merges an accepted one. When nested-group sync is enabled, it also writes one
 * relation row per accepted parent or child group. It then calls MarkEntityAsDeleted for this
 * group's relations on both the parent and child side, passing a timestamp taken before the
 * relation rows are written.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.SyncTask;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        public async Task ProcessGroup(QueueData request, int cosmosDbTTLInSecs)
        {
            // Case-insensitive so that later lookups and the Add calls treat keys differing only
            // in case as the same. The seed holds tenant as partition key, group id as row key,
            // and IsDeleted "false", so every merged record is written as not deleted.
            Dictionary<string, object> mergeData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
            {
                { _environmentConfig.StorageConfiguration.Fields.PartitionKey, request.TenantId },
                {"TenantId", request.TenantId},
                { _environmentConfig.StorageConfiguration.Fields.RowKey, request.ObjectId },
                { _environmentConfig.StorageConfiguration.Fields.SearchIndexSuffix, _tenantConfig.SearchIndexSuffix},
                {_environmentConfig.StorageConfiguration.Fields.IsDeleted,"false" }
            };
            var resultgetData = await _storage.Group.GetData(request.TenantId, request.ObjectId);

            // A group missing from stored group data is only logged; nothing is merged or removed.
            if (resultgetData == null || resultgetData?.Count == 0)
            {
                _log.LogWarning("Group " + request.ObjectId + " does not exists in groups");
                return;
            }
            _log.LogInformation($"Group Sync get extended properties for group data for title : {request.Title} and object id : {request.ObjectId}");
            (await _syncSource.GetData(request.ObjectId, _syncSource.GetExtendedPropertiesForGroup)).ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
            try
            {
                _log.LogInformation($"Group Sync custom group filter is in progress for title : {request.Title} and object id : {request.ObjectId}");
                // Keys are captured before the filter runs so that afterwards only original keys
                // plus AcceptCustomFilterPropertiesList survive. For example, with original keys
                // {PartitionKey, displayName} and accepted list ["region"], a filter that adds
                // "region" and "x" keeps "region" and drops "x".
                var keyList = mergeData.Keys.ToList();
                mergeData = _customFilter.GroupFilter(mergeData);
                // A null result from the filter marks the group as rejected, which the check below
                // acts on.
                if (mergeData != null)
                {
                    keyList.AddRange(_fetchPropertyList.AcceptCustomFilterPropertiesList);
                    var validSet = new HashSet<string>(keyList, StringComparer.InvariantCultureIgnoreCase);
                    mergeData = mergeData
                      .Where(kvp => validSet.Contains(kvp.Key))
                      .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.InvariantCultureIgnoreCase);
                }
                _log.LogInformation($"Group Sync custom group filter is completed for title : {request.Title} and object id : {request.ObjectId}");
            }
            catch (Exception ex)
            {
                _log.LogError($"Error while Invoking Custom Group Filter for {request.TenantId} - {request.ObjectId} - {ex.Message}:{ex.InnerException}.");
                // Rethrown after logging so the failure reaches the caller instead of continuing
                // with partial data.
                throw;
            }

            // The group is rejected if the filter returned null, if the skip rules match the
            // filtered data, or if the accept rules refuse its id and title.
            if (mergeData == null || Utility.Skip(_fetchPropertyList.SkipGroupsList, JObject.FromObject(mergeData), request.ObjectId) || !Utility.AcceptGroup(_fetchPropertyList.AcceptGroupsList, request.ObjectId, request.Title))
            {
                // Only non-initial syncs remove the group; during an initial sync a rejected group
                // is just logged.
                if (!request.InitialSync)
                {
                    await RemoveGroupAsync(request.TenantId, _request.ObjectId, cosmosDbTTLInSecs);
                }
                else
                {
                    _log.LogInformation($"Skipped processing of GROUP :{request.ObjectId}");
                }
                return;
            }

            // Properties are expanded first, and only then are the configured values lower-cased,
            // so expanded values are lower-cased too.
            mergeData = Utility.ConvertToLowerCase(_fetchPropertyList.ConvertValueToLowerCaseList, Utility.ExpandProperties(_fetchPropertyList, mergeData, request));

            await _storage.Group.MergeData(mergeData);

            if (_tenantConfig.FetchOptions.SyncNestedGroups)
            {
                // Shared by the child and parent loops. A group that is both child and parent of
                // this group, or listed twice, gets a row only the first time it is seen, child
                // side first.
                List<string> nestedGroupIds = new List<string>();
                // Captured before any relation rows are written, then passed to both
                // MarkEntityAsDeleted calls.
                long deleteGroupsTimeStamp = Utility.GetCurrentUnixTimeStamp(-1);

                List<Dictionary<string, object>> nestedGroupBatchData = new List<Dictionary<string, object>>();
                // Ids and names come from the merged data after expansion and lower-casing, not
                // from the request.
                string cGroupId = mergeData["objectId"].ToString();
                string cGroupName = mergeData["displayName"].ToString();

                foreach (var vKeyPair in (await _syncSource.GetData(request.ObjectId, _syncSource.GetGroupChildGroups)).ToList())
                {
                    _log.LogInformation($"Child Groups Sync data process is in progress for title : {request.Title} and object id : {request.ObjectId} - {vKeyPair.Value}");
                    if (string.IsNullOrEmpty(vKeyPair.Value))
                    {
                        continue;
                    }
                    // Each value lists groups separated by "~#~", each as "id|name". For example,
                    // "a1|Sales~#~b2|HR" yields ids a1 and b2 with names Sales and HR.
                    foreach (var val in vKeyPair.Value.Split("~#~"))
                    {
                        string[] id = val.Split('|');
                        // Skips ids already recorded and the group itself, so no self-relation row
                        // is written.
                        if (!nestedGroupIds.Contains(id[0].Trim()) && cGroupId != id[0].Trim())
                        {
                            if (Utility.AcceptGroup(_fetchPropertyList.AcceptGroupsList, id[0].Trim(), id[1].Trim()))
                            {
                                // The row key is the parent id followed by the child id, e.g.
                                // parent "p1" and child "c9" give "p1c9". The parent loop builds
                                // its key in the same order, so one relation has one key from
                                // either side.
                                var nestedGroupsMergeData = new Dictionary<string, object>
                                {
                                    { _environmentConfig.StorageConfiguration.Fields.PartitionKey, _tenantConfig.TenantId },
                                    {"TenantId", request.TenantId},
                                    { _environmentConfig.StorageConfiguration.Fields.RowKey, cGroupId + id[0].Trim() },
                                    {_environmentConfig.StorageConfiguration.Fields.ChildGroupName, id[1].Trim()},
                                    {_environmentConfig.StorageConfiguration.Fields.ChildGroupId, id[0].Trim()},
                                    {_environmentConfig.StorageConfiguration.Fields.ParentGroupId, cGroupId},
                                    {_environmentConfig.StorageConfiguration.Fields.ParentGroupName, cGroupName},
                                    {_environmentConfig.StorageConfiguration.Fields.SoftDeleted, "false"},
                                    { _environmentConfig.StorageConfiguration.Fields.SoftDeleteOn,DateTime.Now },
                                    {_environmentConfig.StorageConfiguration.Fields.IsDeleted, "false" },
                                    {"ttl",-1 }//serverside enabled, -1 never expires
                                };
                                // Recorded only when accepted, so a rejected id can still be
                                // considered if it appears again.
                                nestedGroupIds.Add(id[0].Trim());
                                nestedGroupBatchData.Add(nestedGroupsMergeData);
                            }
                            else
                            {
                                _log.LogInformation("Accept Group Rejected - title : " + id[1] + " and object id : " + id[0]);
                            }
                        }
                    }
                    _log.LogInformation($"Child Groups Sync data process is completed for title : {request.Title} and object id : {request.ObjectId} - {vKeyPair.Value}");
                }

                // Mirrors the child loop with roles swapped: the listed group is the parent and
                // the current group is the child.
                foreach (var vKeyPair in (await _syncSource.GetData(request.ObjectId, _syncSource.GetGroupParentGroups)).ToList())
                {
                    _log.LogInformation($"Parent Groups Sync data process is in progress for title : {request.Title} and object id : {request.ObjectId} - {vKeyPair.Value}");
                    if (string.IsNullOrEmpty(vKeyPair.Value))
                    {
                        continue;
                    }
                    foreach (var val in vKeyPair.Value.Split("~#~"))
                    {
                        string[] id = val.Split('|');
                        // This check also covers ids added in the child loop, so a group already
                        // recorded as a child gets no parent row.
                        if (!nestedGroupIds.Contains(id[0].Trim()) && cGroupId != id[0].Trim())
                        {
                            if (Utility.AcceptGroup(_fetchPropertyList.AcceptGroupsList, id[0].Trim(), id[1].Trim()))
                            {
                                var nestedGroupsMergeData = new Dictionary<string, object>
                                {
                                    { _environmentConfig.StorageConfiguration.Fields.PartitionKey, _tenantConfig.TenantId },
                                    {"TenantId", request.TenantId},
                                    { _environmentConfig.StorageConfiguration.Fields.RowKey, id[0].Trim() + cGroupId },
                                    {_environmentConfig.StorageConfiguration.Fields.ParentGroupName, id[1].Trim()},
                                    {_environmentConfig.StorageConfiguration.Fields.ParentGroupId, id[0].Trim()},
                                    {_environmentConfig.StorageConfiguration.Fields.ChildGroupId, cGroupId},
                                    {_environmentConfig.StorageConfiguration.Fields.ChildGroupName, cGroupName},
                                    {_environmentConfig.StorageConfiguration.Fields.SoftDeleted, "false"},
                                    { _environmentConfig.StorageConfiguration.Fields.SoftDeleteOn,DateTime.Now },
                                    {_environmentConfig.StorageConfiguration.Fields.IsDeleted, "false" },
                                    {"ttl",-1 }//serverside enabled, -1 never expires
                                };
                                nestedGroupIds.Add(id[0].Trim());
                                nestedGroupBatchData.Add(nestedGroupsMergeData);
                            }
                            else
                            {
                                _log.LogInformation("Accept Group Rejected - title : " + id[1] + " and object id : " + id[0]);
                            }
                        }
                    }
                    _log.LogInformation($"Parent Groups Sync data process is completed for title : {request.Title} and object id : {request.ObjectId} - {vKeyPair.Value}");
                }
                _log.LogInformation($"Group's Child/Parent Groups retrieved for title : {request.Title} and object id : {request.ObjectId} - Total Count : {nestedGroupBatchData.Count}");
                // With no accepted relations, no batch is written and neither MarkEntityAsDeleted
                // call is made.
                if (nestedGroupBatchData.Count > 0)
                {
                    // All relation rows for this group are written together in one call to the
                    // nested group store.
                    await _storage.NestedGroup.MergeBatchDataAsync(nestedGroupBatchData, null, "groups");
                    _log.LogInformation("Nested Group sync processed for title : " + request.Title + " and object id : " + request.ObjectId);
                    // Marking is done on both sides, for rows where this group is the parent and
                    // rows where it is the child, using the timestamp taken before the batch
                    // write.
                    await MarkEntityAsDeleted(_request.TenantId, _environmentConfig.StorageConfiguration.Fields.ParentGroupId, request.ObjectId, "nestedgroups", cosmosDbTTLInSecs, deleteGroupsTimeStamp, false);
                    await MarkEntityAsDeleted(_request.TenantId, _environmentConfig.StorageConfiguration.Fields.ChildGroupId, request.ObjectId, "nestedgroups", cosmosDbTTLInSecs, deleteGroupsTimeStamp, false);
                }
            }
            // Also reached when nested sync is disabled, after the group itself has been merged.
            _log.LogInformation("Processed Group sync for title : " + request.Title + " and object id : " + request.ObjectId);
        }
    }
}
