using System.Threading.Tasks;
using Zenlatro.Common.Entities;

namespace Zenlatro.Interchange.Core.Interfaces.UserPreferences
{
    /// <summary>
    /// Preferences are keyed by tenant, site and user.
    /// </summary>
    public interface IUserPreferencesRepository
    {
        /// <summary>
        /// Retrieve user-preference name-value(s)
        /// </summary>
        /// <param name="tenantId">The tenant id</param>
        /// <param name="siteId"></param>
        /// <param name="userId">The user's user-principal-name</param>
        /// <returns>The user perferences for all searchable user attributes</returns>
        Task<Common.Entities.UserPreferences> FetchPreferencesAsync(string tenantId, string siteId, string userId);

        /// <summary>
        /// Persist user-preference
        /// </summary>
        /// <param name="prefs">The user preference</param>
        /// <returns></returns>
        Task UpsertPreferencesAsync(Common.Entities.UserPreferences prefs);

        /// <summary>
        /// Delete all user preferences
        /// </summary>
        /// <param name="tenantId">The tenant id</param>
        /// <param name="siteId"></param>
        /// <param name="userId">The preference to delete</param>
        /// <returns></returns>
        Task DeletePreferencesAsync(string tenantId, string siteId, string userId);

        /// <summary>
        /// Delete user preferences by name
        /// </summary>
        /// <param name="tenantId">The tenant id</param>
        /// <param name="siteId">Site Id</param>
        /// <param name="userId">user Id</param>
        /// <param name="preferenceName">name of preference to delete</param>
        /// <returns></returns>
        Task<string> DeletePreferenceAsync(string tenantId, string siteId, string userId, string preferenceName);
    }
}
