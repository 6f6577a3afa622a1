/*
 * Stores and reads each user's preferences as a single Azure Table row in one shared table, opened
 * and created once by the static constructor. The partition key comes from tenant and site, and
 * the row key is the user id after CleanKey strips characters not allowed in table keys. Fetch,
 * delete and single-preference delete all locate the row through FetchEntityAsync, and every write
 * goes through an unconditional insert-or-replace.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Logging;
using Zenlatro.Interchange.Core.Interfaces.UserPreferences;
using Zenlatro.Interchange.Services.Entities;
using Microsoft.Azure.Cosmos.Table;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Zenlatro.Interchange.Services.Repository
{
    public class UserPreferencesAzureTableRepository : IUserPreferencesRepository
    {
        /// <summary>
        /// Runs once per process before first use; if parsing the connection string or creating the
        /// table throws, the type cannot be used for the rest of the process.
        /// </summary>
        static UserPreferencesAzureTableRepository()
        {
            var tempTableClient = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudTableClient();
            Table = tempTableClient.GetTableReference("akuserpreferences");

            // Create the table if it doesn't exist
            Table.CreateIfNotExists();
        }
        private static readonly CloudTable Table;

        /// <summary>
        /// Matches backslash, #, %, +, /, ? and control characters U+0000–U+001F and U+007F–U+009F,
        /// so "a/b#c" becomes "abc".
        /// </summary>
        public static readonly Regex DisallowedCharsInTableKeys = new Regex(@"[\\\#%\+\/\?\u0000-\u001F\u007F-\u009F]");

        /// <summary>
        /// Fetches User Preferences, and constructs a default preference set if none are found.
        /// </summary>
        public async Task<UserPreferences> FetchPreferencesAsync(string tenantId, string siteId, string userId)
        {
            var upe = await FetchEntityAsync(tenantId, siteId, userId);
            
            // A missing row is not an error: callers get an object carrying the requested ids and
            // no stored values.
            if (upe != null)
            {
                var preferences = new UserPreferences
                {
                    TenantId = upe.TenantId,
                    SiteId = upe.SiteId,
                    UserId = upe.UserId,
                    Preferences = upe.GetPreferencesDictionary()
                };
                return preferences;
            }
            else
            {
                var preferences = new UserPreferences()
                {
                    TenantId = tenantId,
                    SiteId = siteId,
                    UserId = userId
                };
                return preferences;
            }
        }

        /// <summary>
        /// Inserts or replaces the User Preferences with the given preferences information.
        /// </summary>
        public async Task UpsertPreferencesAsync(UserPreferences prefs)
        {
            // The row key is cleaned the same way as on read, so ids like "a/b" and "ab" address
            // the same row.
            var upe = new UserPreferencesEntity(prefs, CleanKey(prefs.UserId));
            await UpsertEntityAsync(upe);
        }

        /// <summary>
        /// Deletes the user's entire set of preferences.
        /// </summary>
        public async Task DeletePreferencesAsync(string tenantId, string siteId, string userId)
        {
            var upe = await FetchEntityAsync(tenantId, siteId, userId);
            // The row is fetched first because the delete needs the stored entity and its ETag; a
            // missing row makes this a no-op.
            if (upe == null) return;

            var deleteOp = TableOperation.Delete(upe);
            await Table.ExecuteAsync(deleteOp);
        }

        /// <summary>
        /// Deletes a single preference (a key-value pair) from the user's entity.
        /// Returns the deleted value, or null if the preference isn't found.
        /// </summary>
        public async Task<string> DeletePreferenceAsync(string tenantId, string siteId, string userId, string prefName)
        {
            var upe = await FetchEntityAsync(tenantId, siteId, userId);
            // Returns null both when the row is missing and when its stored preference text is
            // empty.
            if (upe == null || String.IsNullOrEmpty(upe.Preferences)) return null;

            var prefs = upe.GetPreferencesDictionary();
            if (!prefs.ContainsKey(prefName)) return null;

            var previousValue = prefs[prefName];
            prefs.Remove(prefName);

            // The whole dictionary is written back, replacing the row's full preference set.
            upe.SetPreferencesDictionary(prefs);
            await UpsertEntityAsync(upe);
            return previousValue;
        }

        private static string CleanKey(string key)
        {
            if (String.IsNullOrEmpty(key)) return key;

            // Checking for a match first returns the original string untouched when nothing needs
            // removing.
            return DisallowedCharsInTableKeys.IsMatch(key) ?
                DisallowedCharsInTableKeys.Replace(key, "") :
                key;
        }

        private async Task<UserPreferencesEntity> FetchEntityAsync(string tenantId, string siteId, string userId)
        {
            var queryOp = TableOperation.Retrieve<UserPreferencesEntity>(UserPreferencesEntity.BuildPartitionKey(tenantId, siteId), CleanKey(userId));
            var result = await Table.ExecuteAsync(queryOp);
            // Retrieve yields a null Result when no row has these keys.
            return result.Result == null ? null : result.Result as UserPreferencesEntity;
        }

        private async Task UpsertEntityAsync(UserPreferencesEntity entity)
        {
            var upsertOp = TableOperation.InsertOrReplace(entity);
            await Table.ExecuteAsync(upsertOp);
        }
    }
}
