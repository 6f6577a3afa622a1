using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.Repository
{
    /// <summary>
    /// These are directory lookups scoped by tenant. The set-returning methods do not sort unless
    /// sort is true.
    /// </summary>
    public interface IUsersRepository
    {
        /// <summary>
        /// Lists AAD Groups in minimal format
        /// </summary>
        /// <param name="tenantId">Current tenantId</param>
        /// <param name="userId"> optional parameter.
        /// If specified, this method filters the returned groups where the groups to which this user belongs are marked safe
        /// If empty, all users are returned
        /// </param>
        /// <returns></returns>
        Task<List<IdName>> ListAADGroupsAsync(string tenantId, string userId = null);

        /// <summary>
        /// Takes a list of AAD GroupIds and returns its matching users
        /// </summary>
        /// <param name="tenantId">Current tenantId</param>
        /// <param name="aadGroupIds">
        /// A list of AAD GroupIds for which users are expected. GroupId is almost like a GUID, but not quite.
        /// </param>
        /// <param name="sort">Return the users sorted by FirstName, LastName property?</param>
        /// <returns></returns>
        Task<ISet<UserBase>> UsersInAADGroups(string tenantId, ISet<string> aadGroupIds, bool sort = false);

        /// <summary>
        /// Takes a list of persona names and returns its matching users
        /// </summary>
        /// <param name="tenantId">Current tenantId</param>
        /// <param name="siteId"></param>
        /// <param name="personaNames">
        /// A list of persona names for which users are expected. Persona name is the persona's UserId column. 
        /// </param>
        /// <param name="sort">Return the users sorted by FirstName, LastName property?</param>
        /// <returns></returns>
        Task<ISet<UserBase>> UsersInPersonas(string tenantId, string siteId, ISet<string> personaNames, bool sort = false);

        /// <summary>
        /// This could be a really really-really expensive or large method.
        /// For use-cases hitting smaller sets of more known users
        /// </summary>
        /// <param name="tenantId">Current tenantId</param>
        /// <param name="sort">Return the users sorted by FirstName, LastName property?</param>
        /// <returns></returns>
        Task<ISet<UserBase>> AllUsers(string tenantId, bool sort = false);

        /// <summary>
        /// Either of the given parameters should be non-empty
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="userPrincipalName"></param>
        /// <param name="emailAddress"></param>
        /// <returns></returns>
        Task<UserBase> FindUserBase(string tenantId, string userPrincipalName, string emailAddress = null);

        /// <summary>
        /// This returns the full User instead of UserBase, and it also takes a siteId.
        /// </summary>
        Task<User> FindUserFull(string tenantId, string siteId, string userPrincipalName, string emailAddress = null);

        /// <summary>
        /// returnType is a string with the default "UserId", and it sets the shape of the set that
        /// comes back. The upper-bound type is UserId.
        /// </summary>
        Task<ISet<UserId>> FindUsers(
            string tenantId, ISet<string> userPrincipalNames, string returnType = "UserId");
        
        /// <summary>
        /// Searches for users with a given partial or complete user-principal-name or partial or complete display-name
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="userPrincipalName"></param>
        /// <param name="displayName"></param>
        /// <returns></returns>
        Task<List<UserBase>> SearchUsers(string tenantId, string userPrincipalName, string displayName);
    }
}
