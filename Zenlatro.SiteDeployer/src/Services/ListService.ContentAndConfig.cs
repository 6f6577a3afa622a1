/*
 * Reads and changes SharePoint list items, files, permissions and content types through CSOM, and
 * removes properties from JSON tokens. Each public method opens its own context from
 * GetConsoleClientContext, resolves a web or list, queues changes, sends them with ExecuteQuery
 * and disposes the context before returning. Item edits follow one pattern: fetch items with
 * GetItemsFromList, assign column values, call Update on each item, then send everything in one
 * round trip. UpdateListContent and AddListContent pass items through
 * UpdateLanguageVariantColumns, which can run its own ExecuteQuery partway through and so also
 * sends whatever the caller queued before it. The config getter and setter use a fixed list keyed
 * by Title with a Value column.
 */
using Zenlatro.Interchange.Core;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeDevPnP.Core;
using OfficeDevPnP.Core.Entities;
using OfficeDevPnP.Core.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class ListService : SPWrapperBase
    {
        /// <summary>
        /// Edits jsonData in place and returns that same instance. Array and Object values are
        /// located by JsonPath. Every other type is removed by name from the top level through the
        /// dynamic call. If the path matches nothing, SelectToken yields null and reading Parent
        /// throws.
        /// </summary>
        private JToken RemoveJsonProperty(dynamic jsonData, RemoveJsonProperty property)
        {
            switch (property.ValueType)
            {
                case JsonType.Integer:
                    jsonData.Remove(property.PropertyName); //unsets the string
                    break;

                case JsonType.Boolean:
                    jsonData.Remove(property.PropertyName); //unsets the string
                    break;

                case JsonType.Array:
                    // The enclosing JProperty is removed when there is one, so key and value go
                    // together. For example, "$.settings.items" drops the whole "items": [...]
                    // pair from settings. A node whose parent is not a JProperty, such as an array
                    // element, is removed on its own.
                    JToken array = jsonData.SelectToken(property.JsonPath);
                    (array.Parent as JProperty ?? array).Remove(); //removes the json array object
                    break;

                case JsonType.Object:
                    JToken obj = jsonData.SelectToken(property.JsonPath);
                    (obj.Parent as JProperty ?? obj).Remove(); //removes the json object
                    break;

                default:
                    jsonData.Remove(property.PropertyName); //unsets the string
                    break;
            }

            return jsonData;
        }

        /// <summary>
        /// Each update request is checked against every fetched item, so the work grows as requests
        /// × items. An item matches when its selector column's text equals SelectorValue and its
        /// IsModified flag reads false. Every match is handed to UpdateJsonPropertyInList with the
        /// column named by the request. A null value in either column throws at ToString.
        /// </summary>
        public void UpdateJsonProperties(string listName, List<UpdateJsonItem> itemsToUpdate, List<string> columnNames, bool useRootWeb = false)
        {
            using (var ctx = GetConsoleClientContext())
            {
                Microsoft.SharePoint.Client.List list = GetList(ctx, listName, useRootWeb);

                ListItemCollection items = GetItemsFromList(ctx, list, columnNames);

                foreach (var item in itemsToUpdate)
                {
                    foreach (ListItem listItem in items)
                    {
                        // A boolean false prints as "False", and ToLower turns it into "false".
                        // Items whose IsModified reads true are skipped.
                        if (listItem[item.SelectorName].ToString() == item.SelectorValue && listItem["IsModified"].ToString().ToLower() == "false")
                        {
                            UpdateJsonPropertyInList(ctx, list, listItem, item.ColumnToUpdate, item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives every item in the root-web Rail_AK list that has no RailItemId a new Guid, and
        /// sets its two flag columns to "0". Items that already have an id are left alone, so
        /// running this again only touches items added since the last run.
        /// </summary>
        public void UpdateRailItems()
        {
            using (var ctx = GetConsoleClientContext())
            {
                var columnNames = new List<string>() { "RailItemId", "IsSystemShipped", "IsModified" };

                Microsoft.SharePoint.Client.List list = GetList(ctx, "Rail_AK", true);

                ListItemCollection items = GetItemsFromList(ctx, list, columnNames);
                // An empty list skips the round trip entirely.
                if (items.Count > 0)
                {
                    foreach (ListItem existingItem in items)
                    {
                        var railItemId = existingItem["RailItemId"] != null ? existingItem["RailItemId"].ToString() : null;

                        if (string.IsNullOrEmpty(railItemId))
                        {
                            existingItem["RailItemId"] = Guid.NewGuid();
                            existingItem["IsSystemShipped"] = "0";
                            existingItem["IsModified"] = "0";
                            existingItem.Update();
                        }
                    }
                    list.Update();

                    // One request sends every item update queued in the loop.
                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// Uses the same backfill pattern as UpdateRailItems. Items with an empty ViewId get a
        /// fresh Guid, and items with an existing ViewId are untouched.
        /// </summary>
        public void UpdateWidgetView()
        {
            using (var ctx = GetConsoleClientContext())
            {
                var columnNames = new List<string>() { "ViewId" };

                Microsoft.SharePoint.Client.List list = GetList(ctx, "WidgetViews_AK", true);

                ListItemCollection items = GetItemsFromList(ctx, list, columnNames);
                if (items.Count > 0)
                {
                    foreach (ListItem existingItem in items)
                    {
                        var viewId = existingItem["ViewId"] != null ? existingItem["ViewId"].ToString() : null;

                        if (string.IsNullOrEmpty(viewId))
                        {
                            existingItem["ViewId"] = Guid.NewGuid();                          
                            existingItem.Update();
                        }
                    }
                    list.Update();

                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// Loads the list with the given id from the web that GetWeb resolves. The returned object
        /// keeps its loaded properties, but its context is disposed when the using block ends, so
        /// any further request needs a new context.
        /// </summary>
        public List GetListByListId(Guid listId)
        {
            List list = null;

            using (var ctx = GetConsoleClientContext())
            {
                Web web = GetWeb(ctx);

                list = web.Lists.GetById(listId);
                ctx.Load(list);
                ctx.ExecuteQuery(string.Empty);
            }

            return list;
        }

        /// <summary>
        /// Updates list content based on provided selectors
        /// </summary>
        /// <param name="listName">The name of the list to update</param>
        /// <param name="selectors">The properties that define the items to update in the content list</param>
        /// <param name="columns">The new property values for the selected items in the content list</param>
        /// <param name="useRootWeb"></param>
        public void UpdateListContent(string listName, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool useRootWeb = false)
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    Microsoft.SharePoint.Client.List list = GetList(ctx, listName, useRootWeb);

                    int existingId = 0;
                    // ID is taken out of the caller's own dictionary, so the caller sees it gone
                    // afterwards, and it is never written as a column value. If "42" is passed,
                    // existingId becomes 42. A missing, zero or non-numeric value leaves 0.
                    if (columns.ContainsKey("ID"))
                    {
                        Int32.TryParse(columns["ID"], out existingId);

                        columns.Remove("ID");
                    }

                    // Every item matching the selectors gets the same column values. If nothing
                    // matches, no item changes, but ExecuteQuery still runs.
                    ListItemCollection items = GetItemsFromList(ctx, list, selectors, columns);

                    foreach (ListItem item in items)
                    {
                        foreach (var column in columns.Keys)
                        {
                            item[column] = columns[column];
                        }

                        // Runs before item.Update. When existingId is 0, it executes a query
                        // itself, which also sends updates queued for earlier items in this loop.
                        UpdateLanguageVariantColumns(listName, ctx, item, existingId);

                        item.Update();
                    }

                    ctx.ExecuteQuery(string.Empty);
                }
            }
            catch (Exception ex)
            {
                // The log line is written and then the original exception is rethrown with its
                // stack trace intact.
                Console.WriteLine("Error Updating List " + listName + " => " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Loads the web that GetWeb resolves and returns its Url. An empty string is returned only
        /// if the using block is never completed.
        /// </summary>
        public string GetSiteUrl(string siteId)
        {
            string webUrl = string.Empty;
            using (var ctx = GetConsoleClientContext())
            {
                Web web = GetWeb(ctx);

                ctx.Load(web);
                ctx.ExecuteQuery(string.Empty);

                webUrl = web.Url;
            }

            return webUrl;
        }

        /// <summary>
        /// Reads the Url of the web that GetWeb resolves for this context.
        /// </summary>
        public string GetSiteCollectionUrl()
        {
            string siteCollectionUrl = string.Empty;
            using (var ctx = GetConsoleClientContext())
            {
                var tenantSite = GetWeb(ctx);

                ctx.Load(tenantSite);
                ctx.ExecuteQuery(string.Empty);

                siteCollectionUrl = tenantSite.Url;
            }

            return siteCollectionUrl;
        }

        /// <summary>
        /// Each named list that GetList resolves gets its own permissions, and a null result skips
        /// that name.
        /// </summary>
        public void UpdateListsPermissions(List<string> listNames)
        {
            using (var ctx = GetConsoleClientContext())
            {
                Web web = GetWeb(ctx);

                for (int i = 0; i < listNames.Count; i++)
                {
                    var list = GetList(ctx, listNames[i], false);
                    if (list != null)
                    {
                        // Inheritance must be broken and executed first, so that the following
                        // grants land on the list's own scope. The two true arguments copy the
                        // current role assignments and clear unique permissions on child objects.
                        list.BreakRoleInheritance(true, true);
                        ctx.ExecuteQuery(string.Empty);

                        // Both levels go to the group whose name is the web title followed by "
                        // Visitors".
                        list.AddPermissionLevelToGroup(web.Title + " Visitors", RoleType.Editor, false);
                        list.AddPermissionLevelToGroup(web.Title + " Visitors", RoleType.Contributor, false);

                        ctx.ExecuteQuery(string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Replace tokens in an item file
        /// </summary>
        /// <param name="filePath">Full file path of the file that requires update</param>
        /// <param name="listName">List where the item will reside</param>
        /// <param name="listFilePath">Target location to place the file</param>
        /// <param name="tokens">Dictionary of tokens and replacement values</param>
        public void ReplaceTokensInMemory(string filePath, string listName, string listFilePath, Dictionary<string, string> tokens)
        {
            using (var ctx = GetConsoleClientContext())
            {
                Web web = GetWeb(ctx);
                Microsoft.SharePoint.Client.List list = web.Lists.GetByTitle(listName);
                ctx.Load(list.RootFolder);
                ctx.ExecuteQuery(string.Empty);

                //get the file and replace the tokens and apply the changes
                string source = System.IO.File.ReadAllText(filePath);
                foreach (var key in tokens.Keys)
                {
                    source = source.Replace(key, tokens[key]);
                }

                // GetBytes emits no byte order mark, so the upload holds only the UTF-8 text.
                byte[] fileArray = new UTF8Encoding().GetBytes(source);

                // On Windows, Path.Combine joins with backslashes, which are turned into URL
                // slashes. For example, "/sites/s/Pages" plus "sub\\a.aspx" becomes
                // "/sites/s/Pages/sub/a.aspx". A rooted listFilePath replaces the folder URL
                // entirely.
                string listTargetFilePath = System.IO.Path.Combine(list.RootFolder.ServerRelativeUrl, listFilePath);
                listTargetFilePath = listTargetFilePath.Replace("\\", "/");

                // Flushes anything still queued on the context before the file checks start.
                if (ctx.HasPendingRequest) ctx.ExecuteQuery(string.Empty);

                FileCreationInformation fileInfo = new FileCreationInformation
                {
                    Content = fileArray,
                    Url = listTargetFilePath,
                    Overwrite = true
                };

                //before uploading the file, ensure any checked out files are handled
                var existingFile = web.GetFileByServerRelativeUrl(listTargetFilePath);
                // Only Exists is loaded at first, so a missing file can be detected without
                // loading its other properties.
                ctx.Load(existingFile, f => f.Exists);
                ctx.ExecuteQuery(string.Empty);

                if (existingFile.Exists)
                {
                    ctx.Load(existingFile, f => f.CheckOutType);
                    ctx.ExecuteQuery(string.Empty);

                    //check if file is checked out and undo the checkout
                    if (existingFile.CheckOutType != Microsoft.SharePoint.Client.CheckOutType.None)
                    {
                        existingFile.UndoCheckOut();
                    }

                    //checkout if it exists
                    existingFile.CheckOut();
                    ctx.ExecuteQuery(string.Empty);
                }

                //upload the file to the list root folder
                var uploadedFile = list.RootFolder.Files.Add(fileInfo);
                ctx.Load(uploadedFile);
                ctx.ExecuteQuery(string.Empty);

                //check into the file that was just uploaded
                uploadedFile.CheckIn("token replaced", CheckinType.MajorCheckIn);
                ctx.ExecuteQuery(string.Empty);
            }
        }

        /// <summary>
        /// Add content to a list if it does not exist
        /// </summary>
        /// <param name="listName">The name of the list to update</param>
        /// <param name="selectors">The properties that determine if items are added to the content list</param>
        /// <param name="columns">The new property values for the item to be added in the content list</param>
        /// <param name="useRootWeb"></param>
        public void AddListContent(string listName, Dictionary<string, string> selectors, Dictionary<string, string> columns, bool useRootWeb = false)
        {
            // The item is added only when no item matches the selectors. A match, or a list that
            // GetList returns as null, raises InvalidOperationException, which is logged and
            // rethrown. For example, if selectors {Title:"Home"} match an existing item, nothing
            // is added.
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    List list = GetList(ctx, listName, useRootWeb);

                    if (list != null)
                    {
                        ListItemCollection items = GetItemsFromList(ctx, list, selectors, columns);
                        if (items.Count == 0)
                        {
                            ListItemCreationInformation itemCreateInfo = new ListItemCreationInformation();
                            var item = list.AddItem(itemCreateInfo);
                            foreach (var column in columns.Keys)
                            {
                                // Every entry in columns is written, including any "ID" key,
                                // because this method does not strip it the way UpdateListContent
                                // does.
                                item[column] = columns[column];
                            }

                            // This item has not been saved yet, so it is saved first to get the
                            // id the server assigns, which is then used for AkId.
                            UpdateLanguageVariantColumns(listName, ctx, item);

                            item.Update();

                            ctx.ExecuteQuery(string.Empty);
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
                Console.WriteLine("Error Adding to List " + listName, ex);
                throw;
            }
        }

        #region Create/Update config List functions

        /// <summary>
        /// Only acts when IsMultingualEnabled is set and listName equals, ignoring case, an entry
        /// of the fixed list, which currently holds one name. Both conditions are plain bools, so
        /// &amp; gives the same result as &amp;&amp;. The item gets language id 1033 with code
        /// "en-US", and AkId is set from existingId or from the item's own Id.
        /// </summary>
        private void UpdateLanguageVariantColumns(string listName, ClientContext ctx, ListItem listItem, int existingId = 0)
        {
            int lcid = 1033;
            string languageCode = "en-US";

            List<string> lists = new List<string>()
            {
                "WidgetProperties_AK".ToLower()
            };

            bool isWp = lists.Any(lang => listName.ToLower() == lang);

            if (IsMultingualEnabled & isWp)
            {
                Console.WriteLine($"UpdateLanguageVariantColumns: Applying multlingual fields to {listName} item - {listItem["Title"]}");

                //set multilanguage columns
                listItem["AkLanguageId"] = lcid;
                listItem["AkLanguageCode"] = languageCode;

                // A positive existingId, such as 42 from UpdateListContent, is copied straight
                // into AkId with no extra round trip.
                if (existingId > 0)
                {
                    listItem["AkId"] = existingId;
                }
                else
                {
                    // Saving here sends every change pending on the context, not just this item. A
                    // new item therefore exists on the server before the caller's own Update and
                    // ExecuteQuery.
                    listItem.Update();
                    ctx.Load(listItem, i => i.Id);
                    ctx.ExecuteQuery(string.Empty);
                    // After the query, Id holds the number the server assigned, and it is queued
                    // into AkId for the caller's next Update.
                    listItem["AkId"] = listItem.Id;
                }
            }
        }

        /// <summary>
        /// Sets a config value for non context specific items (E.G DomainName)
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="propertyValue"></param>
        public void SetConfigProperty(string propertyName, string propertyValue)
        {
            // Acts as an upsert keyed by Title in the root-web configuration list. Every item
            // whose Title matches gets both Title and Value overwritten, so duplicate titles all
            // receive the value.
            string listName = "DigispaceConfigurationIDS_AK";
            try
            {
                bool updated = false;
                Dictionary<string, string> selectors = new Dictionary<string, string>();
                selectors.Add("Title", propertyName);
                Dictionary<string, string> columns = new Dictionary<string, string>();
                columns.Add("Title", propertyName);
                columns.Add("Value", propertyValue);

                using (var ctx = GetConsoleClientContext())
                {
                    Microsoft.SharePoint.Client.List list = GetList(ctx, listName, true);

                    ListItemCollection items = GetItemsFromList(ctx, list, selectors, columns);
                    foreach (ListItem item in items)
                    {
                        updated = true;
                        foreach (var column in columns.Keys)
                        {
                            item[column] = columns[column];
                        }

                        item.Update();
                    }
                    // A round trip is made only when at least one item changed.
                    if (updated)
                    {
                        ctx.ExecuteQuery(string.Empty);
                    }
                }

                // Runs after the first context is disposed. When no item matched, the same Title
                // and Value columns are added through AddItemToList.
                if (!updated)
                {
                    AddItemToList(listName, columns, false);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Updating List " + listName + " => " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets a config value
        /// </summary>
        /// <param name="propertyName"></param>
        public string GetConfigProperty(string propertyName)
        {
            // Returns the Value of the first item whose Title matches propertyName, or "" when no
            // item matches. A null Value throws at ToString, and that exception is logged and
            // rethrown.
            string listName = "DigispaceConfigurationIDS_AK";
            try
            {
                string value = "";
                Dictionary<string, string> selectors = new Dictionary<string, string>();
                selectors.Add("Title", propertyName);
                Dictionary<string, string> columns = new Dictionary<string, string>();
                columns.Add("Value", "");

                using (var ctx = GetConsoleClientContext())
                {
                    Microsoft.SharePoint.Client.List list = GetList(ctx, listName, true);

                    ListItemCollection items = GetItemsFromList(ctx, list, selectors, columns);
                    foreach (ListItem item in items)
                    {
                        value = item["Value"].ToString();
                        // With duplicate titles, the value comes from whichever item the query
                        // returns first.
                        break;
                    }
                }

                return value;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Getting List " + listName + " => " + ex.Message);
                throw;
            }
        }

        #endregion Create/Update config List functions

        #region Content Types Refactor 

        /// <summary>
        /// Goes through each content type group and applies it
        /// </summary>
        /// <param name="contentTypes"></param>
        /// <returns></returns>
        public bool SetUpContentType(string contentTypes)
        {
            // Returns true for a null or empty input without doing any work. The XML passes
            // through TaxonomyService.SetTermSetId, and its returned document is the one processed
            // afterwards.
            bool success = true;

            try
            {
                if (!string.IsNullOrEmpty(contentTypes))
                {
                    var xmlContent = new XmlDocument();
                    xmlContent.LoadXml(contentTypes);

                    TaxonomyService taxonomyService = new TaxonomyService();

                    xmlContent = taxonomyService.SetTermSetId(xmlContent);

                    // The "//ContentType" path matches ContentType elements at any depth, in
                    // document order.
                    XmlNodeList contentTypeGroups = xmlContent.SelectNodes("//ContentType");
                    // Every content type is built, and success stays false once any of them fails.
                    foreach (XmlNode contentTypeGroup in contentTypeGroups)
                    {
                        success = BuildContentType(contentTypeGroup, null) && success;
                    }
                }
            }
            catch (Exception ex)
            {
                // Invalid XML, or an exception from any build, ends the loop. Content types after
                // that point are never built, and the result becomes false.
                Console.WriteLine(ex);
                success = false;
            }

            return success;
        }
        #endregion Content Types Refactor
    }
}
