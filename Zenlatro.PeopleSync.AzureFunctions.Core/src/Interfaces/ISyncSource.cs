/*
 * Declares the asynchronous operations a directory source offers. These are paged user and group
 * queries and a delta-link lookup that return QueryResult, and lookups keyed by an object id that
 * return string-to-string dictionaries or, for the profile picture, raw bytes. A fetch of group
 * extension data is also declared, and each member returns a Task.
 */
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.SyncTask;

namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// A tenant's directory as the sync manager reads it (012's AzureActiveDirectory.SyncSource).
/// </summary>
public interface ISyncSource
{
    Task Initialize();

    /// <summary>
    /// The caller supplies the list that entries are added to; each entry pairs a key with four
    /// named strings, and the method also returns a string link.
    /// </summary>
    Task<string> FetchGroupExtensions(string lastExtensionLink, GroupExtensionTarget targets,
        List<KeyValuePair<string, (string createdDateTime, string permissionType, string extensionData, string groupType)>> groupExtension);

    Task<QueryResult> GetLatestDeltaLink(string resourceSet, ICollection<string> filterIds);

    Task<QueryResult> QueryGroups(string resourceSet, string nextLink, ICollection<string> filterIds, ICollection<string> propertyList);

    Task<QueryResult> QueryUsers(string resourceSet, string nextLink, ICollection<string> filterIds, ICollection<string> propertyList);

    /// <summary>
    /// The object id is passed together with a ProcessTask callback, so the caller decides which
    /// lookup runs.
    /// </summary>
    Task<Dictionary<string, string>> GetData(string objectId, ProcessTask callback);

    Task<Dictionary<string, string>> GetExtendedProperties(string objectId);

    Task<Dictionary<string, string>> GetExtendedPropertiesForGroup(string objectId);

    Task<Dictionary<string, string>> DelveProperties(string objectId);

    Task<Dictionary<string, string>> OnPremisesExtensionAttributes(string objectId);

    Task<Dictionary<string, string>> GetAssignedLicenses(string objectId);

    Task<Dictionary<string, string>> GetAppRoleAssignments(string objectId);

    Task<Dictionary<string, string>> GetDirectReports(string objectId);

    Task<Dictionary<string, string>> GetOwnedDevices(string objectId);

    Task<Dictionary<string, string>> GetRegisteredDevices(string objectId);

    Task<Dictionary<string, string>> GetManager(string objectId);

    Task<Dictionary<string, string>> GetUserGroups(string objectId);

    Task<Dictionary<string, string>> GetGroupParentGroups(string objectId);

    Task<Dictionary<string, string>> GetGroupChildGroups(string objectId);

    Task<byte[]> GetUserProfilePicture(string objectId);
}
