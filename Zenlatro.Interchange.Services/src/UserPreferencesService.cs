/*
 * Reads and writes preference dictionaries for each tenant, site and user, with a cache placed in
 * front of UserPreferencesRepository. Reads try the cache first, fall back to the repository, and
 * cache what they load. Writes go to the repository first and then refresh or remove the cache
 * entry. The language ID preference is stored under site "all". When it changes and the social or
 * activity stream feature is enabled, a "user-changes" queue message is sent. Single-value upserts
 * are routed through PatchPreferencesAsync so they follow the same merge and sync path.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using static Zenlatro.Common.AppManager;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Interchange.Core.Interfaces.UserPreferences;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Storage;
using Zenlatro.Logging;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Get, Edit or Create the User Preferences for a given user
    /// </summary>
    public class UserPreferencesService : BaseService, IUserPreferencesService
    {
        /// <summary>
        /// This is the preference name that holds the user's numeric language ID as a string.
        /// </summary>
        public const string LanguageIdPrefName = "aklanguageid";
        public const string SiteIdAll = "all"; // Note: this needs to sync to UserPreferences.cs:SiteIdAll

        /// <summary>
        /// Return the requested preferences for a user
        /// </summary>
        public async Task<ApiResponse<Dictionary<string, string>>> GetPreferencesAsync(string tenantId, string siteId, string userId, bool useCache = true)
        {
            // When useCache is false, the cache is skipped but the repository result is still
            // written back to it, so an uncached read also refreshes the cache.
            var response = new ApiResponse<Dictionary<string, string>>();
            TraceEvents.Log.Debug($"UserPreferencesService.GetPreferencesAsync: tenantId = {tenantId}, siteId = {siteId}, userId = {userId}, useCache = {useCache}");
            Validator.AssertNotEmpty(nameof(tenantId), tenantId);
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(userId), userId);
            var up = useCache ? GetCache(tenantId, siteId, userId) : null;
            if (up == null)
            {
                up = await UserPreferencesRepository.FetchPreferencesAsync(tenantId, siteId, userId);
                SetCache(up);
            }
            return response.SetReturn(up.Preferences);
        }

        /// <summary>
        /// Return the value associated with the requested preference name
        /// </summary>
        public async Task<ApiResponse<string>> GetPreferenceAsync(string tenantId, string siteId, string userId, string preferenceName, bool useCache = true)
        {
            var response = new ApiResponse<string>();
            TraceEvents.Log.Debug($"UserPreferencesService.GetPreferenceAsync: tenantId = {tenantId}, siteId = {siteId}, userId = {userId}, preferenceName = {preferenceName}, useCache = {useCache}");
            var preferences = (await GetPreferencesAsync(tenantId, siteId, userId, useCache)).Data;
            // TryGetValue leaves propValue null when the name is absent.
            preferences.TryGetValue(preferenceName, out var propValue);
            // An empty value from a cached read triggers one uncached reread, which also refreshes
            // the cache. For example, if the cache lacks "x" but the store has "x"="1", this
            // returns "1".
            if (Validator.IsNullOrEmpty(propValue) && useCache)
            {
                preferences = (await GetPreferencesAsync(tenantId, siteId, userId, false)).Data;
                if (preferences.ContainsKey(preferenceName))
                {
                    propValue = preferences[preferenceName];
                }
            }
            return response.SetReturn(propValue);
        }

        /// <summary>
        /// Get User's last saved Language Id preference, this does not return when the preference value was last modified. 
        /// </summary>
        public async Task<int> GetLanguageIdPreferenceAsync(string tenantId, string userId)
        {
            // The language ID is read for site "all", so it is the same across every site of the
            // tenant.
            var langId = (await GetPreferenceAsync(tenantId, SiteIdAll, userId, LanguageIdPrefName)).Data;
            try
            {
                // An empty value falls back to the current language. A non-numeric value such as
                // "en" makes int.Parse throw, and the catch below falls back the same way.
                return Validator.IsNullOrEmpty(langId) ? ViewHelperUtility.GetCurrentLanguageId() : int.Parse(langId);
            }
            catch (System.Exception)
            {
                return ViewHelperUtility.GetCurrentLanguageId();
            }
        }

        /// <summary>
        /// Saves the Language Id preference for user and syncs it to useridentitylcache if social/activity feature is enabled
        /// </summary>
        public async Task SetLanguageIdPreferenceAsync(string tenantId, string userId, int languageId)
        {
            // The write goes through PatchPreferencesAsync, which queues the sync only when the
            // value differs from the stored one.
            await UpsertPreferenceAsync(tenantId, SiteIdAll, userId, LanguageIdPrefName, languageId.ToString());
        }

        /// <summary>
        /// Overwrite a user's preferences with that of the one submitted on the request
        /// </summary>
        public async Task<ApiResponse<string>> UpsertPreferencesAsync(UserPreferences userPrefs)
        {
            var response = new ApiResponse<string>();
            TraceEvents.Log.Debug("UserPreferencesService.UpsertPreferencesAsync: tenantId = " + userPrefs?.TenantId + ", siteId = " + userPrefs?.SiteId + ", userId = " + userPrefs?.UserId);
            Validator.AssertNotNullAndValid(nameof(UserPreferences), userPrefs);
            // The whole stored record is replaced by userPrefs, and the cache then holds userPrefs
            // itself.
            await UserPreferencesRepository.UpsertPreferencesAsync(userPrefs);
            SetCache(userPrefs);
            var langId = userPrefs.GetPreference(LanguageIdPrefName);
            // Unlike PatchPreferencesAsync, this syncs whenever a language ID is present, even
            // when it is unchanged.
            if (langId != null)
            {
                await SyncLanguageValue(userPrefs.TenantId, userPrefs.UserId, langId);
            }
            return response.SetReturn("OK");
        }

        /// <summary>
        /// Add or Update items in a user's preferences
        /// </summary>
        public async Task<ApiResponse<Dictionary<string, string>>> PatchPreferencesAsync(string tenantId, string siteId, string userId, Dictionary<string, string> preferences)
        {
            var response = new ApiResponse<Dictionary<string, string>>();
            TraceEvents.Log.Debug("UserPreferencesService.UpsertPreferenceAsync: tenantId = " + tenantId + ", siteId = " + siteId + ", userId = " + userId);
            Validator.AssertNotEmpty(nameof(tenantId), tenantId);
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(userId), userId);
            Validator.AssertNotEmpty(nameof(preferences), preferences);
            // The stored record is fetched from the repository, not the cache, so the merge builds
            // on the persisted copy.
            var up = await UserPreferencesRepository.FetchPreferencesAsync(tenantId, siteId, userId);
            string syncLanguageValue = null;
            foreach (var pref in preferences)
            {
                if (LanguageIdPrefName == pref.Key)
                {
                    // A missing stored language ID counts as "0". So a new value of "0" on a user
                    // with none stored queues nothing, while "3" queues a sync.
                    if (pref.Value != null && pref.Value != up.GetPreference(LanguageIdPrefName, "0"))
                    {
                        syncLanguageValue = pref.Value; // this differs... remember it for later
                    }
                }
                up.SetPreference(pref.Key, pref.Value);
            }
            // The merged record is persisted before the cache is updated and before the queue
            // message is sent, so the message follows a saved change.
            await UserPreferencesRepository.UpsertPreferencesAsync(up);
            SetCache(up);

            if (syncLanguageValue != null)
            {
                await SyncLanguageValue(tenantId, userId, syncLanguageValue);
            }
            return response.SetReturn(up.Preferences);
        }

        /// <summary>
        /// Insert a user preference given the user's tenant ID and the preference name as KEY pair
        /// </summary>
        /// <param name="tenantId">user's tenant</param>
        /// <param name="siteId">requested siteId</param>
        /// <param name="userId">user's ID</param>
        /// <param name="preferenceName">the actual preference property name</param>
        /// <param name="preferenceValue">the actual value for the preference name provided</param>
        public async Task<ApiResponse<Dictionary<string, string>>> UpsertPreferenceAsync(string tenantId, string siteId, string userId, string preferenceName, string preferenceValue)
        {
            TraceEvents.Log.Debug("UserPreferencesService.UpsertPreferenceAsync: tenantId = " + tenantId + ", siteId = " + siteId + ", userId = " + userId + ", preferenceName = " + preferenceName + ", preferenceValue = " + preferenceValue);
            // The single value is wrapped in a one-entry dictionary, giving it the same
            // validation, merge and language sync as a patch.
            return await PatchPreferencesAsync(tenantId, siteId, userId, new Dictionary<string, string> { { preferenceName, preferenceValue } });
        }

        #region Preference Deletion Requests

        /// <summary>
        /// Deletes all user prefences associated given tenant,site,user
        /// </summary>
        public async Task<ApiResponse<string>> DeletePreferencesAsync(string tenantId, string siteId, string userId)
        {
            var response = new ApiResponse<string>();
            TraceEvents.Log.Debug("UserPreferencesService.DeletePreferencesAsync: tenantId = " + tenantId + ", siteId = " + siteId + ", userId = " + userId);
            Validator.AssertNotEmpty(nameof(tenantId), tenantId);
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(userId), userId);
            // The cache entry is removed only after the repository delete returns; if the delete
            // throws, the cached copy is left as it was.
            await UserPreferencesRepository.DeletePreferencesAsync(tenantId, siteId, userId);
            RemoveCache(tenantId, siteId, userId);
            return response.SetReturn("OK");
        }

        /// <summary>
        /// Delete the specically provided user's preference item
        /// </summary>
        public async Task<ApiResponse<string>> DeletePreferenceAsync(string tenantId, string siteId, string userId, string preferenceName)
        {
            var response = new ApiResponse<string>();
            TraceEvents.Log.Debug("UserPreferencesService.DeletePreferenceAsync: tenantId = " + tenantId + ", siteId = " + siteId + ", userId = " + userId + ", preferenceName = " + preferenceName);
            Validator.AssertNotEmpty(nameof(tenantId), tenantId);
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(userId), userId);
            Validator.AssertNotEmpty(nameof(preferenceName), preferenceName);
            // The repository returns the value that was removed, and that value is passed back to
            // the caller.
            var previousValue = await UserPreferencesRepository.DeletePreferenceAsync(tenantId, siteId, userId, preferenceName);
            // This calls the async void overload, which is not awaited. The response can therefore
            // return before the cache is refreshed, and a refresh failure only logs a warning.
            SetCache(tenantId, siteId, userId);
            return response.SetReturn(previousValue);
        }

        #endregion//Preference Deletion Requests

        #region Cache Wrapper Methods

        /// <summary>
        /// Callers cannot await this method, so every exception is caught here and logged as a
        /// warning; otherwise it would escape with no awaiting caller.
        /// </summary>
        private async void SetCache(string tenantId, string siteId, string userId)
        {
            try
            {
                SetCache(await UserPreferencesRepository.FetchPreferencesAsync(tenantId, siteId, userId));
            }
            catch (System.Exception e)
            {
                TraceEvents.Log.Warning("Unable to set cache for user preferences: tenantId = " + tenantId + " siteId = " + siteId + ", userId = " + userId + ". " + e.Message);
            }
        }

        private string GetCacheKey(string tenantId, string siteId, string userId)
        {
            // The parts are joined with no separator. For example, user "u1", site "s" and tenant
            // "t" give "UPu1st".
            return "UP" + userId + siteId + tenantId;
        }

        private UserPreferences GetCache(string tenantId, string siteId, string userId)
        {
            SetHttpContext();
            // The null check after this call in GetPreferencesAsync relies on this returning null
            // on a cache miss.
            return Caching.Get<UserPreferences>(GetCacheKey(tenantId, siteId, userId), true);
        }

        private void SetCache(UserPreferences up)
        {
            SetHttpContext();
            Caching.Add(GetCacheKey(up.TenantId, up.SiteId, up.UserId), up, true);
        }

        private void RemoveCache(string tenantId, string siteId, string userId)
        {
            SetHttpContext();
            Caching.Remove(GetCacheKey(tenantId, siteId, userId));
        }

        #endregion//Cache Wrapper Methods

        private async Task SyncLanguageValue(string tenantId, string userPrincipalName, string languageId)
        {
            // The sync runs only when the social or activity stream feature is on and the tenant,
            // user and language ID are all non-empty; otherwise it is silently skipped.
            if ((ViewHelperUtility.IsSocialFeatureEnabled() || ViewHelperUtility.IsActivityStreamFeatureEnabled()) && !Validator.IsNullOrEmpty(tenantId) && !Validator.IsNullOrEmpty(userPrincipalName) && !Validator.IsNullOrEmpty(languageId))
            {
                try
                {
                    // The queue message carries the user's Id from UsersRepository, not the
                    // principal name that was passed in.
                    var user = await UsersRepository.FindUserBase(tenantId, userPrincipalName);
                    var qm = new UserChangeQueueMessage
                    {
                        TenantId = tenantId,
                        ChangeAction = "UPDATE",
                        ChangeType = "LI",
                        UserId = user.Id,
                        LanguageId = languageId
                    };
                    // The message is sent with the TwoMinExponentialRetry policy.
                    await QueueService.AddMessageAsync("user-changes", JsonConvert.SerializeObject(qm), null, null, AzureQueueService.TwoMinExponentialRetry);
                }
                catch (System.Exception e)
                {
                    // The "Spill" scope is added only around this error log and removed right
                    // after. The exception is not rethrown, so the preference save still succeeds
                    // when queuing fails.
                    LogSettings.AddToLogScope("Spill", true);
                    TraceEvents.Log.Error("UserPreferencesService.SyncLanguageValue failed to add queue message: " + e.ToString());
                    LogSettings.RemoveFromLogScope("Spill");
                }
            }
        }

    }
}
