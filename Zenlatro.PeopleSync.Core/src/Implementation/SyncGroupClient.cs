/*
 * Reads group changes from a sync source one page at a time. It stores groups that pass its
 * checks, deletes groups that are removed, disabled or rejected, and queues users and nested
 * groups whose membership changed. Run drives each cycle: it reads the bookmark, refreshes the tag
 * and type extension lists, then pages through Sync, which hands each page to Insert. At the end
 * of each cycle it writes a new bookmark. The processed-id lists are cleared at the start of every
 * cycle and shared by Insert, while the extension lists and their links persist across cycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.Core.Implementation;

public class SyncGroupClient : SyncBase, ISyncClient
{
    private readonly BookmarkAdmin _bookmark;
    /// <summary>
    /// Extension entries keyed by group id; Insert reads Item1 as creation date, Item2 as
    /// visibility, Item3 as tags and Item4 as types.
    /// </summary>
    private readonly List<KeyValuePair<string, (string, string, string, string)>> _groupTagExtension = new();
    private readonly List<KeyValuePair<string, (string, string, string, string)>> _groupTypeExtension = new();
    private readonly string _environment;
    private readonly IPeopleSyncStorage _syncGroupUserStorage;
    private readonly IPeopleSyncQueue _syncQueue;
    private readonly ISyncSource _syncSource;
    private readonly IPeopleSyncStorage _syncStorage;
    private readonly IPeopleSyncQueue _userChangeQueue;
    private readonly List<string> _processedIds = new();
    private List<string> _processedUserIds = new();
    private readonly List<string> _processedNestedIds = new();
    /// <summary>
    /// Link returned by the previous FetchGroupExtensions call, passed back in on the next cycle;
    /// it starts empty.
    /// </summary>
    private string _lastGroupTagExtensionLink = "";
    private string _lastGroupTypeExtensionLink = "";

    /// <summary>
    /// Builds the source, the main queue, storage for the groups and user-groups tables, and the
    /// bookmark store from the request; Configuration is assigned last.
    /// </summary>
    public SyncGroupClient(SyncRequest configuration, string environment)
    {
        _environment = environment;
        _syncSource = Utility.GetSyncSource(configuration);
        _syncQueue = Utility.GetQueueSource(configuration.SyncConfiguration,
            Utility.GetQueueProperties(configuration.StorageConfiguration.AzureStorageConnectionString,
                configuration.SyncConfiguration.QueueItemVisibilityTimeoutInMin,
                configuration.StorageConfiguration.QueueName));

        // The user-change queue exists only when TrackUserGroupChange is set and otherwise stays
        // null; Insert touches it only under the same flag.
        if (configuration.TenantConfiguration.FetchOptions.TrackUserGroupChange)
            _userChangeQueue = Utility.GetQueueSource(configuration.SyncConfiguration,
                Utility.GetQueueProperties(configuration.StorageConfiguration.AzureStorageConnectionString,
                    configuration.SyncConfiguration.QueueItemVisibilityTimeoutInMin, "user-changes"));

        _syncStorage = Utility.GetStorageSource(configuration.SyncConfiguration, configuration,
            configuration.StorageConfiguration.TableName.Groups,
            configuration.StorageConfiguration.TableIdentity.Groups);

        _syncGroupUserStorage = Utility.GetStorageSource(configuration.SyncConfiguration, configuration,
            configuration.StorageConfiguration.TableName.UserGroups,
            configuration.StorageConfiguration.TableIdentity.UserGroups);

        _bookmark = new BookmarkAdmin(configuration);
        Configuration = configuration;
    }

    public void Run()
    {
        ConsoleLogger.ShowInfo(
            $"Group data process started for {Configuration.Environment} - {Configuration.TenantConfiguration.TenantId}.");
        // Reset to false after each scheduled cycle and set to true again whenever the bookmark
        // comes back empty.
        var isInitialSync = false;
        var count = 0;
        
        do
        {
            _processedIds.Clear();
            _processedUserIds.Clear();
            _processedNestedIds.Clear();
            var bookmark = _bookmark.GetBookmark(Configuration.TenantConfiguration.TenantId,
                Configuration.TenantConfiguration.ApplicationId, "group");
            var latestDeltaLink = string.Empty;
            
            // An empty bookmark means a full initial read, and the delta link fetched here is the
            // fallback bookmark if the last page returns no link.
            if (string.IsNullOrEmpty(bookmark))
            {
                latestDeltaLink = GetLatestDeltaLink().Link;
                isInitialSync = true;
            }

            // Both calls refill the shared extension lists before any page is processed, so Insert
            // can look up tags and types for this cycle's groups.
            _lastGroupTagExtensionLink = _syncSource.FetchGroupExtensions(_lastGroupTagExtensionLink,
                GroupExtensionTarget.Tags, _groupTagExtension);

            _lastGroupTypeExtensionLink = _syncSource.FetchGroupExtensions(_lastGroupTypeExtensionLink,
                GroupExtensionTarget.Types, _groupTypeExtension);

            // On an initial sync the empty bookmark is passed as the link for the first page.
            var resultQuery = Sync(bookmark, isInitialSync);
            count = resultQuery.Count;
            
            // Each further page's link is saved as the bookmark right away, so an interrupted
            // cycle resumes after the last page fetched.
            while (resultQuery.HasMore)
            {
                resultQuery = Sync(resultQuery.Link, isInitialSync);
                count += resultQuery.Count;
                _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId,
                    Configuration.TenantConfiguration.ApplicationId, "group", resultQuery.Link);
            }

            // Clearing the bookmark makes the next cycle start again as an initial sync.
            if (Configuration.TenantConfiguration.FetchOptions.SecondarySourceSyncAsFull)
            {
                _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId,
                    Configuration.TenantConfiguration.ApplicationId, "group", string.Empty);
            }
            else
            {
                // The bookmark is the last page's link if it has one, else the link captured at
                // the start of an initial sync, else a freshly fetched delta link; a delta cycle
                // whose last page returns no link takes the third branch.
                _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId,
                    Configuration.TenantConfiguration.ApplicationId, "group",
                    string.IsNullOrEmpty(resultQuery.Link)
                        ? string.IsNullOrEmpty(latestDeltaLink)
                            ? GetLatestDeltaLink().Link
                            : latestDeltaLink
                        : resultQuery.Link);
            }

            // Without ContinueOnSchedule, one cycle runs, metrics are saved and the method
            // returns; otherwise the thread sleeps, for example 300 seconds becomes 300000 ms, and
            // loops.
            if (!Configuration.SyncConfiguration.ContinueOnSchedule)
            {
                CollectMetrics.SaveMetrics(_environment, Configuration.TenantConfiguration.TenantId, _bookmark,
                    null, _syncStorage, _syncGroupUserStorage, null);
                ConsoleLogger.ShowInfo(
                    $"{(isInitialSync ? "Initial" : "Delta")} Group Sync processed for {Configuration.Environment} - {Configuration.TenantConfiguration.TenantId}. Total Count: {count}");
                return;
            }

            isInitialSync = false;
            ConsoleLogger.ShowInfo(
                $"Group Sync [ThreadId:{System.Threading.Thread.CurrentThread.ManagedThreadId}][{System.DateTime.UtcNow}]: Waiting for message to be available.");
            System.Threading.Thread.Sleep(Configuration.SyncConfiguration.ScheduleIntervalInSeconds * 1000);
        } while (true);
    }

    /// <summary>
    /// Fetches one page from nextLink, inserts its Changes and returns the page, whose HasMore,
    /// Link and Count drive the loop in Run.
    /// </summary>
    private dynamic Sync(string nextLink, bool isInitialSync)
    {
        var groups = _syncSource.QueryGroups(
            "groups",
            nextLink,
            Array.Empty<string>(),
            Configuration.TenantConfiguration.FetchPropertyList.GroupProperties);
        Insert(groups.Changes, isInitialSync);
        return groups;
    }

    private dynamic GetLatestDeltaLink()
    {
        return _syncSource.GetLatestDeltaLink("groups");
    }

    /// <summary>
    /// Handles one page of group tokens, queuing membership changes, deleting groups that fail the
    /// checks and storing the rest, using the cycle's processed-id lists to avoid repeat work.
    /// </summary>
    public void Insert(dynamic items, bool isInitialSync)
    {
        foreach (JToken t in (JArray)items)
        {
            var displayName = t[Configuration.StorageConfiguration.Fields.DisplayName] != null
                ? t[Configuration.StorageConfiguration.Fields.DisplayName].ToString()
                : string.Empty;

            // Any presence of @removedreason marks the item as a removal, whatever its value.
            var removedFlag = t["@removedreason"] != null;
            var objectId = t[Configuration.StorageConfiguration.Fields.ObjectId].ToString();

            // An id equal to this GUID or empty is skipped only when the item is not a removal.
            if ((objectId.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase) ||
                 string.IsNullOrEmpty(objectId)) && !removedFlag)
                continue;

            // _processedIds is cleared at the start of each cycle, so a group that was stored or
            // queued is skipped again only within the same cycle.
            if (_processedIds.Contains(objectId))
                continue;
            
            // On delta runs members@delta is read as comma-separated id|action|type entries; for
            // example "u1|deleted|users" queues user u1 and, when tracking is on, a UG DELETE
            // message with this group as PreviousValue.
            if (t["members@delta"] != null)
            {
                if (!isInitialSync)
                {
                    var members = t["members@delta"].ToString().Split(',');
                    foreach (var m in members)
                    {
                        var data = m.Split('|');
                        // Any member type other than "users" is treated as a nested group.
                        if (data[2] == "users")
                        {
                            // _processedUserIds is cleared at the start of each cycle, so each
                            // user is queued at most once per cycle.
                            if (!_processedUserIds.Contains(data[0]))
                            {
                                _syncQueue.AddMessage(
                                    JsonConvert.SerializeObject(new ActionData(
                                        Configuration.TenantConfiguration.TenantId,
                                        data[0],
                                        "users",
                                        displayName, isInitialSync ? "initial" : "delta")));
                                ConsoleLogger.ShowSuccess($"Queued for Processing: {"users"}-{data[0]} for Group Membership changes to {displayName} ({objectId})");
                                _processedUserIds.Add(data[0]);
                            }

                            // The action match is a case-insensitive substring test for "delete",
                            // so each deletion-style action qualifies.
                            if (Configuration.TenantConfiguration.FetchOptions.TrackUserGroupChange &&
                                data[1].ToLower().Contains("delete"))
                            {
                                var message = new UserChangeQueueMessage
                                {
                                    TenantId = Configuration.TenantConfiguration.TenantId,
                                    UserId = data[0],
                                    ChangeType = "UG",
                                    ChangeAction = "DELETE",
                                    PreviousValue = objectId
                                };
                                _userChangeQueue.AddMessage(JsonConvert.SerializeObject(message));
                            }
                        }
                        else
                        {
                            // A nested group member is tracked in its own list, so a group queued
                            // as a member is still stored when its own record appears.
                            if (_processedIds.Contains(data[0]) || _processedNestedIds.Contains(data[0]))
                                continue;
                            _syncQueue.AddMessage(
                                JsonConvert.SerializeObject(new ActionData(
                                    Configuration.TenantConfiguration.TenantId,
                                    data[0],
                                    "groups",
                                    displayName,  isInitialSync ? "initial" : "delta")));
                            ConsoleLogger.ShowSuccess($"Queued for Processing: {"groups"}-{data[0]} for Group Membership changes to {displayName} ({objectId})");
                            _processedNestedIds.Add(data[0]);
                        }
                    }
                }

                // The delta property is removed from the token in both initial and delta runs,
                // before filtering and storage.
                t["members@delta"]!.Parent.Remove();
            }
            
            // A match in the skip list is handled exactly like a removal.
            if (Utility.Skip(Configuration.TenantConfiguration.FetchPropertyList.SkipGroupsList, t,
                    objectId))
                removedFlag = true;


            // Disabled only when AccountEnabled is present and not "true" in any casing; a missing
            // field counts as enabled.
            var disabled = t[Configuration.StorageConfiguration.Fields.AccountEnabled] != null &&
                           t[Configuration.StorageConfiguration.Fields.AccountEnabled].ToString().ToLower() != "true";

            // Rejected groups are never queued, stored or marked processed; on an initial sync
            // they are deleted only when ForceInitialDataDelete is set.
            if (removedFlag || disabled || !Utility.AcceptGroup(
                    Configuration.TenantConfiguration.FetchPropertyList.AcceptGroupsList, objectId,
                    displayName))
            {
                ConsoleLogger.ShowInfo("Group Disabled : " + objectId);
                if (!isInitialSync || Configuration.TenantConfiguration.FetchOptions.ForceInitialDataDelete)
                {
                    ConsoleLogger.ShowInfo("Reason - Group Disabled : DELETE Group :" + objectId);
                    RemoveGroup(objectId, true);
                }

                continue;
            }

            // A forced initial delete wipes the stored group and its nested-group rows before it
            // is stored again; user-group rows go too only with SyncUserGroupUsingGroup.
            if (isInitialSync && Configuration.TenantConfiguration.FetchOptions.ForceInitialDataDelete)
            {
                ConsoleLogger.ShowInfo("Forcing Group to be removed while running Initial Sync for: " +
                                       objectId);
                RemoveGroup(objectId,
                    Configuration.TenantConfiguration.FetchOptions.SyncUserGroupUsingGroup);
            }

            // The tag list is used when it holds an entry for the group, otherwise the type list,
            // whose branch reads types from Item4 and clears tags.
            var attributeList = _groupTagExtension.Any(kvp => kvp.Key == objectId)
                ? _groupTagExtension
                : _groupTypeExtension;

            if (attributeList != null)
            {
                // Only the first entry for the group is applied; Convert.ToDateTime throws if
                // Item1 cannot be parsed as a date.
                foreach (var kvp in attributeList.Where(kvp => kvp.Key == objectId))
                {
                    t[Configuration.StorageConfiguration.Fields.Visibility] = kvp.Value.Item2;
                    t[Configuration.StorageConfiguration.Fields.CreationDate] = Convert.ToDateTime(kvp.Value.Item1);
                    if (ReferenceEquals(attributeList, _groupTagExtension))
                    {
                        t[Configuration.StorageConfiguration.Fields.Tags] = kvp.Value.Item3;
                        // Types come from a separate lookup in the type list and are empty when
                        // that list has no entry for the group.
                        t[Configuration.StorageConfiguration.Fields.Types] =
                            GetTagOrTypeExtension(_groupTypeExtension, objectId, "types");
                    }
                    else if (_groupTypeExtension != null)
                    {
                        t[Configuration.StorageConfiguration.Fields.Types] = kvp.Value.Item4;
                        t[Configuration.StorageConfiguration.Fields.Tags] = "";
                    }

                    break;
                }
            }
            
            // A null result from GroupFilter drops the group; otherwise it is queued, stored and
            // marked processed for this cycle.
            var value = Configuration.SyncConfiguration.CustomFilter.GroupFilter(t);
            if (value != null)
            {
                _syncQueue.AddMessage(JsonConvert.SerializeObject(new ActionData(
                    Configuration.TenantConfiguration.TenantId, objectId,
                    "groups", displayName,  isInitialSync ? "initial" : "delta")));

                _syncStorage.InsertOrReplace(Configuration.TenantConfiguration.TenantId,
                    "groups",
                    Utility.ConvertValue(Configuration.TenantConfiguration.FetchPropertyList, t),
                    Configuration);
                _processedIds.Add(objectId);
            }
        }
    }

    /// <summary>
    /// Deletes the group record and the nested-group rows where the group is parent or child, and,
    /// when asked, the user-group rows; each delete gets its own GetCurrentUnixTimeStamp(1) value.
    /// </summary>
    private void RemoveGroup(string objectId, bool deleteUserGroups)
    {
        _syncStorage.DeleteEntity(Configuration.TenantConfiguration.TenantId, objectId, "groups",
            Configuration);

        _syncGroupUserStorage.DeleteNestedGroups(Configuration.TenantConfiguration.TenantId,
            Configuration.StorageConfiguration.Fields.ParentGroupId, objectId,
            Utility.GetCurrentUnixTimeStamp(1),
            Configuration);

        _syncGroupUserStorage.DeleteNestedGroups(Configuration.TenantConfiguration.TenantId,
            Configuration.StorageConfiguration.Fields.ChildGroupId, objectId,
            Utility.GetCurrentUnixTimeStamp(1), Configuration);


        if (deleteUserGroups)
            _syncGroupUserStorage.DeleteUserGroups(Configuration.TenantConfiguration.TenantId,
                Configuration.StorageConfiguration.Fields.GroupId, objectId,
                Utility.GetCurrentUnixTimeStamp(1), Configuration);
    }

    /// <summary>
    /// Returns Item3 for "tags" and Item4 for any other prop from the first entry matching
    /// objectId, or an empty string when none matches.
    /// </summary>
    private static string GetTagOrTypeExtension(IEnumerable<KeyValuePair<string, (string, string, string, string)>> extensions, string objectId,
        string prop)
    {
        var retValue = "";
        foreach (var kvp in extensions.Where(kvp => kvp.Key == objectId))
        {
            retValue = prop == "tags" ? kvp.Value.Item3 : kvp.Value.Item4;
            break;
        }

        return retValue;
    }
}
