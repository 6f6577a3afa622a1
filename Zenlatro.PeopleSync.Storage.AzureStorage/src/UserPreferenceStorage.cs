/*
 * Reads and removes user preference entities in one Azure table and copies language preferences
 * onto rows of a users table. The two-argument constructor opens that table and creates it if it
 * is missing. Lookups either query a single entity or use a per-site in-memory map that a full
 * partition load builds. Callers record aliases with Load, and SyncUserPreference then looks up
 * each alias and merge-writes its preference into the users table. Stored preferences are a JSON
 * object of strings, and only its "aklanguageid" entry is kept, renamed to the configured
 * AkLanguageId field.
 */
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Azure;
using Azure.Data.Tables;
using Azure.Identity;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Storage.AzureStorage
{
    public class UserPreferenceStorage : IPeopleSyncUserPreference
    {
        /// <summary>
        /// This instance's cache of the last full load, filled on a lookup with deltaSync off and
        /// reloaded when a lookup passes a different siteId. It maps user id to that user's
        /// preferences.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _userPreferences;
        /// <summary>
        /// Site id that _userPreferences was loaded for, so that a lookup for another site triggers
        /// a reload instead of returning the wrong site's users.
        /// </summary>
        private string _userPreferencesSiteId;

        //Regex to check if any dissalowed digit are present in table key.
        //dissalow "\\","#","%","+","/","?" and control characters - \x00-\x1F,\x7f-\x9f
        static readonly Regex DisallowedCharsInTableKeys = new Regex(@"[\\\\#%+/?\u0000-\u001F\u007F-\u009F]");

        private readonly SyncRequest _syncRequest;
        /// <summary>
        /// Kept after construction because SyncUserPreference uses it to reach the users table as
        /// well as the preference table.
        /// </summary>
        TableServiceClient _tableServiceClient;
        private readonly TableClient _tableClient;
        /// <summary>
        /// Aliases queued by Load for the next SyncUserPreference call; being a set, an alias
        /// loaded twice is synced once.
        /// </summary>
        private readonly HashSet<string> _loadedAliases = new HashSet<string>();
        /// <summary>
        /// This constructor leaves both table clients null, so the query, delete and sync methods
        /// work only on an instance built with the two-argument constructor.
        /// </summary>
        public UserPreferenceStorage(SyncRequest configuration)
        {
            _syncRequest = configuration;
        }

        public UserPreferenceStorage(SyncRequest configuration, string targetEntity) : this(configuration)
        {
            // A connection string that contains AccountKey is used directly for shared-key access;
            // without AccountKey the client is built from the account endpoint and signs in with
            // DefaultAzureCredential.
            var useAzureTableCredentials =
                !CommonUtility.TryGetValueByKey(_syncRequest.StorageConfiguration.AzureStorageConnectionString, ';',
                    "AccountKey", out var accountKey);
            var connectionStringValues = Utility.ParseConnectionString(_syncRequest.StorageConfiguration.AzureStorageConnectionString);

            if (!useAzureTableCredentials)
            {
                var defaultEndpointsProtocol = connectionStringValues["DefaultEndpointsProtocol"];
                var table = connectionStringValues["AccountName"];
                var accessKey = connectionStringValues["AccountKey"];
                var endpointSuffix = connectionStringValues["EndpointSuffix"];
                var credential = new TableSharedKeyCredential(table, accessKey);

                _tableServiceClient = new TableServiceClient(_syncRequest.StorageConfiguration.AzureStorageConnectionString);
            }
            else
            {
                var accountName = connectionStringValues["AccountName"];
                var endpointSuffix = connectionStringValues["EndpointSuffix"];
                _tableServiceClient = new TableServiceClient(
                    new Uri("https://" + accountName + ".table." + endpointSuffix), new DefaultAzureCredential());
            }

            _tableClient = _tableServiceClient.GetTableClient(targetEntity);
            //Create table if it is not existing. It will not affect existing table
            _tableClient.CreateIfNotExists();
        }

        #region Implementation of IPeopleSyncUserPreference

        public Dictionary<string, object> GetUserPreference(string partitionKey, string rowKey, bool deltaSync = true, string siteId = "all")
        {
            Dictionary<string, object> results = new Dictionary<string, object>();
            // With deltaSync on, the storage is queried for each call; with it off, the cached
            // full load serves every lookup.
            if (deltaSync)
            {
                // Characters that table keys disallow are stripped from the row key first, so a
                // key such as "a/b#c" is looked up as "abc".
                string cleanRowKey = PrepareStringQueryValue(rowKey, true);
                var resultEntities = _tableClient
                    .Query<TableEntity>(entity =>
                         entity.PartitionKey == string.Format("{0}{1}", partitionKey, siteId)
                         && entity.RowKey == cleanRowKey);

                foreach (TableEntity result in resultEntities)
                {
                    if (result.TryGetValue("Preferences", out object resultValue))
                    {
                        if (resultValue is string resultValueString)
                        {
                            Dictionary<string, string> preferences = JsonConvert.DeserializeObject<Dictionary<string, string>>(resultValueString);
                            if (preferences.ContainsKey("aklanguageid"))
                            {
                                // If the preferences JSON has no "aklanguageid" entry, nothing is
                                // added and an empty dictionary is returned.
                                results.Add(_syncRequest.StorageConfiguration.Fields.AkLanguageId, preferences["aklanguageid"]);
                            }
                        }
                    }
                }
            }
            else
            {
                // The cache is filled on first use and reloaded whenever siteId differs from the
                // site it was loaded for; otherwise it is reused without querying storage.
                if(_userPreferences == null || _userPreferencesSiteId != siteId)
                {
                    _userPreferences = GetAllUserPreference(DateTimeOffset.MinValue,siteId); // hydrate data from storage
                    _userPreferencesSiteId = siteId;
                }
                // extract users preference from in memory dictionary
                if (_userPreferences.ContainsKey(rowKey))
                {
                    // The caller receives the cached inner dictionary itself, so changing the
                    // returned dictionary changes what later lookups return.
                    results = _userPreferences[rowKey];
                }
            }

            return results;
        }

        public Dictionary<string,Dictionary<string, object>> GetAllUserPreference(DateTimeOffset lastSyncTime, string siteId = "all")
        {
            Dictionary<string, Dictionary<string, object>> results = new Dictionary<string, Dictionary<string, object>>();
            var filter = string.Empty;

            // check if delta then run the filter
            if (lastSyncTime == DateTimeOffset.MinValue)
            {
                filter = $"{TableClient.CreateQueryFilter<TableEntity>(e => e.GetString("PartitionKey") == $"{_syncRequest.TenantConfiguration.TenantId}{siteId}")}";
            }
            else
            {
                var preferencePartitionKey = $"{_syncRequest.TenantConfiguration.TenantId}{siteId}";
                // The formattable-string overload escapes the interpolated partition key and time
                // as query literals.
                filter = TableClient.CreateQueryFilter($"(PartitionKey eq {preferencePartitionKey}) and (Timestamp ge {lastSyncTime})");
            }

            var resultEntities = _tableClient.Query<TableEntity>(filter);

            string continuationToken = null;
            foreach (var page in resultEntities.AsPages(continuationToken))
            {
                foreach (var result in page.Values)
                {
                    // Each entity yields an entry even when it has no Preferences string or no
                    // "aklanguageid"; that entry is then an empty dictionary.
                    Dictionary<string, object> userPreferrence = new Dictionary<string, object>();
                    if (result.TryGetValue("Preferences", out object resultValue))
                    {
                        if (resultValue is string resultValueString)
                        {
                            Dictionary<string, string> preferences = JsonConvert.DeserializeObject<Dictionary<string, string>>(resultValueString);
                            if (preferences.ContainsKey("aklanguageid"))
                            {
                                userPreferrence.Add(_syncRequest.StorageConfiguration.Fields.AkLanguageId, preferences["aklanguageid"]);
                            }
                        }
                    }
                    // Results are keyed by the UserId property, or by RowKey when UserId is
                    // absent; Dictionary.Add throws if two entities produce the same key.
                    var resultUserId = result.GetString("UserId") ?? result.RowKey;
                    results.Add(resultUserId, userPreferrence);
                }
            }

            return results;
        }

        public void DeleteMatchingEntities(string columnName, string value, string type)
        {
            ConsoleLogger.ShowInfo($"Deleting records from {_tableClient.Name} Table for {columnName}={value}");

            // Matches entities in any partition whose named column equals value exactly.
            var resultEntities = _tableClient.Query<TableEntity>(entity => entity.GetString(columnName) == value);
            string continuationToken = null;
            long totalRecordCount = 0;
            foreach (var page in resultEntities.AsPages(continuationToken))
            {
                List<string> deletedEntityKeys = new List<string>();
                totalRecordCount = totalRecordCount + page.Values.Count;
                foreach (TableEntity entity in page.Values)
                {
                    // ETag.All makes the delete unconditional, so concurrent changes to the entity
                    // do not block it.
                    entity.ETag = ETag.All;
                    _tableClient.DeleteEntityAsync(entity);
                    string entityKey = entity.PartitionKey + entity.RowKey;
                    if (!deletedEntityKeys.Contains(entityKey))
                    {
                        deletedEntityKeys.Add(entity.PartitionKey + entity.RowKey);
                    }
                }
                // The count accumulates across pages, so the log shows the running total of
                // matched records, not the count of this page.
                ConsoleLogger.ShowInfo($"Processed Records {totalRecordCount}");
                continuationToken = page.ContinuationToken;
            }
            ConsoleLogger.ShowSuccess($"Deleting records from {_tableClient.Name} Table for {columnName}={value} is completed.");
        }

        public void Load(string alias)
        {
            // Only records the alias; nothing is read or written until SyncUserPreference runs.
            _loadedAliases.Add(alias);
        }

        /// <summary>
        /// Merges each loaded user's preference into the user's row of the users table
        /// (PartitionKey: the source's provider name, RowKey: the alias). A user with no preference
        /// or no row is passed over; the loaded users are cleared afterwards.
        /// </summary>
        public async Task SyncUserPreference(string tenantId)
        {
            // Preferences are written to a different table, named by the Users setting, from the
            // one this instance reads.
            var usersTable = _tableServiceClient.GetTableClient(_syncRequest.StorageConfiguration.TableName.Users);
            var provider = Utility.GetProviderName(_syncRequest.SyncConfiguration.SourceProvider);
            foreach (var alias in _loadedAliases)
            {
                // Uses the default delta lookup, so the preference is read from partition tenantId
                // + "all" with the alias as row key.
                var preference = GetUserPreference(tenantId, alias);
                if (preference.Count == 0)
                    continue;
                var user = new TableEntity(provider, alias);
                // Values are written as strings, and a null value is written as a null property.
                foreach (var item in preference)
                    user[item.Key] = item.Value?.ToString();
                try
                {
                    // Merge mode updates only the preference properties and leaves the user's
                    // other columns as they are; ETag.All makes it unconditional.
                    await usersTable.UpdateEntityAsync(user, ETag.All, TableUpdateMode.Merge);
                }
                catch (RequestFailedException ex) when (ex.Status == 404)
                {
                }
            }
            // Clearing the set after the loop means each Load is synced at most once; an exception
            // other than a 404 leaves the aliases queued.
            _loadedAliases.Clear();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Null or empty input returns an empty string; otherwise single quotes are doubled for use
        /// in a quoted filter literal, so "O'Neil" becomes "O''Neil".
        /// </summary>
        public static string PrepareStringQueryValue(string columnValue, bool cleanKey = false)
        {
            columnValue = cleanKey ? CleanKey(columnValue) : columnValue;
            return !string.IsNullOrEmpty(columnValue) ? columnValue.Replace("'", "''") : "";
        }

        /// <summary>
        /// Validate table key if any disallowed characters are present.
        /// </summary>
        /// <param name="key"> string.</param>
        /// <returns>key string</returns>
        static string CleanKey(string key)
        {
            // Null and empty keys are returned unchanged, so a null key stays null here.
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }

            // The match test lets keys with no disallowed character skip the replacement and come
            // back as the same instance.
            if (!DisallowedCharsInTableKeys.IsMatch(key))
            {
                return key;
            }

            return DisallowedCharsInTableKeys.Replace(key, "");
        }
        #endregion

    }
}
