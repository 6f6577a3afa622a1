/*
 * Reads directory entries as raw JObjects, because their field names come from configuration and
 * not from fixed properties. QueryAsync always adds the entity type condition and wraps the
 * caller's condition in parentheses. It binds the caller's values as @values and @other and
 * queries the tenant's partition for that type. Group and persona membership resolve in two steps:
 * link documents give user ids, and UsersWithIds then loads the users. Text picks the first
 * non-empty of several candidate fields, and ToUser builds a UserBase from a document with it.
 * AllUsers and SearchUsers throw NotSupportedException.
 */
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using User = Zenlatro.Common.Entities.User;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.Repository;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// Directory lookups in the users container as the people sync's Cosmos storage writes it:
    /// users, groups, user groups and user personas, each in the partition of its entity type
    /// prefix and the tenant ("U-tenant", "G-tenant", "UG-tenant", "UP-tenant"), their fields named
    /// as AppSettings.GetPeopleDataKeyFields names them.
    /// </summary>
    public class UsersRepository : IUsersRepository
    {
        private static readonly ContainerExplorer Users = ContainerExplorer.UsersContainer;
        private readonly CosmosDbClient _cosmos;
        /// <summary>
        /// Field names are read once per instance, when it is constructed.
        /// </summary>
        private readonly PeopleDataKeyFields _fields = AppSettings.GetPeopleDataKeyFields();

        public UsersRepository(CosmosDbClient cosmos)
        {
            _cosmos = cosmos;
        }

        /// <summary>The documents of one entity type of the tenant that the condition (on c, with @values and @other) selects.</summary>
        private Task<List<JObject>> QueryAsync(string entityType, string tenantId, string condition, object values, object other = null) =>
            _cosmos.QueryAsync<JObject>(Users, new QueryDefinition($"SELECT * FROM c WHERE c.EntityType = @type AND ({condition})")
                .WithParameter("@type", entityType).WithParameter("@values", values).WithParameter("@other", other), Users.BuildPartitionKey(tenantId, null, null, entityType));

        /// <summary>
        /// Bracket notation lets a configured field name be used as a property path even when it
        /// would not be valid after a dot.
        /// </summary>
        private string Field(string name) => $"c[\"{name}\"]";

        /// <summary>
        /// Returns the first candidate field holding a non-empty string, or null when none does:
        /// with names UserId, ObjectId, RowKey and "id", an empty UserId and an ObjectId of "abc"
        /// give "abc".
        /// </summary>
        private static string Text(JObject document, params string[] names) =>
            names.Select(n => document.Value<string>(n)).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        /// <summary>
        /// The user id falls back from the user id field to the object id field, RowKey and finally
        /// the document id.
        /// </summary>
        private UserBase ToUser(JObject document) => new UserBase(Text(document, _fields.UserId, _fields.ObjectId, _fields.RowKey, "id"),
            Text(document, _fields.DisplayName), Text(document, _fields.UserPrincipalName), Text(document, _fields.Mail), Text(document, _fields.MobilePhone))
        {
            LanguageId = Text(document, _fields.PreferredLanguage)
        };

        /// <summary>
        /// The sorted set orders by name followed by id, ignoring case, and keeps only one of any
        /// users that compare equal: "ann" with id "1" and "Ann" with id "1" collapse to one entry.
        /// </summary>
        private ISet<UserBase> ToSet(IEnumerable<UserBase> users, bool sort) => sort
            ? (ISet<UserBase>)new SortedSet<UserBase>(users, Comparer<UserBase>.Create((a, b) => string.Compare(a.Name + a.Id, b.Name + b.Id, StringComparison.OrdinalIgnoreCase)))
            : new HashSet<UserBase>(users);

        /// <summary>The users whose ids are in the list.</summary>
        private async Task<ISet<UserBase>> UsersWithIds(string tenantId, IEnumerable<string> ids, bool sort) =>
            ToSet((await QueryAsync(ContainerExplorer.ENTITY_TYPE_USER, tenantId,
                $"ARRAY_CONTAINS(@values, {Field(_fields.UserId)}) OR ARRAY_CONTAINS(@values, {Field(_fields.ObjectId)}) OR ARRAY_CONTAINS(@values, c.RowKey)", ids.Distinct().ToArray()))
                .Select(ToUser), sort);

        public async Task<List<IdName>> ListAADGroupsAsync(string tenantId, string userId = null)
        {
            // The condition "true" selects every group of the tenant; a group's name falls back
            // from the display name field to the group name field.
            var groups = (await QueryAsync(ContainerExplorer.ENTITY_TYPE_GROUP, tenantId, "true", null))
                .Select(g => new IdName(Text(g, _fields.GroupId, _fields.ObjectId, _fields.RowKey, "id"), Text(g, _fields.DisplayName, _fields.GroupName))).ToList();
            if (userId == null)
            {
                return groups;
            }
            // Restricting to one user's groups is done in memory against the ids from the
            // user-group link documents.
            var ids = await GroupIdsOf(tenantId, userId);
            return groups.Where(g => ids.Contains(g.Id)).ToList();
        }

        /// <summary>
        /// The link documents of the user give the group ids; a link without a group id contributes
        /// null.
        /// </summary>
        private async Task<ISet<string>> GroupIdsOf(string tenantId, string userId) =>
            new HashSet<string>((await QueryAsync(ContainerExplorer.ENTITY_TYPE_USER_GROUP, tenantId, $"{Field(_fields.UserId)} = @values", userId))
                .Select(ug => Text(ug, _fields.GroupId)));

        /// <summary>
        /// The link documents of the groups give the user ids, and UsersWithIds then loads the
        /// users those ids match.
        /// </summary>
        public async Task<ISet<UserBase>> UsersInAADGroups(string tenantId, ISet<string> aadGroupIds, bool sort = false) =>
            await UsersWithIds(tenantId, (await QueryAsync(ContainerExplorer.ENTITY_TYPE_USER_GROUP, tenantId, $"ARRAY_CONTAINS(@values, {Field(_fields.GroupId)})", aadGroupIds.ToArray()))
                .Select(ug => Text(ug, _fields.UserId)), sort);

        /// <summary>
        /// Personas are queried by name across the tenant and filtered to the site in memory before
        /// the users are loaded.
        /// </summary>
        public async Task<ISet<UserBase>> UsersInPersonas(string tenantId, string siteId, ISet<string> personaNames, bool sort = false) =>
            await UsersWithIds(tenantId, (await QueryAsync(ContainerExplorer.ENTITY_TYPE_USER_PERSONA, tenantId, $"ARRAY_CONTAINS(@values, {Field(_fields.PersonaName)})", personaNames.ToArray()))
                .Where(p => Text(p, _fields.SiteId) == siteId).Select(p => Text(p, _fields.UserId)), sort);

        public Task<ISet<UserBase>> AllUsers(string tenantId, bool sort = false) => throw new NotSupportedException();

        public async Task<UserBase> FindUserBase(string tenantId, string userPrincipalName, string emailAddress = null)
        {
            // Both inputs are lower-cased before binding, and the SQL equality is case-sensitive,
            // so stored values match only in lower case. Only the first match is used.
            var user = (await QueryAsync(ContainerExplorer.ENTITY_TYPE_USER, tenantId, $"{Field(_fields.UserPrincipalName)} = @values OR {Field(_fields.Mail)} = @other",
                userPrincipalName?.ToLower(), emailAddress?.ToLower())).FirstOrDefault();
            return user == null ? null : ToUser(user);
        }

        /// <summary>The user with the names of their personas on the site and the ids of their groups.</summary>
        public async Task<User> FindUserFull(string tenantId, string siteId, string userPrincipalName, string emailAddress = null)
        {
            // The full user is built only when the base lookup finds someone.
            var user = await FindUserBase(tenantId, userPrincipalName, emailAddress);
            if (user == null)
            {
                return null;
            }
            // The persona documents are fetched for the user across all sites and narrowed to this
            // site below; persona names compare case-insensitively.
            var personas = await QueryAsync(ContainerExplorer.ENTITY_TYPE_USER_PERSONA, tenantId, $"{Field(_fields.UserId)} = @values", user.Id);
            // The group ids come from a separate query on the user-group links.
            return new User(user)
            {
                TenantId = tenantId,
                SiteId = siteId,
                PersonaNames = new HashSet<string>(personas.Where(p => Text(p, _fields.SiteId) == siteId).Select(p => Text(p, _fields.PersonaName)), StringComparer.OrdinalIgnoreCase),
                GroupIds = await GroupIdsOf(tenantId, user.Id)
            };
        }

        /// <summary>The users of these principal names, as UserId or (returnType "UserBase") as UserBase.</summary>
        public async Task<ISet<UserId>> FindUsers(string tenantId, ISet<string> userPrincipalNames, string returnType = "UserId") =>
            new HashSet<UserId>((await QueryAsync(ContainerExplorer.ENTITY_TYPE_USER, tenantId, $"ARRAY_CONTAINS(@values, {Field(_fields.UserPrincipalName)})",
                userPrincipalNames.Select(u => u?.ToLower()).ToArray()))
                .Select(ToUser).Select(u => returnType == nameof(UserBase) ? u : new UserId(u.Id, u.Name, u.UserPrincipalName)));

        public Task<List<UserBase>> SearchUsers(string tenantId, string userPrincipalName, string displayName) => throw new NotSupportedException();
    }
}
