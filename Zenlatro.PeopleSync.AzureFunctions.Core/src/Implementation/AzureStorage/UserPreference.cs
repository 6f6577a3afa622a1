/*
 * Reads user preferences from a storage table and reduces each stored preference set to the
 * language id alone, under the key named by PeopleDataKeyFields.AkLanguageId. A delta lookup
 * queries one entity by row key and by partition key plus site id. A non-delta lookup serves from
 * an instance cache that GetAllUserPreference fills for the tenant id and site id. Every filter
 * value goes through PrepareStringQueryValue to escape quotes. Row keys are also stripped of
 * characters that table keys disallow.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Azure;
using Azure.Data.Tables;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureStorage
{
    public class UserPreference : IUserPreference
    {
        /// <summary>
        /// Per-instance cache of the last full load, reloaded when a lookup passes a different siteId.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _userPreferences;
        /// <summary>
        /// Holds the siteId the cached _userPreferences were loaded for. A lookup with any other
        /// siteId forces a reload.
        /// </summary>
        private string _userPreferencesSiteId;
        /// <summary>
        /// Table manager owned by this instance.
        /// </summary>
        private ITableManager _tableManager = null;
        private readonly PeopleDataKeyFields _fields;
        private readonly ILogger _log;
        private readonly TenantConfig _syncRequest;
        /// <summary>
        /// Matches characters that cannot appear in table keys, such as '#', '%', '+', '/', '?' and
        /// control characters.
        /// </summary>
        private static readonly Regex DisallowedCharsInTableKeys = new Regex("[\\\\\\\\#%+/?\\u0000-\\u001F\\u007F-\\u009F]");

        public UserPreference(string ConnectionString, TenantConfig configuration, string targetEntity, PeopleDataKeyFields fields, ILogger log)
        {
            _log = log;
            _fields = fields;
            _syncRequest = configuration;
            _tableManager = new TableManager(ConnectionString, targetEntity);
        }
        public Dictionary<string, object> GetUserPreference(string partitionKey, string rowKey, bool deltaSync = true, string siteId = "all")
        {
            _log.LogInformation($"GetUserPreference: started for partitionKey = {partitionKey}; rowKey = {rowKey}; deltaSync = {deltaSync}; siteId = {siteId}");
            Dictionary<string, object> preference = new Dictionary<string, object>();
            if (deltaSync)
            {
                var rowKeyParam = PrepareStringQueryValue(rowKey, true);
                // The row key is cleaned, but the partition key, built from partitionKey followed
                // by siteId (for example "t1" and "all" give 't1all'), only has its quotes
                // escaped.
                var results = _tableManager.RetrieveEntity<TableEntity>($"RowKey eq '{rowKeyParam}' and PartitionKey eq '{PrepareStringQueryValue(partitionKey + siteId)}'");
                if (results != null)
                {
                    // Preferences is stored as a JSON object of string values; only "aklanguageid"
                    // is copied, and every other preference is dropped.
                    Dictionary<string, string> prefs = JsonConvert.DeserializeObject<Dictionary<string, string>>(results["Preferences"].ToString());
                    if (prefs.TryGetValue("aklanguageid", out string aklanguageId))
                    {
                        preference.Add(_fields.AkLanguageId, aklanguageId);
                    }
                }
            }
            else
            {
                // This branch ignores partitionKey: the cache is loaded by the tenant id from
                // configuration and looked up by rowKey alone.
                if (_userPreferences == null || _userPreferencesSiteId != siteId)
                {
                    _userPreferences = GetAllUserPreference(DateTimeOffset.MinValue, siteId);
                    _userPreferencesSiteId = siteId;
                }
                if (_userPreferences.TryGetValue(rowKey, out Dictionary<string, object> pref))
                {
                    // The cached dictionary itself is returned, not a copy, so a caller that
                    // changes it also changes the cache for later lookups.
                    preference = pref;
                }
            }

            _log.LogInformation($"GetUserPreference: completed for partitionKey = {partitionKey}; rowKey = {rowKey}; deltaSync = {deltaSync}; siteId = {siteId}");
            return preference;
        }
        public Dictionary<string, Dictionary<string, object>> GetAllUserPreference(DateTimeOffset lastSyncTime, string siteId = "all")
        {
            _log.LogInformation($"GetAllUserPreference: started for lastSyncTime = {lastSyncTime}; siteId = {siteId}");
            Dictionary<string, Dictionary<string, object>> _preferenceList = new Dictionary<string, Dictionary<string, object>>();
            string filter;
            // DateTimeOffset.MinValue means a full load of the partition; any other value also
            // limits results to entities whose Timestamp is at or after that time.
            if (lastSyncTime == DateTimeOffset.MinValue)
            {
                filter = "PartitionKey eq '" + PrepareStringQueryValue(_syncRequest.TenantId + siteId) + "'";
            }
            else
            {
                string partitionKeyFilter = "PartitionKey eq '" + PrepareStringQueryValue(_syncRequest.TenantId + siteId) + "'";
                // The timestamp is written as an OData datetime literal in round-trip UTC format.
                string timestampFilter = $"Timestamp ge datetime'{lastSyncTime.UtcDateTime.ToString("o")}'";
                filter = partitionKeyFilter + " and " + timestampFilter;
            }

            var results = _tableManager.RetrieveEntities<TableEntity>(filter);

            foreach (var result in results)
            {
                Dictionary<string, object> _preference = new Dictionary<string, object>();
                Dictionary<string, string> prefs = JsonConvert.DeserializeObject<Dictionary<string, string>>(result["Preferences"].ToString());
                if (prefs.TryGetValue("aklanguageid", out string aklanguageId))
                {
                    _preference.Add(_fields.AkLanguageId, aklanguageId);
                }
                // Entries are keyed by UserId when it is non-empty and by RowKey otherwise;
                // Dictionary.Add throws if two entities resolve to the same key.
                _preferenceList.Add(!string.IsNullOrEmpty(result["UserId"].ToString()) ? result["UserId"].ToString() : result.RowKey, _preference);
            }
            _log.LogInformation($"GetAllUserPreference: completed for lastSyncTime = {lastSyncTime}; siteId = {siteId}");
            return _preferenceList;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted OData literal: "a'b" becomes
        /// "a''b". Null or empty input returns "", and with cleanKey set, disallowed key characters
        /// are removed before escaping.
        /// </summary>
        public static string PrepareStringQueryValue(string columnValue, bool cleanKey = false)
        {
            columnValue = cleanKey ? CleanKey(columnValue) : columnValue;
            return !string.IsNullOrEmpty(columnValue) ? columnValue.Replace("'", "''") : "";
        }

        private static string CleanKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                return key;

            // A string with no disallowed characters is returned as is; otherwise every match is
            // removed, so "a/b#c" becomes "abc".
            return !DisallowedCharsInTableKeys.IsMatch(key) ? key : DisallowedCharsInTableKeys.Replace(key, "");
        }
    }
}
