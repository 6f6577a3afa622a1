/*
 * Reads and writes list-backed configuration, and builds XML file caches for widget definitions,
 * widget instances and page objects, each keyed by a unique id derived from a site URL. Widget
 * definitions and instances are read from lists into entity objects and handed to writer methods.
 * Reading definitions back tries the in-memory cache first, then the widgetdefinitionscache XML
 * file, and caches the parsed result against that file. CacheWidgetInstances relies on that read
 * to fill each instance's WidgetClass, so if no definitions are cached the classes stay empty. The
 * two Validate methods report whether the page-object and widget-definition files exist, how many
 * entries they hold and when they last changed, as a list of keyed Success or Fail entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common;
using Zenlatro.Common.Utilities;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using CoreEntities = Zenlatro.Interchange.Core.Entities;
using AppCore = Zenlatro.Interchange.Core;
using System.Xml;
using System.Xml.Linq;
using Zenlatro.Interchange.Core.Entities;

namespace Zenlatro.Interchange.Services
{
    public partial class ConnectorService : BaseService, IConnectorService
    {
        #region Configuration

        /// <summary>
        /// Stores one key/value pair in the configuration list, with the key in the Title column
        /// and the value in the Value column.
        /// </summary>
        public void UpdateDigispaceConfiguration(KeyValuePair<string, string> configurationItem)
        {
            var configuration = new Dictionary<string, string>
            {
                {"Title", configurationItem.Key},
                {"Value", configurationItem.Value}
            };
            // The item is matched by its Title, which is the configuration key; any other columns
            // the item already has are kept.
            ListServiceInstance.UpdateListContent(InterChangeKeys.DigispaceConfigurationList, "Title", configurationItem.Key, configuration);

        }

        /// <summary>
        /// Returns the four directory connection settings from the directory configuration list,
        /// keyed by column name. With no items the dictionary is empty; the loop expects a single
        /// item, because a second one would repeat the keys and Dictionary.Add throws on a
        /// duplicate key.
        /// </summary>
        public Dictionary<string, string> GetConfiguration()
        {
            var dbConfigurationList = ListServiceInstance.GetItemsFromList(InterChangeKeys.DirectoryConfigurationList, string.Empty, string.Empty, new List<string>() { "SubscriptionId", "ClientId", "AADClientSecret", "AADTenantName" });
            var dbConfigurationData = new Dictionary<string, string>();
            foreach (ListItem item in dbConfigurationList)
            {
                // Unlike the widget readers below, these reads call ToString with no null guard,
                // so each of the four columns needs a value.
                dbConfigurationData.Add("SubscriptionId", item["SubscriptionId"].ToString());
                dbConfigurationData.Add("ClientId", item["ClientId"].ToString());
                dbConfigurationData.Add("AADClientSecret", item["AADClientSecret"].ToString());
                dbConfigurationData.Add("AADTenantName", item["AADTenantName"].ToString());
            }
            return dbConfigurationData;
        }

        /// <summary>
        /// Loads the application configuration for a site and adds an "admin" entry holding the
        /// management app configurations whose SiteId equals siteId.
        /// </summary>
        public CoreEntities.ApplicationConfiguration GetApps(string siteId)
        {
            var applicationConfigurationPath = ReadConfigFile(siteId);
            var appCfg = Load(applicationConfigurationPath);

            // Failures while fetching or adding the management apps are logged and swallowed, so
            // the caller still gets the loaded configuration, only without the "admin" entry.
            try
            {
                // The Where keeps only configurations for this exact siteId; string == compares
                // ordinally and is case-sensitive.
                appCfg.Apps.Add("admin", 
                    GetManagementAppConfigurations(siteId)
                        .Where(cfg => cfg.SiteId == siteId)
                        .ToList());
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("ConnectorService.GetApps (management) =>" + ex.Message);
            }

            return appCfg;
        }

        #endregion

        #region Widget

        /// <summary>
        /// Returns the views registered for one widget by reading rows of the widget views list
        /// whose WidgetName matches widgetName; a missing column value becomes an empty string
        /// rather than null.
        /// </summary>
        public List<CoreEntities.Connector.WidgetViews> GetViewsForWidget(string widgetName)
        {
            var widgetViewsList = ListServiceInstance.GetItemsFromList(InterChangeKeys.WidgetViewsList, "WidgetName", widgetName, new List<string>() { "ID", "Title", "WidgetName", "WidgetClass", "ViewName", "ViewTemplateUrl" });
            var widgetViews = new List<CoreEntities.Connector.WidgetViews>();
            foreach (ListItem item in widgetViewsList)
            {
                widgetViews.Add(new CoreEntities.Connector.WidgetViews
                {
                    ID = item["ID"]?.ToString() ?? "",
                    Title = item["Title"]?.ToString() ?? "",
                    WidgetName = item["WidgetName"]?.ToString() ?? "",
                    WidgetClass = item["WidgetClass"]?.ToString() ?? "",
                    ViewName = item["ViewName"]?.ToString() ?? "",
                    ViewTemplateUrl = item["ViewTemplateUrl"]?.ToString() ?? ""
                });
            }

            return widgetViews;
        }

        /// <summary>
        /// Returns widget definitions for a unique id, from the in-memory cache or, on a miss, by
        /// parsing widgetdefinitionscache-&lt;uniqueId&gt;.xml in the temp upload folder. Each
        /// WidgetDefinition element becomes one object whose properties are set from its
        /// attributes.
        /// </summary>
        public List<CoreEntities.Connector.WidgetDefinition> GetWidgetDefinitionsFromCache(string uniqueId)
        {
            var cacheKey = InterChangeKeys.GetWidgetTypesCacheKey(uniqueId);
            var widgetDefinitions = AppManager.Caching.Get<List<CoreEntities.Connector.WidgetDefinition>>(cacheKey);

            try
            {
                // A cache hit skips the whole block, so the file is read only when the key is
                // absent.
                if (widgetDefinitions == null)
                {
                    widgetDefinitions = new List<CoreEntities.Connector.WidgetDefinition>();
                    var cacheFile = CommonUtility.CombinePathWithTempUploadPath("widgetdefinitionscache-" + uniqueId + ".xml", createFolder: true);
                    var doc = GetXmlFromCacheFile(cacheFile);
                    // No document means no definitions; the empty list is returned without being
                    // cached, so the next call tries the file again.
                    if (doc == null)
                    {
                        return widgetDefinitions;
                    }
                    // The // path matches WidgetDefinition elements at any depth, not only
                    // directly under the root.
                    var nodeList = doc.SelectNodes("//WidgetDefinition");
                    foreach (XmlElement node in nodeList)
                    {
                        var widgetDefinition = new CoreEntities.Connector.WidgetDefinition();

                        foreach (XmlAttribute attribute in node.Attributes)
                        {
                            // Each attribute's name and value go to SetProperty, so the attribute
                            // names decide which properties get set.
                            widgetDefinition.SetProperty(attribute.Name, attribute.Value);

                        }
                        widgetDefinitions.Add(widgetDefinition);

                    }
                    // The list is cached only after every element has been read, with a dependency
                    // parameter built from the cache file path.
                    AppManager.Caching.Add(cacheKey, widgetDefinitions, new CacheDependencyParam(cacheFile), false);
                }
            }
            catch (Exception ex)
            {
                // Clearing drops any definitions parsed before the error, so the caller gets an
                // empty list rather than a partial one.
                widgetDefinitions.Clear();
                TraceEvents.Log.Error("GetWidgetDefinitionsFromCache() - Error detail: " + ex.InnerException?.Message);
            }
            return widgetDefinitions;
        }

        #endregion

        #region Cache Operations

        /// <summary>
        /// Walks every page type and caches its pages in batches. Each pass asks the page
        /// management service for the next batch of the first remaining type, turns the results
        /// into PageObject entries and hands them to CachePages. The loop ends only after every
        /// page type has been removed from the working list.
        /// </summary>
        public void CachePageObjectsByUrl(string siteUrl)
        {
            string lastProcessedPagePosition = string.Empty;
            bool pagingComplete = false;
            int pageIndex = 0;
            int pageCount = 0;
            List<string> pageTypes = new List<string>();
            int processedCount = 0;
            

            // Only the keys (page type names) of this dictionary are used; an empty dictionary
            // means nothing is cached.
            Dictionary<string, CoreEntities.Connector.PageType> pageTypeList = new PageManagementService().GetPageTypeList(String.Empty, false);
            List<SPSite> sites = GetAllSites();
            // The central site URL is the relative URL of the first site flagged as parent web, or
            // empty when no site is.
            SPSite parentSite = sites.Where(i => i.IsParentWeb).FirstOrDefault();
            var centralSiteUrl = parentSite != null ? parentSite.SiteRelativeUrl : string.Empty;
            foreach (var item in pageTypeList)
            {
                pageTypes.Add(item.Key);
            }

            if (pageTypes.Count > 0)
            {
                do
                {

                    // A fresh list on each pass means every CachePages call receives only that
                    // batch.
                    List<CoreEntities.Connector.PageObject> pagesToCache = new List<CoreEntities.Connector.PageObject>();
                    // The first remaining type is always the one being paged; removing it below
                    // moves paging on to the next type.
                    var pageCache = new AppCore.Entities.Connector.PageCacheManager
                    {
                        PageId = string.Empty,
                        PageType = string.Empty,
                        PageTypeListName = pageTypes != null && pageTypes.Count > 0 ? pageTypes[0] : string.Empty,
                        SiteUrl = siteUrl,
                        PagePosition = lastProcessedPagePosition,
                        PageIndex = pageIndex,
                        IsSearch = false,
                        RootSiteUrl = centralSiteUrl
                    };

                    // PagePosition and PageIndex carry the continuation from the previous batch,
                    // so the service resumes where the last call stopped.
                    var pageMetadata = new PageManagementService().GetMetdataForPage(pageCache, false);

                     pageCount = pageMetadata.Count;
                    foreach (var page in pageMetadata)
                    {
                        var pageObject = new CoreEntities.Connector.PageObject
                        {
                            PageId = page.PageId,
                            PageTitle = page.Page.PageTitle,
                            PageType = page.Page.PageType,
                            PageUrl = page.Page.PageUrl
                        };

                        // These three values are overwritten for each page, so after the loop they
                        // hold the last page's values, which become the next request's position
                        // and index.
                        pageIndex = page.Page.PageIndex;
                        lastProcessedPagePosition = page.Page.PagePosition;
                        pagingComplete = page.Page.IsProcessFinish;
                        pagesToCache.Add(pageObject);
                    }
                    // A type is finished when the continuation position comes back empty and
                    // either the service marked processing finished or the batch was empty. For
                    // example, with types A and B: a batch of A whose last page has position "p3"
                    // keeps A for another pass that starts at "p3". A later batch with an empty
                    // position and IsProcessFinish true removes A and resets the index to 0, so
                    // the next pass pages B from the start.
                    if ((String.IsNullOrEmpty(lastProcessedPagePosition) && pagingComplete) || (String.IsNullOrEmpty(lastProcessedPagePosition) && pageMetadata.Count == 0))
                    {
                        ++processedCount;
                        pageIndex = 0;
                        pageTypes.Remove(pageCache.PageTypeListName);
                    }

                    // The batch is cached even on the pass that finishes a type, so its last pages
                    // are not lost.
                    CachePages(pagesToCache);

                } while ((pageTypes.Count > 0));
            }
        }

        /// <summary>
        /// Reads widget rows from the central site's widgets list, optionally only those named
        /// widgetName, and passes them as definitions to WriteWidgetDefinitionsToCache under the
        /// central site's unique id.
        /// </summary>
        public void CacheWidgetDefinitions(string widgetName = null)
        {
            var centralSite = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());
            // The unique id comes from the central site URL, not from the current site.
            var uniqueId = CommonUtility.GetUniqueId(centralSite);
            var queryResults = false;

            // A null condition set reads the list unfiltered; queryResults tells the writer
            // whether the list holds only the filtered widget or every widget.
            Dictionary<string, string> queryConditions = null;
            if (!string.IsNullOrEmpty(widgetName))
            {
                queryConditions = new Dictionary<string, string>{{"WidgetName", widgetName}};
                queryResults = true;
            }
            var widgetFields = new List<string> { "ID", "Title", "WidgetName", "WidgetClass", "WidgetProperties", "WidgetJS", "WidgetVersion", "WidgetIcon", "WidgetDescription", "WidgetCSS", "WidgetContentTypes", "IsAppManagerWidget" };
            // At most 4999 rows are read from the central site's widgets list.
            // Widgets beyond that limit do not reach the cache.
            var widgetItems = ListServiceInstance.GetItemsFromList(InterChangeKeys.WidgetsList, queryConditions, widgetFields, rowLimit: 4999, siteUrl: centralSite);

            var widgetDefinitions = new List<CoreEntities.Connector.WidgetDefinition>();
            foreach (ListItem item in widgetItems)
            {
                // Missing text columns become empty strings. IsAppManagerWidget defaults to false
                // when missing; any other value must be text Convert.ToBoolean accepts, such as
                // "True" or "false", or a FormatException leaves this method, which has no catch.
                widgetDefinitions.Add(new CoreEntities.Connector.WidgetDefinition
                {
                    ID = item["ID"]?.ToString() ?? "",
                    Title = item["Title"]?.ToString() ?? "",
                    WidgetName = item["WidgetName"]?.ToString() ?? "",
                    WidgetClass = item["WidgetClass"]?.ToString() ?? "",
                    WidgetProperties = item["WidgetProperties"]?.ToString() ?? "",
                    WidgetJS = item["WidgetJS"]?.ToString() ?? "",
                    WidgetCSS = item["WidgetCSS"]?.ToString() ?? "",
                    WidgetDescription = item["WidgetDescription"]?.ToString() ?? "",
                    WidgetIcon = item["WidgetIcon"]?.ToString() ?? "",
                    WidgetVersion = item["WidgetVersion"]?.ToString() ?? "",
                    WidgetContentTypes = item["WidgetContentTypes"]?.ToString() ?? "",
                    IsAppManagerWidget = Convert.ToBoolean(item["IsAppManagerWidget"]?.ToString() ?? "false")
                });
            }

            WriteWidgetDefinitionsToCache(widgetDefinitions, uniqueId, queryResults);
        }

        /// <summary>
        /// Checks the page-object cache file for a site and returns one entry per check, each with
        /// a key, a value and a Success or Fail status. The unique id comes from siteUrl when
        /// given, otherwise from the resolved site address.
        /// </summary>
        public CoreEntities.Connector.ValidateSettings ValidatePageCache(string siteUrl = null)
        {
            CoreEntities.Connector.ValidateSettings connectorValidateSettings = new CoreEntities.Connector.ValidateSettings();
            List<CoreEntities.Connector.ValidateSetting> validateSettings = new List<CoreEntities.Connector.ValidateSetting>();

            CoreEntities.Connector.ValidateSetting vSetting = null;
            vSetting = new CoreEntities.Connector.ValidateSetting();
            var rootSiteUrl = CoreUtility.ResolveSiteAddress(includeConfig: true);
            string uniqueId = string.Empty;
            if (string.IsNullOrEmpty(siteUrl))
            {
                uniqueId = CommonUtility.GetUniqueId(rootSiteUrl);
            }
            else
            {
                uniqueId = CommonUtility.GetUniqueId(siteUrl);
            }
            var cacheFile = CommonUtility.CombinePathWithTempUploadPath("pageobjectscache-" + uniqueId + ".xml", createFolder: true);

            // A missing file produces a single Fail entry under "Pages Cached File", and the count
            // and date checks are skipped.
            if (AppManager.FileService.Exists(cacheFile))
            {
                vSetting = new CoreEntities.Connector.ValidateSetting
                {
                    key = "Pages Cached",
                    value = "Cache File Exists",
                    status = "Success"
                };
                validateSettings.Add(vSetting);
                // Each later check has its own try, so a failure to count pages still lets the
                // last modified date be reported.
                try
                {
                    // The count is the number of PageObject elements at any depth; a null document
                    // makes SelectNodes throw, which the catch reports as a Fail count entry.
                    var doc = GetXmlFromCacheFile(cacheFile);
                    var nodeList = doc.SelectNodes("//PageObject");

                    vSetting = new CoreEntities.Connector.ValidateSetting
                    {
                        key = "Page Count",
                        value = "Successfully cached " + nodeList.Count.ToString() + " Pages",
                        status = "Success"
                    };
                    validateSettings.Add(vSetting);
                }
                catch (Exception ex)
                {
                    vSetting = new CoreEntities.Connector.ValidateSetting
                    {
                        key = "Page Count",
                        value = "Failed to get cache pages count",
                        status = "Fail",
                        message = ex.Message
                    };
                    validateSettings.Add(vSetting);
                }


                //check for last modified date
                try
                {
                    // The value from LastModified is stored as returned; an exception it throws
                    // becomes a Fail entry carrying its message.
                    vSetting = new CoreEntities.Connector.ValidateSetting
                    {
                        key = "Last Modified Date",
                        value = AppManager.FileService.LastModified(cacheFile),
                        status = "Success"
                    };
                    validateSettings.Add(vSetting);
                }
                catch (Exception ex)
                {
                    vSetting = new CoreEntities.Connector.ValidateSetting
                    {
                        key = "Last Modified Date",
                        value = "Failed to get Last Modified Date.",
                        status = "Fail",
                        message = ex.Message
                    };
                    validateSettings.Add(vSetting);
                }
            }
            else
            {
                vSetting = new CoreEntities.Connector.ValidateSetting
                {
                    key = "Pages Cached File",
                    value = "Cache file not found",
                    status = "Fail",
                    message = string.Empty
                };
                validateSettings.Add(vSetting);
            }

            //Output Final Results
            connectorValidateSettings.ValidationResults = validateSettings;
            // ValidationMessage stays empty; the outcome is carried only by the statuses of the
            // individual entries.
            connectorValidateSettings.ValidationMessage = string.Empty;
            return connectorValidateSettings;
        }

        /// <summary>
        /// Runs the same checks as ValidatePageCache, but on the widget definition file, with the
        /// count taken from GetWidgetDefinitionsFromCache.
        /// </summary>
        public CoreEntities.Connector.ValidateSettings ValidateCacheWidgetDefinitions(string siteUrl = null)
        {
            CoreEntities.Connector.ValidateSettings connectorValidateSettings = new CoreEntities.Connector.ValidateSettings();
            List<CoreEntities.Connector.ValidateSetting> validateSettings = new List<CoreEntities.Connector.ValidateSetting>();

            CoreEntities.Connector.ValidateSetting vSetting = null;
            vSetting = new CoreEntities.Connector.ValidateSetting();
            // On a delivery site the id comes from the central site resolved from the site
            // address; on other sites the site address is used directly; a given siteUrl overrides
            // both.
            var rootSiteUrl = (CoreUtility.IsDeliverySite())
                ? ConfigurationServiceInstance.ResolveCentralSiteUrl(CoreUtility.ResolveSiteAddress(includeConfig: true))
                : CoreUtility.ResolveSiteAddress(includeConfig: true);
            string uniqueId = string.Empty;
            if (string.IsNullOrEmpty(siteUrl))
            {
                uniqueId = CommonUtility.GetUniqueId(rootSiteUrl);
            }
            else
            {
                uniqueId = CommonUtility.GetUniqueId(siteUrl);
            }
            var cacheFile = CommonUtility.CombinePathWithTempUploadPath("widgetdefinitionscache-" + uniqueId + ".xml", createFolder: true);
            if (AppManager.FileService.Exists(cacheFile))
            {
                vSetting = new CoreEntities.Connector.ValidateSetting
                {
                    key = "Widget Cache File",
                    value = "Cache File Exists",
                    status = "Success"
                };
                validateSettings.Add(vSetting);
                try
                {
                    // The count can come from the in-memory cache rather than the file. Parse
                    // errors are caught inside that method, which then returns an empty list, so
                    // they show here as a Success entry counting 0 widgets.
                    var widgetDefinitions = GetWidgetDefinitionsFromCache(uniqueId);
                    var emailCounts = widgetDefinitions.Count();
                    vSetting = new CoreEntities.Connector.ValidateSetting
                    {
                        key = "Widget Count",
                        value = "Successfully cached " + emailCounts.ToString() + " Widgets",
                        status = "Success"
                    };
                    validateSettings.Add(vSetting);
                }
                catch (Exception ex)
                {
                    vSetting = new CoreEntities.Connector.ValidateSetting
                    {
                        key = "Widget Count",
                        value = "Failed to get cache widgets count.",
                        status = "Fail",
                        message = ex.Message
                    };
                    validateSettings.Add(vSetting);
                }


                //check for last modified date
                try
                {
                    vSetting = new CoreEntities.Connector.ValidateSetting
                    {
                        key = "Last Modified Date",
                        value = AppManager.FileService.LastModified(cacheFile),
                        status = "Success"
                    };
                    validateSettings.Add(vSetting);
                }
                catch (Exception ex)
                {
                    vSetting = new CoreEntities.Connector.ValidateSetting
                    {
                        key = "Last Modified Date",
                        value = "Failed to get Last Modified Date.",
                        status = "Fail",
                        message = ex.Message
                    };
                    validateSettings.Add(vSetting);
                }
            }
            else
            {
                vSetting = new CoreEntities.Connector.ValidateSetting
                {
                    key = "Widget Cache File",
                    value = "Cache file not found",
                    status = "Fail",
                    message = string.Empty
                };
                validateSettings.Add(vSetting);
            }

            //Output Final Results
            connectorValidateSettings.ValidationResults = validateSettings;
            connectorValidateSettings.ValidationMessage = string.Empty;
            return connectorValidateSettings;
        }

        /// <summary>
        /// Reads widget instance rows from the widget properties list and rewrites the widget
        /// instance cache for a site, optionally for one instance. siteId falls back to the current
        /// site's piped site and web id, and siteUrl to the central site; the unique id derived
        /// from siteUrl keys both the definition lookup and the write.
        /// </summary>
        public void CacheWidgetInstances(string widgetInstanceId = null, bool languageNeutralQuery = false, string siteUrl = null, string siteId = null)
        {

            try
            {
                string uniqueId = string.Empty;
                siteId = string.IsNullOrEmpty(siteId) ? CoreUtility.GetPipedSiteIdWebIdForCurrentSite() : siteId;

                if (string.IsNullOrEmpty(siteUrl))
                {
                    siteUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());
                    uniqueId = CommonUtility.GetUniqueId(siteUrl);
                }
                else
                {
                    uniqueId = CommonUtility.GetUniqueId(siteUrl);
                }
                
                TraceEvents.Log.Info($@"CacheWidgetInstances() - widgetInstanceId: {widgetInstanceId} => siteUrl:  {siteUrl} => siteId = {siteId} => uniqueId: {uniqueId}");
                // Definitions are read only to fill each instance's WidgetClass; if none are
                // cached for this id, every instance gets an empty class.
                var widgetDefinitions = GetWidgetDefinitionsFromCache(uniqueId);

                Dictionary<string, string> queryConditions = null;
                // A siteId limits the query to that site; a widgetInstanceId adds a second
                // condition to the same dictionary; with neither, the read is unfiltered.
                if (!string.IsNullOrEmpty(siteId))
                {
                    queryConditions = new Dictionary<string, string> { { "SiteId", siteId } };
                }

                if (!string.IsNullOrEmpty(widgetInstanceId))
                {
                    queryConditions = queryConditions ?? new Dictionary<string, string>();
                    queryConditions.Add("WidgetInstanceId", widgetInstanceId);
                }

                var widgetFields = new List<string> { "ID", "Title", "SiteId", "WidgetName", "WidgetInstanceId", "WidgetProperties", "WidgetOptions", "WidgetPriority", "IsModified", "WidgetDescription", "WidgetIcon" };


                // siteIdTest and the LanguageVariationEnabled calls only feed log text; they do
                // not change which columns are read.
                var siteIdTest = ContentTypeServiceInstance.GetPipedRootSiteId();

                TraceEvents.Log.Info($"CacheWidgetInstances() - before columns LanguageVariationEnabled");
                
                TraceEvents.Log.Info($"CacheWidgetInstances() - before columns LanguageVariationEnabled LanguageVariationEnabled(siteId = {siteIdTest}) {LanguageVariationEnabled(siteIdTest)}");
                TraceEvents.Log.Info($"CacheWidgetInstances() - before columns LanguageVariationEnabled languageNeutralQuery {languageNeutralQuery}");

                // The multilingual columns are requested only when the root configuration's
                // UseListsAsMultilingual is true and languageNeutralQuery is false. The same test
                // guards reading them for each item, so no Ak column is read unless it was
                // requested.
                var appCfg = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
                if (!languageNeutralQuery && Convert.ToBoolean(appCfg.UseListsAsMultilingual))
                {
                    TraceEvents.Log.Info($"CacheWidgetInstances() - before columns LanguageVariationEnabled: YES");
                    widgetFields.AddRange(new List<string>
                        {
                            "AkLanguageId",
                            "AkId",
                            "AkLanguageCode"
                        });
                }
                TraceEvents.Log.Info($"CacheWidgetInstances() - before ListServiceInstance.GetItemsFromList");
                // rowLimit caps this read at 4999 instance rows from the list on siteUrl.
                var widgetInstanceItems = ListServiceInstance.GetItemsFromList(InterChangeKeys.WidgetPropertiesList, queryConditions, widgetFields, rowLimit: 4999, siteUrl: siteUrl);
                TraceEvents.Log.Info($"CacheWidgetInstances() - after ListServiceInstance.GetItemsFromList");

                var widgetInstances = new List<CoreEntities.Connector.WidgetInstance>();
                foreach (ListItem item in widgetInstanceItems)
                {
                    // The class is matched by widget name, ignoring case under the current
                    // culture. A name with no matching definition gives null from FirstOrDefault,
                    // which the initializer below turns into an empty string.
                    var widgetClass = widgetDefinitions.Count == 0 ?  string.Empty : widgetDefinitions.FirstOrDefault(def => def.WidgetName.Equals(item["WidgetName"]?.ToString() ?? "", StringComparison.CurrentCultureIgnoreCase))?.WidgetClass;
                    TraceEvents.Log.Info($"CacheWidgetInstances() - before instance");
                    // Text columns default to empty strings when missing, WidgetPriority to "0"
                    // and IsModified to false.
                    var instance = new CoreEntities.Connector.WidgetInstance
                    {
                        ID = item["ID"]?.ToString() ?? "",
                        Title = item["Title"]?.ToString() ?? "",
                        SiteId = item["SiteId"]?.ToString() ?? "",
                        WidgetName = item["WidgetName"]?.ToString() ?? "",
                        WidgetClass = string.IsNullOrEmpty(widgetClass) ? string.Empty : widgetClass,
                        WidgetInstanceId = item["WidgetInstanceId"]?.ToString() ?? "",
                        WidgetProperties = item["WidgetProperties"]?.ToString() ?? "",
                        WidgetOptions = item["WidgetOptions"]?.ToString() ?? "",
                        WidgetPriority = item["WidgetPriority"]?.ToString() ?? "0",
                        IsModified = Convert.ToBoolean(item["IsModified"]?.ToString() ?? "false"),
                        WidgetDescription = item["WidgetDescription"]?.ToString() ?? "",
                        WidgetIcon = item["WidgetIcon"]?.ToString() ?? ""
                    };
                    TraceEvents.Log.Info($"CacheWidgetInstances() - after instance");

                    TraceEvents.Log.Info($"CacheWidgetInstances() - before LanguageVariationEnabled");
                   
                    TraceEvents.Log.Info($"CacheWidgetInstances() - before LanguageVariationEnabled LanguageVariationEnabled(siteId = {siteIdTest}) {LanguageVariationEnabled(siteIdTest)}");
                    TraceEvents.Log.Info($"CacheWidgetInstances() - before LanguageVariationEnabled languageNeutralQuery {languageNeutralQuery}");

                    if (!languageNeutralQuery && Convert.ToBoolean(appCfg.UseListsAsMultilingual))
                    {
                        instance.AkId = item["AkId"]?.ToString() ?? "";
                        instance.AkLanguageId = item["AkLanguageId"]?.ToString() ?? "";
                        instance.AkLanguageCode = item["AkLanguageCode"]?.ToString() ?? "";
                    }
                    widgetInstances.Add(instance);
                }

                TraceEvents.Log.Info($"CacheWidgetInstances() - before WriteWidgetInstancesToCache");
                // A null widgetInstanceId passes null. Any other value, including an empty string,
                // passes an instance carrying that id and the resolved siteId, even though an
                // empty id added no query condition above.
                WriteWidgetInstancesToCache(widgetInstances, widgetInstanceId == null ? null : new CoreEntities.Connector.WidgetInstance
                {
                    WidgetInstanceId = widgetInstanceId,
                    SiteId = siteId
                }, uniqueId);
                TraceEvents.Log.Info($"CacheWidgetInstances() - after WriteWidgetInstancesToCache");
            }
            catch (Exception ex)
            {
                // Any exception ends the method after this log line; the caller is not told.
                TraceEvents.Log.Error("CacheWidgetInstances() - Error detail: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Sets the WidgetProperties attribute of cached widget instance entries in place and saves
        /// the file, without reading the widget properties list. Every WidgetInstance element whose
        /// WidgetInstanceId and SiteId attributes both equal the arguments gets the new value; null
        /// arguments compare as empty strings.
        /// </summary>
        public void CacheWidgetInstancesAsModel(string widgetInstanceId, string siteUrl, string widgetProps, string siteId)
        {
            try
            {
                // Without a siteUrl the file is the one CacheWidgetInstances writes, under the central site.
                var rootSiteUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());
                string uniqueId = string.Empty;
                if (string.IsNullOrEmpty(siteUrl))
                {
                    uniqueId = CommonUtility.GetUniqueId(rootSiteUrl);
                }
                else
                {
                    uniqueId = CommonUtility.GetUniqueId(siteUrl);
                }
                TraceEvents.Log.Info($@"CacheWidgetInstancesAsModel() - uniqueId: {uniqueId}");
                var cacheFile = CommonUtility.CombinePathWithTempUploadPath("widgetinstancescache-" + uniqueId + ".xml", createFolder: true);

                // If no document comes back, SelectNodes below throws, the catch logs it and
                // nothing is saved.
                var doc = GetXmlFromCacheFile(cacheFile);

                XmlNodeList nodeList = doc.SelectNodes("//WidgetInstance");
                for (var i = 0; i < nodeList.Count; i++)
                {
                    var node = nodeList[i];
                    // An element lacking either attribute yields null here, which never equals the
                    // non-null string on the right, so that element is left unchanged.
                    if (node.Attributes["WidgetInstanceId"]?.Value == (widgetInstanceId ?? string.Empty) && node.Attributes["SiteId"]?.Value == (siteId ?? string.Empty))
                    {
                        node.Attributes["WidgetProperties"].Value = widgetProps;
                    }
                }

                // SaveFileContent receives the widget-instances cache key together with the
                // document and the path.
                var cacheKeys = new[] { InterChangeKeys.GetWidgetInstancesCacheKey(uniqueId) };
                SaveFileContent(doc, cacheFile, cacheKeys);

            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("CacheWidgetInstancesAsModel() - Error detail: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Writes one page-to-widget map into the page object cache for a unique id, in merge mode,
        /// after removing the in-memory page objects entry.
        /// </summary>
        public void CachePageWidgetInstance(CoreEntities.Connector.PageWidgetMap pageWidget, string uniqueId)
        {
            try
            {
                // The argument is serialized for the debug log before the null check, so a null
                // map is logged as "null" before the exception is raised.
                TraceEvents.Log.Debug("CachePageObjects called => " + Newtonsoft.Json.JsonConvert.SerializeObject(pageWidget));

                if (pageWidget == null)
                {
                    // This ArgumentNullException is caught by the method's own handler, so a null
                    // map is logged and the call returns normally.
                    throw new ArgumentNullException("pageWidget");
                }
                var cacheKey = InterChangeKeys.GetPageObjectsCacheKey(uniqueId);

                // Removing the entry first means the next read of page objects does not reuse the
                // in-memory copy from before this write.
                AppManager.Caching.Remove(cacheKey);

                var mergePages = true;

                WritePageObjectsToCache(new List<CoreEntities.Connector.PageWidgetMap> { pageWidget }, uniqueId, mergePages);

            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("CachePageWidgetInstance() - Error detail: " + ex.InnerException?.Message);
            }
        }

        #endregion
    }
}
