using Newtonsoft.Json.Linq;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Entities.Azure;
using Zenlatro.PeopleSync.Core.Entities.M365;

namespace Zenlatro.PeopleSync.Core.Interfaces;

/// <summary>
/// The sync task's reads of a source, made of the paged queries every ISyncSource answers.
/// </summary>
public static class SyncSourceExtensions
{
    /// <summary>
    /// Every user of the source. A user marked removed ("@removedreason") or disabled
    /// (accountEnabled not true) comes with a Delete action, the others with Create; the
    /// manager is read when the tenant fetches "Manager". The source's paging decides which users
    /// are returned, so lastSyncTime and the ids left over from an earlier run are only passed on.
    /// </summary>
    public static async Task<List<User>> GetUsers(this ISyncSource source, TenantConfiguration tenant, DateTime? lastSyncTime, List<string> yetToProcessIds)
    {
        var users = new List<User>();
        bool withManager = tenant.FetchPropertyList.UserExtendedProperties.Contains("Manager", StringComparer.InvariantCultureIgnoreCase);
        foreach (var item in QueryAll(link => source.QueryUsers("users", link, new string[0], tenant.FetchPropertyList.UserProperties)))
        {
            var user = ToSourceObject<User>(item);
            if (user.Id == null)
                continue;
            if (withManager)
                user.Manager = ParseManager(await source.GetManager(user.Id));
            users.Add(user);
        }
        return users;
    }

    public static Task<List<Group>> GetGroups(this ISyncSource source, TenantConfiguration tenant, DateTime? lastSyncTime)
    {
        return Task.FromResult(QueryAll(link => source.QueryGroups("groups", link, new string[0], tenant.FetchPropertyList.GroupProperties))
                                .Select(ToSourceObject<Group>)
                                .Where(g => g.Id != null)
                                .ToList());
    }

    /// <summary>
    /// The memberships of every user, from each user's "MemberOf" list ("groupId|name" entries
    /// joined by "~#~").
    /// </summary>
    public static async Task<List<UserGroup>> GetUserGroups(this ISyncSource source, TenantConfiguration tenant)
    {
        var result = new List<UserGroup>();
        foreach (var item in QueryAll(link => source.QueryUsers("users", link, new string[0], tenant.FetchPropertyList.UserProperties)))
        {
            var userId = ToSourceObject<User>(item).Id;
            if (userId != null)
                result.AddRange(SplitMembers(await source.GetUserGroups(userId), "MemberOf").Select(g => new UserGroup { UserId = userId, GroupId = g }));
        }
        return result;
    }

    /// <summary>
    /// Group-in-group memberships, from each group's "ChildGroups" list; the child stands as the
    /// member.
    /// </summary>
    public static async Task<List<UserGroup>> GetNestedGroups(this ISyncSource source, TenantConfiguration tenant)
    {
        var result = new List<UserGroup>();
        foreach (var group in await source.GetGroups(tenant, null))
            result.AddRange(SplitMembers(await source.GetGroupChildGroups(group.Id), "ChildGroups").Select(c => new UserGroup { UserId = c, GroupId = group.Id }));
        return result;
    }

    /// <summary>
    /// The requested groups with their members' ids, as one batch.
    /// </summary>
    public static async IAsyncEnumerable<List<Group>> GetGroupsUsers(this ISyncSource source, TenantConfiguration tenant, List<string> groupIds)
    {
        var groups = (await source.GetGroups(tenant, null)).Where(g => groupIds.Contains(g.Id)).ToList();
        foreach (var group in groups)
        {
            var link = string.Empty;
            do
            {
                var page = await source.GetGroupMembers(group.Id, link);
                if (page.Changes is IEnumerable<JToken> members)
                    group.Members.AddRange(members.Select(m => ToSourceObject<User>(m).Id).Where(id => id != null));
                else if (page.Changes is IDictionary<string, string> map)
                    group.Members.AddRange(map.Keys);
                link = page.HasMore ? page.Link : null;
            }
            while (!string.IsNullOrEmpty(link));
        }
        yield return groups;
    }

    private static IEnumerable<JToken> QueryAll(Func<string, QueryResult> query)
    {
        var link = string.Empty;
        QueryResult page;
        do
        {
            page = query(link);
            foreach (var item in JArray.FromObject(page.Changes))
                yield return item;
            link = page.Link;
        }
        while (page.HasMore);
    }

    private static T ToSourceObject<T>(JToken item) where T : SourceObject, new()
    {
        var properties = (Dictionary<string, object>)Utility.Deserialize(item);
        var source = new T { Properties = new Dictionary<string, object>(properties, StringComparer.InvariantCultureIgnoreCase) };
        source.Id = (source.Properties.TryGetValue("objectId", out object id) || source.Properties.TryGetValue("id", out id)) ? id?.ToString() : null;
        bool removed = source.Properties.ContainsKey("@removedreason");
        bool disabled = source.Properties.TryGetValue("accountEnabled", out object enabled) && enabled != null && enabled.ToString().ToLower() != "true";
        source.ActionType = removed || disabled ? DataActionType.Delete : DataActionType.Create;
        return source;
    }

    private static User ParseManager(Dictionary<string, string> manager)
    {
        if (manager == null || !manager.TryGetValue("manager", out string json) || string.IsNullOrEmpty(json))
            return null;
        var user = ToSourceObject<User>(JObject.Parse(json));
        return user.Id == null ? null : user;
    }

    private static IEnumerable<string> SplitMembers(Dictionary<string, string> data, string key)
    {
        if (data == null || !data.TryGetValue(key, out string list) || string.IsNullOrEmpty(list))
            return Enumerable.Empty<string>();
        return list.Split(Constants.MemberOfSplitString, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('|')[0]);
    }
}
