using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.UserPreferences
{
    /// <summary>
    /// Preferences are exposed as name-value pairs keyed by tenant, site and user. Results come
    /// back wrapped in ApiResponse, except for the language methods.
    /// </summary>
    public interface IUserPreferencesService : IBaseService
    {
        /// <summary>
        /// Get the list of user preferences for a particular user from the data store.
        /// </summary>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="siteId">Site Id</param>
        /// <param name="userId">User Id</param>
        /// <param name="useCache">Use cached data</param>
        /// <returns></returns>
        Task<ApiResponse<Dictionary<string, string>>> GetPreferencesAsync(string tenantId, string siteId, string userId,
            bool useCache = true);

        /// <summary>
        /// Gets a preference from the current users preferences
        /// </summary>
        /// <param name="tenantId">The current tenant</param>
        /// <param name="siteId">Current site id</param>
        /// <param name="userId">Current User Id</param>
        /// <param name="preferenceName">The preference name</param>
        /// <param name="useCache">Use cached data</param>
        /// <returns></returns>
        Task<ApiResponse<string>> GetPreferenceAsync(string tenantId, string siteId, string userId,
            string preferenceName, bool useCache = true);

        /// <summary>
        /// Gets the LanguageId value from the current users preferences
        /// </summary>
        /// <param name="tenantId">The current tenant</param>
        /// <param name="userId">The user id</param>
        /// <returns>Language preferenece or the tenant default if none is set for this user</returns>
        Task<int> GetLanguageIdPreferenceAsync(string tenantId, string userId);

        /// <summary>
        /// Sets the LanguageId preference to the current users preferences
        /// </summary>
        /// <param name="tenantId">The current tenant</param>
        /// <param name="userId">The current user Id</param>
        /// <param name="languageId">the language value to set</param>
        /// <returns></returns>
        Task SetLanguageIdPreferenceAsync(string tenantId, string userId, int languageId);

        /// <summary>
        /// Update Or Insert the user preferences to the underlying data sore
        /// </summary>
        /// <param name="userPrefs">The user preference to be saved</param>
        /// <returns>Returns a response that indicates if the preference save was successful or not</returns>
        Task<ApiResponse<string>> UpsertPreferencesAsync(Common.Entities.UserPreferences userPrefs);

        /// <summary>
        /// Update the user preferences
        /// <param name="tenantId">The tenant Id</param>
        /// <param name="siteId">The current site Id</param>
        /// <param name="userId">The user user id</param>
        /// <param name="preferences">The user preference to be saved</param>
        /// </summary>
        /// <returns>Returns the updated user preferences</returns>
        Task<ApiResponse<Dictionary<string, string>>> PatchPreferencesAsync(string tenantId, string siteId, string userId, Dictionary<string, string> preferences);

        /// <summary>
        /// Update the user preference matching to the given value
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="siteId"></param>
        /// <param name="userId"></param>
        /// <param name="preferenceName"></param>
        /// <param name="preferenceValue"></param>
        /// <returns></returns>
        Task<ApiResponse<Dictionary<string, string>>> UpsertPreferenceAsync(string tenantId, string siteId,
            string userId, string preferenceName, string preferenceValue);

        /// <summary>
        /// Deletes all current user preferences from underlying data store
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="siteId"></param>
        /// <param name="userId"></param>
        /// <returns>Returns a response that indicates if the preference delete was successful or not</returns>
        Task<ApiResponse<string>> DeletePreferencesAsync(string tenantId, string siteId, string userId);

        /// <summary>
        /// Deletes the requested user preference and return remaining preference set
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="siteId"></param>
        /// <param name="userId"></param>
        /// <param name="preferenceName"></param>
        /// <returns>Returns a response that indicates if the preference delete was successful or not</returns>
        Task<ApiResponse<string>> DeletePreferenceAsync(string tenantId, string siteId, string userId, string preferenceName);
    }
}
