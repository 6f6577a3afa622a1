/*
 * Pulls user changes from a source page by page and keeps a per-tenant "user" bookmark, so later
 * passes run as delta queries from the saved link. Each page goes through Insert. Insert removes
 * deleted, disabled or skipped users from the users, user-group and persona tables and deletes
 * their profile picture. Other users are queued for later processing, stored directly or deleted,
 * depending on the configuration and the custom filter. Run repeats passes with a sleep between
 * them while ContinueOnSchedule is set; otherwise it saves metrics after one pass and returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    /// <summary>
    /// Sync User Client contains implementation for downloading users and storing it in azure table and queueing for further processing.
    /// </summary>
    public class SyncUserClient : SyncBase, ISyncClient
    {
        #region Private Readonly Members

        /// <summary>
        /// Bookmarks are keyed by tenant, application and a kind ("user" or "userpreference"). An
        /// empty "user" bookmark makes the next pass an initial sync.
        /// </summary>
        private readonly BookmarkAdmin _bookmark;

        /// <summary>
        /// Passed unchanged to CollectMetrics.SaveMetrics when a single pass ends.
        /// </summary>
        private readonly string _environment;

        /// <summary>
        /// Ids handled during the current pass are cleared when each pass starts, so a user seen
        /// again in a later page of the same pass is skipped.
        /// </summary>
        private readonly List<string> _processedIds = new();

        /// <summary>
        /// Sync queue source instance
        /// </summary>
        private readonly IPeopleSyncQueue _syncQueue;

        /// <summary>
        /// Supplies both the user pages and the latest delta link, so the paging and the bookmarks
        /// both depend on its link format.
        /// </summary>
        private readonly ISyncSource _syncSource;

        /// <summary>
        /// Sync storage instance
        /// </summary>
        private readonly IPeopleSyncStorage _syncStorage;

        /// <summary>
        /// In this class it is used only to delete a removed user's group rows and to report
        /// metrics.
        /// </summary>
        private readonly IPeopleSyncStorage _syncUserGroupStorage;

        /// <summary>
        /// In this class it is used only to delete a removed user's persona rows and to report
        /// metrics.
        /// </summary>
        private readonly IPeopleSyncStorage _syncUserPersonaStorage;

        /// <summary>
        /// Sync Profile Picture Storage Instance
        /// </summary>
        private readonly IPeopleSyncProfilePictureStorage _syncUserProfilePictureStorage;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for sync user client
        ///  - Instantiates source, target (Sync Table)
        /// </summary>
        /// <param name="configuration">Sync Request instance</param>
        public SyncUserClient(SyncRequest configuration, string environment)
        {
            _environment = environment;
            _syncSource = Utility.GetSyncSource(configuration);
            _syncQueue = Utility.GetQueueSource(configuration.SyncConfiguration, Utility.GetQueueProperties(
                configuration.StorageConfiguration.AzureStorageConnectionString,
                configuration.SyncConfiguration.QueueItemVisibilityTimeoutInMin,
                configuration.StorageConfiguration.QueueName));

            _syncStorage = Utility.GetStorageSource(configuration.SyncConfiguration,
                                                    configuration, configuration.StorageConfiguration.TableName.Users,
                                                    configuration.StorageConfiguration.TableIdentity.Users);
            _syncUserGroupStorage = Utility.GetStorageSource(configuration.SyncConfiguration,
                                                             configuration,
                                                             configuration.StorageConfiguration.TableName.UserGroups,
                                                             configuration.StorageConfiguration.TableIdentity.UserGroups);
            _syncUserPersonaStorage = Utility.GetStorageSource(configuration.SyncConfiguration,
                                                             configuration,
                                                             configuration.StorageConfiguration.TableName.Persona,
                                                             configuration.StorageConfiguration.TableIdentity.Persona);

            // The picture store is created only when a front-end connection string is configured;
            // otherwise the field stays null and DeleteProfilePicture does nothing.
            if (!string.IsNullOrEmpty(configuration.TenantConfiguration.FrontEndStorageConnection))
            {
                _syncUserProfilePictureStorage = Utility.GetProfilePictureStorageSource(
                    configuration.SyncConfiguration,
                    configuration.TenantConfiguration.FrontEndStorageConnection, "users");
            }

            _bookmark = new BookmarkAdmin(configuration);
            Configuration = configuration;
        }

        #endregion

        /// <inheritdoc />
        public void Run()
        {
            // Captured once before the first query, so the "userpreference" bookmark records the
            // time the initial pass started, not when it ended.
            DateTimeOffset tempTime = DateTimeOffset.Now;
            // Set to true only when the bookmark is empty, and reset to false after each scheduled
            // pass. A cleared bookmark therefore makes the next pass initial again.
            bool isInitialSync = false;
            ConsoleLogger.ShowInfo(
                                   $"User data process started for {Configuration.Environment} - {Configuration.TenantConfiguration.TenantId}.");
            int recordCount = 0;

            while (true)
            {
                _processedIds.Clear();
                string continuationToken =
                    _bookmark.GetBookmark(Configuration.TenantConfiguration.TenantId,
                                          Configuration.TenantConfiguration.ApplicationId, "user");
                string nextLink = string.Empty;
                // No bookmark means a full fetch: Sync still receives the empty token. The latest
                // delta link is read first so it can become the bookmark if the last page returns
                // no link.
                if (string.IsNullOrEmpty(continuationToken))
                {
                    nextLink = GetLatestDeltaLink().Link;
                    isInitialSync = true;
                }

                QueryResult syncResult = Sync(continuationToken, isInitialSync);
                // The count restarts at the first page of each pass and then adds every later
                // page's Count, including items that Insert skips.
                recordCount = syncResult.Count;

                while (syncResult.HasMore)
                {
                    syncResult = Sync(syncResult.Link, isInitialSync);
                    recordCount += syncResult.Count;
                    // After the first page, the link of each page is saved right after that page
                    // is processed, so a pass that stops partway resumes from the last saved link.
                    _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId,
                                          Configuration.TenantConfiguration.ApplicationId, "user",
                                          syncResult.Link);
                }

                // Clearing the bookmark makes every later pass start with an empty token, and
                // isInitialSync becomes true again.
                if (Configuration.TenantConfiguration.FetchOptions.SecondarySourceSyncAsFull)
                {
                    _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId,
                                          Configuration.TenantConfiguration.ApplicationId, "user", string.Empty);
                }
                else
                    _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId,
                                          Configuration.TenantConfiguration.ApplicationId, "user",
                                          string.IsNullOrEmpty(syncResult.Link) ? string.IsNullOrEmpty(nextLink) ? GetLatestDeltaLink().Link : nextLink : syncResult.Link);

                // Written only after an initial pass, and only when "UserPreferences" is listed in
                // the extended properties, matched ignoring case.
                if (isInitialSync && Configuration.TenantConfiguration.FetchPropertyList.UserExtendedProperties.Contains("UserPreferences", StringComparer.InvariantCultureIgnoreCase))
                {
                    _bookmark.SetBookmark(Configuration.TenantConfiguration.TenantId,
                                      Configuration.TenantConfiguration.ApplicationId, "userpreference",
                                      tempTime.ToString());
                }
                // In single-run mode the loop exits after one pass, once metrics are saved. The
                // profile picture store is not passed to the metrics call.
                if (!Configuration.SyncConfiguration.ContinueOnSchedule)
                {
                    CollectMetrics.SaveMetrics(_environment,
                        Configuration.TenantConfiguration.TenantId, _bookmark, _syncStorage, null, _syncUserGroupStorage,_syncUserPersonaStorage);
                    ConsoleLogger.ShowInfo(
                                           $"{(isInitialSync ? "Initial" : "Delta")} User Sync processed for {Configuration.Environment} - {Configuration.TenantConfiguration.TenantId}. Total Count: {recordCount}");
                    break;
                }

                isInitialSync = false;
                ConsoleLogger.ShowInfo(
                                       $"User Sync [ThreadId:{Thread.CurrentThread.ManagedThreadId}][{DateTime.UtcNow}]: Waiting for message to be available.");
                // The interval is given in seconds and converted to milliseconds; for example, 300
                // becomes 300000.
                Thread.Sleep(Configuration.SyncConfiguration.ScheduleIntervalInSeconds * 1000);
            }
        }

        #region Private Methods

        /// <summary>
        /// Sync users to the destination
        /// </summary>
        /// <param name="nextLink">Next link entity to get data from source</param>
        /// <param name="isInitialSync">Whether this is an initial sync.</param>
        /// <returns><see cref="QueryResult" /> of people from the source</returns>
        private dynamic Sync(string nextLink, bool isInitialSync)
        {
            QueryResult syncResult =
                _syncSource.QueryUsers("users", nextLink, new string[0], Configuration.TenantConfiguration.FetchPropertyList.UserProperties);
            // The changes are written before the result is returned, so Run bookmarks a page's
            // link only after that page has been handled.
            Insert(syncResult.Changes, isInitialSync);
            return syncResult;
        }

        private dynamic GetLatestDeltaLink()
        {
            return _syncSource.GetLatestDeltaLink("users");
        }

        /// <summary>
        /// Insert users into the destination (Sync Table)
        /// </summary>
        /// <param name="items">Changed users from the source.</param>
        /// <param name="isInitialSync">Whether this is an initial sync.</param>
        public void Insert(dynamic items, bool isInitialSync)
        {
            // The items must be a JArray. Each item is handled on its own, and an item that fails
            // the id checks is ignored silently.
            foreach (JToken item in (JArray)items)
            {
                string userPrincipalName = "";
                // The mere presence of "@removedreason" marks the user as deleted, whatever its
                // value.
                bool isRemoved = item["@removedreason"] != null;
                bool isSkip = false;
                string objectId = item[Configuration.StorageConfiguration.Fields.ObjectId]?.ToString();
                if (item[Configuration.StorageConfiguration.Fields.UserPrincipalName] != null)
                {
                    userPrincipalName = item[Configuration.StorageConfiguration.Fields.UserPrincipalName]
                                            .ToString();
                }

                // && binds tighter than ||, so a removed item passes even without an object id or
                // UPN. Other items need a non-empty id that is not the empty GUID, plus a
                // non-empty UPN.
                if (objectId != Guid.Empty.ToString() && !string.IsNullOrEmpty(objectId) &&
                    !string.IsNullOrEmpty(userPrincipalName) || isRemoved)
                {
                    // Removed, disabled or skipped users reach continue before the id is recorded,
                    // so a repeat of such a user in the same pass is processed again.
                    if (!_processedIds.Contains(objectId))
                    {
                        isSkip = Utility.Skip(Configuration.TenantConfiguration.FetchPropertyList.SkipUsersList, item, objectId);
                        // An account counts as disabled when the field is present and its text,
                        // lowercased, is anything other than "true". A missing field means
                        // enabled.
                        bool isAccountRemoved = item[Configuration.StorageConfiguration.Fields.AccountEnabled] != null &&
                                                item[Configuration.StorageConfiguration.Fields.AccountEnabled]
                                                    .ToString()
                                                    .ToLower() != "true";

                        if (isRemoved || isAccountRemoved || isSkip)
                        {
                            ConsoleLogger.ShowInfo(
                                                   $"Account Removal ({(isInitialSync ? "Initial" : "Delta")}) - Reason - Account {(isRemoved ? "Deleted " : "")}{(isAccountRemoved ? "Disabled " : "")}{(isSkip ? "Skipped" : "")} : DELETE USER :{objectId}");

                            // During an initial sync, removals are only logged unless
                            // ForceInitialDataDelete is set. In a delta pass, the user, group and
                            // persona rows and the profile picture are always deleted.
                            if (!isInitialSync || Configuration.TenantConfiguration.FetchOptions.ForceInitialDataDelete)
                            {
                                _syncStorage.DeleteEntity(Configuration.TenantConfiguration.TenantId, objectId, "users", Configuration);
                                _syncUserGroupStorage.DeleteUserGroups(Configuration.TenantConfiguration.TenantId, Configuration.StorageConfiguration.Fields.UserId, objectId, 0,Configuration);
                                _syncUserPersonaStorage.DeleteUserPersonas(Configuration.TenantConfiguration.TenantId, Configuration.StorageConfiguration.Fields.ObjectId, objectId, 0, Configuration);
                                DeleteProfilePicture(userPrincipalName);

                            }
                            continue;
                        }

                        // True when extended properties are fetched or when user groups are not
                        // synced through groups. Such users are queued for later processing
                        // instead of being stored here.
                        bool isInsert = (Configuration.TenantConfiguration.FetchProperties.UserExtendedProperties.Length >
                                            0 ||
                                            !Configuration.TenantConfiguration.FetchOptions
                                                            .SyncUserGroupUsingGroup);

                        // The UPN is lowercased before the check, so "#EXT#" also marks an
                        // external user.
                        item[Configuration.StorageConfiguration.Fields.IsExternalUser] =
                            (userPrincipalName.ToLower().Contains("#ext#")) ? true : false;

                        item[Configuration.StorageConfiguration.Fields.DisplayName] =
                            Utility.AssignValue(item[Configuration.StorageConfiguration.Fields.DisplayName],
                                                userPrincipalName);

                        // Manager ids are queued only for delta passes of queued users. For
                        // "m1|a,m2", the entries "m1" and "m2" each get a "users" delta action
                        // carrying this user's UPN. The manager property is removed from the item
                        // in every case.
                        if (item["manager@delta"] != null)
                        {

                            if (isInsert && !isInitialSync)
                            {
                                string[] managerIds = item["manager@delta"].ToString().Split(',');
                                foreach (string managerId in managerIds)
                                {
                                    //Add message to queue to update the person managerdata
                                    _syncQueue.AddMessage(JsonConvert.SerializeObject(new
                                        ActionData(
                                                   Configuration.TenantConfiguration.TenantId,
                                                   managerId.Split('|')[0], "users",
                                                   userPrincipalName, "delta")));
                                }
                            }

                            //Currently only getting ids from delta call. so removing the manager data 
                            item["manager@delta"].Parent.Remove();

                        }

                        // The action type follows the pass, "initial" or "delta", so whatever
                        // consumes the queue can tell a full load from a change.
                        if (isInsert)
                        {
                            //Add message to queue
                            _syncQueue.AddMessage(JsonConvert.SerializeObject(new
                                ActionData(
                                           Configuration.TenantConfiguration.TenantId, objectId, "users",
                                           userPrincipalName, isInitialSync ? "initial" : "delta")));
                            ConsoleLogger.ShowSuccess(
                                                      $"Queued for Processing: users-{objectId}");
                        }
                        else if (Configuration.SyncConfiguration.CustomFilter.UserFilter(item) != null)
                        {
                            // The filter result only gates this step: what gets stored is
                            // Utility.ConvertValue applied to the item, not the value the filter
                            // returned.
                            _syncStorage.InsertOrReplace(Configuration.TenantConfiguration.TenantId,
                                                         "users",
                                                         Utility.ConvertValue(
                                                                              Configuration.TenantConfiguration.FetchPropertyList,
                                                                              item), Configuration);
                        }
                        else
                        {
                            // A null result from the custom filter removes any existing row for
                            // the user, but its group and persona rows are kept.
                            _syncStorage.DeleteEntity(Configuration.TenantConfiguration.TenantId, objectId, "users", Configuration);
                        }
                        // Only users who were queued, stored or filtered out are recorded, which
                        // blocks any later repeat within this pass.
                        _processedIds.Add(objectId);

                    }
                }
            }
        }
        private void DeleteProfilePicture(string userPrincipalName)
        {
            // The picture is found by a file name derived from the UPN, so an item with no UPN
            // passes an empty name.
            if (_syncUserProfilePictureStorage != null)
                _syncUserProfilePictureStorage.DeleteProfilePicture(
                    Utility.GetProfilePictureFileName(userPrincipalName));
        }

        #endregion
    }
}
