/*
 * Builds one user's stored record from a queued request. It gathers extended profile data from the
 * sync source into a case-insensitive field map, then decides from account state, group
 * membership, filters and accept or skip lists whether the user should exist. It then either
 * removes or skips the user, or writes the user, user-group and persona records. The map mergeData
 * flows through every step and is replaced several times by mapping, lowercasing, slicing and
 * custom-filter results. The request object is mutated: its ObjectId becomes the resolved row key,
 * so later fetches, deletions, writes and the vector queue message all use that key; user-group
 * and persona records are each followed by a MarkEntityAsDeleted call with a timestamp taken
 * before that record type is merged.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.SyncTask;
using Zenlatro.Portal.Common.Utilities;
using Azure.AI.OpenAI;
using Azure.Search.Documents.Indexes;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        /// <summary>
        /// The map starts with partition key, tenant, index suffix and IsDeleted "false". Because
        /// it ignores key case, later lookups, removals and overrides match fields whatever their
        /// casing.
        /// </summary>
        public async Task ProcessUser(QueueData request, int cosmosDbTTLInSecs)
        {
            //Add Merged Data
            var mergeData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
            {
                {_environmentConfig.StorageConfiguration.Fields.PartitionKey, request.TenantId },
                {"TenantId", request.TenantId },
                {_environmentConfig.StorageConfiguration.Fields.SearchIndexSuffix, _tenantConfig.SearchIndexSuffix },
                {_environmentConfig.StorageConfiguration.Fields.IsDeleted,"false"}
            };


            // All work happens inside this guard, so when user sync is off or no extended
            // properties are configured the call returns without fetching, writing or deleting
            // anything.
            if (_tenantConfig.FetchOptions.SyncUsers && _tenantConfig.FetchProperties.UserExtendedProperties.Length > 0)
            {
                _log.LogInformation("User Sync get extended properties data for title : " + request.Title + " and object id : " + request.ObjectId);

                //Add extended property
                var eUserExtendedProperties = await _syncSource.GetData(request.ObjectId, _syncSource.GetExtendedProperties);
                // Fields.Get translates each source key to its storage field name. Every
                // translated key must be new to mergeData, since Dictionary.Add throws when the
                // key already exists, for example a returned property that maps to TenantId.
                eUserExtendedProperties.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));

                //object id can be modified by extension
                //if its empty or blocked do not process the user
                string rowKey = mergeData.ContainsKey(_environmentConfig.StorageConfiguration.Fields.ObjectId) ?
                    mergeData[_environmentConfig.StorageConfiguration.Fields
                        .ObjectId].ToString() : request.ObjectId;

                // The row key is the ObjectId field returned by the sync source when present,
                // otherwise the request's id. The user is removed when that key is empty or when
                // an AccountEnabled field exists whose lowercase text is not "true"; for example
                // "False" or "no" removes the user, while a missing AccountEnabled field lets
                // processing continue.
                if (string.IsNullOrEmpty(rowKey) ||
                    (mergeData.ContainsKey(_environmentConfig.StorageConfiguration.Fields.AccountEnabled) &&
                     mergeData[_environmentConfig.StorageConfiguration.Fields.AccountEnabled].ToString().ToLower() != "true"))
                {
                    _log.LogInformation("Reason - Account Disabled : DELETE USER for title : " + request.Title + " and object id : " + request.ObjectId);
                    // Removal uses the request's original ObjectId, not rowKey, and the method
                    // returns before any further fetch or write.
                    await RemoveUserAsync(request.TenantId, request.ObjectId, cosmosDbTTLInSecs);
                    return;
                }

                //onPremisesExtensionAttributes has been moved to extended properties
                //start
                if (_fetchPropertyList.UserExtendedProperties.Contains("DelveProperties", StringComparer.InvariantCultureIgnoreCase))
                {
                    // Each optional fetch below runs only when its name appears, compared without
                    // case, in the configured extended property list. The fetches are awaited one
                    // after another, and their translated keys must also be new to mergeData.
                    _log.LogInformation("User Sync get on delve properties data for title : " + request.Title + " and object id : " + request.ObjectId);
                    var userDelveProperties = await _syncSource.GetData(request.ObjectId, _syncSource.DelveProperties);
                    userDelveProperties.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
                }

                if (_fetchPropertyList.UserExtendedProperties.Contains("onPremisesExtensionAttributes", StringComparer.InvariantCultureIgnoreCase))
                {
                    _log.LogInformation("User Sync get on premises extension attributes data for title : " + request.Title + " and object id : " + request.ObjectId);
                    var onPremisesExtensionAttributes = await _syncSource.GetData(request.ObjectId, _syncSource.OnPremisesExtensionAttributes);
                    onPremisesExtensionAttributes.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
                }

                if (_fetchPropertyList.UserExtendedProperties.Contains("AssignedLicenses", StringComparer.InvariantCultureIgnoreCase))
                {
                    _log.LogInformation("User Sync get assigned licenses data for title : " + request.Title + " and object id : " + request.ObjectId);
                    var assignedLicenses = await _syncSource.GetData(request.ObjectId, _syncSource.GetAssignedLicenses);
                    assignedLicenses.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
                }

                if (_fetchPropertyList.UserExtendedProperties.Contains("AppRoleAssignments", StringComparer.InvariantCultureIgnoreCase))
                {
                    _log.LogInformation("User Sync get app role assignments data for title : " + request.Title + " and object id : " + request.ObjectId);
                    var appRoleAssignments = await _syncSource.GetData(request.ObjectId, _syncSource.GetAppRoleAssignments);
                    appRoleAssignments.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
                }

                if (_fetchPropertyList.UserExtendedProperties.Contains("DirectReports", StringComparer.InvariantCultureIgnoreCase))
                {
                    _log.LogInformation("User Sync get direct reports data for title : " + request.Title + " and object id : " + request.ObjectId);
                    var directReports = await _syncSource.GetData(request.ObjectId, _syncSource.GetDirectReports);
                    directReports.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
                }

                if (_fetchPropertyList.UserExtendedProperties.Contains("OwnedDevices", StringComparer.InvariantCultureIgnoreCase))
                {
                    _log.LogInformation("User Sync get Owned Devices data for title : " + request.Title + " and object id : " + request.ObjectId);
                    var ownedDevices = await _syncSource.GetData(request.ObjectId, _syncSource.GetOwnedDevices);
                    ownedDevices.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
                }

                if (_fetchPropertyList.UserExtendedProperties.Contains("RegisteredDevices", StringComparer.InvariantCultureIgnoreCase))
                {
                    _log.LogInformation("User Sync get registered devices data for title : " + request.Title + " and object id : " + request.ObjectId);
                    var registeredDevices = await _syncSource.GetData(request.ObjectId, _syncSource.GetRegisteredDevices);
                    registeredDevices.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
                }

                if (_fetchPropertyList.UserExtendedProperties.Contains("Manager", StringComparer.InvariantCultureIgnoreCase))
                {
                    _log.LogInformation("User Sync get manger data for title : " + request.Title + " and object id : " + request.ObjectId);
                    var managerData = await _syncSource.GetData(request.ObjectId, _syncSource.GetManager);
                    managerData.ToList().ForEach(x => mergeData.Add(_environmentConfig.StorageConfiguration.Fields.Get(x.Key), x.Value));
                }
                //end

                string displayName = string.Empty;
                // displayName holds the user principal name as fetched, before any lowercase
                // conversion. It stays empty when no such field arrived, which later sends the
                // user to the remove-or-skip branch. IsExternalUser is true when the name contains
                // "#ext#" in any case, such as a guest name holding "#EXT#".
                if (mergeData.ContainsKey(_environmentConfig.StorageConfiguration.Fields.UserPrincipalName))
                {
                    displayName = mergeData[_environmentConfig.StorageConfiguration.Fields.UserPrincipalName].ToString();
                    mergeData[_environmentConfig.StorageConfiguration.Fields.IsExternalUser] = displayName.ToLower().Contains("#ext#");
                }

                //Getting People User Preferences
                if (_fetchPropertyList.UserExtendedProperties.Contains("UserPreferences", StringComparer.InvariantCultureIgnoreCase))
                {
                    _log.LogInformation("User Sync get user preferences is in progress for title : " + request.Title + " and object id : " + request.ObjectId);
                    // Preferences are looked up by the lowercased principal name for this tenant.
                    var userPreference = _userPreference.GetUserPreference(request.TenantId, displayName.ToLower(), true, "all");

                    // The preferences pass through the user-preference field mapping and then the
                    // configured lowercase conversion before they are merged.
                    dynamic fieldData = Utility.ConvertToLowerCase(_fetchPropertyList.ConvertValueToLowerCaseList,
                        Utility.FieldMapping(userPreference,
                            _tenantConfig.FieldMappings.UserPreferenceSyncFields,
                            _tenantConfig.FieldMappings.SyncFieldPrefix,
                            _tenantConfig.FieldMappings.SyncFieldPrefixExcludes,
                            _environmentConfig.StorageConfiguration.Fields).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value));

                    // Preference fields override what the earlier fetches produced: a matching
                    // key, compared without case, is removed and re-added with the preference
                    // value.
                    foreach (var item in fieldData)
                    {
                        if (mergeData.ContainsKey(item.Key))
                        {
                            mergeData.Remove(item.Key);
                        }
                        mergeData.Add(item.Key, item.Value);
                    }
                    _log.LogInformation("User Sync get user preferences is completed for title : " + request.Title + " and object id : " + request.ObjectId);
                }

                // RowKey is added only here, after all fetches. request.ObjectId is switched to it
                // so the group fetch, the stored record, the deletions and the serialized queue
                // message below all use the resolved key rather than the queued id.
                mergeData.Add(_environmentConfig.StorageConfiguration.Fields.RowKey, rowKey);
                if (request.ObjectId != rowKey)
                {
                    request.ObjectId = rowKey;
                }



                List<Dictionary<string, object>> userGroupBatchData = new();
                // filteredGroupMember starts true when users without groups are not synced,
                // meaning the user is dropped unless some group entry below passes. With that
                // option on, it starts false and the user is kept even with no groups. The
                // timestamp is taken before any user-group row is written and is later passed to
                // MarkEntityAsDeleted for "usergroups".
                bool filteredGroupMember = !_tenantConfig.FetchOptions.SyncUsersAssignedToNoGroups;
                long deleteUserGroupTimeStamp = Utility.GetCurrentUnixTimeStamp();

                //Add User Groups
                var groupData = (await _syncSource.GetData(request.ObjectId, _syncSource.GetUserGroups)).ToList();
                // Each group entry's value packs members as "id|name" separated by "~#~". An empty
                // value is ignored and leaves the flags and batch unchanged.
                foreach (var data in groupData)
                {
                    _log.LogInformation("User Sync member data process is in progress for title : " + request.Title + " and object id : " + request.ObjectId);
                    if (!string.IsNullOrEmpty(data.Value))
                    {
                        var notFilteredGroupMember = false;
                        bool isSkippedGroupMember = false;

                        // For "g1|Sales~#~g2|HR" this yields two members, with memberArray[0] "g1"
                        // and memberArray[1] "Sales" for the first. Each member needs both parts,
                        // since index 1 is read for every member.
                        var membersArray = data.Value.Split("~#~");
                        foreach (var member in membersArray)
                        {
                            var memberArray = member.Split('|');
                            // Only groups passing the accept list by id and name produce a row;
                            // rejected ones are only logged.
                            if (Utility.AcceptGroup(_fetchPropertyList.AcceptGroupsList, memberArray[0].Trim(), memberArray[1].Trim()))
                            {
                                // Each row's key joins the user key and the group id with no
                                // separator, so user key "u1" and group "g1" give "u1g1". Unlike
                                // mergeData, this dictionary compares keys with case, and reading
                                // UserPrincipalName from mergeData requires that field to be
                                // present.
                                var memberData = new Dictionary<string, object>()
                                {
                                    {_environmentConfig.StorageConfiguration.Fields.PartitionKey, _tenantConfig.TenantId },
                                    {"TenantId", request.TenantId },
                                    {_environmentConfig.StorageConfiguration.Fields.RowKey, request.ObjectId + memberArray[0].Trim()},
                                    {_environmentConfig.StorageConfiguration.Fields.SearchIndexSuffix, _tenantConfig.SearchIndexSuffix },
                                    {_environmentConfig.StorageConfiguration.Fields.GroupName, memberArray[1].Trim()},
                                    {_environmentConfig.StorageConfiguration.Fields.GroupId, memberArray[0].Trim()},
                                    {_environmentConfig.StorageConfiguration.Fields.UserId, rowKey},
                                    {_environmentConfig.StorageConfiguration.Fields.UserGroupUserMail, mergeData[_environmentConfig.StorageConfiguration.Fields.UserPrincipalName] },
                                    {_environmentConfig.StorageConfiguration.Fields.SoftDeleted,"false"},
                                    {_environmentConfig.StorageConfiguration.Fields.IsDeleted,"false"}
                                };


                                //Add additional User Group User properties
                                if (_fetchPropertyList.UserGroupUserProperties.Any())
                                {
                                    // Configured user fields are copied from the user map only
                                    // when the user has them and the row does not already hold
                                    // that key, so the row's own membership fields win.
                                    foreach (var item in _fetchPropertyList.UserGroupUserProperties)
                                    {
                                        var key = _environmentConfig.StorageConfiguration.Fields.Get(item);
                                        if (mergeData.ContainsKey(key) && !memberData.ContainsKey(key))
                                        {
                                            memberData.Add(key, mergeData[key]);
                                        }
                                    }
                                }


                                if (_tenantConfig.FetchOptions.MergeGroupFieldsToUserGroup)
                                {
                                    _log.LogInformation("User Sync get group properties is in progress for title : " + request.Title + " and object id : " + request.ObjectId);
                                    //Add Group Properties
                                    var groupFields = await GetGroupProperties(_tenantConfig, _storage.Group, _environmentConfig.StorageConfiguration.Fields, _tenantConfig.TenantId, memberArray[0].Trim(), _log);
                                    // Group properties read from storage for this group id are
                                    // added only for keys the row lacks, so they never replace
                                    // user or membership fields. Each accepted member costs one
                                    // storage read when this option is on.
                                    foreach (var item in groupFields)
                                    {
                                        if (!memberData.ContainsKey(item.Key))
                                        {
                                            memberData.Add(item.Key, item.Value);
                                        }
                                    }
                                    _log.LogInformation("User Sync get group properties is completed for title : " + request.Title + " and object id : " + request.ObjectId);
                                }

                                // Both flags stick across the members of one entry. A single
                                // skipped member marks the whole entry as skipped, and a single
                                // member for which the custom group filter returns non-null marks
                                // the entry as passing. They are computed before field mapping, so
                                // the skip list and filter see group properties that the mapping
                                // below may drop.
                                isSkippedGroupMember = isSkippedGroupMember || Utility.Skip(_fetchPropertyList.SkipGroupsList, JObject.FromObject(memberData), request.ObjectId);

                                notFilteredGroupMember = notFilteredGroupMember || _customFilter.GroupFilter(memberData) != null;

                                _log.LogInformation($"isSkippedGroupMember is {isSkippedGroupMember} for title : {request.Title} and object id : {request.ObjectId}");
                                _log.LogInformation($"notFilteredGroupMember is {notFilteredGroupMember} for title : {request.Title} and object id : {request.ObjectId}");

                                //removing Group Properties
                                memberData = Utility.ConvertToLowerCase(_fetchPropertyList.ConvertValueToLowerCaseList, Utility.FieldMapping(memberData,
                                    _tenantConfig.FieldMappings.UserGroupSyncFields,
                                    _tenantConfig.FieldMappings.SyncFieldPrefix,
                                    _tenantConfig.FieldMappings.SyncFieldPrefixExcludes,
                                    _environmentConfig.StorageConfiguration.Fields).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value));

                                userGroupBatchData.Add(memberData);
                            }
                            else
                            {
                                _log.LogInformation("Accept Group Rejected - title : " + request.Title + " and object id : " + request.ObjectId);
                            }
                        }

                        // An entry keeps the user only when at least one member passed the group
                        // filter and none was skipped. Otherwise filteredGroupMember returns to
                        // its starting value and the whole batch is cleared, including rows added
                        // for earlier entries. For two entries where the first passes and the
                        // second fails, the batch ends empty, and when no-group users are not
                        // synced the user is dropped.
                        if (notFilteredGroupMember && !isSkippedGroupMember)
                        {
                            filteredGroupMember = false;

                            // On non-initial syncs the principal name is recorded once in
                            // _clearUserCache. The Contains check prevents duplicates from
                            // repeated entries and from the same step at the end of the method.
                            if (!request.InitialSync && !_clearUserCache.Contains(displayName))
                            {
                                _clearUserCache.Add(displayName);
                            }
                        }
                        else
                        {
                            filteredGroupMember = !_tenantConfig.FetchOptions.SyncUsersAssignedToNoGroups;
                            userGroupBatchData.Clear();
                        }
                        _log.LogInformation($"User's Groups retrieved for {request.ObjectId} ({request.TenantId}) - {membersArray.Length} | Accepted count - {userGroupBatchData.Count}");
                        _log.LogInformation("User Sync member data process completed for title : " + request.Title + " and object id : " + request.ObjectId);
                    }
                }

                //Remove Unnecessary fields for User object                
                mergeData = Utility.ConvertToLowerCase(_fetchPropertyList.ConvertValueToLowerCaseList, Utility.ExpandProperties(_fetchPropertyList, mergeData, request));

                //Group Name Slicer
                mergeData = Utility.SliceUserGroup(mergeData, userGroupBatchData, _fetchPropertyList.GroupNameSlicerList, _environmentConfig.StorageConfiguration.Fields, _tenantConfig.FieldMappings.UserSyncFields);

                //Invoke Custom Filter
                try
                {
                    // Keys are captured before the custom user filter runs. Afterwards, only those
                    // keys plus the configured accepted custom-filter properties survive, compared
                    // without case. For example, if the filter adds "score", it is kept only when
                    // "score" is in that list, and a key the filter removed stays removed.
                    var validKeys = mergeData.Keys.ToList();
                    mergeData = _customFilter.UserFilter(mergeData);

                    // A null result skips trimming and sends the user to the remove-or-skip branch
                    // below.
                    if (mergeData != null)
                    {
                        validKeys.AddRange(_fetchPropertyList.AcceptCustomFilterPropertiesList);

                        var validSet = new HashSet<string>(validKeys, StringComparer.InvariantCultureIgnoreCase);

                        mergeData = mergeData.Where(kvp => validSet.Contains(kvp.Key))
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.InvariantCultureIgnoreCase);
                    }
                    _log.LogInformation("Custom User Filter processed for title : " + request.Title + " and object id : " + request.ObjectId);
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown, so nothing is written or deleted for this
                    // user after a filter failure.
                    _log.LogError($"Error while Invoking Custom User Filter for {request.TenantId} - {request.ObjectId} - {ex.Message}:{ex.InnerException}.");
                    throw;
                }

                //NOW DELETING THE DOCUMENTS FROM USERS, USER GROUPS AND USER PERSONAS, WHEN NO GROUPS ARE FOUND
                if (mergeData == null || string.IsNullOrEmpty(displayName) || filteredGroupMember ||
                    Utility.Skip(_fetchPropertyList.SkipUsersList, JObject.FromObject(mergeData), request.ObjectId) ||
                    !Utility.AcceptUser(_fetchPropertyList.AcceptUsersList, request.ObjectId, request.Title))
                {
                    // if not initial sync, delete user else skip syncing user (which are new)
                    if (!request.InitialSync)
                    {
                        // The user is removed on non-initial syncs when any of these holds: the
                        // filter returned null, no principal name was found, no group entry kept
                        // the user, the skip list matches, or the accept list rejects the id and
                        // title. On an initial sync, the same cases just leave the user unsynced.
                        _log.LogInformation("DELETE USER :" + request.ObjectId);
                        await RemoveUserAsync(request.TenantId, request.ObjectId, cosmosDbTTLInSecs);
                    }
                    else
                    {
                        _log.LogInformation("Skipped processing of USER :" + request.ObjectId);
                    }
                    return;
                }

                // The picture is fetched and handed with the map to UpdateProfilePictureAsync only
                // for users that passed every check above, before the record is stored.
                await UpdateProfilePictureAsync(mergeData, _fetchPropertyList.SavePeoplePictureAsList, await _syncSource.GetUserProfilePicture(request.ObjectId));
                _log.LogInformation("Updated Profile Picture for title : " + request.Title + " and object id : " + request.ObjectId);

                //Assign original value with case sensitive
                if (!string.IsNullOrEmpty(displayName))
                {
                    // displayName still holds the principal name in its fetched casing.
                    // AssignValue therefore receives the current DisplayName text, possibly
                    // lowercased above, together with that original. The DisplayName field must
                    // exist here, because the indexer throws otherwise.
                    mergeData[_environmentConfig.StorageConfiguration.Fields.DisplayName] =
                        Utility.AssignValue(mergeData[_environmentConfig.StorageConfiguration.Fields.DisplayName].ToString(),
                            displayName);
                }

                //Queue vector refresh when people text changed
                if (_vectorQueue != null)
                {
                    // A vector refresh is queued when no stored record matches this object and
                    // tenant, or when the stored people text differs from GetPeopleText of the new
                    // map.
                    _log.LogInformation($"ProcessUser : GetMatchedObjectByQuery for tenant id = {request.TenantId}; object id = {request.ObjectId}");
                    // Backslashes are doubled before single quotes are escaped, so the backslash
                    // added before a quote is not doubled again; an id such as a'b becomes a\'b
                    // inside the query text.
                    var result = await _storage.User.GetMatchedObjectByQuery($"SELECT c.peopletext, c.peoplevector FROM c WHERE c.{_environmentConfig.StorageConfiguration.Fields.ObjectId} = '{request.ObjectId?.Replace("\\", "\\\\").Replace("'", "\\'")}' AND c.TenantId = '{request.TenantId?.Replace("\\", "\\\\").Replace("'", "\\'")}'");
                    if (result != null && result.Count > 0)
                    {
                        // The stored text and vector are copied into the map so the replace below
                        // keeps them. These keys must not already be in mergeData, because Add
                        // throws on duplicates.
                        mergeData.Add("peopletext", result["peopletext"]);
                        mergeData.Add("peoplevector", result["peoplevector"]);

                        if (result["peopletext"].ToString() != GetPeopleText(mergeData))
                        {
                            // The queued message carries the request with its ObjectId already
                            // replaced by the resolved row key.
                            _vectorQueue.AddQueueMessage(JsonConvert.SerializeObject(request), 0);
                        }
                    }
                    else
                    {
                        _vectorQueue.AddQueueMessage(JsonConvert.SerializeObject(request), 0);
                    }
                }

                // The user record is written before any user-group or persona record is merged or
                // marked.
                await _storage.User.InsertOrReplace("users", JObject.FromObject(mergeData));
                _log.LogInformation("User data inserted or replaced for title : " + request.Title + " and object id : " + request.ObjectId);

                // Group rows are merged only when any were accepted and group sync is on.
                // MarkEntityAsDeleted for "usergroups" runs either way, with the timestamp taken
                // before the group loop.
                if (userGroupBatchData.Count > 0 && _tenantConfig.FetchOptions.SyncGroups)
                {
                    await _storage.UserGroup.MergeBatchDataAsync(userGroupBatchData, null, "groups");
                    _log.LogInformation("User Group sync processed for title : " + request.Title + " and object id : " + request.ObjectId);
                }
                await MarkEntityAsDeleted(request.TenantId, _environmentConfig.StorageConfiguration.Fields.UserId, request.ObjectId,
                  "usergroups", cosmosDbTTLInSecs, deleteUserGroupTimeStamp);

                // This timestamp is taken after the user-group steps and before the persona merge,
                // and goes to the persona MarkEntityAsDeleted call below.
                long deleteUserPersonaTimeStamp = Utility.GetCurrentUnixTimeStamp();

                //ADD PERSONAS
                var response = GetUserPersonas(request, _personas, mergeData, _tenantConfig);

                var userPersonaData = new List<Dictionary<string, object>>();
                // Each relevant persona result becomes one row through the persona field mapping
                // and lowercase conversion. With no rows there is no merge, while the persona
                // MarkEntityAsDeleted call still runs.
                foreach (var persona in response.RelevantResults)
                {
                    userPersonaData.Add(
                            Utility.ConvertToLowerCase(_fetchPropertyList.ConvertValueToLowerCaseList, Utility.FieldMapping(persona,
                            _tenantConfig.FieldMappings.PersonaSyncFields,
                            _tenantConfig.FieldMappings.SyncFieldPrefix,
                            _tenantConfig.FieldMappings.SyncFieldPrefixExcludes,
                            _environmentConfig.StorageConfiguration.Fields).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value))
                        );
                }

                //Merge Personas
                if (userPersonaData.Count > 0)
                {
                    await _storage.UserPersona.MergeBatchDataAsync(userPersonaData, null, "persona");
                    _log.LogInformation("User Persona sync processed for title : " + request.Title + " and object id : " + request.ObjectId);
                }

                //Mark As Deleted
                await MarkEntityAsDeleted(request.TenantId, _environmentConfig.StorageConfiguration.Fields.UserId, request.ObjectId,
                    "persona", cosmosDbTTLInSecs, deleteUserPersonaTimeStamp);

                // For users that reach the end on a non-initial sync, the principal name is added
                // to _clearUserCache unless a group entry already added it.
                if (!request.InitialSync && !_clearUserCache.Contains(displayName))
                {
                    _clearUserCache.Add(displayName);
                }
                _log.LogInformation("User sync processed for title : " + request.Title + " and object id : " + request.ObjectId);
            }
        }
    }
}
