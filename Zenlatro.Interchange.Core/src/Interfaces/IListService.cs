/*
 * Declares SharePoint list and library operations built on the CSOM types ClientContext, List,
 * ListItem and ListItemCollection. It covers querying items by CAML or by selector dictionaries,
 * adding, updating and deleting items, provisioning lists, content types and indexes, reading and
 * setting list- and item-level permissions, and bulk check-in, checkout and deletion by list id.
 * Most members pick the target web through optional siteId or siteUrl strings or a useRootWeb
 * flag. ListExists and GetListByTitle default their ClientContext to null, while UpdateList, one
 * CreateOrUpdateList overload and the GetListItemBy methods require one.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using System;
using System.Xml;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IListService : IBaseService
    {
        string GetAppManagerUrl(string siteUrl = null);
        /// <summary>
        /// Takes a raw CAML string plus a skipToken and returns string key/value pairs instead of
        /// CSOM items.
        /// </summary>
        Dictionary<string, string> GetItemsFromListUsingCamlAsOdata(string listName, string camlQuery, string skipToken, string siteId = null, string siteUrl = null);
        /// <summary>
        /// The selector overloads follow one pattern: a single selector name and value, or a
        /// dictionary of selectors. The dictionary form also takes languageNeutralQuery and a
        /// rowLimit that defaults to 1000.
        /// </summary>
        ListItemCollection GetItemsFromList(string listName, string selectorName, string selectorValue, List<string> columnNames, bool useRootWeb = false, string siteUrl = null);
        ListItemCollection GetItemsFromList(string listName, Dictionary<string, string> selectors, List<string> columnNames, bool useRootWeb = false, bool languageNeutralQuery = false, int rowLimit = 1000, string siteUrl = null);
        string AddListContent(string listName, string selectorName, string selectorValue, Dictionary<string, string> columns, bool useRootWeb = false, bool languageNeutralQuery = false);
        /// <summary>
        /// Takes the CamlQueryCriteria shape that CreateFilterQuery returns, along with one
        /// dictionary per row and the column names to write.
        /// </summary>
        void AddMiltipleListContent(string listName, CamlQueryCriteria camlQueryCriteria, List<Dictionary<string, string>> dataRows, List<string> columns, bool useRootWeb = false);
        string AddListContent(string listName, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool useRootWeb = false, bool languageNeutralQuery = false);
        /// <summary>
        /// Builds a CamlQueryCriteria from a list of selector dictionaries and the columns to
        /// include.
        /// </summary>
        CamlQueryCriteria CreateFilterQuery(List<Dictionary<string, string>> selectorsList, List<string> includeColumnNames);
        /// <summary>
        /// The update and delete overloads mirror the add pair, with either one selector name and
        /// value or a selector dictionary.
        /// </summary>
        void UpdateListContent(string listName, string selectorName, string selectorValue, Dictionary<string, string> columns, bool useRootWeb = false, bool languageNeutralQuery = false);
        void UpdateListContent(string listName, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool useRootWeb = false, bool languageNeutralQuery = false);
        void DeleteListContent(string listName, string selectorName, string selectorValue, bool useRootWeb = false);
        void DeleteListContent(string listName, Dictionary<string, string> selectors, bool useRootWeb = false);
        bool IsFileExists(string serverRelativeUrl, string siteCollectionUrl = null);
        Dictionary<string, string> GetListContentTypes(string listName, string siteId);
        bool BuildContentType(XmlNode node, string siteId = null);
        string GetContentTypeByName(string contentTypeName, string siteId = null);
        /// <summary>
        /// Both isDefaultContentType and createMLEnabledList default to true, so a call that omits
        /// them gets a default-content-type, ML-enabled list.
        /// </summary>
        bool CreateListWithContentType(string listName, string contentTypeName, string siteId = null, WidgetPackageConfig packageConfig = null, bool isDefaultContentType = true, string siteUrl = null, bool createMLEnabledList = true);
        bool AssociateContentTypeWithList(string listName, string contentTypeName, string siteId, bool makeDefault = true);
        void UpdateListsPermissions(List<string> listNames, string siteId = null);
        void EveryOneHasContributePermission(List<string> listNames, string siteId = null);
        /// <summary>
        /// siteUrl and siteId default to empty strings here, not null as in most members.
        /// </summary>
        string ReplaceTokens(string data, string siteUrl = "", string siteId = "");
        string GetTypeOfContentType(string contentTypeName, string siteId = null);
        /// <summary>
        /// Uses the same selector dictionary and 1000-row default as GetItemsFromList but returns
        /// only an int.
        /// </summary>
        int GetCountFromList(string listName, Dictionary<string, string> selectors, bool useRootWeb = false, bool languageNeutralQuery = false, int rowLimit = 1000);
        bool SetUpContentType(string contentTypes);
        Dictionary<string, string> AddReplyToDiscussion(string listName, int discussionId, Dictionary<string, string> listData, string siteId = null);
        void CreateOrUpdateListWithContentTypeForWidget(ExportResponse widgetData, string siteId = "", WidgetPackageConfig config = null);
        /// <summary>
        /// This overload returns one permission for one item id, while the overload taking a list
        /// of ids returns a dictionary keyed by string.
        /// </summary>
        UserListItemPermission GetItemLevelPermissionForUser(string listName, string itemId, string siteId = null);
        ListItemPermissions GetListLevelPermissionGroups(string listName, string itemId, string siteId = null);
        UserListPermission GetListLevelPermissionForUser(string listName, string siteId = null, string userName = null, string siteUrl = "");
        Dictionary<string, UserListItemPermission> GetItemLevelPermissionForUser(string listName, List<string> itemIds, string siteId = null);
        ListItemPermissions GetItemLevelPermissions(string listName, string itemId, string siteId = null);
        /// <summary>
        /// Unlike its sibling permission readers, this one gives siteId no default.
        /// </summary>
        UserListItemPermission GetItemLevelEffectivePermissions(string listName, string itemId, string siteId);
        /// <summary>
        /// The three setters below and ResetItemLevelPermissionsToListInheritance share one
        /// signature shape: a list name, an item id, and optional site arguments. The setters also
        /// take a list of group names.
        /// </summary>
        void SetReadOnlyItemLevelPermission(string listName, string itemId, List<string> groups, string siteId = null, string siteUrl = null);
        void SetEditItemLevelPermission(string listName, string itemId, List<string> groups, string siteId = null, string siteUrl = null);
        void SetAdminItemLevelPermission(string listName, string itemId, List<string> groups, string siteId = null, string siteUrl = null);
        void ResetItemLevelPermissionsToListInheritance(string listName, string itemId, string siteId = null, string siteUrl = null);
        /// <summary>
        /// ctx defaults to null and siteId to an empty string.
        /// </summary>
        bool ListExists(string listTitle, ClientContext ctx = null, string siteId = "");
        /// <summary>
        /// acceptBlankId defaults to false and searchField to "Title". The Title-specific variant
        /// below has no searchField parameter.
        /// </summary>
        ListItem GetListItemByFieldValuesAsText(string id, string searchValue, List list, ClientContext ctx, bool acceptBlankId = false, string searchField = "Title");
        ListItem GetListItemByTitleFieldValuesAsText(string id, string title, List list, ClientContext ctx, bool acceptBlankId = false);
        void UpdateList(ListCreationInfo listInfo, string listTitle, string newListName, ClientContext ctx);
        /// <summary>
        /// Both overloads return the list's Guid and default rootSite to false. Only this one takes
        /// a caller-supplied ClientContext.
        /// </summary>
        Guid CreateOrUpdateList(ListCreationInfo listInfo, string listTitle, ClientContext ctx, bool rootSite = false);
        Guid CreateOrUpdateList(ListCreationInfo listInfo, string listTitle, bool rootSite = false);
        List GetListByTitle(string listTitle, ClientContext ctx = null);
        bool AssociateDefaultPersonaForListItem(string listTitle, string persona = null, string siteId=null);
        void CreateIndexForList(string listName, List<string> columnNames, string siteId= null);
        LibrarySettings LoadLibrarySettings(string listName, string siteId, bool getItemOpenSetting = true);
        Dictionary<string, object> GetFieldsValueForFile(string fileRelativeUrl, string siteUrl, string siteId);
        PermissionResponse DeterminePermissions(string docUrl, string siteId);
        void ProcessCheckinCheckoutFile(CheckinCheckoutRequest request);

        /// <summary>
        /// These four bulk calls identify the list by id string and the items by an array of id
        /// strings, with an optional useRootWeb flag.
        /// </summary>
        void DeleteListContentsByIdUsingListId(string listId, string[] listOfItemIds, bool useRootWeb = false);
        void CheckoutFilesByIdUsingListId(string listId, string[] listOfItemIds, bool useRootWeb = false);
        void DiscardCheckoutFilesByIdUsingListId(string listId, string[] listOfItemIds, bool useRootWeb = false);
        void CheckinFilesByIdUsingListId(string listId, string[] listOfItemIds, bool useRootWeb = false);
        /// <summary>
        /// Keeps the GetItemsFromList selector shape but adds a leading PageCacheManager and an
        /// optional list of SortOrder, which defaults to null.
        /// </summary>
        ListItemCollection GetPageItemsFromList(PageCacheManager pageCacheManager,Dictionary<string, string> selectors, List<string> columnNames, bool useRootWeb = false, bool languageNeutralQuery = false, int rowLimit = 1000, string siteUrl = null, List<SortOrder> listOrder = null);
        List<ImageRendition> GetSiteImageRendition();
        bool NeedAssetsProvision();
        /// <summary>
        /// Returns a bool and takes the site URL and a relative URL, not a list name.
        /// </summary>
        bool Checkout(string siteUrl, string relativeURL);
        List<object> GetRequiredFieldsForAllContentTypes(string listName, string siteId);
    }
}
