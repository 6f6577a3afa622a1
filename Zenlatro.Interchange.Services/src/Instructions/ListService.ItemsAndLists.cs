/*
 * Reads list items by turning selector names and values into CAML criteria, checking them with
 * ValidateLanguage unless the call is language neutral, and running them through the private
 * criteria overload, which sets the list name, merges the requested columns with the default ones
 * and caps the row count. Each public reader opens its own ClientContext, from siteUrl when one is
 * given and otherwise the default one, and disposes it before returning a collection that
 * ExecuteQuery has already loaded. The list upkeep methods take the caller's context and push each
 * step with ExecuteQuery before the next reads the list back. The permission methods find the list
 * through ItemList and map SharePoint role assignments or permission masks into the module's own
 * permission types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;

namespace Zenlatro.Interchange.Services.Instructions
{
    /// <summary>
    /// The list item reads, item-level permissions and list upkeep of the list service.
    /// </summary>
    public partial class ListService
    {
        #region Get List Items

        /// <summary>
        /// With a single selector the filter is one field equal to one value, ValidateLanguage
        /// always runs, and the row limit stays at the private overload's default of 1000.
        /// </summary>
        public ListItemCollection GetItemsFromList(string listName, string selectorName, string selectorValue, List<string> columnNames, bool useRootWeb = false, string siteUrl = null)
        {
            using (ClientContext ctx = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
            {
                var list = GetList(ctx, listName, useRootWeb);
                var criteria = CreateFilterQuery(selectorName, selectorValue);
                ValidateLanguage(criteria, listName);
                return GetItemsFromList(ctx, list, criteria, columnNames);
            }
        }

        /// <summary>
        /// The selectors are combined into one filter by CreateFilterQuery. languageNeutralQuery
        /// skips the language check, and rowLimit is passed through as the CAML row limit.
        /// </summary>
        public ListItemCollection GetItemsFromList(string listName, Dictionary<string, string> selectors, List<string> columnNames, bool useRootWeb = false, bool languageNeutralQuery = false, int rowLimit = 1000, string siteUrl = null)
        {
            using (ClientContext ctx = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
            {
                var list = GetList(ctx, listName, useRootWeb);
                var criteria = CreateFilterQuery(selectors);
                if (!languageNeutralQuery)
                {
                    ValidateLanguage(criteria, listName);
                }
                return GetItemsFromList(ctx, list, criteria, columnNames, rowLimit);
            }
        }

        public ListItemCollection GetPageItemsFromList(PageCacheManager pageCacheManager, Dictionary<string, string> selectors, List<string> columnNames, bool useRootWeb = false, bool languageNeutralQuery = false, int rowLimit = 1000, string siteUrl = null, List<SortOrder> listOrder = null)
        {
            // An explicit siteUrl wins over the page cache manager's URL. When both are empty the
            // default context is used.
            siteUrl = string.IsNullOrEmpty(siteUrl) ? pageCacheManager.SiteUrl : siteUrl;
            using (ClientContext ctx = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
            {
                var list = GetList(ctx, pageCacheManager.PageTypeListName, useRootWeb);
                // The sort order and the manager's IsSearch flag shape the criteria, and the list
                // queried is always the manager's page type list.
                var criteria = CreatePageFilterQuery(selectors, listOrder, pageCacheManager.IsSearch);
                if (!languageNeutralQuery)
                {
                    ValidateLanguage(criteria, pageCacheManager.PageTypeListName);
                }
                return GetItemsFromList(ctx, list, criteria, columnNames, rowLimit);
            }
        }

        /// <summary>
        /// Runs a CAML query (View XML) from the page after skipToken and gives the items as JSON
        /// under "items", with the next page's token under "skipToken" (empty on the last page).
        /// </summary>
        public Dictionary<string, string> GetItemsFromListUsingCamlAsOdata(string listName, string camlQuery, string skipToken, string siteId = null, string siteUrl = null)
        {
            using (ClientContext ctx = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
            {
                // With no siteId the web is found from the list name; otherwise it is looked up by
                // id.
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx, listName) : GetWebById(ctx, siteId);
                var query = new CamlQuery { ViewXml = camlQuery };
                // An empty skipToken starts at the first page. Otherwise PagingInfo resumes the
                // query just after the page the token came from, and the page size comes from the
                // RowLimit inside camlQuery.
                if (!string.IsNullOrEmpty(skipToken))
                {
                    query.ListItemCollectionPosition = new ListItemCollectionPosition { PagingInfo = skipToken };
                }
                var items = web.Lists.GetByTitle(listName).GetItems(query);
                ctx.Load(items);
                ctx.ExecuteQuery("ListService.GetItemsFromListUsingCamlAsOdata");
                // Each item's FieldValues dictionary becomes one JSON object, so the keys are the
                // fields' internal names.
                var rows = new JArray(items.Cast<ListItem>().Select(item => JObject.FromObject(item.FieldValues)));
                return new Dictionary<string, string>
                {
                    { "items", rows.ToString(Newtonsoft.Json.Formatting.None) },
                    { "skipToken", items.ListItemCollectionPosition?.PagingInfo ?? "" }
                };
            }
        }

        /// <summary>
        /// The item with the given ID; with no ID, the first item whose searchField reads
        /// searchValue (a blank searchValue finds nothing unless acceptBlankId). Null when none.
        /// </summary>
        public ListItem GetListItemByFieldValuesAsText(string id, string searchValue, List list, ClientContext ctx, bool acceptBlankId = false, string searchField = "Title")
        {
            CamlQueryCriteria criteria;
            // An id takes precedence over searchValue. With id "12" and searchValue "Report", the
            // filter is ID = 12 and the search field is not used.
            if (!string.IsNullOrEmpty(id))
            {
                criteria = CreateFilterQuery("ID", id);
            }
            else if (!string.IsNullOrEmpty(searchValue) || acceptBlankId)
            {
                // With acceptBlankId and a null searchValue, the filter compares searchField with
                // the empty string.
                criteria = CreateFilterQuery(searchField, searchValue ?? "");
            }
            else
            {
                // No id and a blank searchValue without acceptBlankId return null before any
                // server call is made.
                return null;
            }
            // A row limit of 1 means the server returns at most one item, and FirstOrDefault below
            // turns no match into null.
            var query = new CamlQuery { ViewXml = CamlQueryRequestBuilder.Build(criteria, 1).QueryText };
            var items = list.GetItems(query);
            // The first Load brings each item's Id and FieldValuesAsText. The second loads the
            // items' default properties as well, and both are sent in the single ExecuteQuery.
            ctx.Load(items, col => col.Include(item => item.Id, item => item.FieldValuesAsText));
            ctx.Load(items);
            ctx.ExecuteQuery("ListService.GetListItemByFieldValuesAsText");
            return items.Cast<ListItem>().FirstOrDefault();
        }

        public ListItem GetListItemByTitleFieldValuesAsText(string id, string title, List list, ClientContext ctx, bool acceptBlankId = false)
        {
            return GetListItemByFieldValuesAsText(id, title, list, ctx, acceptBlankId, "Title");
        }

        /// <summary>
        /// Only the dictionary's keys are used, as column names.
        /// </summary>
        private ListItemCollection GetItemsFromList(ClientContext ctx, List list, string selectorName, string selectorValue, Dictionary<string, string> columns, bool languageNeutralQuery)
        {
            var criteria = CreateFilterQuery(selectorName, selectorValue);
            if (!languageNeutralQuery)
            {
                ValidateLanguage(criteria, list.Title);
            }
            return GetItemsFromList(ctx, list, criteria, columns.Keys.ToList());
        }

        private ListItemCollection GetItemsFromList(ClientContext ctx, List list, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool languageNeutralQuery)
        {
            var criteria = CreateFilterQuery(selectors);
            if (!languageNeutralQuery)
            {
                ValidateLanguage(criteria, list.Title);
            }
            return GetItemsFromList(ctx, list, criteria, columns.Keys.ToList());
        }

        /// <summary>
        /// The items matching the criteria (at most rowLimit), with the given columns besides the
        /// default ones.
        /// </summary>
        private ListItemCollection GetItemsFromList(ClientContext ctx, List list, CamlQueryCriteria criteria, List<string> columns, int rowLimit = 1000)
        {
            // The list's title always overwrites any ListName already in the criteria.
            criteria.ListName = list.Title;
            // With null columns, SelectFields is left as CreateFilterQuery set it.
            if (columns != null)
            {
                criteria.SelectFields = ExpressionUtility.SelectDefaultFieldsUnionWith(columns.ToArray());
            }
            var query = new CamlQuery { ViewXml = CamlQueryRequestBuilder.Build(criteria, rowLimit).QueryText };
            var items = list.GetItems(query);
            ctx.Load(items);
            ctx.ExecuteQuery("ListService.GetItemsFromList");
            return items;
        }

        #endregion

        #region Content types and list upkeep

        /// <summary>The id of the web's content type with that name, empty when there is none.</summary>
        public string GetContentTypeByName(string contentTypeName, string siteId = null)
        {
            // The default context is always opened here; siteId only chooses which web's content
            // types are read.
            using (ClientContext ctx = GetClientContext())
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                var contentTypes = web.ContentTypes;
                ctx.Load(contentTypes);
                ctx.ExecuteQuery("ListService.GetContentTypeByName");
                // The name match ignores case and takes the first match. A missing name gives
                // string.Empty rather than null.
                return contentTypes.FirstOrDefault(ct => ct.Name.Equals(contentTypeName, StringComparison.OrdinalIgnoreCase))?.StringId ?? string.Empty;
            }
        }

        /// <summary>For each content type of the list, its name and the internal names of its required fields.</summary>
        public List<object> GetRequiredFieldsForAllContentTypes(string listName, string siteId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx, listName) : GetWebById(ctx, siteId);
                var contentTypes = web.Lists.GetByTitle(listName).ContentTypes;
                // Include loads only each content type's name and fields, all in one round trip.
                ctx.Load(contentTypes, cts => cts.Include(ct => ct.Name, ct => ct.Fields));
                ctx.ExecuteQuery("ListService.GetRequiredFieldsForAllContentTypes");
                // Each entry is an anonymous object cast to object, so callers receive ContentType
                // and RequiredFields only through reflection or serialization.
                return contentTypes.Select(ct => (object)new
                {
                    ContentType = ct.Name,
                    RequiredFields = ct.Fields.Where(f => f.Required).Select(f => f.InternalName).ToList()
                }).ToList();
            }
        }

        /// <summary>Creates the list when missing, else updates it; its site columns are added when missing.</summary>
        public Guid CreateOrUpdateList(ListCreationInfo listInfo, string listTitle, ClientContext ctx, bool rootSite = false)
        {
            // rootSite only chooses the web that gets a new list and that the list is read back
            // from. ListExists and UpdateList look the list up on their own.
            var web = rootSite ? GetRootWeb(ctx) : GetWeb(ctx);
            if (ListExists(listTitle, ctx))
            {
                // The title is passed as both the old and the new name, so an existing list is not
                // renamed.
                UpdateList(listInfo, listTitle, listTitle, ctx);
            }
            else
            {
                var created = web.Lists.Add(new ListCreationInformation
                {
                    Title = listTitle,
                    Description = listInfo.Description,
                    TemplateType = (int)listInfo.ListTemplate
                });
                // The new list is committed before UpdateList, because UpdateList loads it by
                // title in its own query.
                ctx.Load(created);
                ctx.ExecuteQuery("ListService.CreateOrUpdateList");
                UpdateList(listInfo, listTitle, listTitle, ctx);
            }
            // The list is read back by title in both branches to get its Id and current fields.
            var list = web.Lists.GetByTitle(listTitle);
            var fields = list.Fields;
            ctx.Load(list, l => l.Id);
            ctx.Load(fields);
            ctx.ExecuteQuery("ListService.CreateOrUpdateList(2)");
            // A null SiteColumnList adds no columns. The fields are loaded once before the loop,
            // so a name repeated in SiteColumnList is checked only against the columns that
            // existed before the loop started.
            foreach (var column in listInfo.SiteColumnList ?? new List<SiteColumnCreationInfo>())
            {
                // Existing columns are matched by internal name, ignoring case, the same rule
                // FieldService.CreateListColumn uses.
                if (!fields.Any(f => f.InternalName.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    fields.AddFieldAsXml(column.GetSchema(), true, AddFieldOptions.AddFieldInternalNameHint);
                }
            }
            // One round trip sends every queued AddFieldAsXml, and it runs even when nothing was
            // queued.
            ctx.ExecuteQuery("ListService.CreateOrUpdateList(3)");
            return list.Id;
        }

        /// <summary>Renames the list and applies the description, visibility, versioning and approval settings.</summary>
        public void UpdateList(ListCreationInfo listInfo, string listTitle, string newListName, ClientContext ctx)
        {
            // The list is loaded before its properties are set, and all the changes go to the
            // server together with Update.
            var list = GetWeb(ctx, listTitle).Lists.GetByTitle(listTitle);
            ctx.Load(list);
            ctx.ExecuteQuery("ListService.UpdateList");
            // An empty newListName keeps the current title.
            list.Title = string.IsNullOrEmpty(newListName) ? listTitle : newListName;
            list.Description = listInfo.Description;
            list.Hidden = listInfo.Hidden;
            list.EnableVersioning = listInfo.EnableVersioning;
            list.EnableModeration = listInfo.EnableContentApproval;
            list.Update();
            ctx.ExecuteQuery("ListService.UpdateList(2)");
        }

        #endregion

        #region Item level permissions

        public UserListItemPermission GetItemLevelPermissionForUser(string listName, string itemId, string siteId = null)
        {
            // The one-entry dictionary's value is returned. A fresh UserListItemPermission is
            // returned only when the result is empty.
            return GetItemLevelPermissionForUser(listName, new List<string> { itemId }, siteId).Values.FirstOrDefault() ?? new UserListItemPermission();
        }

        /// <summary>The current user's rights on each item, by item id.</summary>
        public Dictionary<string, UserListItemPermission> GetItemLevelPermissionForUser(string listName, List<string> itemIds, string siteId = null)
        {
            var results = new Dictionary<string, UserListItemPermission>();
            // The rights are checked for the current user's login name through
            // GetUserEffectivePermissions. GetItemLevelEffectivePermissions instead reads the mask
            // of the account the context signs in as.
            var userName = GetCurrentUser().LoginName;
            using (ClientContext ctx = GetClientContext())
            {
                var list = ItemList(ctx, listName, siteId);
                // Each id costs one round trip. A repeated id overwrites its earlier entry in
                // results.
                foreach (var itemId in itemIds)
                {
                    var item = list.GetItemById(itemId);
                    ctx.Load(item, i => i.HasUniqueRoleAssignments);
                    var permission = item.GetUserEffectivePermissions(userName);
                    ctx.ExecuteQuery("ListService.GetItemLevelPermissionForUser");
                    // permission.Value can be read only after ExecuteQuery has filled it.
                    results[itemId] = ToItemPermission(permission.Value, item.HasUniqueRoleAssignments);
                }
            }
            return results;
        }

        /// <summary>The rights of the context's own user on the item.</summary>
        public UserListItemPermission GetItemLevelEffectivePermissions(string listName, string itemId, string siteId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                var item = ItemList(ctx, listName, siteId).GetItemById(itemId);
                // EffectiveBasePermissions is the mask for the context's own account; it is loaded
                // together with the uniqueness flag in one query.
                ctx.Load(item, i => i.EffectiveBasePermissions, i => i.HasUniqueRoleAssignments);
                ctx.ExecuteQuery("ListService.GetItemLevelEffectivePermissions");
                return ToItemPermission(item.EffectiveBasePermissions, item.HasUniqueRoleAssignments);
            }
        }

        /// <summary>The groups that may read and that may edit the item.</summary>
        public ListItemPermissions GetItemLevelPermissions(string listName, string itemId, string siteId = null)
        {
            var permissions = new ListItemPermissions
            {
                ReadPermissionGroups = new List<string>(),
                EditPermissionGroups = new List<string>()
            };
            using (ClientContext ctx = GetClientContext())
            {
                var item = ItemList(ctx, listName, siteId).GetItemById(itemId);
                ctx.Load(item, i => i.HasUniqueRoleAssignments, i => i.RoleAssignments);
                ctx.ExecuteQuery("ListService.GetItemLevelPermissions");
                permissions.HasUniquePermissions = item.HasUniqueRoleAssignments;
                foreach (RoleAssignment roleAssignment in item.RoleAssignments)
                {
                    // Member and bindings are loaded per assignment, so there is one round trip
                    // for each role assignment on the item.
                    ctx.Load(roleAssignment.Member);
                    ctx.Load(roleAssignment.RoleDefinitionBindings);
                    ctx.ExecuteQuery("ListService.GetItemLevelPermissions(2)");
                    // Individual users are skipped, so only groups and other non-user principals
                    // are reported.
                    if (roleAssignment.Member.PrincipalType == Microsoft.SharePoint.Client.Utilities.PrincipalType.User)
                    {
                        continue;
                    }
                    foreach (RoleDefinition roleDefinition in roleAssignment.RoleDefinitionBindings)
                    {
                        var group = roleAssignment.Member.Title;
                        // Contributor, Administrator and Editor count as edit rights and Reader
                        // counts as read rights. A Reader binding is dropped only when the group
                        // is already in the edit list, so the order of bindings matters: Reader
                        // seen before Editor puts the group in both lists.
                        if (roleDefinition.RoleTypeKind == RoleType.Contributor || roleDefinition.RoleTypeKind == RoleType.Administrator || roleDefinition.RoleTypeKind == RoleType.Editor)
                        {
                            permissions.EditPermissionGroups.Add(group);
                        }
                        else if (roleDefinition.RoleTypeKind == RoleType.Reader && !permissions.EditPermissionGroups.Contains(group))
                        {
                            permissions.ReadPermissionGroups.Add(group);
                        }
                    }
                    // This is set once any non-user assignment is read, and stays false when the
                    // item has only user assignments.
                    permissions.CanManagePermission = true;
                }
            }
            return permissions;
        }

        public void ResetItemLevelPermissionsToListInheritance(string listName, string itemId, string siteId = null, string siteUrl = null)
        {
            using (ClientContext ctx = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
            {
                var item = ItemList(ctx, listName, siteId).GetItemById(itemId);
                // The item drops its own role assignments and inherits the list's again.
                item.ResetRoleInheritance();
                ctx.ExecuteQuery("ListService.ResetItemLevelPermissionsToListInheritance");
            }
        }

        /// <summary>
        /// Gives the item its own permissions, copied from the list, and grants the role to each
        /// group.
        /// </summary>
        private void SetItemLevelPermission(string listName, string itemId, List<string> groups, RoleType roleType, string siteId, string siteUrl)
        {
            using (ClientContext ctx = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx, listName) : GetWebById(ctx, siteId);
                var item = web.Lists.GetByTitle(listName).GetItemById(itemId);
                // BreakRoleInheritance(true, false) copies the list's current assignments onto the
                // item and leaves child scopes alone, before the new groups are added.
                item.BreakRoleInheritance(true, false);
                foreach (var groupName in groups)
                {
                    // Each group gets its own binding collection holding the site's role
                    // definition for roleType. Groups are found by name among the site's groups,
                    // and every assignment is sent in the single ExecuteQuery below.
                    var binding = new RoleDefinitionBindingCollection(ctx) { web.RoleDefinitions.GetByType(roleType) };
                    item.RoleAssignments.Add(web.SiteGroups.GetByName(groupName), binding);
                }
                ctx.ExecuteQuery("ListService.SetItemLevelPermission");
            }
        }

        private List ItemList(ClientContext ctx, string listName, string siteId)
        {
            // The same site rule as the readers: siteId picks the web by id, otherwise the web is
            // found from the list name.
            var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx, listName) : GetWebById(ctx, siteId);
            return web.Lists.GetByTitle(listName);
        }

        private static UserListItemPermission ToItemPermission(BasePermissions permissions, bool hasUniquePermissions)
        {
            // Only four permission kinds are mapped; every other right in the mask is ignored.
            return new UserListItemPermission
            {
                HasUniquePermissions = hasUniquePermissions,
                ViewListItems = permissions.Has(PermissionKind.ViewListItems),
                EditListItems = permissions.Has(PermissionKind.EditListItems),
                AddListItems = permissions.Has(PermissionKind.AddListItems),
                ManagePermissions = permissions.Has(PermissionKind.ManagePermissions)
            };
        }

        #endregion
    }
}
