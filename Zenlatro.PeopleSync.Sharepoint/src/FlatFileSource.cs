/*
 * Reads one JSON file when constructed and serves its contents as a sync source for users and
 * groups. The constructor parses the file's top-level object into three arrays: users, groups and
 * user-to-group links. Those arrays and the base Configuration are the only state the other
 * methods use. Bulk queries map every user or group through the Utility pipeline in User and Group
 * and return the whole set in one QueryResult with an empty link. Per-object lookups search the
 * cached arrays by objectId. Methods for data the file does not hold return empty results, and the
 * synchronous wrappers block on Task.Run.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Zenlatro.PeopleSync.Core.Implementation;
using static Zenlatro.PeopleSync.Core.SyncTask;

namespace Zenlatro.PeopleSync.Sharepoint;

public class FlatFileSource : SyncBase, ISyncSource
{
    /// <summary>
    /// User entries are matched by their "objectId" string and may carry nested "manager" and
    /// "DirectReports" values, which GetManager and GetDirectReports read.
    /// </summary>
    readonly JArray _users;
    readonly JArray _groups;
    /// <summary>
    /// Link entries hold "userId", "groupId" and optionally "groupName". GetUserGroups filters them
    /// by user and resolves group names from them or from _groups.
    /// </summary>
    readonly JArray _userGroups;
    public FlatFileSource(SyncRequest syncRequest)
                 : base()
    {
        // A null request throws ArgumentNullException before any file access. Configuration must
        // be set here because User and Group read it on every mapping call.
        Configuration = syncRequest ?? throw (new System.ArgumentNullException("syncRequest"));

        var filePath = syncRequest.StorageConfiguration.ExternalConnection.UploadPath;
        FlatFile ff = new();

        // An empty path or a missing file throws a plain Exception, so a constructed instance
        // always has all three arrays assigned.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            throw new Exception("Please provide Valid Source File Path.");
        }
        else
        {
            var fileContent = ff.ReadText(filePath);
            // A whitespace-only file becomes "{}", so parsing succeeds and all three arrays end up
            // empty instead of the parse throwing.
            fileContent = string.IsNullOrEmpty(fileContent.Trim()) ? "{}" : fileContent;
            var jObject = JObject.Parse(fileContent);
            // A missing key falls back to "[]". The token's JSON text is re-parsed into a
            // standalone array, so a key whose value is not a JSON array makes construction throw.
            _users = JArray.Parse(jObject["users"]?.ToString() ?? "[]");
            _groups = JArray.Parse(jObject["groups"]?.ToString() ?? "[]");
            _userGroups = JArray.Parse(jObject["usertogroups"]?.ToString() ?? "[]");
        }
    }
    public string FetchGroupExtensions(string lastExtensionLink, GroupExtensionTarget targets, List<KeyValuePair<string, (string, string, string, string)>> groupExtensions)
    {
        // Always returns an empty string, whatever link, targets or extensions are passed.
        return string.Empty;
    }


    public async Task<Dictionary<string, string>> GetAppRoleAssignments(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    public async Task<Dictionary<string, string>> GetAssignedLicenses(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    /// <summary>
    /// Runs the callback on the thread pool and blocks until it finishes, so the returned
    /// dictionary is whatever the callback produced. A failure in the callback surfaces as an
    /// AggregateException from Wait.
    /// </summary>
    public Dictionary<string, string> GetData(string objectId, ProcessTask callback)
    {
        Dictionary<string, string> data = new();
        Task.Run(async () =>
        {
            data = await callback(objectId);
        }).Wait();
        return data;
    }
    public async Task<Dictionary<string, string>> GetDirectReports(string objectId)
    {
        List<object> directReports = new();

        // Takes the first user whose objectId text equals the argument. With no match, or no
        // "DirectReports", the result is the serialized empty list "[]".
        var user = _users.FirstOrDefault(u => u["objectId"]?.ToString() == objectId);
        if (user != null && user["DirectReports"] != null)
        {
            foreach (var dr in JArray.Parse(user["DirectReports"]?.ToString()))
            {
                JObject jdr = JObject.Parse(dr.ToString());
                // A report is kept when "accountEnabled" is absent or its text lowercases to
                // "true". A JSON true prints as "True" and passes, while false or "False" drops
                // the entry.
                if (jdr["accountEnabled"] is null || jdr["accountEnabled"].ToString().ToLower() == "true")
                {
                    // Removes "@odata.type" from each kept report before it is serialized.
                    jdr.Remove("@odata.type");
                    directReports.Add(jdr);
                }
            }
        }

        return await Task.Run(() =>
           {
               return new Dictionary<string, string>() { { "DirectReports", JsonConvert.SerializeObject(directReports) } };
           });
    }
    public async Task<Dictionary<string, string>> GetExtendedProperties(string objectId)
    {
        // An unknown objectId yields an empty dictionary instead of throwing.
        var user = _users.FirstOrDefault(u => u["objectId"]?.ToString() == objectId);
        if (user is not null)
        {
            return await Task.Run(() =>
            {
                return User(user, Configuration);
            });
        }
        else
        {
            return await Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }
    }
    public async Task<Dictionary<string, string>> DelveProperties(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    public async Task<Dictionary<string, string>> GetExtendedPropertiesForGroup(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    public async Task<QueryResult> GetGroupMembers(string objectId, string nextLink)
    {
        return await Task.Run(() =>
        {
            return new QueryResult(new Dictionary<string, string>(), false, nextLink, 0);
        });
    }
    public async Task<Dictionary<string, string>> GetGroupParentGroups(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    public async Task<Dictionary<string, string>> GetGroupChildGroups(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    public QueryResult GetLatestDeltaLink(string resourceSet)
    {
        List<Dictionary<string, string>> data = new();
        // Serializes an empty list, so the result holds an empty array with count 0 and an empty
        // link.
        return new QueryResult(JArray.FromObject(data), false, string.Empty, data.Count);
    }
    public async Task<Dictionary<string, string>> GetManager(string objectId)
    {
        Dictionary<string, object> manager = new();
        string managerUpn = string.Empty;

        var user = _users.FirstOrDefault(u => u["objectId"]?.ToString() == objectId);
        if (user != null && user["manager"] != null)
        {
            var m = user["manager"];
            // The id prefers "id" and falls back to "objectId", and the same value is stored under
            // both keys of the manager object.
            var id = m["id"] != null ? m["id"]?.ToString() : m["objectId"]?.ToString();

            manager = new Dictionary<string, object>{
                { "businessPhones", m["businessPhones"]?.ToString() },
                { "displayName", m["displayName"]?.ToString()},
                { "givenName", m["givenName"]?.ToString()},
                { "jobTitle", m["jobTitle"]?.ToString()},
                { "mobilePhone", m["mobilePhone"]?.ToString()},
                { "officeLocation", m["officeLocation"]?.ToString()},
                { "surname", m["surname"]?.ToString()},
                { "userPrincipalName", m["userPrincipalName"]?.ToString()},
                { "id", id},
                { "mail", m["mail"]?.ToString()},
                { "mailNickname", m["mailNickname"]?.ToString()},
                { "country", m["country"]?.ToString()},
                { "department", m["department"]?.ToString()},
                { "objectId", id}
            };

            // The UPN is taken only when the manager object carries "userPrincipalName". Otherwise
            // it stays empty and becomes "" in the result.
            managerUpn = m["userPrincipalName"] != null ? m["userPrincipalName"]?.ToString() : string.Empty;
        }
        return await Task.Run(() =>
        {
            // Both keys are always present. For example, a user without "manager" gives
            // {"manager": "", "managerUpn": ""}, and a found manager gives the serialized object
            // plus the trimmed UPN.
            return new Dictionary<string, string>{
                { "manager",  (manager!=null && manager.Count>0)?JsonConvert.SerializeObject(manager): string.Empty},
                { "managerUpn", !string.IsNullOrEmpty(managerUpn)?managerUpn.Trim():""  }
        };
        });
    }
    public async Task<Dictionary<string, string>> GetOwnedDevices(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    public async Task<Dictionary<string, string>> GetRegisteredDevices(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    public async Task<Dictionary<string, string>> GetUserGroups(string objectId)
    {
        var groupEntries = new List<string>();

        // Collects every link whose "userId" matches. Each link yields at most one
        // "groupId|groupName" entry.
        var userLinks = _userGroups.Where(ug => ug["userId"]?.ToString() == objectId).ToList();
        try
        {
            foreach (var userLink in userLinks)
            {
                // A link carrying "groupName" is used as is. Otherwise the name is looked up in
                // _groups by objectId, and a link with no matching group is skipped.
                if (userLink["groupName"] != null)
                {
                    groupEntries.Add($"{userLink["groupId"]}|{userLink["groupName"]?.ToString()}");
                }
                else
                {
                    var foundGroup = _groups.FirstOrDefault(g => g["objectId"]?.ToString() == userLink["groupId"]?.ToString());
                    if (foundGroup is not null)
                    {
                        groupEntries.Add($"{foundGroup["objectId"]}|{foundGroup["displayName"]?.ToString()}");
                    }
                }
            }
        }
        catch (Exception)
        {
            // Any exception while building entries discards all of them, so MemberOf becomes an
            // empty string instead of holding a partial list.
            groupEntries = [];
        }

        return await Task.Run(() =>
        {
            // Entries are joined with "~#~". For example, groups g1 "Sales" and g2 "HR" give
            // "g1|Sales~#~g2|HR", and a user with no links gives "".
            return new Dictionary<string, string>() { { "MemberOf", string.Join("~#~", groupEntries.ToArray()) } };
        });
    }
    public Task<byte[]> GetUserProfilePicture(string objectId)
    {
        return Task.Run(() =>
        {
            // Always yields an empty byte array, never null.
            return Array.Empty<byte>();
        });
    }
    public async Task<Dictionary<string, string>> OnPremisesExtensionAttributes(string objectId)
    {
        return await Task.Run(() =>
        {
            return new Dictionary<string, string>();
        });
    }
    public QueryResult QueryGroups(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
    {
        // Calls QueryGroupsAsync directly; despite its name it runs synchronously, so no blocking
        // wrapper is needed here.
        return QueryGroupsAsync(resourceSet, nextLink, objectClassList, propertyList);
    }
    public QueryResult QueryUsers(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
    {
        QueryResult qUsers = null;
        // Blocks on QueryUsersAsync on the thread pool. qUsers stays null only if the task faults,
        // in which case Wait throws before the return.
        Task.Run(async () =>
        {
            qUsers = await QueryUsersAsync(resourceSet, nextLink, objectClassList, propertyList);
        }).Wait();
        return qUsers;
    }
    private QueryResult QueryGroupsAsync(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
    {
        var contents = GetGroups(_groups);
        // Every group is returned in one result with an empty link, and the count equals the
        // number of entries in the groups array.
        return new QueryResult(JArray.FromObject(contents), false, string.Empty, contents.Count);
    }
    private async Task<QueryResult> QueryUsersAsync(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
    {
        var contents = GetUsers(_users);
        // Like groups, all users come back at once with an empty link, so no paging call follows.
        return new QueryResult(JArray.FromObject(contents), false, string.Empty, contents.Count);
    }
    private Dictionary<string, string> User(object user, SyncRequest config)
    {
        // Deserializes the token to a dictionary and runs ExtractData with an empty prefix.
        // FilterData gets FetchPropertyList.UserProperties when FetchProperties.UserProperties has
        // entries, otherwise an empty array. FieldMapping then applies the user sync fields, the
        // prefix and its excludes, and the storage fields, and ConvertValue processes the mapped
        // result.
        Dictionary<string, string> mapped = Utility.FieldMapping(Utility.FilterData(Utility.ExtractData((Dictionary<string, object>)Utility.Deserialize((dynamic)user),
                 string.Empty), (config.TenantConfiguration.FetchProperties.UserProperties.Length > 0) ? config.TenantConfiguration.FetchPropertyList.UserProperties : []),
                 config.SyncFields.UserSyncFields, config.SyncFields.SyncFieldPrefix, config.SyncFields.SyncFieldPrefixExcludes, config.StorageConfiguration.Fields);
        return (Dictionary<string, string>)Utility.ConvertValue(config.TenantConfiguration.FetchPropertyList, mapped);
    }
    private Dictionary<string, string> Group(object group, SyncRequest config)
    {
        // Same pipeline as User but uses the group property list and GroupSyncFields.
        Dictionary<string, string> mapped = Utility.FieldMapping(Utility.FilterData(Utility.ExtractData((Dictionary<string, object>)Utility.Deserialize((dynamic)group),
            string.Empty), (config.TenantConfiguration.FetchProperties.GroupProperties.Length > 0) ? config.TenantConfiguration.FetchPropertyList.GroupProperties : []),
              config.SyncFields.GroupSyncFields, config.SyncFields.SyncFieldPrefix, config.SyncFields.SyncFieldPrefixExcludes, config.StorageConfiguration.Fields);
        return (Dictionary<string, string>)Utility.ConvertValue(config.TenantConfiguration.FetchPropertyList, mapped);
    }
    private List<Dictionary<string, string>> GetUsers(JArray users)
    {
        var mappedUsers = new List<Dictionary<string, string>>();

        foreach (var user in users)
        {
            // Produces one mapped dictionary per entry, in file order. A failure on any entry
            // propagates and aborts the whole query.
            var data = User(user, Configuration);
            mappedUsers.Add(data);
        }
        return mappedUsers;
    }
    private List<Dictionary<string, string>> GetGroups(JArray groups)
    {
        List<Dictionary<string, string>> mappedGroups = new();

        foreach (var group in groups)
        {
            var data = Group(group, Configuration);
            mappedGroups.Add(data);
        }
        return mappedGroups;
    }
    private List<Dictionary<string, string>> ExtractData(JArray objects)
    {
        List<Dictionary<string, string>> contents = new();

        foreach (var ob in objects)
        {
            // Flattens each token with ExtractData and an empty prefix, without the filtering or
            // field mapping that User and Group apply.
            var data = Utility.ExtractData((Dictionary<string, object>)Utility.Deserialize(ob), string.Empty);
            contents.Add(data);
        }

        return contents;
    }
}
