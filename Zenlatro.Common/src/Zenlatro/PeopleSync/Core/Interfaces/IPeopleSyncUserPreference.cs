using System.Threading.Tasks;
using System;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Core.Interfaces
{
    /// <summary>
    /// Sync user preferences
    /// </summary>
    public interface IPeopleSyncUserPreference
    {
        /// <summary>
        /// Get All User Preferences
        /// </summary>
        /// <param name="lastSyncTime"></param>
        /// <param name="siteId"></param>
        /// <returns></returns>
        Dictionary<string, Dictionary<string, object>> GetAllUserPreference(DateTimeOffset lastSyncTime, string siteId = "all");

        /// <summary>
        /// Get User Preference
        /// </summary>
        /// <param name="partitionKey"></param>
        /// <param name="rowKey"></param>
        /// <param name="deltaSync"></param>
        /// <param name="siteId"></param>
        /// <returns></returns>
        Dictionary<string, object> GetUserPreference(string partitionKey, string rowKey, bool deltaSync = true, string siteId = "all");

        /// <summary>
        /// Adds the user to the preferences to be synced.
        /// </summary>
        void Load(string alias);

        /// <summary>
        /// Syncs the preferences of the users loaded for the tenant.
        /// </summary>
        Task SyncUserPreference(string tenantId);
    }
}
