/*
 * Declares user lookups: the current user and users by email, permissions, group memberships, time
 * zones, paged user searches, properties and object ids. Much of it handles per-user preference
 * key/value pairs, which are read, set, updated and checked either site-scoped or not through an
 * optional useSiteId flag that defaults to false. All calls are synchronous, and the interface
 * inherits IBaseService.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Common.Entities;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IUserService : IBaseService
    {
        MappingUser GetCurrent();

        MappingUser GetUserByEmail(string userEmail);

        UserListItemPermission GetUserSiteLevelPermission(string siteId = null, string userName = null);

        List<string> GetCurrentUserGroups();

        List<string> GetUserGroupsForUser(string userEmail);

        TimeZoneInfo GetCurrentUserTimeZone();

        int GetWebTimeZoneBias();

        TimeZoneInfo GetWebTimeZoneInfo();

        List<MappingUser> GetList(string searchTerm, int pageSize, int pageNum);

        /// <summary>
        /// This is the same paged search as the three-argument overload, with an added groupFilter
        /// string.
        /// </summary>
        List<MappingUser> GetList(string searchTerm, int pageSize, int pageNum, string groupFilter);

        bool IsAuthorized();

        List<string> GetADGroupsForUser(string emailFieldName, string emailFieldValue, string groupsFieldName);

        int GetUserId(string loginName);

        string GetCurrentUserObjectId();

        Dictionary<string, string> GetUserProperties(string userEmailId);

        bool UseApplicationContext();

        Dictionary<string, string> GetUserPreferences(bool useSiteId = false);

        string GetUserPreferencesByKey(string key, bool useSiteId = false);

        /// <summary>
        /// Unlike its neighbours, it takes a name as well as a key and has no useSiteId flag.
        /// </summary>
        string GetUserPreferencesValueByKey(string name, string key);

        string SetUserPreferences(Dictionary<string, string> preferences, bool useSiteId = false);

        string UpdateUserPreferences(Dictionary<string, string> preferences, bool useSiteId = false);

        string GetAppManagerThemeCacheKey();

        bool CheckUserPreferenceKeyPresent(string key, bool useSiteId = false);
    }
}
