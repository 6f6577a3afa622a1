/*
 * Wraps SharePoint client object model calls for list work: adding, updating, counting and
 * deleting list items, checking files in and out, creating lists and site content types, linking
 * content types to lists, and reading or granting permissions. Nearly every public method opens
 * its own ClientContext, queues loads or changes, sends them with ExecuteQuery under a label
 * naming the method, and then disposes the context; GetListByTitle and ListExists can instead
 * reuse a context the caller passes in. Item writes go through GetList, GetItemsFromList or the
 * CreateFilterQuery overloads, and every written value passes through ScanVulnerability;
 * UpdateLanguageVariantColumns stamps the Ak columns after the item is saved. List creation runs
 * CreateListWithContentType, then AssociateContentTypeWithList, then
 * AddMultilingualColumnsToListUsingContentType, and each of these opens a fresh context, so the
 * list must already exist on the server before the later steps run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Linq;
using AutoMapper;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.Client.WorkflowServices;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Utilities;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.Online.SharePoint.TenantAdministration;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Common.Entities;
using Microsoft.SharePoint.Client.Search.Query;
using Microsoft.SharePoint.Client.UserProfiles;
using Nustache.Core;
using Expression = Zenlatro.Common.Entities.Query.Expressions.Expression;

namespace Zenlatro.Interchange.Services.Instructions
{
    /// <summary>
    /// The ListService to manage lists, list items, content types and permissions.
    /// </summary>
    public partial class ListService : BaseService, IListService
    {
        // Returns the URL for the Interchange/App Manager site
        public string GetAppManagerUrl(string siteUrl = null)
        {
            // Stays empty when no app instance matches, so callers get an empty string, never
            // null, and must check for it.
            string adminCentralSiteUrl = "";
            // An empty siteUrl uses the default context; otherwise a context is built for that
            // site. Either way ctx.Url becomes the start of the returned address.
            using (ClientContext ctx = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
            {
                Web web = GetRootWeb(ctx);
                // The root web's app instances are queried and fetched in one round trip; _apps is
                // only filled after the ExecuteQuery that follows.
                ClientObjectList<AppInstance> appCol = AppCatalog.GetAppInstances(ctx, web);
                IEnumerable<AppInstance> _apps = ctx.LoadQuery(appCol);
                ctx.ExecuteQuery("ListService.GetAppManagerUrl");
                AppInstance app;
                // A configured add-in title wins, and the first instance whose title contains it,
                // ignoring case, is taken. Without that setting the title must contain "zenlatro"
                // and also one of "appmanager", "interchange" or "app manager".
                if (!string.IsNullOrEmpty(AppSettings.SpProviderHostedAddInTitle))
                {
                    app = _apps.FirstOrDefault(x => x.Title.ToLower().IndexOf(AppSettings.SpProviderHostedAddInTitle.ToLower()) > -1);
                }
                else
                {
                    app = _apps.FirstOrDefault(x => x.Title.ToLower().IndexOf("zenlatro") > -1 && (x.Title.ToLower().IndexOf("appmanager") > -1 || x.Title.ToLower().IndexOf("interchange") > -1 || x.Title.ToLower().IndexOf("app manager") > -1));
                }
                if (app != null)
                {
                    // The triple braces print literal braces around the instance id. For an id g
                    // the result is ctx.Url followed by
                    // "/_layouts/15/appredirect.aspx?instance_id={g}".
                    adminCentralSiteUrl = string.Format("{0}/_layouts/15/appredirect.aspx?instance_id={{{1}}}", ctx.Url, app.Id);
                }
            }
            return adminCentralSiteUrl;
        }

        /// <summary>
        /// Adds the content to list.
        /// </summary>
        public string AddListContent(string listName, string selectorName, string selectorValue, Dictionary<string, string> columns, bool useRootWeb = false, bool languageNeutralQuery = false)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    // GetList has already run a query, so the list is loaded before the duplicate
                    // check.
                    List existingList = GetList(ctx, listName, useRootWeb);
                    if (existingList != null)
                    {
                        // Items matching selectorName = selectorValue are fetched first. A new
                        // item is added only when none match; any match ends in the
                        // InvalidOperationException further down, so this method never adds a
                        // second item with the same selector value.
                        ListItemCollection existingCol = GetItemsFromList(ctx, existingList, selectorName, selectorValue, columns, languageNeutralQuery);
                        if (existingCol.Count == 0)
                        {
                            // The list fields are loaded here because ScanVulnerability receives
                            // the field collection along with each column key and value before the
                            // value is assigned.
                            FieldCollection fields = existingList.Fields;
                            ctx.Load(fields);
                            ctx.ExecuteQuery("ListService.AddListContent");
                            ListItemCreationInformation listCreationInformation = new ListItemCreationInformation();
                            ListItem listItem = existingList.AddItem(listCreationInformation);
                            foreach (string key in columns.Keys)
                            {
                                listItem[key] = ScanVulnerability(columns[key], key, fields);
                            }
                            listItem.Update();
                            // The server assigns the new item's Id only on this ExecuteQuery, so
                            // itemId must be read after it; the Id is returned as text, for
                            // example "42".
                            ctx.ExecuteQuery("ListService.AddListContent(2)");
                            string itemId = listItem.Id.ToString();

                            // UpdateLanguageVariantColumns copies listItem.Id into AkId, so it
                            // needs the saved item. A language neutral query skips the Ak columns
                            // entirely.
                            if (!languageNeutralQuery)
                            {
                                UpdateLanguageVariantColumns(listName, ctx, listItem);
                            }

                            return itemId;
                        }
                        else
                        {
                            throw new InvalidOperationException("Item " + selectorName + " =" + selectorValue + " already exists in List " + listName);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("List " + listName + " does not exist");
                    }
                }
            }
            catch (Exception objException)
            {
                // Both InvalidOperationExceptions above also pass through here, so they are logged
                // before being rethrown unchanged to the caller.
                TraceEvents.Log.Error("Error Adding to List " + listName, objException);
                throw;
            }
        }

        // add multiple row data to list
        public void AddMiltipleListContent(string listName, CamlQueryCriteria camlQueryCriteria, List<Dictionary<string, string>> dataRows, List<string> columns, bool useRootWeb = false)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    // The list name is set on the criteria before ValidateLanguage, which receives
                    // both the criteria and that same name.
                    camlQueryCriteria.ListName = listName;
                    ValidateLanguage(camlQueryCriteria, camlQueryCriteria.ListName);
                    List existingList = GetList(ctx, listName, useRootWeb);
                    if (existingList != null)
                    {
                        // If any existing item matches the criteria, no row from dataRows is added
                        // at all and the method throws.
                        ListItemCollection existingCol = GetItemsFromList(ctx, existingList, camlQueryCriteria, columns);
                        if (existingCol.Count == 0)
                        {
                            FieldCollection fields = existingList.Fields;
                            ctx.Load(fields);
                            ctx.ExecuteQuery("ListService.AddMiltipleListContent");
                            // Each row is saved in its own round trip, so an error part way
                            // through leaves the earlier rows in the list. Each row also gets the
                            // Ak language columns; this method has no language neutral option.
                            foreach (Dictionary<string, string> dataRow in dataRows)
                            {
                                ListItemCreationInformation listCreationInformation = new ListItemCreationInformation();
                                ListItem listItem = existingList.AddItem(listCreationInformation);
                                foreach (string key in dataRow.Keys)
                                {
                                    listItem[key] = ScanVulnerability(dataRow[key], key, fields);
                                }
                                listItem.Update();
                                ctx.ExecuteQuery("ListService.AddMiltipleListContent(2)");
                                UpdateLanguageVariantColumns(listName, ctx, listItem);
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("List Item already exists in List " + listName);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("List " + listName + " does not exist");
                    }
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("Error Adding to List " + listName, ex);
                throw;
            }
        }

        // Load the library settings
        public LibrarySettings LoadLibrarySettings(string listName, string siteId, bool getItemOpenSetting = true)
        {
            LibrarySettings libSetting = new LibrarySettings();

            using (ClientContext ctx = GetClientContext())
            {
                // An empty siteId reads the library from the current web; otherwise the web with
                // that id is used.
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                var list = web.Lists.GetByTitle(listName);
                ctx.Load(list);
                // DefaultItemOpenUseListSetting is only requested when asked for. When it is not
                // loaded, the result field is set to false below instead of being read from the
                // list.
                if (getItemOpenSetting)
                {
                    ctx.Load(list,
                        x => x.EnableVersioning,
                        x => x.EnableMinorVersions,
                        x => x.ForceCheckout,
                        x => x.Id,
                        x => x.DefaultItemOpenUseListSetting);
                }
                else
                {
                    ctx.Load(list,
                        x => x.EnableVersioning,
                        x => x.EnableMinorVersions,
                        x => x.ForceCheckout,
                        x => x.Id);
                }
                ctx.Load(list.RootFolder, x => x.ServerRelativeUrl, x => x.Name);
                ctx.ExecuteQuery("ListService.LoadLibrarySettings");
                libSetting.RootFolder = list.RootFolder.Name;
                libSetting.RootFolderServerRelativeUrl = list.RootFolder.ServerRelativeUrl;
                libSetting.DefaultItemOpenUseListSetting = getItemOpenSetting ? list.DefaultItemOpenUseListSetting : false;
                libSetting.EnableVersioning = list.EnableVersioning;
                libSetting.EnableMinorVersions = list.EnableMinorVersions;
                libSetting.ForceCheckout = list.ForceCheckout;
                // Versioning with minor versions gives "minor", versioning alone gives "major",
                // and no versioning gives "no" whatever the minor flag says. For example
                // EnableVersioning true and EnableMinorVersions false yields "major".
                libSetting.EnableMinorCheckIn = ((libSetting.EnableVersioning && libSetting.EnableMinorVersions) ? "minor" : (libSetting.EnableVersioning ? "major" : "no"));
                libSetting.WebServerUrl = web.ServerRelativeUrl;
            }
            return libSetting;
        }

        /// <summary>
        /// Adds the content to list.
        /// </summary>
        /// <param name="selectors"></param>
        public string AddListContent(string listName, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool useRootWeb = false, bool languageNeutralQuery = false)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    List existingList = GetList(ctx, listName, useRootWeb);
                    if (existingList != null)
                    {
                        // The duplicate check passes the whole selectors dictionary to
                        // GetItemsFromList; any item returned stops the add with an
                        // InvalidOperationException.
                        ListItemCollection existingCol = GetItemsFromList(ctx, existingList, selectors, columns, languageNeutralQuery);
                        if (existingCol.Count == 0)
                        {
                            FieldCollection fields = existingList.Fields;
                            ctx.Load(fields);
                            ctx.ExecuteQuery("ListService.AddListContent(2)");
                            ListItemCreationInformation listCreationInformation = new ListItemCreationInformation();
                            ListItem listItem = existingList.AddItem(listCreationInformation);
                            foreach (string key in columns.Keys)
                            {
                                listItem[key] = ScanVulnerability(columns[key], key, fields);
                            }
                            listItem.Update();
                            // The server assigns the new item's Id on this call, so itemId is read
                            // only afterwards and returned as a string.
                            ctx.ExecuteQuery("ListService.AddListContent(3)");
                            string itemId = listItem.Id.ToString();
                            if (!languageNeutralQuery)
                            {
                                UpdateLanguageVariantColumns(listName, ctx, listItem);
                            }
                            return itemId;
                        }
                        else
                        {
                            throw new InvalidOperationException("List Item already exists in List " + listName);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("List " + listName + " does not exist");
                    }
                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Adding to List " + listName, objException);
                throw;
            }
        }
        /**
        * Method is used to create Create filter Query
        *
        * @param selectorsList Value to create query
        * @param includeColumnNames columns to filter
        * @return CamlQueryCriteria
        */
        public CamlQueryCriteria CreateFilterQuery(List<Dictionary<string, string>> selectorsList, List<string> includeColumnNames)
        {
            // Builds one filter for many selector sets. Each dictionary becomes an AND of equality
            // tests on its keys that appear in includeColumnNames, and the dictionaries are joined
            // with OR.
            CamlQueryCriteria camlQueryCriteria = new CamlQueryCriteria();
            Expression filterExpression = null;
            if (selectorsList != null)
            {
                foreach (Dictionary<string, string> selectors in selectorsList)
                {
                    List<Expression> filterList = new List<Expression>();
                    foreach (string seletorKey in selectors.Keys)
                    {
                        // Keys not listed in includeColumnNames are dropped, so includeColumnNames
                        // must be non-null whenever selectorsList is given.
                        if (includeColumnNames.Contains(seletorKey))
                        {
                            filterList.Add(new StringPropertyExpression(seletorKey).EqualTo(selectors[seletorKey].Trim()));
                        }
                    }
                    // Example: [{A:"1", B:" 2"}, {A:"3"}] with includes [A, B] gives (A = "1" AND
                    // B = "2") OR (A = "3"); the value " 2" is trimmed first. The first dictionary
                    // starts the expression and each later one is ORed onto it.
                    filterExpression = filterExpression != null ? filterExpression.Or(Expression.And(filterList)) : Expression.And(filterList);
                }
            }
            // A null selectorsList leaves the filter null.
            camlQueryCriteria.Filter = filterExpression;
            return camlQueryCriteria;
        }

        /// <summary>
        /// To update the Content in a list with given parameter
        /// </summary>
        public void UpdateListContent(string listName, string selectorName, string selectorValue, Dictionary<string, string> columns, bool useRootWeb = false, bool languageNeutralQuery = false)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    List existingList = GetList(ctx, listName, useRootWeb);
                    // Every item matching the selector is updated, not only the first. When none
                    // match, the loop does nothing and the second ExecuteQuery sends no item
                    // changes and raises no error.
                    ListItemCollection existingCol = GetItemsFromList(ctx, existingList, selectorName, selectorValue, columns, languageNeutralQuery);
                    FieldCollection fields = existingList.Fields;
                    ctx.Load(fields);
                    // Fields are loaded before the loop because ScanVulnerability takes them for
                    // every column of every item.
                    ctx.ExecuteQuery("ListService.UpdateListContent");
                    foreach (ListItem item in existingCol)
                    {
                        foreach (string key in columns.Keys)
                        {
                            item[key] = ScanVulnerability(columns[key], key, fields);
                        }
                        item.Update();
                    }
                    // All item updates queued in the loop go to the server in this one batch.
                    ctx.ExecuteQuery("ListService.UpdateListContent(2)");
                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Updating List " + listName, objException);
                throw;
            }
        }
        /// <summary>
		/// To update the Content in a list with given parameter
		/// </summary>		
		public void UpdateListContent(string listName, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool useRootWeb = false, bool languageNeutralQuery = false)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    List existingList = GetList(ctx, listName, useRootWeb);
                    // Here the fields are fetched before the item query, the reverse of the
                    // single-selector overload; both have them ready before any value is written.
                    FieldCollection fields = existingList.Fields;
                    ctx.Load(fields);
                    ctx.ExecuteQuery("ListService.UpdateListContent(3)");
                    
                    ListItemCollection existingCol = GetItemsFromList(ctx, existingList, selectors, columns, languageNeutralQuery);
                    foreach (ListItem item in existingCol)
                    {

                        foreach (string key in columns.Keys)
                        {
                            item[key] = ScanVulnerability(columns[key], key, fields);
                        }
                        item.Update();
                    }
                    // All updates queued for the matching items are sent together in this one
                    // batch.
                    ctx.ExecuteQuery("ListService.UpdateListContent(4)");
                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Updating List " + listName, objException);
                throw;
            }
        }

        /// <summary>
        /// Method is used to Delete the content from the List
        /// </summary>
        /// <param name="listName">List name</param>
        /// <param name="selectorName">Item name</param>
        /// <param name="selectorValue">Item value</param>
        public void DeleteListContent(string listName, string selectorName, string selectorValue, bool useRootWeb = false)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    List existingList = GetList(ctx, listName, useRootWeb);
                    // The single selector is wrapped in a one-entry dictionary so both overloads
                    // share DeleteItemsFromList.
                    DeleteItemsFromList(ctx, existingList, new Dictionary<string, string>() { { selectorName, selectorValue } });

                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Deleting List " + listName, objException);
                throw;
            }
        }

        /// <summary>
        /// to delete multiple items from list
        /// </summary>
        public void DeleteListContent(string listName, Dictionary<string, string> selectors, bool useRootWeb = false)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    List existingList = GetList(ctx, listName, useRootWeb);
                    DeleteItemsFromList(ctx, existingList, selectors);
                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Deleting List " + listName, objException);
                throw;
            }
        }

        /// <summary>
        /// Method is used to Delete the content from the List using the ListId
        /// </summary>
        /// <param name="listId">List Id</param>
        /// <param name="listOfItemIds">Item Ids</param>
        public void DeleteListContentsByIdUsingListId(string listId, string[] listOfItemIds, bool useRootWeb = false)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx);
                    // Guid.Parse throws FormatException for a listId that is not a GUID; the catch
                    // below logs it and rethrows.
                    List list = web.GetListById(System.Guid.Parse(listId));
                    ctx.Load(list);
                    ctx.ExecuteQuery("ListService.DeleteListContentsByIdUsingListId (1)");
                    
                    foreach (string itemId in listOfItemIds)
                    {
                        ListItem item = list.GetItemById(itemId);
                        // Recycle sends the item to the recycle bin instead of deleting it for
                        // good. The recycle calls are only queued here and go to the server
                        // together with list.Update in the next ExecuteQuery.
                        item.Recycle();
                    }
                    list.Update();
                    ctx.ExecuteQuery("ListService.DeleteListContentsByIdUsingListId (2)");

                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Deleting Items ", objException);
                throw;
            }
        }

        /// <summary>
        /// Method is used to CheckOut the File from the Library using the ListId
        /// </summary>
        /// <param name="listId">List Id</param>
        /// <param name="listOfItemIds">File collections</param>
        public void CheckoutFilesByIdUsingListId(string listId, string[] listOfItemIds, bool useRootWeb = false)
        {

            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx);

                    List list = web.GetListById(System.Guid.Parse(listId));
                    ctx.Load(list);
                    ctx.ExecuteQuery("ListService.CheckoutFilesByIdUsingListId (1)");

                    // Check-outs for every id are queued and sent in one ExecuteQuery after the
                    // loop; an empty id array sends an empty batch.
                    foreach (string itemId in listOfItemIds)
                    {
                        var item = list.GetItemById(itemId);
                        var file = item.File;
                        file.CheckOut();
                        ctx.Load(file);

                    }


                    ctx.ExecuteQuery("ListService.CheckoutFilesByIdUsingListId (2)");

                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Checking out Items ", objException);
                throw;
            }
        }

        /// <summary>
        /// Undoes the check-out of the file behind each given item id, in the same steps as
        /// CheckoutFilesByIdUsingListId: the list is loaded first, then every UndoCheckOut is
        /// queued and sent in one batch, and failures are logged and rethrown.
        /// </summary>
        public void DiscardCheckoutFilesByIdUsingListId(string listId, string[] listOfItemIds, bool useRootWeb = false)
        {

            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx);

                    List list = web.GetListById(System.Guid.Parse(listId));
                    ctx.Load(list);
                    ctx.ExecuteQuery("ListService.DiscardCheckoutFilesByIdUsingListId (1)");

                    foreach (string itemId in listOfItemIds)
                    {

                        var item = list.GetItemById(itemId);
                        var file = item.File;
                        file.UndoCheckOut();
                        ctx.Load(file);

                    }

                    ctx.ExecuteQuery("ListService.DiscardCheckoutFilesByIdUsingListId (2)");
                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Discarding CheckOut Items ", objException);
                throw;
            }
        }

        /// <summary>
        /// Method is used to CheckIn the File from the Library using the ListId
        /// </summary>
        /// <param name="listId">List Id</param>
        /// <param name="listOfItemIds">File collections</param>
        public void CheckinFilesByIdUsingListId(string listId, string[] listOfItemIds, bool useRootWeb = false)
        {

            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx);

                    List list = web.GetListById(System.Guid.Parse(listId));
                    ctx.Load(list);
                    ctx.ExecuteQuery("ListService.CheckinFilesByIdUsingListId (1)");
                    
                    foreach (string itemId in listOfItemIds)
                    {
                        var item = list.GetItemById(itemId);
                        var file = item.File;
                        // Every file is checked in as a major version with the same fixed comment;
                        // all check-ins go out in one batch after the loop.
                        file.CheckIn("Checked in using ECMA script", CheckinType.MajorCheckIn);
                        ctx.Load(file);
                    }
                    ctx.ExecuteQuery("ListService.CheckinFilesByIdUsingListId (2)");
                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Check-in Items ", objException);
                throw;
            }
        }

        /// <summary>
        /// Method is used to Get List object by Title
        /// </summary>
        /// <param name="listTitle">List Title</param>
        /// <param name="ClientContext">Client Context</param>
        /// <returns>List</returns>
        public List GetListByTitle(string listTitle, ClientContext ctx = null)
        {
            List resultList = null;
            // A ClientContext passed in is left open for the caller; only a context created here
            // is disposed.
            using (ctx == null ? (ctx = GetClientContext()) : null)
            {
                // GetWeb is used, so the title is looked up on the current web, whereas ListExists
                // uses the root web when no siteId is given.
                Web currentWeb = GetWeb(ctx);
                ListCollection listCollection = currentWeb.Lists;
                // The Where filter is sent with the query, so only lists with a matching Title
                // come back; FirstOrDefault gives null when none match.
                IEnumerable<List> results = currentWeb.Context.LoadQuery(listCollection.Where(list => list.Title == listTitle));
                currentWeb.Context.ExecuteQuery("ListService.GetListByTitle");
                resultList = results.FirstOrDefault();
            }
            return resultList;
        }

        /// <summary>
        /// Return true if the list exists
        /// </summary>
        /// <param name="listTitle">List Title</param>
        /// <param name="siteId">siteId to be used for pointing to proper web</param>
        /// <returns>Return true if the list exists</returns>
        public bool ListExists(string listTitle, ClientContext ctx = null, string siteId = "")
        {
            bool retVal = false;
            // A ClientContext passed in is left open for the caller; only a context created here
            // is disposed.
            using (ctx == null ? (ctx = GetClientContext()) : null)
            {
                // An empty siteId checks the root web, not the current web.
                var web = string.IsNullOrEmpty(siteId) ? GetRootWeb(ctx) : GetWebById(ctx, siteId);
                ListCollection listCollection = web.Lists;
                IEnumerable<List> results = web.Context.LoadQuery(listCollection.Where(list => list.Title == listTitle));
                web.Context.ExecuteQuery("ListService.ListExists");
                var list = results.FirstOrDefault();
                if (list != null)
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Method to determine whether file is exist or not
        /// </summary>
        /// <param name="serverRelativeUrl">Site Relative Url of File</param>
        /// <param name="siteCollectionUrl">Site Collection Url</param>
        /// <returns>Return true if file exists.</returns>
        public bool IsFileExists(string serverRelativeUrl, string siteCollectionUrl = null)
        {
            bool fileExists;

            try
            {
                using (ClientContext ctx = string.IsNullOrEmpty(siteCollectionUrl) ? GetClientContext() : CreateClientContext(siteCollectionUrl))
                {
                    Web rootWeb= GetRootWeb(ctx);
                    // The site URL without its trailing slash is joined to the trimmed path, and
                    // AbsolutePath keeps only the path part. For ctx.Url ending in "/sites/a/" and
                    // the path "/Docs/f.txt" the file looked up is "/sites/a/Docs/f.txt".
                    Uri dataUri = new Uri(ctx.Url.TrimEnd('/') + serverRelativeUrl.Trim());
                    File file = rootWeb.GetFileByServerRelativeUrl(dataUri.AbsolutePath);
                    // Loading a missing file makes ExecuteQuery throw ServerException, which the
                    // catch turns into false; exceptions of any other type are not caught and
                    // reach the caller.
                    ctx.Load(file);
                    ctx.ExecuteQuery("ListService.IsFileExists");
                    fileExists = true;
                }
            }
            catch (ServerException)
            {
                fileExists = false;
            }

            return fileExists;
        }

        /// <summary>
        /// Method to Create List instructions
        /// </summary>
        /// <param name="listInfo">
        /// List information.
        /// </param>
        /// <param name="listTitle">
        /// Title of the list or the document library.
        /// </param>
        /// <param name="rootSite">
        /// Flag to denote if new list is to be created at the root or current site.
        /// </param>
        public Guid CreateOrUpdateList(ListCreationInfo listInfo, string listTitle, bool rootSite = false)
        {
            using (ClientContext ctx = GetClientContext())
            {
                // The overload works inside this context, and the context is disposed only after
                // that overload returns its Guid.
                return CreateOrUpdateList(listInfo, listTitle, ctx, rootSite);
            }
        }

        /// <summary>
        /// Get Content Types for a particular list
        /// </summary>
        /// <param name="listName"></param>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetListContentTypes(string listName, string siteId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                Dictionary<string, string> contentTypes = new Dictionary<string, string>();
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                // The Web extension GetListByTitle is called here, so the list is read from the
                // web that siteId chose.
                List templateList = web.GetListByTitle(listName);
                ctx.Load(templateList.ContentTypes);
                ctx.ExecuteQuery("ListService.GetListContentTypes");
                ContentTypeCollection templateListContentTypes = templateList.ContentTypes;
                foreach (var item in templateListContentTypes)
                {
                    // Keys are content type names and values their id strings; Dictionary.Add
                    // throws ArgumentException if two content types share a name.
                    contentTypes.Add(item.Name, item.Id.ToString());
                }
                return contentTypes;
            }
        }

        /// <summary>
        /// Build Content Type for a Site.
        /// </summary>
        public bool BuildContentType(XmlNode node, string siteId = null)
        {
            string contentTypeId = "";
            // Name is read outside the try, so the node must carry a Name attribute; without one
            // the exception reaches the caller instead of setting the result.
            string contentTypeName = node.Attributes["Name"].Value;
            bool taskCompleted = true;

            using (ClientContext clientContext = GetClientContext())
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(clientContext) : GetWebById(clientContext, siteId);

                try
                {
                    ContentTypeCreationInformation targetCT = new ContentTypeCreationInformation();
                    string id = "";
                    if (node.Attributes["Name"] != null)
                    {
                        targetCT.Name = contentTypeName;
                        if (node.Attributes["ID"] != null)
                        {
                            id = node.Attributes["ID"].Value;
                            // An ID attribute fixes the new content type's id and is kept in
                            // contentTypeId.
                            targetCT.Id = id;
                            contentTypeId = id;
                        }
                        // Content types are created and looked up on the site's root web, whatever
                        // web siteId chose.
                        Web rootWeb = clientContext.Site.RootWeb;
                        ContentType targetCTcreated = null;
                        // A missing type is created under the parent named by ParentName when the
                        // root web has a type of that name; otherwise no parent is set. An
                        // existing type is reused, and its fields are still synced below.
                        if (!rootWeb.ContentTypeExistsByName(contentTypeName, false))
                        {
                            if (node.Attributes["ParentName"] != null)
                            {
                                string parentContentTypeName = node.Attributes["ParentName"].Value;
                                ContentTypeCollection allContentTypes = rootWeb.ContentTypes;
                                clientContext.Load(allContentTypes);

                                clientContext.ExecuteQuery("ListService.BuildContentType");
                                ContentType parentCT = allContentTypes.FirstOrDefault(ct => ct.Name == parentContentTypeName);
                                if (parentCT != null)
                                {
                                    targetCT.ParentContentType = parentCT;
                                }
                            }
                            if (node.Attributes["Group"] != null) targetCT.Group = node.Attributes["Group"].Value;
                            targetCTcreated = rootWeb.ContentTypes.Add(targetCT);
                            clientContext.ExecuteQuery("ListService.BuildContentType(2)");
                        }
                        else
                        {
                            ContentTypeCollection ctCol = rootWeb.ContentTypes;
                            clientContext.Load(ctCol);
                            clientContext.ExecuteQuery("ListService.BuildContentType(3)");
                            targetCTcreated = ctCol.FirstOrDefault(ct => ct.Name == contentTypeName);
                        }
                        // Root web fields and the content type's fields are loaded so the loops
                        // below can search them by InternalName without more round trips.
                        clientContext.Load(rootWeb);
                        clientContext.Load(rootWeb.Fields);
                        clientContext.ExecuteQuery("ListService.BuildContentType(4)");
                        clientContext.Load(targetCTcreated.Fields);
                        clientContext.ExecuteQuery("ListService.BuildContentType(5)");
                        // The child elements of each FieldRefs element are field definitions;
                        // children without attributes, such as text nodes, are skipped.
                        XmlNodeList fieldRefs = node.SelectNodes("FieldRefs");

                        foreach (XmlNode fieldRef in fieldRefs.Cast<XmlNode>())
                        {
                            foreach (XmlNode subNode in fieldRef.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                            {
                                string fieldXml = subNode.OuterXml;
                                string internalName = "";

                                if (subNode.Attributes["Name"] != null)
                                {
                                    internalName = subNode.Attributes["Name"].Value;
                                }

                                #region Associates fields with the content type. Create a new field or update existing one in the case the field already exists

                                Field field = null;
                                bool fieldExistsForContentType = false;
                                // A site field whose InternalName equals the Name attribute,
                                // compared case-sensitively, is reused; fieldExistsForContentType
                                // marks that it was found among the root web's fields.
                                for (int siteFieldCounter = 0; siteFieldCounter < rootWeb.Fields.Count; siteFieldCounter++)
                                {
                                    if (rootWeb.Fields[siteFieldCounter].InternalName.Equals(internalName))
                                    {
                                        field = rootWeb.Fields[siteFieldCounter];
                                        fieldExistsForContentType = true;
                                        break;
                                    }
                                }

                                if (!fieldExistsForContentType)
                                {
                                    // For a new field the Version attribute is removed before the
                                    // XML goes to AddFieldAsXml, and the field collection is
                                    // reloaded so later child nodes can find the new field by
                                    // name.
                                    subNode.Attributes.Remove(subNode.Attributes["Version"]);
                                    fieldXml = subNode.OuterXml;
                                    field = rootWeb.Fields.AddFieldAsXml(fieldXml, true, AddFieldOptions.AddFieldToDefaultView);
                                    clientContext.Load(rootWeb.Fields);
                                    clientContext.ExecuteQuery("ListService.BuildContentType(6)");
                                }

                                // Only a reused field named Expires, in any case, is switched to
                                // show date and time; its update is queued and sent with a later
                                // ExecuteQuery.
                                if (fieldExistsForContentType && field.InternalName.Equals("Expires", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    FieldDateTime fieldDateTime = clientContext.CastTo<FieldDateTime>(field);
                                    fieldDateTime.DisplayFormat = DateTimeFieldFormatType.DateTime;
                                    field.Update();
                                }

                                bool fieldExitsOnContentType = false;

                                for (int ctFieldCounter = 0; ctFieldCounter < targetCTcreated.Fields.Count; ctFieldCounter++)
                                {
                                    if (targetCTcreated.Fields[ctFieldCounter].InternalName.Equals(internalName))
                                    {
                                        fieldExitsOnContentType = true;
                                        break;
                                    }
                                }

                                if (!fieldExitsOnContentType)
                                {
                                    // A field link is added only when the content type lacks the
                                    // field, and Update(true) also pushes the change down to
                                    // content types that inherit from it.
                                    targetCTcreated.FieldLinks.Add(new FieldLinkCreationInformation { Field = field });
                                    targetCTcreated.Update(true);
                                    clientContext.Load(targetCTcreated.Fields);
                                    clientContext.ExecuteQuery("ListService.BuildContentType(7)");
                                }
                                #endregion
                            }
                            // Sends any change still queued for this FieldRefs element, such as
                            // the Expires display format update.
                            clientContext.ExecuteQuery("ListService.BuildContentType(8)");
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex);
                    // A failure gives false, except when the message contains that exact text;
                    // then the run still counts as completed.
                    taskCompleted = ex.Message.Contains("The local device name is already in use");
                }
                return taskCompleted;
            }
        }

        // Method to create a new list with content type stamped to it.
        public bool CreateListWithContentType(string listName, string contentTypeName, string siteId = null, WidgetPackageConfig packageConfig = null, bool isDefaultContentType = true, string siteUrl = null, bool createMLEnabledList = true)
        {
            bool taskCompeted = false;
            // A blank listName or contentTypeName returns false with no server call and no
            // exception.
            if (!string.IsNullOrWhiteSpace(listName) && !string.IsNullOrWhiteSpace(contentTypeName))
            {
                try
                {
                    // An app-only context is used when UseApplicationContext is true, otherwise
                    // the user context.
                    using (ClientContext clientContext = UserServiceInstance.UseApplicationContext() ? GetAppOnlyClientContext("") : GetClientContext())
                    {
                        Web web = string.IsNullOrEmpty(siteId) ? GetWeb(clientContext) : GetWebById(clientContext, siteId);
                        Web rootWeb = GetRootWeb(clientContext);
                        // The existence check runs on the web chosen above, where the list is
                        // created.
                        bool listExists = web.ListExists(listName);
                        if (!listExists)
                        {
                            // The content type's display form template name from
                            // GetTypeOfContentType chooses the template through
                            // DetermineListTemplateType; null becomes an empty string, which gives
                            // template 100.
                            string typeOfContentType = GetTypeOfContentType(contentTypeName);
                            ListCreationInformation listCreationInformation = new ListCreationInformation
                            {
                                Title = listName,
                                TemplateType = DetermineListTemplateType(contentTypeName, typeOfContentType ?? string.Empty),
                            };
                            List newlyCreatedList = web.Lists.Add(listCreationInformation);
                            newlyCreatedList.Description = listName;

                            var apCtx = ObjectFactory.GetContext(false);

                            // set default versioning to true
                            // to have the items has a status of pending when allowed
                            if (!Zenlatro.Interchange.Core.Utilities.ViewHelperUtility.IsListLanguageNeutral(listName) &&
                                Zenlatro.Interchange.Core.Utilities.ViewHelperUtility.SiteNotUpgradedFrom48NonML())
                            {
                                newlyCreatedList.EnableVersioning = true;
                                newlyCreatedList.EnableModeration = true;
                            }

                            newlyCreatedList.EnableAttachments = false;

                            // With a packageConfig, attachments follow its EnableAttacments flag,
                            // and with ListSettings set, versioning and approval come from it even
                            // when the defaults above turned them on.
                            if (packageConfig != null)
                            {
                                if (packageConfig.ListSettings != null)
                                {
                                    newlyCreatedList.EnableVersioning = packageConfig.ListSettings.EnableVersioning;
                                    newlyCreatedList.EnableModeration = packageConfig.ListSettings.EnableApproval;
                                }
                                newlyCreatedList.EnableAttachments = packageConfig.EnableAttacments;
                            }

                            newlyCreatedList.Update();
                            clientContext.Load(web, x => x.ServerRelativeUrl);
                            clientContext.Load(rootWeb, x => x.Url);
                            clientContext.Load(newlyCreatedList);

                            // The list has to exist on the server before
                            // AssociateContentTypeWithList runs, because that method opens a new
                            // context and throws when ListExists finds no list.
                            clientContext.ExecuteQuery("ListService.CreateListWithContentType");
                            taskCompeted = AssociateContentTypeWithList(listName, contentTypeName, siteId, isDefaultContentType);
                            if (createMLEnabledList)
                            {
                                TraceEvents.Log.Info("Existing siteUrl " + siteUrl);
                                if (!string.IsNullOrWhiteSpace(siteUrl))
                                {
                                    // A siteUrl containing the root web URL is narrowed to that
                                    // root URL before the multilingual step; the log line prints
                                    // the root URL in both cases.
                                    siteUrl = siteUrl.Contains(rootWeb.Url) ? rootWeb.Url : siteUrl;
                                    TraceEvents.Log.Info("Updated siteUrl " + rootWeb.Url);
                                }
                                // The result is true only when both the association and the
                                // multilingual step return true.
                                taskCompeted &= AddMultilingualColumnsToListUsingContentType(listName, siteId, siteUrl, web.ServerRelativeUrl);
                            }
                        }
                        else
                        {
                            // Thrown inside the try so the catch can recognise it by its message
                            // and rethrow it without wrapping.
                            throw new Exception("List " + listName + " already exists.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex);
                    if (ex.Message.Equals("List " + listName + " already exists.", StringComparison.InvariantCultureIgnoreCase))
                    {
                        throw ex;
                    }
                    // Other failures are wrapped with the list and content type names, and the
                    // original is kept as InnerException.
                    throw new Exception("Error creating list " + listName + " with content type " + contentTypeName + ".", ex);
                }
            }
            return taskCompeted;
        }

        /// <summary>
        /// Method to associate content type in list.
        /// </summary>
        /// <param name="listName">
        /// List Name.
        /// </param>
        /// <param name="contentTypeName">
        /// Content Type Name
        /// </param>
        /// <param name="siteId">
        /// Site id of the web holding the list.
        /// </param>
        /// <param name="makeDefault">
        /// If passed true then CT would be the default CT on item addition.
        /// </param>
        /// <returns>
        /// true if success/false if fails.
        /// </returns>
        public bool AssociateContentTypeWithList(string listName, string contentTypeName, string siteId, bool makeDefault = true)
        {
            bool isSuccess = false;
            bool contentTypeExists = false;
            // A blank contentTypeName returns true without touching the server.
            if (!string.IsNullOrWhiteSpace(contentTypeName))
            {
                try
                {
                    if (string.IsNullOrEmpty(siteId))
                    {
                        // siteId is in the piped form that GetWebIdFromPipedFormat turns into the
                        // web id used for both the existence check and OpenWebById.
                        siteId = Zenlatro.Interchange.Core.Utilities.CoreUtility.GetCurrentSiteId(false);
                    }

                    using (ClientContext clientContext = UserServiceInstance.UseApplicationContext() ? GetAppOnlyClientContext("") : GetClientContext())
                    {
                        Web rootWeb = GetRootWeb(clientContext);
                        // Passing clientContext makes ListExists reuse it without disposing it.
                        bool listExists = ListExists(listName, clientContext, Zenlatro.Interchange.Core.Utilities.CoreUtility.GetWebIdFromPipedFormat(siteId));
                        if (!listExists)
                        {
                            throw new Exception("List " + listName + " does not exist.");
                        }

                        Web web = clientContext.Site.OpenWebById(new Guid(Zenlatro.Interchange.Core.Utilities.CoreUtility.GetWebIdFromPipedFormat(siteId)));
                        List targetList = web.Lists.GetByTitle(listName);
                        // listContentTypes belongs to the same list, reached through a second
                        // GetByTitle call.
                        ContentTypeCollection listContentTypes = web.Lists.GetByTitle(listName).ContentTypes;

                        clientContext.Load(web);
                        clientContext.Load(targetList);
                        clientContext.Load(listContentTypes);
                        clientContext.Load(rootWeb.ContentTypes);
                        clientContext.ExecuteQuery("ListService.AssociateContentTypeWithList");


                        // Names are compared ignoring case, so "news" on the list counts as
                        // "News".
                        foreach (ContentType contentType in listContentTypes)
                        {
                            if (contentTypeName.Equals(contentType.Name, StringComparison.InvariantCultureIgnoreCase))
                            {
                                contentTypeExists = true;
                                break;
                            }
                        }

                        // The type must exist among the root web's content types; if it does not,
                        // the list is left unchanged and the method still returns true.
                        ContentType targetContentType = rootWeb.ContentTypes.FirstOrDefault(hd => hd.Name.Equals(contentTypeName, StringComparison.InvariantCultureIgnoreCase));
                        if (targetContentType != null)
                        {
                            if (!contentTypeExists)
                            {
                                // Content types are switched on for the list before the existing
                                // type is added to it.
                                targetList.ContentTypesEnabled = true;
                                targetList.ContentTypes.AddExistingContentType(targetContentType);
                                targetList.Update();
                                clientContext.ExecuteQuery("ListService.AssociateContentTypeWithList(2)");
                            }
                            // Reloading picks up a type added just above, so SetDefaultContentType
                            // can move it to the front.
                            clientContext.Load(listContentTypes);
                            clientContext.ExecuteQuery("ListService.AssociateContentTypeWithList(3)");
                            if (makeDefault)
                            {
                                SetDefaultContentType(targetList, contentTypeName, clientContext, listContentTypes);
                            }
                        }
                        // Reached on every path that throws no exception, so the method returns
                        // true whenever it returns; failures surface as exceptions, not as false.
                        isSuccess = true;
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex);
                    throw new Exception("Error associating content type " + contentTypeName + " with list " + listName + ".", ex);
                }
            }
            else
            {
                isSuccess = true;
            }
            return isSuccess;
        }

        public void UpdateListsPermissions(List<String> listNames, string siteId = null)
        {
            // Permission changes use an app-only context, while GetVisitorGroup reads the group
            // through its own user context; only that lookup uses siteId, and GetList here is
            // called without it.
            using (var clientContext = GetAppOnlyClientContext(""))
            {
                MappingGroup visitorGroup = GetVisitorGroup(siteId);

                if (visitorGroup != null)
                {
                    for (int i = 0; i < listNames.Count; i++)
                    {
                        var list = GetList(clientContext, listNames[i]);
                        if (list != null)
                        {
                            // BreakRoleInheritance(true, true) copies the inherited role
                            // assignments and clears unique permissions below the list; then
                            // Contributor is granted to the visitor group by its title.
                            list.BreakRoleInheritance(true, true);
                            list.AddPermissionLevelToGroup(visitorGroup.Title, RoleType.Contributor, false);
                            // One round trip per list, so a failure stops the loop with the
                            // earlier lists already changed.
                            clientContext.ExecuteQuery("ListService.UpdateListsPermissions");
                        }
                    }
                }
                else
                {
                    TraceEvents.Log.Info("Visitor group not found");
                }
            }
        }

        public void EveryOneHasContributePermission(List<String> listNames, string siteId = null)
        {
            // Same steps as UpdateListsPermissions, but in the user context and granting
            // Contributor to the user from GetEveryoneUser by login name.
            var clientContext = GetClientContext();
            using (clientContext)
            {
                MappingUser everyOneUser = GetEveryoneUser(siteId);

                if (everyOneUser != null)
                {
                    for (int i = 0; i < listNames.Count; i++)
                    {
                        List list = GetList(clientContext, listNames[i]);
                        if (list != null)
                        {
                            list.BreakRoleInheritance(true, true);
                            list.AddPermissionLevelToUser(everyOneUser.LoginName, RoleType.Contributor, false);
                            clientContext.ExecuteQuery("ListService.EveryOneHasContributePermission");
                        }
                    }
                }
                else
                {
                    TraceEvents.Log.Info("Visitor group not found");
                }
            }
        }

        /// <summary>
        /// Method to replace place holder values in the data with those found in the given lookup list.
        /// </summary>
        /// <param name="data">
        /// Data to replace.
        /// </param>
        /// <param name="siteUrl">
        /// Site URL
        /// </param>
        /// <returns>
        /// Replaced value.
        /// </returns>
        public string ReplaceTokens(string data, string siteUrl = "", string siteId = "")
        {
            // Null or empty data is returned as it is without opening a context.
            if (!string.IsNullOrEmpty(data))
            {
                using (ClientContext clientContext = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
                {
                    Web rootWeb = GetRootWeb(clientContext);
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(clientContext) : GetWebById(clientContext, siteId);
                    clientContext.Load(web);
                    clientContext.ExecuteQuery("ListService.ReplaceTokens");
                    // Both webs are handed to the private ReplaceTokens after the query, where
                    // their Id, Title and Url are read.
                    return ReplaceTokens(data, rootWeb, web);
                }
            }
            else
                return data;
        }

        /// <summary>
        /// Method to fetch the type of a content type.
        /// </summary>
        /// <param name="contentTypeName">
        /// Name of the content type
        /// </param>
        /// <returns>
        /// Type of the content type in string.
        /// </returns>
        public string GetTypeOfContentType(string contentTypeName, string siteId = null)
        {
            string displayFormTemp = string.Empty;
            using (ClientContext clientContext = GetClientContext())
            {
                Web web = string.IsNullOrEmpty(siteId) ? GetWeb(clientContext) : GetWebById(clientContext, siteId);
                try
                {
                    ContentTypeCreationInformation targetCt = new ContentTypeCreationInformation();
                    // An empty name returns an empty string, and a name with no exact,
                    // case-sensitive match among the root web's types returns null. An exception
                    // is logged and the value set before it, normally empty, is returned.
                    if (!string.IsNullOrEmpty(contentTypeName))
                    {
                        Web rootWeb = clientContext.Site.RootWeb;
                        ContentType contentType = null;
                        var ctCol = rootWeb.ContentTypes;
                        clientContext.Load(ctCol);
                        clientContext.ExecuteQuery("ListService.GetTypeOfContentType");
                        contentType = ctCol.FirstOrDefault(ct => ct.Name == contentTypeName);
                        displayFormTemp = contentType?.DisplayFormTemplateName;
                    }
                    return displayFormTemp;
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex);
                    return displayFormTemp;
                }
            }
        }

        /// <summary>
        /// Method to get the number of records from the list based on the selectors
        /// </summary>
        /// <param name="listName">List name</param>
        /// <param name="selectors">For filtering the query</param>
        /// <param name="useRootWeb">default to false if not passed, used for getting a list item from root web</param>
        public int GetCountFromList(string listName, Dictionary<string, string> selectors, bool useRootWeb = false, bool languageNeutralQuery = false,int rowLimit=1000)
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    // useRootWeb reads the list from the root web; otherwise GetWeb chooses the
                    // web from the list name.
                    var web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx, listName);
                    CamlQuery camlQuery = new CamlQuery();
                    // Selectors become an AND of equality tests, with AkId compared as a number,
                    // as built by the private CreateFilterQuery.
                    CamlQueryCriteria camlQueryCriteria = CreateFilterQuery(selectors);
                    camlQueryCriteria.ListName = listName;
                    if (!languageNeutralQuery)
                    {
                        ValidateLanguage(camlQueryCriteria, listName);
                    }
                    // rowLimit is handed to CamlQueryRequestBuilder with the criteria, and the
                    // count is the number of rows the query returns, not a separate server total.
                    CamlQueryRequest camlQueryRequest = CamlQueryRequestBuilder.Build(camlQueryCriteria, rowLimit);
                    camlQuery.ViewXml = camlQueryRequest.QueryText;
                    var target = web.Lists.GetByTitle(listName);
                    ListItemCollection entries = target.GetItems(camlQuery);
                    ctx.Load(entries);
                    ctx.ExecuteQuery("ListService.GetCountFromList");
                    var count = 0;
                    if (entries != null)
                    {
                        count = entries.Count;
                    }
                    return count;
                }
            }
            catch (Exception objException)
            {
                TraceEvents.Log.Error("Error Fetching count from List " + listName, objException);
                throw;
            }

        }

        /// <summary>
        /// Method to setup content type.
        /// </summary>
        /// <returns>success/failure</returns>
        public bool SetUpContentType(string contentTypes)
        {
            bool taskCompleted = true;
            try
            {
                if (!string.IsNullOrEmpty(contentTypes))
                {
                    XmlDocument ctDoc = new XmlDocument();
                    // Malformed XML throws here and ends in the catch with false.
                    ctDoc.LoadXml(contentTypes);
                    ITermStoreService termStoreService = TermStoreServiceInstance;
                    // The term store service fills term set ids into the XML before any content
                    // type is built.
                    ctDoc = termStoreService.SetTermSetId(ctDoc);
                    XmlNodeList contentTypeNodes = ctDoc.SelectNodes("//ContentType");
                    foreach (XmlNode contentTypeNode in contentTypeNodes)
                    {
                        // Every content type is built, and the result stays false once any of them fails.
                        taskCompleted = BuildContentType(contentTypeNode) && taskCompleted;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
                taskCompleted = false;
            }
            return taskCompleted;
        }

        /// <summary>
        /// Adds a reply to discussion item discussionId in listName on the web for siteId, or the
        /// current site when siteId is empty. Body and AttachmentLinks come from listData and are
        /// empty when missing. The result holds "Message" = "Success", or "Error" with the
        /// exception serialized to JSON; exceptions are logged here and never rethrown.
        /// </summary>
        public Dictionary<string, string> AddReplyToDiscussion(string listName, int discussionId, Dictionary<string, string> listData, string siteId = null)
        {
            Dictionary<string, string> returnObject = new Dictionary<string, string>();
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    siteId = string.IsNullOrEmpty(siteId) ? CoreUtility.GetCurrentSiteId(false) : siteId;
                    var siteUrl = GetWebById(ctx, siteId);
                    ctx.Load(siteUrl.Lists);
                    ctx.ExecuteQuery("ListService.AddReplyToDiscussion(1)");

                    var discussionList = siteUrl.Lists.GetByTitle(listName);
                    var discussion = discussionList.GetItemById(discussionId);

                    ctx.Load(discussion);
                    ctx.ExecuteQuery("ListService.AddReplyToDiscussion(2)");

                    ListItem reply = Utility.CreateNewDiscussionReply(ctx, discussion);
                    reply["Body"] = listData.ContainsKey("Body") ? listData["Body"] : ""; ;
                    reply["AttachmentLinks"] = listData.ContainsKey("AttachmentLinks") ? listData["AttachmentLinks"] : "";
                    reply.Update();
                    ctx.ExecuteQuery("ListService.AddReplyToDiscussion(3)");

                    returnObject.Add("Message", "Success");
                }
                return returnObject;
            }
            catch (Exception ex)
            {
                returnObject.Add("Error", JsonConvert.SerializeObject(ex));
                TraceEvents.Log.Error(ex);
                return returnObject;
            }
        }

        /// <summary>
        /// For each widget instance in widgetData, makes sure the list it targets exists and
        /// carries the right content types. A null widgetData does nothing, and each instance runs
        /// in its own try, so one failing instance is logged and the rest still run.
        /// </summary>
        public void CreateOrUpdateListWithContentTypeForWidget(ExportResponse widgetData, string siteId = "", WidgetPackageConfig packageConfig = null)
        {
            if (widgetData != null)
            {
                // WidgetInstances must be a JSON array string; JArray.Parse throws for anything
                // else, and that is not caught here.
                var widgetInstances = JArray.Parse(widgetData.Widgets.WidgetInstances);
                var targetedContentType = string.Empty;
                var targetList = string.Empty;
                siteId = (!string.IsNullOrEmpty(siteId)) ? siteId : CoreUtility.GetCurrentSiteId(false);

                if (widgetInstances != null)
                {
                    foreach (var instance in widgetInstances)
                    {
                        try
                        {
                            var widgetInstance = JObject.Parse(instance.ToString());
                            var widgetDefinition = JObject.Parse(widgetData.Widgets.WidgetDefinition);
                            var widgetProperties = JObject.Parse(instance["WidgetProperties"]?.ToString());

                            // The target list is the listname property, else
                            // targetdocumentlibrary, else querypart; an instance with none of them
                            // is skipped.
                            targetList = !string.IsNullOrEmpty(widgetProperties["listname"]?.ToString()) ? widgetProperties["listname"]?.ToString() : widgetProperties["targetdocumentlibrary"]?.ToString();

                            if (string.IsNullOrEmpty(targetList))
                            {
                                targetList = widgetProperties["querypart"]?.ToString();
                            }

                            // The definition holds a bracketed list. Splitting on the brackets and
                            // commas yields the quoted names, and the quotes are removed below.
                            var widgetContentTypes = widgetDefinition["WidgetContentTypes"]?.ToString().Split(new char[] { '[', ']', ',' }, StringSplitOptions.RemoveEmptyEntries);

                            // A contenttypename on the instance takes the place of the
                            // definition's list of content types.
                            targetedContentType = widgetProperties["contenttypename"]?.ToString();

                            if (!string.IsNullOrEmpty(targetList))
                            {
                                // Existence is checked once, before the loop; after the first
                                // name creates the list, the following names are associated
                                // with it.
                                var listExists = ListExists(targetList, null, siteId);

                                if (string.IsNullOrEmpty(targetedContentType) && widgetContentTypes != null)
                                {
                                    foreach (var ct in widgetContentTypes)
                                    {
                                        // For WidgetContentTypes ["News", "Event"] the split gives
                                        // quoted pieces that this line turns into News and Event;
                                        // Trim removes spaces and line breaks around each piece.
                                        targetedContentType = ct.Replace("\"", "").Trim();

                                        if (listExists)
                                        {
                                            var taskComplete = AssociateContentTypeWithList(targetList, targetedContentType, siteId, true);
                                            AddMultilingualColumnsToListUsingContentType(targetList, siteId);
                                        }
                                        else
                                        {
                                            // After the list is created, listExists is set so the
                                            // remaining names are associated with it instead of
                                            // being created again, which would throw.
                                            CreateListWithContentType(targetList, targetedContentType, siteId, packageConfig);
                                            listExists = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // With no content type name at all,
                                    // AssociateContentTypeWithList returns true without change,
                                    // and CreateListWithContentType returns false without creating
                                    // the list.
                                    if (listExists)
                                    {
                                        var taskComplete = AssociateContentTypeWithList(targetList, targetedContentType, siteId, true);
                                        AddMultilingualColumnsToListUsingContentType(targetList, siteId);
                                    }
                                    else
                                    {
                                        CreateListWithContentType(targetList, targetedContentType, siteId, packageConfig);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceEvents.Log.Error("Error associating Contenttype " + targetedContentType + " to list " + targetList + ". " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Method to fill the permission objects based of permission levels
        /// </summary>
        /// <param name="listName"></param>
        /// <param name="itemId"></param>
        public ListItemPermissions GetListLevelPermissionGroups(string listName, string itemId, string siteId = null)
        {
            // These defaults are what the caller gets when any step fails, because the catch only
            // logs.
            var listItemPermissions = new ListItemPermissions
            {
                HasUniquePermissions = false,
                ReadPermissionGroups = new List<string>(),
                EditPermissionGroups = new List<string>(),
                CanManagePermission = false
            };
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    siteId = string.IsNullOrEmpty(siteId) ? CoreUtility.GetCurrentSiteId(false) : siteId;
                    var siteUrl = GetWebById(ctx, siteId);
                    ctx.Load(siteUrl.Lists);
                    ctx.ExecuteQuery("ListService.GetListLevelPermissionGroups");
                    var list = siteUrl.Lists.GetByTitle(listName);
                    ctx.Load(list, l => l.RoleAssignments);
                    ctx.ExecuteQuery("ListService.GetListLevelPermissionGroups(2)");

                    // Each role assignment costs one round trip to load its member and its role
                    // bindings.
                    foreach (RoleAssignment roleAssignment in list.RoleAssignments)
                    {
                        // Retrieve Group or User
                        ctx.Load(roleAssignment.Member);

                        // Retrieve the permission level of Group or User
                        ctx.Load(roleAssignment.RoleDefinitionBindings);

                        ctx.ExecuteQuery("ListService.GetListLevelPermissionGroups(3)");
                        foreach (RoleDefinition roleDefinition in roleAssignment.RoleDefinitionBindings)
                        {
                            // Assignments to single users are ignored; only groups and other
                            // non-user principals are sorted into the two lists.
                            if (roleAssignment.Member.PrincipalType != Microsoft.SharePoint.Client.Utilities.PrincipalType.User)
                            {
                                // Contributor, Administrator and Editor count as edit. Reader
                                // counts as read only when the same title is not already in the
                                // edit list, so where a group with both ends up depends on the
                                // binding order.
                                if (roleDefinition.RoleTypeKind == RoleType.Contributor ||
                                    roleDefinition.RoleTypeKind == RoleType.Administrator ||
                                    roleDefinition.RoleTypeKind == RoleType.Editor)
                                {
                                    listItemPermissions.EditPermissionGroups.Add(roleAssignment.Member.Title);
                                }

                                if (roleDefinition.RoleTypeKind == RoleType.Reader &&
                                    !listItemPermissions.EditPermissionGroups.Contains(roleAssignment.Member.Title))
                                {
                                    listItemPermissions.ReadPermissionGroups.Add(roleAssignment.Member.Title);
                                }
                            }
                        }

                        // Set as soon as one role assignment has been read, so it stays false only
                        // for a list with no assignments or a failure before the first one.
                        listItemPermissions.CanManagePermission = true;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return listItemPermissions;
        }

        public UserListPermission GetListLevelPermissionForUser(string listName, string siteId = null, string userName = null, string siteUrl = "")
        {
            var userListPermission = new UserListPermission();
            try
            {
                // The current user's login is used when no userName is given or the auth mode is
                // S2S; otherwise the name is prefixed with the fixed membership claim string.
                userName = string.IsNullOrEmpty(userName) || AppSettings.GetAuthMode() == "S2S" ? GetCurrentUser().LoginName : "i:0#.f|membership|" + userName;

                siteUrl = string.IsNullOrEmpty(siteUrl) ? GetCurrentSiteUrl() : siteUrl;

                // A background context for siteUrl is used when a background user is configured;
                // otherwise CreateClientContext is called with an empty URL.
                using (ClientContext ctx = IsBackgroundUserConfigured() ? GetBackgroundClientContext(siteUrl) : CreateClientContext(""))
                {
                    siteId = string.IsNullOrEmpty(siteId) ? CoreUtility.GetCurrentSiteId(false) : siteId;
                    var web = GetWebById(ctx, siteId);
                    ctx.Load(web.Lists);
                    ctx.ExecuteQuery("ListService.GetListLevelPermissionForUser");
                    var list = web.Lists.GetByTitle(listName);
                    // The effective permissions come back in a ClientResult whose Value is only
                    // set after the next ExecuteQuery.
                    var permission = list.GetUserEffectivePermissions(userName);
                    ctx.ExecuteQuery("ListService.GetListLevelPermissionForUser(2)");
                    userListPermission.ViewListItems = permission.Value.Has(PermissionKind.ViewListItems);
                    userListPermission.EditListItems = permission.Value.Has(PermissionKind.EditListItems);
                    userListPermission.AddListItems = permission.Value.Has(PermissionKind.AddListItems);
                    userListPermission.ManagePermissions = permission.Value.Has(PermissionKind.ManagePermissions);
                    userListPermission.ManageLists = permission.Value.Has(PermissionKind.ManageLists);
                    userListPermission.ManageWeb = permission.Value.Has(PermissionKind.ManageWeb);
                    userListPermission.CanAddAndCustomizePages = permission.Value.Has(PermissionKind.AddAndCustomizePages);
                    // CanEditPage mirrors EditListItems and CanManageWeb mirrors ManageWeb, so
                    // each pair always holds the same value.
                    userListPermission.CanEditPage = permission.Value.Has(PermissionKind.EditListItems);
                    userListPermission.CanManageWeb = permission.Value.Has(PermissionKind.ManageWeb);
                    userListPermission.DeleteListItems = permission.Value.Has(PermissionKind.DeleteListItems);
                    userListPermission.ViewVersions = permission.Value.Has(PermissionKind.ViewVersions);
                    userListPermission.DeleteVersions = permission.Value.Has(PermissionKind.DeleteVersions);
                    userListPermission.OpenItems = permission.Value.Has(PermissionKind.OpenItems);
                    userListPermission.HasUniquePermissions = false;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the permission object is returned as it stands at that
                // point.
                TraceEvents.Log.Error(ex);
            }
            return userListPermission;
        }

        #region  SetItemLevelPermission for provided groups
        /// <summary>
        /// The three wrappers differ only in the role passed to SetItemLevelPermission: Reader for
        /// read only, Contributor for edit and Administrator for admin.
        /// </summary>
        public void SetReadOnlyItemLevelPermission(string listName, string itemId, List<string> groups, string siteId = null, string siteUrl = null)
        {
            SetItemLevelPermission(listName, itemId, groups, RoleType.Reader, siteId, siteUrl);
        }
        public void SetEditItemLevelPermission(string listName, string itemId, List<string> groups, string siteId = null, string siteUrl = null)
        {
            SetItemLevelPermission(listName, itemId, groups, RoleType.Contributor, siteId, siteUrl);
        }
        public void SetAdminItemLevelPermission(string listName, string itemId, List<string> groups, string siteId = null, string siteUrl = null)
        {
            SetItemLevelPermission(listName, itemId, groups, RoleType.Administrator, siteId, siteUrl);
        }
        #endregion

        // Associate default personas to list items
        public bool AssociateDefaultPersonaForListItem(string listTitle, string persona = null, string siteId = null)
        {
            using (ClientContext ctx = GetClientContext())
            {
                // A missing persona becomes "All", and a missing siteId becomes the current site.
                persona = string.IsNullOrEmpty(persona) ? "All" : persona;
                siteId = string.IsNullOrEmpty(siteId) ? CoreUtility.GetCurrentSiteId(false) : siteId;
                var web = GetWebById(ctx, siteId);
                ctx.Load(web.Lists);
                ctx.ExecuteQuery("ListService.AssociateDefaultPersonaForListItem");
                List list = web.Lists.GetByTitle(listTitle);

                // Only items whose Persona field is empty are selected, with 1000 handed to the
                // request builder as the row limit.
                var camlQueryCriteria = new CamlQueryCriteria()
                {
                    Filter = new IsNullExpression(new StringPropertyExpression("Persona")),
                };

                var caml = CamlQueryRequestBuilder.Build(camlQueryCriteria, 1000);
                CamlQuery uatItemsQuery = new CamlQuery();
                uatItemsQuery.ViewXml = caml.QueryText;

                ListItemCollection listItemCollection = list.GetItems(uatItemsQuery);
                ctx.Load(listItemCollection);
                ctx.ExecuteQuery("ListService.AssociateDefaultPersonaForListItem(2)");

                TermStoreService termStoreService = new TermStoreService();
                // The term store service is pointed at the central site URL resolved from the root
                // site URL before any item is updated.
                termStoreService.SpCurrentSiteUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());

                foreach (ListItem item in listItemCollection)
                {
                    // Each item is updated by id through ContentTypeServiceInstance; ctx here only
                    // finds the items.
                    ContentTypeServiceInstance.SetPersonasForItem(listTitle, persona, item.Id, termStoreService);
                }
            }
            // Returns true whenever no exception is thrown; errors are not caught in this method.
            return true;
        }

        public void CreateIndexForList(string listName, List<string> columnNames, string siteId = null)
        {
            // Holds the title being processed so the error log names the column that was reached;
            // it keeps the untrimmed title.
            string columnTitleNoSpace = "";
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    // An empty siteId uses the current web; the list is read from the web chosen
                    // here.
                    Web web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                    ctx.ExecuteQuery("ListService.CreateIndexForList");
                    List targetList = web.Lists.GetByTitle(listName);

                    ctx.Load(targetList);
                    ctx.Load(targetList.Fields);
                    ctx.ExecuteQuery("ListService.CreateIndexForList(2)");
                    foreach (String title in columnNames)
                    {
                        columnTitleNoSpace = title;
                        // Titles are trimmed before lookup, and each field costs one round trip to
                        // learn its type.
                        Field field = targetList.Fields.GetByTitle(title.Trim());
                        if (field != null)
                        {
                            ctx.Load(field);
                            ctx.ExecuteQuery("ListService.CreateIndexForList(3)");
                            // Only Text, DateTime, Choice, Boolean, Number and Currency fields are
                            // marked indexed; fields of other types are left as they are.
                            if (DoesFieldTypeSupportIndexing(field))
                            {
                                field.Indexed = true;
                                field.Update();
                            }
                        }
                    }
                    // All Indexed updates queued in the loop are sent in this one batch.
                    ctx.ExecuteQuery("ListService.CreateIndexForList(4)");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers do not learn that indexing
                // failed.
                TraceEvents.Log.Error("Error indexing column " + columnTitleNoSpace + " on List " + listName, ex);
            }
        }

        // Determine whether the current user can check out or delete the document
        public PermissionResponse DeterminePermissions(string docUrl, string siteId)
        {
            PermissionResponse response = null;
            var hasCheckoutPermission = false;
            var hasDeletePermission = false;

            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = !string.IsNullOrWhiteSpace(siteId) ? GetWebById(ctx, siteId) : GetWeb(ctx);
                    // The file is looked up on the web chosen from siteId.
                    var file = web.GetFileByServerRelativeUrl(docUrl);
                    // The file's list item is loaded because effective permissions are read from
                    // the item, not the file.
                    ctx.Load(file, f => f.ListItemAllFields);
                    ctx.ExecuteQuery("ListService.DeterminePermissions(1)");
                    var item = file.ListItemAllFields;
                    ctx.Load(item);
                    ctx.ExecuteQuery("ListService.DeterminePermissions(2)");
                    var permission = item.GetUserEffectivePermissions(GetCurrentUser().LoginName);
                    ctx.ExecuteQuery("ListService.DeterminePermissions(3)");
                    if(permission.Value != null)
                    {
                        // Check-out needs both EditListItems and BrowseUserInfo; delete needs
                        // DeleteListItems alone.
                        hasCheckoutPermission = permission.Value.Has(PermissionKind.EditListItems) && permission.Value.Has(PermissionKind.BrowseUserInfo);
                        hasDeletePermission = permission.Value.Has(PermissionKind.DeleteListItems);
                    }
                };
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("Error while getting the permission for document", ex);
            }

            // A response is always returned; after any error both flags stay false.
            response = new PermissionResponse
            {
                CanCheckOut = hasCheckoutPermission,
                CanDelete = hasDeletePermission
            };

            return response;
        }

        // Process Check-In and Check-Out of a File
        public void ProcessCheckinCheckoutFile(CheckinCheckoutRequest request)
        {
            try
            {
                var donotcheckOut = false;
                using (ClientContext ctx = GetClientContext())
                {
                    var web = !string.IsNullOrWhiteSpace(request.SiteId) ? GetWebById(ctx, request.SiteId) : GetWeb(ctx);

                    // Everything up to the ExecuteQuery below is only queued, so the file actions
                    // run in one batch in the order they were added.
                    var list = ListExtensions.GetListByTitle(web, request.ListName);
                    var item = list.GetItemById(request.FileItemId);
                    var file = item.File;

                    // CheckOutType 2 selects the branch for libraries where check-out is off; any
                    // other value uses check-in and check-out.
                    if (request.CheckOutType != 2) ///For List where Checkout is enabled
                    {
                        if (request.EnableMinorCheckIn == "minor")
                        {
                            // With minor versions, CheckInFile checks in as draft and/or major as
                            // its flags ask, and both check-ins are queued when both are set;
                            // CheckInCheckOutFile checks in the same way and then checks out
                            // again; with neither flag, a minor check-in is done.
                            if (request.CheckInFile)
                            {
                                if (request.CheckInDraft)
                                {
                                    file.CheckIn(request.CheckinComment, CheckinType.MinorCheckIn);
                                }
                                if (request.CheckInPublish)
                                {
                                    file.CheckIn(request.CheckinComment, CheckinType.MajorCheckIn);
                                }
                            }
                            else if (request.CheckInCheckOutFile)
                            {
                                if (request.CheckInCheckoutDraft)
                                {
                                    file.CheckIn(request.CheckinComment, CheckinType.MinorCheckIn);
                                }
                                if (request.CheckInCheckOutPublish)
                                {
                                    file.CheckIn(request.CheckinComment, CheckinType.MajorCheckIn);
                                }
                                file.CheckOut();
                            }
                            else
                            {
                                file.CheckIn(request.CheckinComment, CheckinType.MinorCheckIn);
                            }
                        }
                        else
                        {
                            // Without minor versions the file is always checked in as a major
                            // version.
                            file.CheckIn(request.CheckinComment, CheckinType.MajorCheckIn);
                        }
                    }
                    else ////For List where Checkout is disabled
                    {
                        if (request.EnableMinorCheckIn == "minor")
                        {
                            // Without check-out, files are published only when FileModerationLevel
                            // is 2; for any other level nothing is queued for minor-version
                            // libraries.
                            if (request.FileModerationLevel == 2)
                            {
                                if (request.CheckInFile)
                                {
                                    if (request.CheckInPublish)
                                    {
                                        file.Publish(request.CheckinComment);
                                    }
                                }
                                else if (request.CheckInCheckOutFile)
                                {
                                    if (request.CheckInCheckOutPublish)
                                    {
                                        file.Publish(request.CheckinComment);
                                    }
                                    file.CheckOut();
                                }
                                else
                                {
                                    file.Publish(request.CheckinComment);
                                }
                            }
                        }
                        else
                        {
                            // For major-only libraries, a non-empty comment causes a check-out in
                            // the first batch, after any publish, and a major check-in with that
                            // comment in a second batch.
                            if (request.FileModerationLevel == 2)
                            {
                                file.Publish(request.CheckinComment);
                            }
                            if (!string.IsNullOrWhiteSpace(request.CheckinComment))
                            {
                                file.CheckOut();
                                donotcheckOut = true;
                            }
                        }
                    }

                    ctx.Load(item);
                    ctx.ExecuteQuery("ListService.ProcessCheckinCheckoutFile");
                    if (donotcheckOut)
                    {
                        file.CheckIn(request.CheckinComment, CheckinType.MajorCheckIn);
                        ctx.ExecuteQuery("ListService.ProcessCheckinCheckoutFile (2)");
                    }
                };
            }
            catch (Exception exception)
            {
                TraceEvents.Log.Error("Error while processing CheckinCheckout of file", exception);
                throw exception;
            }
        }

        // Gets the metadata associated with the file
        public System.Collections.Generic.Dictionary<string, object> GetFieldsValueForFile(string fileRelativeUrl, string siteUrl,string siteId)
        {
            System.Collections.Generic.Dictionary<string, object> values = new Dictionary<string, object>();
            try
            {
                TraceEvents.Log.Info("ListService.GetFieldsValueForFile " + fileRelativeUrl+" : "+ siteUrl);
                // siteUrl chooses the context and siteId the web inside it; an empty value of
                // either falls back to the default.
                using (ClientContext ctx = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                    var file = web.GetFileByServerRelativeUrl(fileRelativeUrl);
                    ctx.Load(file, x => x.ListItemAllFields);
                    ctx.ExecuteQuery("ListService.GetFieldsValueForFile");
                    // The result maps internal field names to values of the file's list item; an
                    // error leaves it empty and is only logged.
                    values= file.ListItemAllFields.FieldValues;
                }
            }catch(Exception ex)
            {
                TraceEvents.Log.Error("Error while getting fields values for file", ex);
            }
            return values;
        }

        /// <summary>
        /// Wrapper mehod to get ImageRenditions using CSOM method of SiteImagesRendition.GetRenditions
        /// </summary>
        public List<ImageRendition> GetSiteImageRendition()
        {
            using (ClientContext clientContext = GetClientContext())
            {
                var renditions = (List<Microsoft.SharePoint.Client.Publishing.ImageRendition>)SiteImageRenditions.GetRenditions(clientContext);
                clientContext.ExecuteQuery();
                return renditions;
            }
        }

        /// <summary>
        /// Method to find out whether the UniqueList assets are available in the given Web/Site. 
        /// </summary>
        /// <returns></returns>
        public bool NeedAssetsProvision()
        {
            bool uniqueAssetAvailable = false;
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    // AssetProvisioning holds JSON for a list of assets, each with a
                    // comma-separated uniquelist of list titles.
                    var assetProvisioning = JsonConvert.DeserializeObject<List<AssetProvisioning>>(AppSettings.AssetProvisioning);
                    if (assetProvisioning != null && assetProvisioning.Count > 0)
                    {
                        var rootWeb = GetWeb(ctx);
                        ctx.ExecuteQuery("ListService.NeedAssetsProvision");

                        // The value from the last asset examined is returned. For a single asset
                        // "A,B" with B missing it is true; with both lists present it is false.
                        foreach (var asset in assetProvisioning)
                        {
                            if (!string.IsNullOrWhiteSpace(asset.uniquelist))
                            {
                                string[] list = asset.uniquelist.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach(var title in list)
                                { 
                                    // The first missing list in the comma list decides it: true
                                    // means provisioning is needed.
                                    uniqueAssetAvailable = ctx.Web.ListExists(title)==false;
                                    if (uniqueAssetAvailable)
                                    {
                                        break;
                                    }
                                }
                            }
                            // The loop stops at the first asset whose lists all exist.
                            if (!uniqueAssetAvailable)
                            {
                                break;
                            }

                        }
                    }
                    else
                    {
                        uniqueAssetAvailable = false;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(string.Format("Error in NeedAssetsProvision {0}", ex));
            }
            return uniqueAssetAvailable;
        }

        /// <summary>
        /// Method to checkout.
        /// </summary>
        /// <param name="siteUrl"></param>
        /// <param name="relativeFileURL"></param>
        /// <returns></returns>
        public bool Checkout(string siteUrl, string relativeFileURL)
        {
            var isCheckedOut = false;
            using (ClientContext ctx = GetClientContext())
            {
                var rootWeb = ctx.Site.RootWeb;
                ctx.Load(rootWeb);
                ctx.ExecuteQuery("ContentTypeService.GetServerUrl");
                // contextUrl is the root web URL with its server-relative path removed; for
                // example "{host}/sites/a" with "/sites/a" becomes "{host}". A root path of "/"
                // leaves the URL unchanged.
                var contextUrl = (rootWeb.ServerRelativeUrl != "/") ? rootWeb.Url.Replace(rootWeb.ServerRelativeUrl, "") : rootWeb.Url;

                // Removing contextUrl from siteUrl leaves its server-relative path, to which
                // relativeFileURL is appended.
                var relativeUrl = siteUrl.Replace(contextUrl, string.Empty);
                TraceEvents.Log.Debug("Checkout => relativeUrl => " + relativeUrl + relativeFileURL);
                File file = null;
                try
                {
                    file = ctx.Web.GetFileByServerRelativeUrl(relativeUrl + relativeFileURL);
                    ctx.Load(file);
                    ctx.ExecuteQuery();
                }
                catch (ServerException ex)
                {
                    // A missing file counts as success and returns true; every other server error
                    // is rethrown.
                    if(ex.ServerErrorTypeName == "System.IO.FileNotFoundException")
                    {
                        TraceEvents.Log.Debug("Checkout => file not found exception");
                        return true;
                    }
                    throw;
                }
                // A file already checked out, in any mode, is left alone and still reported as
                // checked out.
                if (file.CheckOutType == CheckOutType.None)
                {
                    TraceEvents.Log.Debug("Checkout => CheckOutType.None ");
                    file.CheckOut();
                    ctx.ExecuteQuery();
                }
                isCheckedOut = true;
                TraceEvents.Log.Debug($"Checkout => chckedOut => {isCheckedOut} ");
            }

            return isCheckedOut;
        }

        #region Private methods

        /// <summary>
        /// Method to update language variant columns.
        /// </summary>
        /// <param name="listName"></param>
        /// <param name="ctx"></param>
        /// <param name="listItem"></param>
        private void UpdateLanguageVariantColumns(string listName, ClientContext ctx, ListItem listItem)
        {
            var targetLanguageId = Context.LanguageId;
            var isListLanguageNeutral = Zenlatro.Interchange.Core.Utilities.ViewHelperUtility.IsListLanguageNeutral(listName);
            var appConfig = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            // Ak columns are written only for lists that are not language neutral, and only when
            // UseListsAsMultilingual is a non-empty string that Convert.ToBoolean reads as true; a
            // non-boolean string makes it throw FormatException.
            if (!isListLanguageNeutral && !string.IsNullOrEmpty(appConfig.UseListsAsMultilingual) && Convert.ToBoolean(appConfig.UseListsAsMultilingual)) 
            {
                listItem["AkLanguageId"] = Context.LanguageId.ToString();
                // AkId copies the item's own server-assigned Id, so the item must already be saved
                // when this runs.
                listItem["AkId"] = listItem.Id;
                listItem["AkLanguageCode"] = AppServiceInstance.GetLanguage(Context.LanguageId).Code;
                listItem.Update();
                ctx.ExecuteQuery("ListService.UpdateLanguageVariantColumns");
            }

        }

        /// <summary>
        /// Method to get list object.
        /// </summary>
        /// <param name="ctx">client context</param>
        /// <param name="listName">List Name</param>
        private List GetList(ClientContext ctx, string listName, bool useRootWeb = false)
        {
            // The list is loaded and the query run at once, so callers can read properties such as
            // Title right away.
            var web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx, listName);
            List existingList = web.Lists.GetByTitle(listName);
            ctx.Load(existingList);
            ctx.ExecuteQuery("ListService.GetList");
            return existingList;
        }

        /// <summary>
        /// Method to create a filter query based on the input selectorName and value.
        /// </summary>
        ///  <param name="selectorName">
        /// Name of the column on which to filter.
        /// </param>
        /// <param name="selectorValue">
        /// Value of the column on which to filter.
        /// </param>
        /// <returns>Returns the CamlQueryCriteria instance.</returns>
        private CamlQueryCriteria CreateFilterQuery(string selectorName, string selectorValue)
        {
            CamlQueryCriteria camlQueryCriteria = new CamlQueryCriteria();
            List<Expression> filterList = new List<Expression>();
            // An empty selectorName leaves the list empty, and the filter is Expression.And of no
            // terms; with a name, selectorValue must be non-null because it is trimmed.
            if (!string.IsNullOrEmpty(selectorName))
                filterList.Add(new StringPropertyExpression(selectorName).EqualTo(selectorValue.Trim()));
            camlQueryCriteria.Filter = Expression.And(filterList);
            return camlQueryCriteria;
        }

        /// <summary>
        /// Method to create a filter query based on the input selectorName and value.
        /// </summary>
        ///  <param name="selectors">
        /// Name of the selectors on which to filter.
        /// </param>
        /// <returns>Returns the CamlQueryCriteria instance.</returns>
        private CamlQueryCriteria CreateFilterQuery(Dictionary<string, string> selectors)
        {
            var camlQueryCriteria = new CamlQueryCriteria();
            var filterList = new List<Expression>();
            if (selectors != null)
            {
                foreach (string selectorName in selectors.Keys)
                {
                    // AkId is matched as a number, ignoring the key's case, so its value must
                    // parse as an Int32 or Convert.ToInt32 throws. For {AkId: "12", Title: " News
                    // "} the filter is AkId = 12 AND Title = "News".
                    if (selectorName.Equals("AkId", StringComparison.InvariantCultureIgnoreCase))
                    {
                        filterList.Add(new NumericPropertyExpression(selectorName).EqualTo(Convert.ToInt32(selectors[selectorName])));
                    }
                    else
                    {
                        // Other values are trimmed and compared as text; a null value stays null.
                        filterList.Add(new StringPropertyExpression(selectorName).EqualTo(selectors[selectorName]?.Trim()));
                    }
                }
            }
            camlQueryCriteria.Filter = Expression.And(filterList);
            return camlQueryCriteria;
        }

        /// <summary>
		/// Method to create a filter query based on the input selectors.
		/// </summary>
		///  <param name="selectors">Query selector.</param>
		/// <param name="orderByList">List of columns compared within.</param>
		/// <param name="isSearch">Whether or nor this is Search</param>
		/// <returns>Returns the CamlQueryCriteria instance.</returns>
		private CamlQueryCriteria CreatePageFilterQuery(Dictionary<string, string> selectors, List<SortOrder> orderByList, bool isSearch)
        {
            var camlQueryCriteria = new CamlQueryCriteria();
            var filterList = new List<Expression>();
            if (selectors != null)
            {
                // Keys are matched case-sensitively and unknown keys are ignored. Outside search,
                // PageId is an equality test, ID a lower bound and IDMax an upper bound on ID.
                if (!isSearch)
                {
                    foreach (string selectorName in selectors.Keys)
                    {
                        if (selectorName.Equals("PageId"))
                        {
                            filterList.Add(new StringPropertyExpression(selectorName).EqualTo(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("ID"))
                        {
                            filterList.Add(new StringPropertyExpression(selectorName).GreaterThanOrEqualTo(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("IDMax"))
                        {
                            filterList.Add(new StringPropertyExpression("ID").LessThanOrEqualTo(selectors[selectorName]?.Trim()));
                        }
                    }
                    // The page URL keys are ORed together and added as one AND term. For {ID:
                    // "10", IDMax: "20", PageUrl: "/a", PageUrlContains: "b"} the filter is ID >=
                    // "10" AND ID <= "20" AND (PageUrl = "/a" OR PageUrl contains "b").
                    var pageUrlFilterList = new List<Expression>();
                    foreach (string selectorName in selectors.Keys)
                    {
                        if (selectorName.Equals("PageUrl"))
                        {
                            pageUrlFilterList.Add(new StringPropertyExpression(selectorName).EqualTo(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("PageUrlContains"))
                        {
                            pageUrlFilterList.Add(new StringPropertyExpression("PageUrl").Contains(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("PageUrlHeadless"))
                        {
                            pageUrlFilterList.Add(new StringPropertyExpression("PageUrl").BeginsWith(selectors[selectorName]?.Trim()));
                        }
                    }
                    // The OR group is added even when no page URL key is present, as Expression.Or
                    // over an empty list.
                    filterList.Add(Expression.Or(pageUrlFilterList));
                }
                else
                {
                    // In search mode PageId is not used; PageTitle and SearchPageUrl add contains
                    // tests on PageTitle and PageUrl beside the ID range.
                    foreach (string selectorName in selectors.Keys)
                    {
                        if (selectorName.Equals("ID"))
                        {
                            filterList.Add(new StringPropertyExpression(selectorName).GreaterThanOrEqualTo(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("IDMax"))
                        {
                            filterList.Add(new StringPropertyExpression("ID").LessThanOrEqualTo(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("PageTitle"))
                        {
                            filterList.Add(new StringPropertyExpression(selectorName).Contains(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("SearchPageUrl"))
                        {
                            filterList.Add(new StringPropertyExpression("PageUrl").Contains(selectors[selectorName]?.Trim()));
                        }
                    }
                    var pageUrlFilterList = new List<Expression>();
                    foreach (string selectorName in selectors.Keys)
                    {
                        if (selectorName.Equals("PageUrl"))
                        {
                            pageUrlFilterList.Add(new StringPropertyExpression(selectorName).EqualTo(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("PageUrlContains"))
                        {
                            pageUrlFilterList.Add(new StringPropertyExpression("PageUrl").Contains(selectors[selectorName]?.Trim()));
                        }
                        if (selectorName.Equals("PageUrlHeadless"))
                        {
                            pageUrlFilterList.Add(new StringPropertyExpression("PageUrl").BeginsWith(selectors[selectorName]?.Trim()));
                        }
                    }
                    filterList.Add(Expression.Or(pageUrlFilterList));
                }
            }
            camlQueryCriteria.Filter = Expression.And(filterList);
            // Sort order is set only when given; otherwise the criteria keep their default.
            if (orderByList != null)
            {
                camlQueryCriteria.OrderBy = orderByList;
            }

            return camlQueryCriteria;
        }

        /// <summary>
        /// Method to delete items from given list.
        /// </summary>
        /// <param name="ctx">Client context.</param>
        /// <param name="existingList"></param>
        private void DeleteItemsFromList(ClientContext ctx, List existingList, Dictionary<string, string> selectors)
        {
            CamlQuery camlQuery = new CamlQuery();
            // Every selector key is also passed as an included column, so the public
            // CreateFilterQuery drops no selector.
            var columns = selectors.Keys.Select(key => key.ToString()).ToList();
            CamlQueryCriteria camlQueryCriteria = CreateFilterQuery(new List<Dictionary<string, string>>() { selectors }, columns);
            // ValidateLanguage receives the title of the list that GetList loaded.
            ValidateLanguage(camlQueryCriteria, existingList.Title);
            CamlQueryRequest camlQueryRequest = CamlQueryRequestBuilder.Build(camlQueryCriteria, 1000);
            camlQuery.ViewXml = camlQueryRequest.QueryText;
            ListItemCollection existingCol = existingList.GetItems(camlQuery);
            ctx.Load(existingCol);
            ctx.ExecuteQuery("ListService.DeleteItemsFromList");
            var count = existingCol.Count;
            // DeleteObject takes the item out of the loaded collection, so index 0 always points
            // at the next remaining item, and count is captured first because the collection
            // shrinks. The deletions go to the server in the single ExecuteQuery below.
            for (var counter = 0; counter < count; counter++)
            {
                existingCol[0].DeleteObject();
            }
            existingList.Update();
            ctx.ExecuteQuery("ListService.DeleteItemsFromList(2)");
        }

        #region Get List Items

        /// <summary>
        /// Method to create list item load expressions.
        /// </summary>
        /// <param name="viewFields">
        /// Fields to load on list item.
        /// </param>
        /// <returns>
        /// Expression of list items.
        /// </returns>
        private static Expression<Func<ListItem, object>>[] CreateListItemLoadExpressions(List<FieldNameType> viewFields)
        {
            var csomLoadExpressions = new List<Expression<Func<ListItem, object>>>();
            // Each view field becomes a lambda that reads the item by internal name, so Include
            // loads only those fields; the name is copied into a local so every lambda keeps its
            // own field.
            foreach (FieldNameType viewField in viewFields)
            {
                var fieldInternalName = viewField.Name;
                Expression<Func<ListItem, object>> getFieldExpression = listItem => listItem[fieldInternalName];
                csomLoadExpressions.Add(getFieldExpression);
            }


            return csomLoadExpressions.ToArray();
        }

        /// <summary>
        /// Method to fetch a list item from a list for a given id.
        /// </summary>
        /// <param name="list">
        /// List to fetch the item.
        /// </param>
        /// <param name="includeFields">
        /// Fields to include from the list.
        /// </param>
        /// <param name="id">
        /// List item ID / Title of item.
        /// </param>
        /// <returns>
        /// List item for a given id.
        /// </returns>
        internal ListItem GetListItemForRowId(List list, List<FieldNameType> includeFields, string id)
        {
            using (ClientContext ctx = GetClientContext())
            {
                var web = GetWeb(ctx);
                // The match is on Title equality, so id is compared as text against the item
                // title.
                string caml = @"
                <View>
                    <Query>                
                        <Where>
                            <Eq>
                                <FieldRef Name='Title' />
                                <Value Type='Text'>{0}</Value>
                            </Eq>
                        </Where>
                        </Query>
                </View>";

                CamlQuery camlQuery = new CamlQuery
                {
                    ViewXml = String.Format(caml, System.Security.SecurityElement.Escape(id))
                };

                Expression<Func<ListItem, object>>[] csomLoadExpressions =
                    CreateListItemLoadExpressions(includeFields);

                ListItemCollection listSchemaItemCollection = list.GetItems(camlQuery);
                var listSchemaItems = ctx.LoadQuery(listSchemaItemCollection.Include(csomLoadExpressions));
                web.Context.ExecuteQuery("ListService.GetListItemForRowId");
                // Returns null when no item has that title; with several matches the first one
                // returned is used.
                return listSchemaItems.FirstOrDefault();
            }
        }
        #endregion

        #region Common
        /// <summary>
        /// Method to set default content type.
        /// </summary>
        /// <param name="list">List</param>
        /// <param name="contentTypeName">content type name</param>
        /// <param name="ctx">current client context</param>
        /// <param name="contentTypeCol">content type collection</param>
        private void SetDefaultContentType(List list, string contentTypeName, ClientContext ctx, ContentTypeCollection contentTypeCol)
        {
            // The named type goes first and the others follow in their current order, with Folder
            // left out; for [Item, Folder, News] and "news" the order is [News, Item]. If the name
            // is absent, the order is the list's types without Folder.
            IList<ContentTypeId> newOrder = new List<ContentTypeId>();
            foreach (ContentType ct in contentTypeCol)
            {
                if (!ct.Name.Equals("Folder", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (contentTypeName.Equals(ct.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        newOrder.Insert(0, ct.Id);
                    }
                    else
                    {
                        newOrder.Add(ct.Id);
                    }
                }
            }

            list.RootFolder.UniqueContentTypeOrder = newOrder;
            list.RootFolder.Update();
            list.Update();
            ctx.ExecuteQuery("ListService.SetDefaultContentType");
        }


        /// <summary>
        /// Method to replace place holder values in the data with those found in the given lookup list.
        /// </summary>
        /// <param name="data">
        /// Data to replace.
        /// </param>
        /// <param name="rootWeb">
        /// root Web.
        /// </param>
        /// <param name="web">
        /// target web.
        /// </param>
        /// <returns>
        /// Replaced value.
        /// </returns>
        private string ReplaceTokens(string data, Web rootWeb, Web web)
        {
            TraceEvents.Log.Debug($"ReplaceTokens => data => {data} => SiteId = {web.Id} => SiteTitle = {web.Title} => SiteUrl = {web.Url}");
            TraceEvents.Log.Debug($"ReplaceTokens => data => {data} => SiteCollectionId = {rootWeb.Id} => SiteCollectionTitle = {rootWeb.Title} => SiteCollectionUrl = {rootWeb.Url}");

            // One Guid is created per call, so every {NewGuid} in data gets the same value.
            data = data.Replace("{NewGuid}", Guid.NewGuid().ToString());
            // Ids are written in lower case, as is the site collection title, while the site title
            // and both URLs keep their case.
            data = data.Replace("{SiteId}", web.Id.ToString().ToLower());
            data = data.Replace("{SiteTitle}", web.Title);
            data = data.Replace("{SiteUrl}", web.Url);
            data = data.Replace("{SiteCollectionId}", rootWeb.Id.ToString().ToLower());
            data = data.Replace("{SiteCollectionTitle}", rootWeb.Title.ToLower());
            data = data.Replace("{SiteCollectionUrl}", rootWeb.Url);
            // The ProductVersion entry from GetVersions fills {ProductVersion}.
            data = data.Replace("{ProductVersion}", Zenlatro.Interchange.Core.Utilities.CoreUtility.GetVersions()["ProductVersion"]);

            return data;
        }

        /// <summary>
        /// Method to get visitor group
        /// </summary>
        /// <returns>MappingGroup object</returns>
        private MappingGroup GetVisitorGroup(string siteId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                try
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                    // Null is returned on any failure, and callers treat that as a missing visitor
                    // group.
                    var visitorGroup = web.AssociatedVisitorGroup;
                    ctx.Load(visitorGroup);
                    ctx.ExecuteQuery("ListService.GetVisitorGroup");

                    var mappingGroup = new MappingGroup
                    {
                        Id = visitorGroup.Id,
                        LoginName = visitorGroup.LoginName,
                        Title = visitorGroup.Title
                    };

                    return mappingGroup;
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Method to get everyone user
        /// </summary>
        /// <returns>MappingUser object</returns>
        private MappingUser GetEveryoneUser(string siteId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                try
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                    // EnsureUser resolves the fixed login string on the chosen web; any failure
                    // gives null.
                    var user = web.EnsureUser("c:0(.s|true");
                    ctx.Load(user);
                    ctx.ExecuteQuery("ListService.GetEveryoneUser");

                    var mapingUser = new MappingUser
                    {
                        Id = user.Id,
                        Email = user.Email,
                        LoginName = user.LoginName,
                        Title = user.Title
                    };

                    return mapingUser;
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Method to get Site Url.
        /// </summary>
        /// <returns>Site Url in string.</returns>
        private string GetCurrentSiteUrl()
        {
            string siteUrl = string.Empty;

            // When the current piped site and web ids equal the root's, ignoring case, the root
            // site URL comes from the content type service without a query; otherwise the current
            // web is loaded to read its Url.
            if (CoreUtility.GetPipedSiteIdWebId().Equals(CoreUtility.GetPipedSiteIdWebIdForRoot(), StringComparison.CurrentCultureIgnoreCase))
            {
                siteUrl = ContentTypeServiceInstance.GetRootSiteUrl();
            }
            else
            {
                using (ClientContext ctx = GetClientContext())
                {
                    var web = GetWebById(ctx, CoreUtility.GetPipedSiteIdWebIdForCurrentSite());
                    ctx.Load(web);
                    ctx.ExecuteQuery("UserService.GetCurrentSiteUrl");
                    siteUrl = web.Url;
                }
            }
            return siteUrl;
        }
        #endregion

        #region Content type related operations

        /// <summary>
        /// Method to determine list template type based on content type and content type type (content type used to create list).
        /// </summary>
        /// <param name="contentTypeName">
        /// Name of the content type default applied on list.
        /// </param>
        /// <param name="typeOfContentType">
        /// Type of content type.
        /// </param>
        /// <returns>
        /// List TemplateType in int.
        /// </returns>
        private int DetermineListTemplateType(string contentTypeName, string typeOfContentType)
        {
            // The default template is 100, a generic list; a DocumentLibraryForm type gives 101
            // and ZenlatroCalendar gives 106.
            int templateType = 100;
            if (!string.IsNullOrEmpty(typeOfContentType))
            {
                switch (typeOfContentType.ToLower())
                {
                    case "documentlibraryform":
                        templateType = 101;
                        break;
                }
            }

            if (!string.IsNullOrEmpty(contentTypeName))
            {
                // The second switch also tests typeOfContentType, and contentTypeName only decides
                // whether it runs, so typeOfContentType must be non-null whenever contentTypeName
                // is set.
                switch (typeOfContentType.ToLower())
                {
                    case "zenlatrocalendar":
                        templateType = 106;
                        break;
                }
            }

            return templateType;
        }

        /// <summary>
		/// Method to add multilingual columns to list so the list becomes multilingual.
		/// </summary>
		/// <param name="listName"></param>
		/// <param name="siteId"></param>
		/// <param name="siteUrl"></param>
		private bool AddMultilingualColumnsToListUsingContentType(string listName, string siteId, string siteUrl = null, string siteRelativeUrl = null)
        {
            TraceEvents.Log.Debug("AddMultilingualColumnsToListUsingContentType called " + listName);
            var langID = Context.LanguageId;
            // langNeutralDefined is true when no language neutral lists are defined, and a true
            // value later skips the language content type.
            var langNeutralDefined = !Zenlatro.Interchange.Core.Utilities.ViewHelperUtility.AreLanguageNeutralListsDefined();
            var isLangNeutralList = Zenlatro.Interchange.Core.Utilities.ViewHelperUtility.IsListLanguageNeutral(listName);
            var appConfig = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            var mlEnabled = Zenlatro.Interchange.Core.Utilities.ViewHelperUtility.IsMLEnabledBasedOnLanguageId(langID);
            // With a siteUrl, the settings come from the connector configuration cached for the
            // central site and replace the defaults above.
            if (!string.IsNullOrWhiteSpace(siteUrl))
            {
                var actualUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(siteUrl.ToLower());
                appConfig = ConfigurationServiceInstance.Get(ConfigurationServiceInstance.ResolveCentralSiteId(CoreUtility.GetPipedSiteIdWebIdForRoot()));
                var siteUniqueId = Zenlatro.Common.Utilities.CommonUtility.GetUniqueId(actualUrl);
                TraceEvents.Log.Debug("AddMultilingualColumnsToListUsingContentType - url => " + actualUrl + ", uniqueId => " + siteUniqueId);
                var config = new ConnectorService().GetConfigurationFromCache(siteUniqueId);
                if (config != null)
                {
                    var multilangEnabled = config.FirstOrDefault(x => x.Title == "MultiLingualEnabled")?.Value;
                    mlEnabled = !string.IsNullOrWhiteSpace(multilangEnabled) && multilangEnabled.ToLower() == "true";
                    // Multilingual counts as on when MultiLingualEnabled is "true" in any case, or
                    // when the app setting UseListsAsMultilingual is true.
                    mlEnabled = mlEnabled || Convert.ToBoolean(appConfig.UseListsAsMultilingual);
                    TraceEvents.Log.Debug($"AddMultilingualColumnsToListUsingContentType - config mlEnabled {mlEnabled}");
                    var langNeutralLists = config.FirstOrDefault(x => x.Title == "LanguageNeutralList")?.Value;
                    // No LanguageNeutralList entry sets langNeutralDefined, which skips the
                    // association further down.
                    langNeutralDefined = langNeutralLists == null;
                    TraceEvents.Log.Debug($"AddMultilingualColumnsToListUsingContentType - config isAnyLangNeutral {langNeutralDefined}");
                    if (!langNeutralDefined)
                    {
                        // The entry is JSON whose siteneutral array holds list names neutral on
                        // every site, and whose other keys, server-relative web URLs, hold arrays
                        // for that web; names are compared exactly.
                        dynamic parsedJson = JsonConvert.DeserializeObject(langNeutralLists);
                        JArray siteNeutralListValue = parsedJson["siteneutral"];
                        isLangNeutralList = siteNeutralListValue.Any(j => j.ToString().Equals(listName));
                        var isLangValBasedOnUrl = !string.IsNullOrWhiteSpace(siteRelativeUrl);
                        if (isLangValBasedOnUrl && !string.IsNullOrWhiteSpace(parsedJson[siteRelativeUrl]?.ToString()))
                        {
                            JArray siteNeutralPathValue = parsedJson[siteRelativeUrl];
                            if (!isLangNeutralList && !string.IsNullOrWhiteSpace(siteUrl))
                            {
                                isLangNeutralList = siteNeutralPathValue.Any(j => j.ToString().Equals(listName));
                            }
                        }
                    }
                    TraceEvents.Log.Debug($"AddMultilingualColumnsToListUsingContentType - config langNeutral {isLangNeutralList}");
                }
            }
            // ZenlatroLanguage is associated only when multilingual is on, neutral lists are
            // defined and this list is not among them. Example: siteneutral [Events] and key
            // "/sites/a" with [News]; for list News under "/sites/a" nothing is associated and
            // true is returned, while Tasks gets ZenlatroLanguage.
            bool isSetMultilingual = !mlEnabled || langNeutralDefined || isLangNeutralList;
            TraceEvents.Log.Debug($"AddMultilingualColumnsToListUsingContentType - langId <= 0 = {langID <= 0} / Langid =  {langID}");
            TraceEvents.Log.Debug($"AddMultilingualColumnsToListUsingContentType - Associating isAnyLangNeutral = {langNeutralDefined}");
            TraceEvents.Log.Debug($"AddMultilingualColumnsToListUsingContentType - {listName} is lang neutral? = {isLangNeutralList}");
            if (!isSetMultilingual)
            {
                TraceEvents.Log.Debug($"AddMultilingualColumnsToListUsingContentType - Associating ZenlatroLanguage");
                // The language type is added without becoming the default content type.
                return AssociateContentTypeWithList(listName, "ZenlatroLanguage", siteId, false);
            }
            return true;
        }

        /// <summary>
        /// Method to determine if a field has the ability to be indexed.
        /// </summary>
        /// <param name="field">Field to check</param>
        /// <returns>True/ False based on if the field is indexable</returns>
        private bool DoesFieldTypeSupportIndexing(Field field)
        {
            switch (field.FieldTypeKind)
            {
                case FieldType.Text:
                case FieldType.DateTime:
                case FieldType.Choice:
                case FieldType.Boolean:
                case FieldType.Number:
                case FieldType.Currency:
                    return true;
                default:
                    return false;
            }
        }
        #endregion

        #endregion Private methods
    }
}
