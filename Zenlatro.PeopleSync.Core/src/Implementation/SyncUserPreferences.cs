/*
 * Copies each changed user preference onto that user's stored records and onto the user-group and
 * persona rows linked to the user, then writes the three tables back. Run reads a bookmark time,
 * fetches preferences changed since then and hands them to UpdateUserPreferenceAsync. That method
 * finds users by principal name and their linked rows by object id, overwriting matching keys in
 * place. It batches the merges and resets each table's search index. Only after the update
 * finishes does Run store the new bookmark and save metrics.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    /// <summary>
    /// Holds one sync request plus the preference source, bookmark store and three storage tables
    /// built from it; each instance serves one tenant and application.
    /// </summary>
    public class SyncUserPreferences
    {
        private readonly BookmarkAdmin _bookmark;
        private readonly string _environment;
        private readonly IPeopleSyncUserPreference _preferenceClient;
        private readonly SyncRequest _syncRequest;
        private readonly IPeopleSyncStorage _userGroupTable;
        private readonly IPeopleSyncStorage _userPersonaTable;
        private readonly IPeopleSyncStorage _userTable;

        public SyncUserPreferences(SyncRequest syncRequest, string environment)
        {
            _environment = environment;
            _syncRequest = syncRequest;
            // Preference source chosen from the sync configuration under the fixed source name
            // "akuserpreferences".
            _preferenceClient = Utility.GetUserPreferenceSource(_syncRequest.SyncConfiguration, _syncRequest, "akuserpreferences");

            _bookmark = new BookmarkAdmin(_syncRequest);

            // The three tables share the request's configuration and differ only in table name and
            // identity.
            _userTable = Utility.GetStorageSource(_syncRequest.SyncConfiguration,
                    _syncRequest,
                    _syncRequest.StorageConfiguration.TableName.Users,
                    _syncRequest.StorageConfiguration.TableIdentity.Users);

            _userGroupTable = Utility.GetStorageSource(_syncRequest.SyncConfiguration,
                        _syncRequest,
                        _syncRequest.StorageConfiguration.TableName.UserGroups,
                        _syncRequest.StorageConfiguration.TableIdentity.UserGroups);

            _userPersonaTable = Utility.GetStorageSource(_syncRequest.SyncConfiguration,
                         _syncRequest,
                        _syncRequest.StorageConfiguration.TableName.Persona,
                        _syncRequest.StorageConfiguration.TableIdentity.Persona);
        }

        public async Task Run()
        {
            // Taken before fetching, so the stored bookmark is no later than the start of this
            // fetch and the next run's window begins there.
            var currentSyncTime = DateTimeOffset.Now;
            ConsoleLogger.ShowInfo($"Started to sync User Preferences a \"{currentSyncTime}\"...");

            // Bookmark key is tenant id, application id and the fixed name "userpreference".
            var lastRunTime = _bookmark.GetBookmark(_syncRequest.TenantConfiguration.TenantId, _syncRequest.TenantConfiguration.ApplicationId,
                    "userpreference");

            // With no stored bookmark the lower bound is DateTimeOffset.MinValue, so the first run
            // requests every preference.
            DateTimeOffset lastSyncTime = !string.IsNullOrEmpty(lastRunTime) ? DateTimeOffset.Parse(lastRunTime) : DateTimeOffset.MinValue;

            var preferences = _preferenceClient.GetAllUserPreference(lastSyncTime, "all");

            // Awaited before the bookmark is written; if the update throws, the old bookmark stays
            // and the next run asks for the same window again.
            await UpdateUserPreferenceAsync(preferences);

            _bookmark.SetBookmark(_syncRequest.TenantConfiguration.TenantId,
                _syncRequest.TenantConfiguration.ApplicationId, "userpreference", currentSyncTime.ToString());

            // The null fills the table slot that this sync does not touch.
            CollectMetrics.SaveMetrics(_environment,
                _syncRequest.TenantConfiguration.TenantId,
                _bookmark,
                _userTable,
                null,
                _userGroupTable,
                _userPersonaTable);

            ConsoleLogger.ShowInfo("Completed to User Preferences Sync...");
        }

        /// <summary>
        /// Dictionary keys are matched against the users table's principal-name field; each value
        /// holds that user's raw preference fields.
        /// </summary>
        private async Task UpdateUserPreferenceAsync(Dictionary<string, Dictionary<string, object>> preferences)
        {
            ConsoleLogger.ShowInfo("Started to update User Preferences...");
            var userData = new List<Dictionary<string, object>>();
            var userGroupData = new List<Dictionary<string, object>>();
            var userPersonaData = new List<Dictionary<string, object>>();
            var clearUserCache = new List<string>();

            foreach (var preference in preferences)
            {
                // Maps and filters the raw fields into storage field names, then ConvertValue
                // converts them using the tenant's property list.
                var userFields = Utility.FieldMapping(preference.Value, _syncRequest.SyncFields.UserPreferenceSyncFields,
                                                _syncRequest.SyncFields.SyncFieldPrefix, _syncRequest.SyncFields.SyncFieldPrefixExcludes, _syncRequest.StorageConfiguration.Fields);

                dynamic userPreference = Utility.ConvertValue(_syncRequest.TenantConfiguration.FetchPropertyList, userFields.ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value));

                var users = await _userTable.GetMatchedObjects(_syncRequest.TenantConfiguration.TenantId,
                    _syncRequest.StorageConfiguration.Fields.UserPrincipalName, preference.Key, timestamp: 0, tenantConfig: _syncRequest);

                foreach (var user in users)
                {
                    var userId = user[_syncRequest.StorageConfiguration.Fields.ObjectId].ToString();

                    ConsoleLogger.ShowInfo($"Processing User \"{preference.Key}\" -  {userId}...");

                    // Remove then Add overwrites a key without the duplicate-key exception Add
                    // alone would throw. Example: user {Theme: dark, Name: A} with preference
                    // {Theme: light} becomes {Theme: light, Name: A}. Fields the preference lacks
                    // are kept.
                    foreach (var kvp in userPreference)
                    {
                        if (user.ContainsKey(kvp.Key))
                        {
                            user.Remove(kvp.Key);
                        }
                        user.Add(kvp.Key, kvp.Value);
                    }

                    userData.Add(user);

                    // Groups and personas are linked through the user's object id, not the
                    // principal name.
                    var userGroups = await GetUserGroupsAsync(userId);

                    foreach (var u in userGroups)
                    {
                        foreach (var kvp in userPreference)
                        {
                            if (u.ContainsKey(kvp.Key))
                            {
                                u.Remove(kvp.Key);
                            }
                            u.Add(kvp.Key, kvp.Value);
                        }
                        userGroupData.Add(u);
                    }

                    var userPersonas = await GetUserPersonasAsync(userId);
                    foreach (var u in userPersonas)
                    {
                        foreach (var kvp in userPreference)
                        {
                            if (u.ContainsKey(kvp.Key))
                            {
                                u.Remove(kvp.Key);
                            }
                            u.Add(kvp.Key, kvp.Value);
                        }

                        userPersonaData.Add(u);
                    }
                }

                // Added even when no stored user matched the key, but the cache is cleared only
                // when at least one user row was collected.
                clearUserCache.Add(preference.Key);
            }

            // Each table is merged only when it has rows, and its search index is reset after its
            // merge completes.
            if (userData.Count > 0)
            {
                await _userTable.MergeBatchDataAsync(_syncRequest.TenantConfiguration.TenantId, userData, _syncRequest, processingUnit: "users");

                await Utility.ResetIndexer(_syncRequest, _syncRequest.StorageConfiguration.SearchIndex.Users);

                // Clears cache entries for every processed principal name in one call.
                await Utility.ClearCache(_syncRequest, clearUserCache);
            }

            if (userGroupData.Count > 0)
            {
                await _userGroupTable.MergeBatchDataAsync(_syncRequest.TenantConfiguration.TenantId, userGroupData, _syncRequest, processingUnit: "usergroups");
                await Utility.ResetIndexer(_syncRequest, _syncRequest.StorageConfiguration.SearchIndex.UserGroups);
            }

            if (userPersonaData.Count > 0)
            {
                await _userPersonaTable.MergeBatchDataAsync(_syncRequest.TenantConfiguration.TenantId, userPersonaData, _syncRequest, processingUnit: "persona");

                await Utility.ResetIndexer(_syncRequest, _syncRequest.StorageConfiguration.SearchIndex.Persona);
            }

            ConsoleLogger.ShowInfo("Completed User preference update...");
        }


        /// <summary>
        /// Returns every user-group row whose user-id field equals the given object id, passing
        /// timestamp 0 to the storage query.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> GetUserGroupsAsync(string userId)
        {
            {
                ConsoleLogger.ShowInfo($"Retrieving User Group for {userId}...");
                return await _userGroupTable.GetMatchedObjects(_syncRequest.TenantConfiguration.TenantId,
                    _syncRequest.StorageConfiguration.Fields.UserId, userId, timestamp: 0, tenantConfig: _syncRequest);
            }
        }

        /// <summary>
        /// Same lookup as GetUserGroupsAsync, run against the persona table.
        /// </summary>
        private async Task<List<Dictionary<string,object>>> GetUserPersonasAsync(string userId)
        {
            ConsoleLogger.ShowInfo($"Retrieving User Persona for {userId}...");
            return await _userPersonaTable.GetMatchedObjects(_syncRequest.TenantConfiguration.TenantId,
                    _syncRequest.StorageConfiguration.Fields.UserId, userId, timestamp: 0, tenantConfig: _syncRequest);
        }
    }
}
