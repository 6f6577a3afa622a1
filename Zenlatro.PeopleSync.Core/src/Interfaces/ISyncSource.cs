/*
 * Describes the directory source the sync reads from. Users and groups come back as QueryResult
 * pages driven by a next link, and GetLatestDeltaLink returns a QueryResult for a resource set.
 * Per-object lookups take an object ID and return name/value dictionaries, a page of group
 * members, or picture bytes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;

namespace Zenlatro.PeopleSync.Core.Interfaces;

public interface ISyncSource
{
    QueryResult QueryUsers(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList);
    QueryResult QueryGroups(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList);
    QueryResult GetLatestDeltaLink(string resourceSet);
    string FetchGroupExtensions(string lastExtensionLink, GroupExtensionTarget targets, List<KeyValuePair<string, (string GroupId, string DisplayName, string Tags, string Type)>> groupExtensions);
    /// <summary>
    /// The only per-object lookup that is synchronous; it also takes a SyncTask.ProcessTask
    /// callback.
    /// </summary>
    Dictionary<string, string> GetData(string objectId, SyncTask.ProcessTask callback);
    Task<Dictionary<string, string>> GetAssignedLicenses(string objectId);
    Task<Dictionary<string, string>> GetAppRoleAssignments(string objectId);
    Task<Dictionary<string, string>> GetDirectReports(string objectId);
    Task<Dictionary<string, string>> GetOwnedDevices(string objectId);
    Task<Dictionary<string, string>> GetRegisteredDevices(string objectId);
    Task<Dictionary<string, string>> GetExtendedProperties(string objectId);
    Task<Dictionary<string, string>> GetManager(string objectId);
    /// <summary>
    /// Takes a next link and returns a QueryResult, so members come page by page, unlike the
    /// dictionary lookups.
    /// </summary>
    Task<QueryResult> GetGroupMembers(string objectId, string nextLink);
    Task<Dictionary<string, string>> GetUserGroups(string objectId);
    Task<Dictionary<string, string>> GetGroupParentGroups(string objectId);
    Task<Dictionary<string, string>> GetGroupChildGroups(string objectId);
    Task<Dictionary<string, string>> GetExtendedPropertiesForGroup(string objectId);
    Task<Dictionary<string, string>> OnPremisesExtensionAttributes(string objectId);
    Task<Dictionary<string, string>> DelveProperties(string objectId);
    Task<byte[]> GetUserProfilePicture(string objectId);
}
