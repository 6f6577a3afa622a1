using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Instructions;
using Microsoft.SharePoint.Client.Taxonomy;
using Zenlatro.Logging;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Entities.Query.Expressions;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Services
{
    public class PageManagementService : BaseService, IPageManagementService
    {
        #region Public Methods

        /// <summary>
        /// Adds a Page to the SharePoint list with line item that includes the page and all data
        /// </summary>
        /// <param name="pageObject"></param>
        /// <param name="useRootWeb"></param>
        /// <returns></returns>
        public string AddPage(PageObject pageObject, bool useRootWeb)
        {
            //Get the page type object for legacy (BackCompat) or category object
            var pageType = GetPageTypes(useRootWeb).Where(pt => pt.Type.Equals(pageObject.PageType, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

            //Unique Value for the Upload(Update) action in the connector that maps to Page Id
            Dictionary<string, string> uniqueBatchKeyValues = new Dictionary<string, string> { { "PageId",pageObject.PageId } };

            //Default Column List  for PageObject
            Dictionary<string, string> dictInterchangeFields = new Dictionary<string, string>
            {
                { "Title",pageObject.PageType + "-" + pageObject.PageId },
                { "PageId",pageObject.PageId },
                { "PageTitle",pageObject.PageTitle },
                { "PageUrl",pageObject.PageUrl },
                { "PageProperties",pageObject.PageProperties }
            };

            //Default to generic PageObjects_AK list setup by Solution (add if does not exist) for backwards compatibility
            string interChangeListName = InterChangeKeys.PageObjectsList;
            // "-1" is only a starting value. Both branches overwrite it with the ID returned by
            // AddListContent.
            string pageItemListId = "-1";

            if (pageType != null) //Pages are published to the specfied Ref list and if not provisioned defaults to PageObjects_AK
            {
                interChangeListName = pageType.ReferenceList;

                //Add Page to specific Ref List (Updated to Ensure Back Compat)
                pageItemListId = ListServiceInstance.AddListContent(interChangeListName, uniqueBatchKeyValues, dictInterchangeFields, useRootWeb);

                //Create a page url string to list id entry
                dictInterchangeFields = new Dictionary<string, string>()
                {
                    { "Title",pageObject.PageType + "-" + pageObject.PageId },
                    { "PageId", pageObject.PageId },
                    { "PageType", pageObject.PageType },
                    { "PageUrl", pageObject.PageUrl },
                    { "ReferenceList", pageType.ReferenceList },
                    { "AdditionalSelectColumns", String.Join(",", pageObject.PageTypeColumns) },
                    { "PageTitle", pageObject.PageTitle }
                };

                //Add to the URL Tracking List for unique Page URL matches all pages of all types ids must be unique
                ListServiceInstance.AddListContent(InterChangeKeys.PageUrlsList, uniqueBatchKeyValues, dictInterchangeFields, useRootWeb);
            }
            else
            {
                TraceEvents.Log.Debug("Could not find page type '" + pageObject.PageType + "'. Falling back to " + InterChangeKeys.PageObjectsList + ".");
                pageItemListId = ListServiceInstance.AddListContent(interChangeListName, uniqueBatchKeyValues, dictInterchangeFields, useRootWeb);
            }

            return pageItemListId;
        }

        /// <summary>
        /// Gets a list of all page definitions (name, identifier, etc.) given the type of page or pages
        /// </summary>
        /// <param name="pageId">given page Id return one page else pageType based list with pageType null then every page type and page</param>
        /// <param name="pageType"></param>
        /// <param name="useRootWeb"></param>
        /// <returns></returns>
        public List<PageWidgetMap> GetDataForPage(string pageId = null, string pageType = null, bool useRootWeb = true)
        {
            //Page Data to be returned
            List<PageWidgetMap> pageWidgets = new List<PageWidgetMap>();

            //PageTypes are mapped to specific list(s)
            Dictionary<string, PageType> listRetrievalByPageType = new Dictionary<string, PageType>();

            //Get interchange page types
            var pageTypes = GetPageTypes(useRootWeb);

            //Query specific page listing by page type
            if (!string.IsNullOrEmpty(pageType))
            {
                // An unknown pageType gives a null match, which throws on the next line. A
                // ReferenceList shared by two types throws on Add.
                var categoryObject = pageTypes.Where(pt => pt.Type.Equals(pageType, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

                //Query against specific list(s) for each page type
                listRetrievalByPageType.Add(categoryObject.ReferenceList, categoryObject);
            }
            //Query all pages versus specific type
            else
            {
                foreach (var pageTypeRetrieval in pageTypes)
                {
                    //Initialize the dicitonary with data when no specific pageType is specificed
                    listRetrievalByPageType.Add(pageTypeRetrieval.ReferenceList, pageTypeRetrieval);
                }
            }

            //Use dictionary to query SharePoint list(s) for page (pagetypes) data
            foreach (var list in listRetrievalByPageType.Keys)
            {
                // Each page type list is queried in turn, and each query reads all versions and
                // widgets again for the given pageId (or all of them when none is given).
                pageWidgets.AddRange(GetDataFromPageTypeList(pageId, listRetrievalByPageType[list].Type, list, listRetrievalByPageType[list].AdditionalSelectColumns, useRootWeb));
            }

            return pageWidgets;
        }

        /// <summary>
        /// Gets a list of all page type definitions (name, identifier, etc.)
        /// </summary>
        /// <param name="useRootWeb"></param>
        /// <returns></returns>
        public List<PageType> GetPageTypes(bool useRootWeb)
        {
            //Setup list of PageTypes to return with default for back compat
            List<PageType> pageTypes = new List<PageType>();

            //Make sure to include the legacy (BackCompat) type always hardcoded here to PageObject ... 
            //if it is not initialized via setup wizard an empty result can be returned so it is ok
            var defaultType = new PageType
            {
                Type = "legacy",
                ReferenceList = "PageObjects_AK",
                Description = "",
                PageTypeDefinition = "",
                AdditionalSelectColumns = ""
            };
            // The legacy type is always first, even if the page types list has no items, so
            // callers can still resolve "legacy" to the PageObjects_AK list.
            pageTypes.Add(defaultType);

            //Inner Select Columns
            var columns = new List<string> {
                "PageType", "ReferenceList", "Description", "PageTypeDefinition", "AdditionalSelectColumns" };

            //Iterate through the list items
            ListService listService = new ListService();
            // Page types are always read from the central site, not the current one, so every site
            // sees the same set of types.
            listService.SpCurrentSiteUrl = new ConfigurationService().ResolveCentralSiteUrl(string.Empty);
            ListItemCollection oListItemCollection = listService.GetItemsFromList(InterChangeKeys.PageTypesList, null, columns, useRootWeb);

            foreach (ListItem lstCategory in oListItemCollection)
            {
                //Define different come category configurations that can be added later
                var category = new PageType
                {
                    Type = lstCategory["PageType"]?.ToString() ?? "",
                    ReferenceList = lstCategory["ReferenceList"]?.ToString() ?? "",
                    Description = lstCategory["Description"]?.ToString() ?? "",
                    PageTypeDefinition = lstCategory["PageTypeDefinition"]?.ToString() ?? "",
                    AdditionalSelectColumns = lstCategory["AdditionalSelectColumns"]?.ToString() ?? ""
                };

                pageTypes.Add(category);
            }

            return pageTypes;
        }

        /// <summary>
        /// Get Page Metadata Services
        /// </summary>
        /// <param name="pageManager"></param>
        /// <param name="useRootWeb"></param>
        /// <returns></returns>
        public List<PageWidgetMap> GetMetdataForPage(PageCacheManager pageManager, bool useRootWeb)
        {
            //Page Data to be returned
            List<PageWidgetMap> pageBasic = new List<PageWidgetMap>();

            //PageTypes are mapped to specific list(s)
            Dictionary<string, PageType> listRetrievalByPageType = GetPageTypeList(pageManager.PageType, useRootWeb);

            //Use dictionary to query SharePoint list(s) for page (pagetypes) data
            foreach (var list in listRetrievalByPageType.Keys)
            {
                // Only the list the cache manager is currently paging is queried. The manager's
                // PageType is then overwritten with the type that owns that list.
                if (list == pageManager.PageTypeListName)
                {
                    pageManager.PageType = listRetrievalByPageType[list].Type;
                    pageBasic.AddRange(GetMetataDataFromPageTypeList(pageManager, useRootWeb));
                }
            }

            return pageBasic;
        }

        /// <summary>
        /// Maps each reference list name to its page type, either for one named type or for all
        /// types. The dictionary key is the list name, so two types that share a ReferenceList
        /// throw on Add. An unknown pageType gives a null match and throws when it is dereferenced.
        /// </summary>
        public Dictionary<string, PageType> GetPageTypeList(string pageType, bool useRootWeb)
        {
            //PageTypes are mapped to specific list(s)
            Dictionary<string, PageType> listRetrievalByPageType = new Dictionary<string, PageType>();

            //Get interchange page types
            var pageTypes = GetPageTypes(useRootWeb);

            //Query specific page listing by page type
            if (!string.IsNullOrEmpty(pageType))
            {
                var categoryObject = pageTypes.Where(pt => pt.Type.Equals(pageType, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();

                //Query against specific list(s) for each page type
                listRetrievalByPageType.Add(categoryObject.ReferenceList, categoryObject);
            }
            //Query all pages versus specific type
            else
            {
                foreach (var pageTypeRetrieval in pageTypes)
                {
                    //Initialize the dicitonary with data when no specific pageType is specificed
                    listRetrievalByPageType.Add(pageTypeRetrieval.ReferenceList, pageTypeRetrieval);
                }
            }

            return listRetrievalByPageType;
        }

        private List<PageVersion> GetPageVersions(string pageId, bool useRootWeb)
        {
            //Column list to retrieve from the PageOjbect List
            var columns = new List<string> { "PageId", "PageVersionId", "PageVersionName", "PageVersionDescription", "PageVersionPriorityGroup", "IsActive" };

            //Iterate through the list items for the data based list version of the page object (includes data or metadata about page)
            ListItemCollection oListItemCollection = ListServiceInstance.GetItemsFromList("PageVersions_AK", null, columns, useRootWeb);

            //Current List of all Page Versions to be returned
            var pageVersions = new List<PageVersion>();
            foreach (var item in oListItemCollection)
            {
                var pageVersion = new PageVersion
                {
                    PageId = item["PageId"]?.ToString() ?? "",
                    PageVersionId = item["PageVersionId"]?.ToString() ?? "",
                    PageVersionName = item["PageVersionName"]?.ToString() ?? "",
                    PageVersionDescription = item["PageVersionDescription"]?.ToString() ?? "",
                    PageVersionPriorityGroup = item["PageVersionPriorityGroup"]?.ToString() ?? "",
                    IsActive = Convert.ToBoolean(item["IsActive"]?.ToString() ?? "")
                };

                TraceEvents.Log.Debug("PageManagementService.GetPageVersions(PageId => " + pageVersion.PageId + ") => " + pageVersion.PageVersionId);

                pageVersions.Add(pageVersion);
            }

            TraceEvents.Log.Debug(string.Format("PageManagementService.GetPageVersions(PageId => {0}) => {1}", pageId, pageVersions.Count));

            return pageVersions;
        }

        #endregion
        #region Private Methods

        private List<PageWidgetMap> GetDataFromPageTypeList(string pageId, string pageType, string listName, string columns, bool useRootWeb)
        {
            //Column list to retrieve from the PageOjbect List
            var columnsDefault = new List<string> { "ID", "PageId", "PageTitle", "PageUrl", "PageProperties", "Editor" , "Modified" };
            //Columns only applicable to the new architecture with specific page types
            var columnsLvl1 = new List<string> { "PublishDate", "ArchiveDate", "PageCategory", "Persona", "SiteId", "PagePriorityGroups" };

            //Split into list of strings
            List<string> columnsLvl2 = columns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> columnsMerged = new List<string>();
            columnsMerged.AddRange(columnsDefault);

            Dictionary<string, string> uniqueBatchKeyValues = null;

            //Use this in case pageId is alone in the query against page object the later version PageObject_PageVersion_Details
            if (!string.IsNullOrEmpty(pageId))
            {
                uniqueBatchKeyValues = new Dictionary<string, string>();
                uniqueBatchKeyValues.Add("PageId", pageId);
            }

            //Add lvl1 columns to the request
            if (!string.IsNullOrEmpty(pageType) && !pageType.Equals("legacy", StringComparison.CurrentCultureIgnoreCase))
            {
                columnsMerged.AddRange(columnsLvl1);
                columnsMerged.AddRange(columnsLvl2);
            }

            //Iterate through the list items for the data based list version of the page object (includes data or metadata about page)
            ListItemCollection oListItemCollection = ListServiceInstance.GetItemsFromList(listName, uniqueBatchKeyValues, columnsMerged, useRootWeb);

            //Get the page version data which are always its own list across all page types
            List<PageVersion> pageVersions = GetPageVersions(pageId, useRootWeb);            
            List<PageWidgetItem> pageWidgets = GetWidgetsForPage(pageId, useRootWeb);
            
            //Get the metadata related to the page type differs by page type and fields can be added in the future per PageType
            //Marketing Grid could contain fields relevant to Campaigns, Articles could content fields relevenat to Articles
            var pageBasic = new List<PageWidgetMap>();
            foreach (var item in oListItemCollection)
            {
                Dictionary<string, string> pageData = new Dictionary<string , string>();

                var id = item["ID"]?.ToString() ?? "";
                var pageObject = new PageObject
                {
                    Id = id,
                    PageId = item["PageId"]?.ToString() ?? "",
                    PageTitle = item["PageTitle"]?.ToString() ?? "",
                    PageUrl = item["PageUrl"]?.ToString() ?? "",
                    PageProperties = item["PageProperties"]?.ToString() ?? "",
                    ModifiedByUser = ((FieldUserValue)item["Editor"])?.LookupId.ToString() ?? "",
                    ModifiedDate = DateTime.Parse(item["Modified"]?.ToString() ?? DateTime.MinValue.ToString()),
                    PageTypeListName = listName,
                    PageType = pageType,
                    SiteId = item["SiteId"]?.ToString() ?? "",
                    PagePriorityGroups = item["PagePriorityGroups"]?.ToString() ?? string.Empty
                };

                TraceEvents.Log.Debug("PageManagementService.GetDataFromPage(PageId => " + pageObject.PageId + ")");

                if (!string.IsNullOrEmpty(pageType) && !pageType.Equals("legacy", StringComparison.CurrentCultureIgnoreCase))
                {
                    //Column list to retrieve from the PageOjbect List
                    TaxonomyFieldValueCollection pageCategory = item["PageCategory"] as TaxonomyFieldValueCollection ?? null;
                    TaxonomyFieldValueCollection personas = item["Persona"] as TaxonomyFieldValueCollection ?? null;

                    var categories = new List<string>();
                    if(pageCategory != null)
                    {
                        foreach (var category in pageCategory)
                        {
                            categories.Add(category.Label);
                        }
                    }

                    var personaList = new List<string>();
                    if (personas != null)
                    {
                        foreach (var persona in personas)
                        {
                            personaList.Add(persona.Label);
                        }
                    }

                    //Initialize the data values to the possible page types
                    pageData.Add("PublishDate", item["PublishDate"]?.ToString() ?? "");
                    pageData.Add("ArchiveDate", item["ArchiveDate"]?.ToString() ?? "");
                    pageData.Add("PageCategory", string.Join(",", categories));
                    pageData.Add("Persona", string.Join(",", personaList));

                    //Add support for item level permission
                    var itemPermission = ListServiceInstance.GetItemLevelPermissions(listName, id);
                    pageObject.IsPagePermissionUnique = itemPermission.HasUniquePermissions;
                    pageObject.PagePermissions = JsonConvert.SerializeObject(itemPermission);
                }

                // Extra type columns are added after the fixed keys. If a column name in
                // AdditionalSelectColumns repeats a fixed key such as PublishDate, Add throws.
                foreach (var col in columnsLvl2)
                {
                    //Initialize the data values to the possible page types
                    pageData.Add(col, item[col]?.ToString() ?? "");
                }

                //Set the page type data in json format in the object
                pageObject.PageTypeData = JsonConvert.SerializeObject(pageData);

                //Add only the page versions for this specific page
                pageObject.Versions = pageVersions.Where(pv => !string.IsNullOrEmpty(pv.PageId) && pv.PageId.Equals(pageObject.PageId)).ToList();

                TraceEvents.Log.Debug(string.Format("PageManagementService.GetDataFromPage(PageId => {0}) => PageVersion Count => {1}", pageObject.PageId, pageObject.Versions.Count));

                //Add ccountss for each version that exists for the page
                foreach (PageVersion pageVersion in pageObject.Versions)
                {
                    //Iterate through the widgest for the page to get
                    pageVersion.PageWidgets = pageWidgets.Where(pw => !string.IsNullOrEmpty(pw.PageId)
                                                                        && pw.PageId.Equals(pageObject.PageId)
                                                                        && !string.IsNullOrEmpty(pw.PageVersionId) 
                                                                        && pw.PageVersionId.Equals(pageVersion.PageVersionId)).ToList<PageWidgetItem>();
                    
                    TraceEvents.Log.Debug(string.Format("PageManagementService.GetDataFromPage(PageId => {0}) => PageVersion => {1} => Widgets Count = {2}", pageObject.PageId, pageVersion.PageVersionId, pageVersion.PageWidgets.Count));
                }
                pageBasic.Add(new PageWidgetMap() { PageId = pageObject.PageId, Page = pageObject });
            }

            return pageBasic;
        }

        private List<PageWidgetMap> GetMetataDataFromPageTypeList(PageCacheManager pageManager, bool useRootWeb)
        {
            //Column list to retrieve from the PageOjbect List
            var columns = new List<string> { "ID", "PageId", "PageTitle", "PageUrl" };

            int recordIndexMax = 0;
            int rowLimit = 5000;
            int caruid = 0;
            int endid = 0;
            bool isProcessFinish = false;

            int caml_rowlimit = 10;
            List<string> columnsMerged = new List<string>();

            int pageIndex = pageManager.PageIndex;
            columnsMerged.AddRange(columns);// Assigning the columns In FInal List

            //Use this in case pageId is alone in the query against page object
            Dictionary<string, string> uniqueBatchKeyValues = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(pageManager.PageId))
            {
                uniqueBatchKeyValues.Add("PageId", pageManager.PageId);
            }

            //Used to used with Label -- Start
            //Becacuse Label is not an string so kept this site in specfic of Page for fetching 
            if (!string.IsNullOrEmpty(pageManager.SiteUrl))
            {
                // Modern and classic sites keep pages under different libraries ("/sitepages"
                // versus "/pages"). Three filter forms are sent: the exact site URL, URLs
                // containing the site's page library path, and a relative ("headless") form with
                // the root site URL removed.
                if (CoreUtility.IsModernSite())
                {
                    uniqueBatchKeyValues.Add("PageUrl", pageManager.SiteUrl);
                    uniqueBatchKeyValues.Add("PageUrlContains", pageManager.SiteUrl + "/sitepages");
                    uniqueBatchKeyValues.Add("PageUrlHeadless", pageManager.SiteUrl.Replace(pageManager.RootSiteUrl, "") + "/sitepages");
                }
                else
                {
                    uniqueBatchKeyValues.Add("PageUrl", pageManager.SiteUrl);
                    uniqueBatchKeyValues.Add("PageUrlContains", pageManager.SiteUrl + "/pages");
                    uniqueBatchKeyValues.Add("PageUrlHeadless", pageManager.SiteUrl.Replace(pageManager.RootSiteUrl, "") + "/pages");

                }
            }
            if (pageManager.IsSearch)
            {
                // A search uses one large CAML page (5000) instead of 10, so matches across the
                // whole ID block come back in a single call.
                caml_rowlimit = 5000;
                if (!string.IsNullOrEmpty(pageManager.SearchPageTitle))
                {
                    uniqueBatchKeyValues.Add("PageTitle", pageManager.SearchPageTitle);
                }
                if (!string.IsNullOrEmpty(pageManager.SearchPageUrl))
                {
                    string pageUrl = pageManager.SearchPageUrl;
                    if(CoreUtility.IsModernSite())
                    {
                        // On modern sites, stored page URLs have the hash routing segment removed,
                        // so the search term has '#' stripped to match. For example,
                        // "/sites/a/#/sitepages/x" becomes "/sites/a/sitepages/x".
                        pageUrl = pageUrl.Replace("/#","").Replace("#/","").Replace("#","");
                    }
                    uniqueBatchKeyValues.Add("SearchPageUrl", pageUrl);
                }
            }
            //Used to used with Label -- End

            //Start Caruid (Start Reccord Find Number) && endid Final end Record Find Record
            caruid = (rowLimit * pageIndex) + 1;
            endid = rowLimit * (pageIndex + 1);

            //ID is included to be included in the caml as starting id default input for a caml query 
            uniqueBatchKeyValues.Add("ID", caruid.ToString());
            uniqueBatchKeyValues.Add("IDMax", endid.ToString());

            // The highest existing ID is looked up on every call so the loop knows which ID block
            // is the last one. It costs one extra one-row query per page.
            recordIndexMax = GetLatestRecordFromList(pageManager, useRootWeb);

            //Iterate through the list items for the data based list version of the page object (includes data or metadata about page)
            //The lisitnem collection represents the wrapper o list object retrieved from the server
            ListItemCollection oListItemCollection = ListServiceInstance.GetPageItemsFromList(pageManager,
                                                                                              uniqueBatchKeyValues, columnsMerged, useRootWeb, rowLimit: caml_rowlimit);

            //Get the latest paging information
            List<PageWidgetMap> pageMapWidget = new List<PageWidgetMap>();
            // PagingInfo from the list position is handed back on every result as PagePosition. An
            // empty value means the server has no further rows within this query.
            string finalPagingInfo = string.Empty;
            if (oListItemCollection != null && oListItemCollection.ListItemCollectionPosition != null)
            {
                finalPagingInfo = oListItemCollection.ListItemCollectionPosition.PagingInfo;
            }

            // Paging ends when the list is empty (highest ID 0), or when the highest ID falls
            // inside this block and the server returned no further position. If there is no
            // position and the block has not reached the highest ID, the caller moves on to the
            // next ID block through pageIndex.
            if (recordIndexMax == 0)
            {
                //If no lis items found in list return as last item
                isProcessFinish = true;
            }
            else if (caruid <= recordIndexMax && endid >= recordIndexMax && string.IsNullOrEmpty(finalPagingInfo)
                      )
            {
                //loop endting as the final id present in the list        
                isProcessFinish = true;
            }
            else if (string.IsNullOrEmpty(finalPagingInfo))
            {
                pageIndex = pageIndex + 1;
            }

            // An ID block with no items would otherwise return nothing, and the caller could not
            // tell that from the end of the list. This placeholder entry carries the next
            // PageIndex and IsProcessFinish=false, so the caller keeps paging past gaps in IDs.
            if (!isProcessFinish && oListItemCollection != null && oListItemCollection.Count == 0
                && string.IsNullOrEmpty(finalPagingInfo))
            {

                //Create Dummy Page Object to Go into loop to do next pagination with column value
                PageObject pageObject = new PageObject
                {
                    //Get Current Item in the List
                    Id = string.Empty,
                    PageId = string.Empty,
                    PageTitle = string.Empty,
                    PageUrl = string.Empty,
                    PageTypeListName = pageManager.PageTypeListName,
                    PageType = pageManager.PageType,
                    PagePosition = finalPagingInfo,
                    PageIndex = pageIndex,
                    IsProcessFinish = isProcessFinish
                };
                pageMapWidget.Add(new PageWidgetMap() { PageId = pageObject.PageId, Page = pageObject });
            }

            //Get the metadata related to the page type differs by page type and fields can be added in the future per PageType
            //Marketing Grid could contain fields relevant to Campaigns, Articles could content fields relevenat to Articles
            foreach (var item in oListItemCollection)
            {

                string listItemId = item["ID"]?.ToString() ?? "";
                string pageUrl = item["PageUrl"]?.ToString() ?? "";
                if(CoreUtility.IsModernSite())
                {
                    // The reverse of the search mapping: stored modern URLs are lowercased and
                    // given the "/#/" routing segment before "/sitepages/" for the client. For
                    // example, "/Sites/A/SitePages/X.aspx" becomes "/sites/a/#/sitepages/x.aspx".
                    pageUrl = !string.IsNullOrEmpty(pageUrl) ? pageUrl.ToLower().Replace("/sitepages/", "/#/sitepages/") : string.Empty;
                }

                PageObject pageObject = new PageObject
                {
                    //Get Current Item in the List
                    Id = listItemId,
                    PageId = item["PageId"]?.ToString() ?? "",
                    PageTitle = item["PageTitle"]?.ToString() ?? "",
                    PageUrl = pageUrl,

                    PageTypeListName = pageManager.PageTypeListName,
                    PageType = pageManager.PageType,
                    PagePosition = finalPagingInfo,
                    PageIndex = pageIndex,
                    IsProcessFinish = isProcessFinish
                };

                pageMapWidget.Add(new PageWidgetMap() { PageId = pageObject.PageId, Page = pageObject });
            }
            return pageMapWidget;
        }

        private int GetLatestRecordFromList(PageCacheManager pageManager, bool useRootWeb)
        {
            //Column list to retrieve from the PageOjbect List
            var columns = new List<string> { "ID", "PageId", "PageTitle", "PageUrl", "PageProperties", "Editor", "Modified" };

            int recordIndexMax = 0;

            List<string> columnsMerged = new List<string>();

            //Assigning the columns In FInal List
            columnsMerged.AddRange(columns);

            //Create Dummy Page Object to Go into loop to do next pagination with column value
            PageCacheManager pcm = new PageCacheManager
            {
                //Get Current Item in the List
                PageTypeListName = pageManager.PageTypeListName,
                PagePosition = string.Empty
            };

            Dictionary<string, string> uniqueBatchKeyValues = null;
            // Sorting by ID descending with a page size of 1 returns only the newest item. Its ID
            // is the upper bound for the paging loop, or 0 when the list is empty.
            var sortOrder = new List<SortOrder>
                {
                    new SortOrder(GenericListProperty.Id, SortDirection.Descending)
                };
            //Using the each of the Pagination for the Items List Retrieval in the Page Cache Processor
            ListItemCollection oListItemCollection = ListServiceInstance.GetPageItemsFromList(pcm,
                                                                                              uniqueBatchKeyValues, columnsMerged, useRootWeb, rowLimit: 1, listOrder: sortOrder);

            if (oListItemCollection != null && oListItemCollection.Count > 0)
            {
                recordIndexMax = Convert.ToInt32(oListItemCollection[0]["ID"]);
            }
            return recordIndexMax;
        }

        /// <summary>
        /// Get Page Widgets
        /// </summary>
        /// <param name="pageId"></param>
        /// <param name="useRootWeb"></param>
        /// <returns></returns>
        private List<PageWidgetItem> GetWidgetsForPage(string pageId, bool useRootWeb)
        {
            //Column list to retrieve from the PageOjbect List
            var columns = new List<string> { "ID", "PageId", "Title", "WidgetName", "WidgetInstanceId", "WidgetProperties", "WidgetDescription", "WidgetIcon", "Grid", "DisplayOrder", "LayoutId", "ContainerId", "ZoneId", "VirtualWidgetInstanceId", "WidgetOptions", "PageVersionId" };
            Dictionary<string, string> uniqueBatchKeyValues = null;

            //Use this in case pageId is alone in the query against page object the later version PageObject_PageVersion_Details
            if (!string.IsNullOrEmpty(pageId))
            {
                uniqueBatchKeyValues = new Dictionary<string, string>();
                uniqueBatchKeyValues.Add("PageId", pageId);
            }

            //Iterate through the list items for the data based list version of the page object (includes data or metadata about page)
            //This has a multi column unique key constriaint on the list level  PageId + PageVersion
            ListItemCollection oListItemCollection = ListServiceInstance.GetItemsFromList(InterChangeKeys.PageWidgetsList, uniqueBatchKeyValues, columns, useRootWeb);

            //Get the metadata related to the page type differs by page type and fields can be added in the future per PageType
            //Marketing Grid could contain fields relevant to Campaigns, Articles could content fields relevenat to Articles
            var pageWidgets = new List<PageWidgetItem>();
            foreach (var item in oListItemCollection)
            {
                var widget = new PageWidgetItem
                {
                    PageId = item["PageId"]?.ToString() ?? "",
                    Title = item["Title"]?.ToString() ?? "",
                    LayoutId = item["LayoutId"]?.ToString() ?? "",
                    ZoneId = item["ZoneId"]?.ToString() ?? "",
                    ContainerId = item["ContainerId"]?.ToString() ?? "",
                    DisplayOrder = item["DisplayOrder"]?.ToString() ?? "",
                    Grid = item["Grid"]?.ToString() ?? "",
                    WidgetInstanceId = item["WidgetInstanceId"]?.ToString() ?? "",
                    VirtualWidgetInstanceId = item["VirtualWidgetInstanceId"]?.ToString() ?? "",
                    WidgetDescription = item["WidgetDescription"]?.ToString() ?? "",
                    WidgetIcon = item["WidgetIcon"]?.ToString() ?? "",
                    WidgetName = item["WidgetName"]?.ToString() ?? "",
                    WidgetProperties = item["WidgetProperties"]?.ToString() ?? "",
                    WidgetOptions = item["WidgetOptions"]?.ToString() ?? "",
                    PageVersionId = item["PageVersionId"]?.ToString() ?? item["PageId"]?.ToString()
                };

                pageWidgets.Add(widget);
            }

            return pageWidgets;
        }
        #endregion
    }
}
