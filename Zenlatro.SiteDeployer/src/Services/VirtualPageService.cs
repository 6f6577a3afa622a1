/*
 * Deploys virtual page definitions from JSON files into SharePoint lists. ProvisionPages reads
 * every page file and drops pages whose versions break the validation rules. It then passes the
 * remaining pages, in order, to the widget, generic-page and page-URL steps. Each step opens its
 * own client context and resolves its target list by title on the current web. It then upserts or
 * replaces rows, keyed on PageId plus PageTitle or PageVersionId, with filter queries built by
 * CreateFilterQuery. New rows go through ListService, while lookups, updates and deletes go
 * through the context.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.SiteDeployer.Common;
using Zenlatro.SiteDeployer.Models;
using Zenlatro.SiteDeployer.Models.Helpers;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaxonomyField = Microsoft.SharePoint.Client.Taxonomy.TaxonomyField;

namespace Zenlatro.SiteDeployer.Services
{
    /// <summary>
    /// Writes each page to four lists. PageWidgets_AK gets one row per widget per version,
    /// GenericPages_AK and PageUrls_AK get one row per page, and PageVersions_AK gets one row per
    /// version.
    /// </summary>
    public class VirtualPageService : SPWrapperBase
    {
        private const string _siteDefinitionsDirectory = "SiteDefinitions";
        private const string _pageContentDirectory = "PageContent";
        /// <summary>
        /// Subfolder under SiteDefinitions that holds the VirtualPages folder. It must be set
        /// before CheckPageFileOverride, because Path.Combine throws on a null segment.
        /// </summary>
        public string AssetDirectory { get; set; }
        /// <summary>
        /// New rows are added through this service by list name. Existence checks, updates and
        /// deletes use the context and list objects loaded here.
        /// </summary>
        private ListService _listService = new ListService();
        public VirtualPageService()
        {
        }
        /// <summary>
        /// Replaces, rather than merges, the widget rows of every page. An empty page list only
        /// prints the missing-file message.
        /// </summary>
        public void ProvisionPageWidgets(List<Page> pages)
        {
            if (pages.Count > 0)
            {
                string widgetPageListName = "PageWidgets_AK";

                using (var ctx = GetConsoleClientContext())
                {
                    Web web = GetWeb(ctx);
                    // Resolved by title on the current web. The result is null if no list has that
                    // title.
                    List widgetPageList = GetList(ctx, widgetPageListName);

                    ctx.Load(widgetPageList);
                    ctx.ExecuteQuery(string.Empty);
                    foreach (var page in pages)
                    {
                        var filterCriteria = new Dictionary<string, string>();
                        filterCriteria.Add("PageId", page.PageId);

                        // With versions, only the rows of each listed version are cleared and
                        // rebuilt. Widget rows of versions that are not in the file stay in place.
                        if (page.PageVersions != null && page.PageVersions.Count > 0)
                        {
                            foreach (var version in page.PageVersions)
                            {
                                filterCriteria.Clear();
                                filterCriteria.Add("PageId", page.PageId);
                                filterCriteria.Add("PageVersionId", version.PageVersionId);
                                // Deleting before adding keeps a redeploy from stacking duplicate
                                // widget rows for the same PageId and PageVersionId.
                                DeleteListItems(filterCriteria, widgetPageList, ctx);
                                AddPageWidgets(version.Widgets, version.PageProperties, version.PageId, version.PageVersionId, widgetPageListName, page.IsLegacyMode);
                            }
                        }
                        else
                        {
                            // The filter here holds only PageId, so every widget row of the page
                            // is deleted, whatever its version. The page's widgets are then
                            // re-added with PageId as their version id.
                            DeleteListItems(filterCriteria, widgetPageList, ctx);
                            AddPageWidgets(page.Widgets, page.PageProperties, page.PageId, page.PageId, widgetPageListName, page.IsLegacyMode);
                        }
                    }
                }
            }
            else
            {
                MissingPagesFileMessage();
            }
        }

        /// <summary>
        /// Upserts one GenericPages_AK row per page together with its version rows. It then sets
        /// the row's Persona taxonomy field from the page's semicolon-separated persona names. The
        /// context from this method is shared by all version and persona updates.
        /// </summary>
        public void ProvisionGenericPages(List<Page> pages)
        {
            if (pages.Count > 0)
            {
                string genericPagelistName = "GenericPages_AK";
                string pageVersionListName = "PageVersions_AK";
                var item = new Dictionary<string, string>();
                var filterCriteria = new Dictionary<string, string>();
                // In delivery mode the site and web ids come from the central URL. Otherwise they
                // come from the SharePoint URL.
                var siteIds = GetSiteIdFromUrl(IsDeliveryMode ? _centralUrl : _sharepointUrl);

                using (var ctx = GetConsoleClientContext())
                {
                    Web web = GetWeb(ctx);
                    List genericPageList = GetList(ctx, genericPagelistName);
                    // Called with useRootWeb true, but GetList always searches the current web,
                    // the same as for the other lists.
                    List pageVersionList = GetList(ctx, pageVersionListName, true);

                    ctx.Load(genericPageList);
                    ctx.Load(pageVersionList);
                    ctx.ExecuteQuery(string.Empty);

                    foreach (var page in pages)
                    {
                        var pageUrl = string.Empty;
                        if (!string.IsNullOrWhiteSpace(page.PageUrl))
                        {
                            // Prefixes the page URL with the site path and adds a leading slash if
                            // it is missing. For example, path "/sites/a" and PageUrl "about" give
                            // "/sites/a/about". In SPA mode the prefix is empty, so the result is
                            // just "/about".
                            pageUrl = GetVirtualPageUrl(_sharepointUrl, web.ServerRelativeUrl) + (page.PageUrl.StartsWith("/") ? page.PageUrl : "/" + page.PageUrl);
                        }
                        else
                            pageUrl = web.ServerRelativeUrl;

                        var pageProperties = page.PageProperties != null ? JsonConvert.SerializeObject(page.PageProperties) : "";

                        if (page.PageVersions != null && page.PageVersions.Count > 0)
                        {
                            // The version whose id equals the PageId is the default version that
                            // validation requires. Its properties replace the page-level ones when
                            // present.
                            var activeVersion = page.PageVersions.FirstOrDefault(x => x.PageVersionId == page.PageId);
                            if (activeVersion != null && activeVersion.PageProperties != null)
                            {
                                pageProperties = JsonConvert.SerializeObject(activeVersion.PageProperties);
                            }
                        }

                        // Turns the serialized JSON into a JSON string literal, with surrounding
                        // quotes and escaped inner quotes. The column therefore stores quoted
                        // text, not a bare object.
                        pageProperties = JsonConvert.ToString(pageProperties);

                        item.Clear();
                        item.Add("Title", page.PageName);
                        item.Add("PageId", page.PageId);
                        item.Add("PageTitle", page.PageName);
                        item.Add("PageUrl", pageUrl);
                        item.Add("PageProperties", pageProperties);
                        // Stored as SiteId and WebId joined by an underscore.
                        item.Add("SiteId", siteIds.SiteId + "_" + siteIds.WebId);
                        item.Add("PagePriorityGroups", "All");

                        //check for pageid and pagetitle, then update
                        var filter = new Dictionary<string, string>();
                        filter.Add("PageTitle", page.PageName);
                        filter.Add("PageId", page.PageId);
                        var exists = ListItemExists(filter, genericPageList, ctx);
                        // A failure here is logged and the loop moves on to the persona step for
                        // the same page. The remaining pages are not stopped.
                        try
                        {
                            if (!exists)
                            {
                                _listService.AddItemToList(genericPagelistName, item, true);
                            }
                            else
                            {
                                UpdateListItem(filter, genericPageList, ctx, item);
                            }

                            if (page.PageVersions != null && page.PageVersions.Count > 0)
                            {
                                foreach (var version in page.PageVersions)
                                {
                                    ProvisionPageVersion(ctx, pageVersionList, page, pageVersionListName, version);
                                }
                            }
                            else
                            {
                                // A page with no versions still gets one default version row, with
                                // its id equal to the PageId.
                                ProvisionPageVersion(ctx, pageVersionList, page, pageVersionListName);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("There was a problem deploying the virtual page properties to Sharepoint. This may be caused by the IsLegacyMode value in the file: " + ex.Message);
                            Console.ResetColor();
                        }

                        // Reads back the rows matching PageTitle and PageId so the Persona field
                        // can be set on them. The inline dictionary is passed as the last argument
                        // of GetItemsFromList.
                        var postField = GetItemsFromList(ctx, genericPageList, filter, new Dictionary<string, string>() { { "Persona", "All" } });
                        foreach (var _listItem in postField)
                        {
                            // The Fields collection is reloaded for every matched row, and each
                            // reload makes a round trip.
                            ctx.Load(genericPageList.Fields);
                            ctx.ExecuteQuery(string.Empty);

                            var field = genericPageList.Fields.Where(x => x.InternalName.Equals("persona", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

                            if (field != null)
                            {
                                // The persona column is handled as a managed-metadata field. Its
                                // SspId picks the term store, and AllowMultipleValues picks the
                                // value format.
                                var pageField = field as TaxonomyField;

                                // For example, "Sales; HR;" becomes ["Sales", "HR"]. Empty entries
                                // are dropped and names are trimmed. A null or empty Personas
                                // value falls back to ["All"].
                                List<string> subPersonaNames = string.IsNullOrEmpty(page.Personas) ? new List<string> { "All" } : page.Personas.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                                var session = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(ctx);
                                var termStore = session.TermStores.GetById(pageField.SspId);
                                ctx.Load(termStore);
                                ctx.ExecuteQuery(string.Empty);

                                // Passing true asks SharePoint to create the site collection term
                                // group if it does not exist yet.
                                TermGroup IGroup = termStore.GetSiteCollectionGroup(ctx.Site, true);
                                ctx.Load(IGroup.TermSets);
                                ctx.ExecuteQuery(string.Empty);

                                // Takes the term set named persona, ignoring case. First throws if
                                // the group has no such set.
                                var term = IGroup.TermSets.Where(x => x.Name.Equals("persona", StringComparison.InvariantCultureIgnoreCase)).First();
                                ctx.Load(term);
                                ctx.ExecuteQuery(string.Empty);
                                var termId = term.Id;

                                TaxonomyService taxonomyService = new TaxonomyService();
                                // Each returned entry pairs a term label (Key) with its term id
                                // (Value). Both are used below to build field values.
                                var terms = taxonomyService.GetTermIds(subPersonaNames, termId, pageField.SspId);

                                if (pageField.AllowMultipleValues)
                                {
                                    List<string> formattedPersonaString = new List<string>();
                                    foreach (var persona in terms)
                                    {
                                        // Builds the "WssId;#Label|TermGuid" form, with -1 as the
                                        // WssId. A term "Sales" becomes "-1;#Sales|<guid>", and
                                        // the entries are then joined with ";#".
                                        formattedPersonaString.Add("-1;#" + persona.Key + "|" + persona.Value.ToString());
                                    }

                                    var fieldValueCollection = new TaxonomyFieldValueCollection(ctx, string.Join(";#", formattedPersonaString.ToArray()), pageField);
                                    _listItem["Persona"] = fieldValueCollection;
                                }
                                else
                                {
                                    // A single-value field takes only the first resolved term. If
                                    // no term resolves, the field keeps its current value.
                                    if (terms.Count > 0)
                                    {
                                        var persona = terms.First();
                                        var value = new TaxonomyFieldValue();
                                        value.Label = persona.Key;
                                        value.TermGuid = persona.Value.ToString();
                                        value.WssId = -1;
                                        pageField.SetFieldValueByValue(_listItem, value);
                                    }
                                }
                            }

                            // Update only queues the change. The ExecuteQuery after the loop sends
                            // the updates of all matched rows in one call.
                            _listItem.Update();
                        }
                        ctx.ExecuteQuery(string.Empty);

                    }
                }
            }
            else
            {
                MissingPagesFileMessage();
            }
        }
        /// <summary>
        /// Upserts one PageUrls_AK row per page, keyed on PageTitle and PageId. It also stores the
        /// page type, reference list and extra select columns used to look the page up.
        /// </summary>
        public void ProvisionPageUrls(List<Page> pages)
        {
            if (pages.Count > 0)
            {
                string listName = "PageUrls_AK";

                var item = new Dictionary<string, string>();
                using (ClientContext ctx = GetConsoleClientContext())
                {
                    Web web = GetWeb(ctx);
                    List list = GetList(ctx, listName);
                    Web rootWeb = ctx.Site.RootWeb;
                    ctx.Load(rootWeb, r => r.Id, r => r.Title, r => r.Url);
                    ctx.Load(list);
                    ctx.ExecuteQuery(string.Empty);
                    foreach (var page in pages)
                    {
                        var pageUrl = string.Empty;
                        if (!string.IsNullOrWhiteSpace(page.PageUrl))
                        {
                            var domain = GetVirtualPageUrl(_sharepointUrl, web.ServerRelativeUrl);
                            // A slash is added only when neither side has one. "/sites/a" and
                            // "home" give "/sites/a/home", while "/sites/a" and "/home" are joined
                            // as they are.
                            if (!domain.EndsWith("/") && !page.PageUrl.StartsWith("/"))
                            {
                                domain = domain + "/";
                            }

                            pageUrl = domain + page.PageUrl;
                        }
                        else
                            pageUrl = web.ServerRelativeUrl;

                        item.Clear();
                        item.Add("Title", page.PageName);
                        item.Add("PageId", page.PageId);
                        item.Add("PageType", page.PageType);
                        item.Add("PageTitle", page.PageName);
                        item.Add("PageUrl", pageUrl);
                        item.Add("ReferenceList", page.ReferenceList);
                        item.Add("AdditionalSelectColumns", page.AdditionalSelectColumns);

                        //check for pageid and pagetitle, then update
                        var filter = new Dictionary<string, string>();
                        filter.Add("PageTitle", page.PageName);
                        filter.Add("PageId", page.PageId);
                        var exists = ListItemExists(filter, list, ctx);
                        // Add or update failures are logged per page, and the loop continues with
                        // the next page.
                        try
                        {
                            if (!exists)
                            {
                                _listService.AddItemToList(listName, item, true);
                            }
                            else
                            {
                                UpdateListItem(filter, list, ctx, item);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("There was a problem deploying the virtual page properties to Sharepoint. This may be caused by the IsLegacyMode value in the file: " + ex.Message);
                            Console.ResetColor();
                        }
                    }
                }
            }
            else
            {
                MissingPagesFileMessage();
            }
        }
        private string RemoveDomain(string url)
        {
            var returnValue = url;
            try
            {
                Uri uri = new Uri(url);
                returnValue = uri.PathAndQuery;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error removing domain on $" + url + " $" + ex.Message);
            }
            return returnValue;
        }
        /// <summary>
        /// Helps generate virtual page urls
        /// </summary>
        public string GetVirtualPageUrl(string deliveryurl, string serverurl)
        {
            // A blank server-relative URL is replaced by the value from SettingsService before the
            // choice below.
            if (String.IsNullOrWhiteSpace(serverurl))
            {
                SettingsService settings = new SettingsService();
                serverurl = settings.GetServerRelativeUrl();
            }

            if (string.IsNullOrWhiteSpace(deliveryurl))
            {
                deliveryurl = _sharepointUrl;
            }

            // In SPA mode the prefix is always empty. Otherwise it is the path part of the
            // delivery URL, and serverurl is used only if the delivery URL is still blank after
            // the fallback to _sharepointUrl.
            return _isSPA ? string.Empty : !string.IsNullOrWhiteSpace(deliveryurl) ? RemoveDomain(deliveryurl) : serverurl;
        }
        //for each page, get virtual pages
        //for each virtualpage
        //if missing, create new item
        //else update existing item
        public void ProvisionPages()
        {
            try
            {
                // Any file that fails to parse rethrows from here. The catch below then skips all
                // three provisioning steps.
                var pages = CheckPageFileOverride();

                var validpages = new List<Page>();

                foreach (var page in pages)
                {
                    // Pages that fail validation are only reported and skipped. The other pages
                    // are still deployed.
                    if (IsValidPageConfiguration(page))
                    {
                        validpages.Add(page);
                    }
                }

                // The steps run in this order, and an exception in one stops the ones after it. A
                // widget without exactly one of instance id and properties throws from
                // AddPageWidgets, so generic pages and URLs are not written.
                ProvisionPageWidgets(validpages);
                ProvisionGenericPages(validpages);
                ProvisionPageUrls(validpages);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Please check the format of your JSON file..., " + ex.Message);
                Console.ResetColor();
            }
        }
        /// <summary>
        /// Each top-level *.json file in
        /// EnvironmentPath/SiteDefinitions/AssetDirectory/VirtualPages holds one page. It is
        /// deserialized as a JsonPage and mapped to a Page by ModelMapper. Directory.GetFiles
        /// throws if the folder does not exist.
        /// </summary>
        public List<Page> CheckPageFileOverride()
        {
            var pages = new List<Page>();
            string pageFolderPath = Path.Combine(EnvironmentPath, _siteDefinitionsDirectory, AssetDirectory, "VirtualPages");
            string[] jsonFiles = Directory.GetFiles(pageFolderPath, "*.json", SearchOption.TopDirectoryOnly);
            System.Console.WriteLine("Reading Virtual Page Path: " + pageFolderPath);
            foreach (var path in jsonFiles)
            {
                System.Console.WriteLine("Virtual Page File Found: " + path);
                if (System.IO.File.Exists(path))
                {
                    var pageText = System.IO.File.ReadAllText(path);
                    // Empty files are skipped without a message. A parse or mapping error is
                    // logged with the file path and rethrown, so one bad file aborts the whole
                    // read.
                    if (!string.IsNullOrEmpty(pageText))
                    {
                        try
                        {
                            var page = JsonConvert.DeserializeObject<JsonPage>(pageText);
                            var jsPage = ModelMapper.MapUIModelToPage(page);
                            pages.Add(jsPage);
                        }
                        catch (Exception ex)
                        {
                            System.Console.WriteLine("Error with Virtual Page File:  " + path + " " + ex.Message + " " + ex.Message);
                            throw;
                        }
                    }
                }
            }
            return pages;
        }
        void MissingPagesFileMessage()
        {
            System.Console.WriteLine("Empty pages file, please check VirtualPages\\pages.json file");
        }
        #region SharePoint Methods

        /// <summary>
        /// Loads all lists of the current web in one query and matches the title
        /// case-insensitively. It returns null when no list matches, and callers then pass that
        /// null to ctx.Load.
        /// </summary>
        private List GetList(ClientContext ctx, string listName, bool useRootWeb = false)
        {
            //WARNING: this was using root web and that broke things
            var web = GetWeb(ctx);

            // get all available lists for current site
            var lists = web.Lists;

            // load lists
            var loadedLists = ctx.LoadQuery(lists);
            // execute loading query
            ctx.ExecuteQuery(string.Empty);
            // get first list whose title equals the specified list name
            return loadedLists.FirstOrDefault(folder => folder.Title.Equals(listName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Determines if a list item exists
        /// </summary>
        private bool ListItemExists(string itemName, List list, ClientContext ctx)
        {
            bool exists = false;
            var camlQuery = CamlQuery.CreateAllItemsQuery();
            var listItems = list.GetItems(camlQuery);
            ctx.Load(listItems);
            ctx.ExecuteQuery(string.Empty);
            foreach (var listItem in listItems)
            {
                if (listItem["Title"] != null && listItem["Title"].ToString().Equals(itemName))
                {
                    exists = true;
                    break;
                }
            }
            return exists;
        }

        /// <summary>
        /// Determines of a list item exists based on multiple selectors
        /// </summary>
        private bool ListItemExists(Dictionary<string, string> selectors, List list, ClientContext ctx)
        {
            bool exists = false;
            if (selectors.Count > 0)
            {
                var query = new CamlQuery();
                CamlQueryCriteria critiera = CreateFilterQuery(selectors);

                CamlQueryRequest request = CamlQueryRequestBuilder.Build(critiera, 1000);
                query.ViewXml = request.QueryText;

                var result = list.GetItems(query);
                ctx.Load(result);
                ctx.ExecuteQuery(string.Empty);
                if (result.Count > 0)
                {
                    exists = true;
                }
            }
            return exists;
        }

        /// <summary>
        /// Updates a list item
        /// </summary>
        private void UpdateListItem(Dictionary<string, string> selectors, List list, ClientContext ctx, Dictionary<string, string> columns)
        {
            if (selectors.Count > 0)
            {
                var query = new CamlQuery();
                CamlQueryCriteria critiera = CreateFilterQuery(selectors);

                CamlQueryRequest request = CamlQueryRequestBuilder.Build(critiera, 1000);
                query.ViewXml = request.QueryText;
                var result = list.GetItems(query);
                ctx.Load(result);
                ctx.ExecuteQuery(string.Empty);
                if (result.Count > 0)
                {
                    foreach (var key in columns.Keys)
                    {
                        // Values are assigned as plain strings, whatever the column type.
                        result[0][key] = columns[key];
                    }

                    result[0].Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// Deletes a list items
        /// </summary>
        private void DeleteListItems(Dictionary<string, string> selectors, List list, ClientContext ctx)
        {
            if (selectors.Count > 0)
            {
                var query = new CamlQuery();
                CamlQueryCriteria critiera = CreateFilterQuery(selectors);

                CamlQueryRequest request = CamlQueryRequestBuilder.Build(critiera, 1000);
                query.ViewXml = request.QueryText;
                var result = list.GetItems(query);
                ctx.Load(result);
                ctx.ExecuteQuery(string.Empty);
                if (result.Count > 0)
                {
                    while (result.Count > 0)
                    {
                        // Each DeleteObject call queues the delete and removes the item from the
                        // loaded collection. Index 0 therefore moves to the next row until the
                        // collection is empty.
                        result[0].DeleteObject();
                    }

                    ctx.ExecuteQuery(string.Empty);
                }
            }
        }

        /// <summary>
        /// ANDs one condition per selector. Values are trimmed, and a null or empty value becomes
        /// an IsNull test. For example, {PageId: "p1", PageVersionId: ""} gives PageId = "p1" AND
        /// PageVersionId is null.
        /// </summary>
        private CamlQueryCriteria CreateFilterQuery(Dictionary<string, string> selectors)
        {
            var criteria = new CamlQueryCriteria();
            List<Zenlatro.Common.Entities.Query.Expressions.Expression> expressions = new List<Zenlatro.Common.Entities.Query.Expressions.Expression>();

            if (selectors != null)
            {
                foreach (string column in selectors.Keys)
                {
                    if (String.IsNullOrEmpty(selectors[column]))
                        expressions.Add(new StringPropertyExpression(column).IsNull());
                    else
                        expressions.Add(new StringPropertyExpression(column).EqualTo(selectors[column].Trim()));
                }
            }

            criteria.Filter = Zenlatro.Common.Entities.Query.Expressions.Expression.And(expressions);
            return criteria;
        }
        #endregion SharePoint Methods

        #region Widgets
        /// <summary>
        /// Adds one row per widget and never updates existing rows. Callers clear old rows first
        /// with DeleteListItems.
        /// </summary>
        private void AddPageWidgets(List<PageWidget> widgets, PageProperties pageProperties, string pageId, string versionId, string listName, bool isLegacyMode)
        {
            var item = new Dictionary<string, string>();
            foreach (var widget in widgets)
            {
                //check if Widget Properties and Instance widget is null
                var isInstanceProvided = !String.IsNullOrEmpty(widget.WidgetInstanceId.Trim()) ? true : false;
                var isPropertiesProvided = !String.IsNullOrEmpty(widget.WidgetProperties.Trim()) ? true : false;

                // A widget must name exactly one of an instance id or inline properties. Both or
                // neither throws, and the exception is not caught here.
                if (isInstanceProvided && isPropertiesProvided || !isInstanceProvided && !isPropertiesProvided)
                {
                    throw new Exception("There was a problem with the structure of the widgets associated with the Virtual Page. Please make sure Widget Instance ID and Widget Properties are formulated properly.");
                }

                item.Clear();
                // The layout id comes from the first layoutTemplate entry whose id equals the
                // widget's ContainerId. First throws if no entry matches.
                var layoutId = pageProperties.layoutTemplate.Where(x => x.id == widget.ContainerId).Select(x => x.layoutid).First();
                item.Add("Title", widget.Title);
                item.Add("PageId", pageId);
                item.Add("PageVersionId", versionId);
                item.Add("ContainerId", widget.ContainerId);
                item.Add("WidgetInstanceId", widget.WidgetInstanceId);
                item.Add("DisplayOrder", widget.DisplayOrder);
                item.Add("Grid", widget.Grid);
                item.Add("WidgetProperties", widget.WidgetProperties);
                item.Add("LayoutId", layoutId);
                item.Add("ZoneId", widget.ZoneId);

                if (!isLegacyMode)
                {
                    /* Widgets defined by their properties get a newly generated virtual widget id for each version,
                     so that each version keeps its own set of ids; widgets referring to an instance leave it empty. */
                   item.Add("VirtualWidgetInstanceId", !isInstanceProvided ? Guid.NewGuid().ToString() : string.Empty);
                }

                // Only add failures are caught. The failed widget is logged and the loop continues
                // with the next one.
                try
                {
                    _listService.AddItemToList(listName, item, true);
                }
                catch (Exception ex)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("There was a problem deploying the virtual page properties to Sharepoint. This may be caused by the IsLegacyMode value in the file: " + ex.Message);
                    Console.ResetColor();
                }
            }
        }
        #endregion Widgets

        #region PageVersions
        /// <summary>
        /// Upserts one PageVersions_AK row keyed on PageId and PageVersionId. With a null version
        /// it writes a default row: id equal to PageId, name "Default", priority group "All" and
        /// IsActive "1".
        /// </summary>
        private void ProvisionPageVersion(ClientContext ctx, List list, Page page, string listName, PageVersion version = null)
        {
            var item = new Dictionary<string, string>();
            var filterCriteria = new Dictionary<string, string>();
            filterCriteria.Add("PageId", page.PageId);
            filterCriteria.Add("PageVersionId", !string.IsNullOrEmpty(version?.PageVersionId) ? version.PageVersionId : page.PageId);

            item.Clear();
            item.Add("Title", !string.IsNullOrEmpty(version?.Title) ? version.Title : page.PageName);
            item.Add("PageId", page.PageId);
            item.Add("PageVersionId", !string.IsNullOrEmpty(version?.PageVersionId) ? version.PageVersionId : page.PageId);
            item.Add("PageVersionName", !string.IsNullOrEmpty(version?.PageVersionName) ? version.PageVersionName : "Default");
            item.Add("PageVersionDescription", !string.IsNullOrEmpty(version?.PageVersionDescription) ? version.PageVersionDescription : $"Default Version for {page.PageName}");
            item.Add("PageVersionPriorityGroup", !string.IsNullOrEmpty(version?.PageVersionPriorityGroup) ? version.PageVersionPriorityGroup : "All");
            // IsActive is "1" for a missing or active version and "0" for an inactive one.
            item.Add("IsActive", version != null && version.IsActive ? "1" : version == null ? "1" : "0");

            bool exists = ListItemExists(filterCriteria, list, ctx);


            if (!exists)
            {
                _listService.AddItemToList(listName, item, true);
            }
            else
            {
                UpdateListItem(filterCriteria, list, ctx, item);
            }

        }

        /// <summary>
        /// Pages without versions are always valid. Otherwise the checks run in order and only the
        /// first failure is reported.
        /// </summary>
        private bool IsValidPageConfiguration(Page page)
        {
            if (page.PageVersions != null && page.PageVersions.Count > 0)
            {
                if (!HasDefaultVersion(page.PageVersions, page.PageId))
                {
                    ShowErrorMessage("Deploy Virtual Page Error - Default page version having PriorityGroup 'All' and IsActive not found for PageId => " + page.PageId);
                    return false;
                }
                else if (HasActiveVersionsWithSamePriorityGroup(page.PageVersions))
                {
                    ShowErrorMessage("Deploy Virtual Page Error - Cannot have multiple active version of same Priority Group for PageId => " + page.PageId);
                    return false;
                }
                else if (HasMultipleVersionWithSameId(page.PageVersions))
                {
                    ShowErrorMessage("Deploy Virtual Page Error - Cannot have multiple version with same PageVersionId for PageId => " + page.PageId);
                    return false;
                }
            }
            return true;
        }

        private bool HasDefaultVersion(List<PageVersion> pageVersions, string pageId)
        {
            // The default version has an id equal to the PageId, is active and has priority group
            // "all" in any case. A null group never matches.
            return pageVersions.Any(x => x.PageVersionId == pageId && x.PageVersionPriorityGroup?.ToLower() == "all" && x.IsActive);
        }

        private bool HasActiveVersionsWithSamePriorityGroup(List<PageVersion> pageVersions)
        {
            // Compares every ordered pair of versions, ignoring case. For example, two active
            // versions with groups "Sales" and "sales" make the page invalid, while an inactive
            // duplicate does not.
            for (var i = 0; i < pageVersions.Count; i++)
            {
                for (int j = 0; j < pageVersions.Count; j++)
                {
                    var pageVersion = pageVersions[j];
                    if (pageVersions[i].IsActive && j != i && pageVersion.IsActive && pageVersion.PageVersionPriorityGroup.ToLower() == pageVersions[i].PageVersionPriorityGroup.ToLower())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool HasMultipleVersionWithSameId(List<PageVersion> pageVersions)
        {
            // Compares every pair of version ids, ignoring case. For example, "V1" and "v1" count
            // as the same id.
            for (var i = 0; i < pageVersions.Count; i++)
            {
                for (int j = 0; j < pageVersions.Count; j++)
                {
                    if (j != i && pageVersions[j].PageVersionId.ToLower() == pageVersions[i].PageVersionId.ToLower())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void ShowErrorMessage(string message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message);
            Console.ResetColor();
        }
        #endregion
    }
}
