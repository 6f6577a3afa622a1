/*
 * Builds and refreshes the connector's XML cache files and the widget list records behind them.
 * Widget instances, widget definitions, configuration rows and dashboard widgets are each written
 * to a file named by kind plus a unique id under the temp upload path. SaveFileContent stores each
 * file together with one or more cache keys. ReadWidgetInstancesFromStorageAndCache reads the
 * instances file back and caches the result with a dependency on that file. The import methods
 * provision term sets, content types, lists and the widget definition list items before these
 * cache writers run.
 */
namespace Zenlatro.Interchange.Services
{
    using Zenlatro.Common;
    using Zenlatro.Common.Utilities;
    using Zenlatro.Interchange.Core;
    using Zenlatro.Interchange.Core.Entities;
    using Zenlatro.Interchange.Core.Entities.Connector;
    using Zenlatro.Interchange.Core.Interfaces;
    using Zenlatro.Interchange.Core.Utilities;
    using Zenlatro.Logging;
    using AutoMapper;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using Microsoft.SharePoint.Client;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using OfficeDevPnP.Core;
    using RestSharp;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Net;
    using System.Web;
    using System.Xml;

    public partial class ConnectorService : BaseService, IConnectorService
    {
        
        #region Methods

        #region Cache XML Helpers

        /// <summary>
        /// Builds one AppConfiguration for each configured management app of the site. Every
        /// collection is set to an empty instance, so consumers see empty lists and settings rather
        /// than null.
        /// </summary>
        public List<AppConfiguration> GetManagementAppConfigurations(string siteId)
        {
            var managementApps = new List<AppConfiguration>();
            var apps = GetConfiguredManagementAppsAll(siteId);
            foreach (var app in apps)
            {
                // The redirect URL is the admin app URL with the instance id appended directly,
                // with no separator added here. These entries are always excluded from explorer
                // search results.
                managementApps.Add(new AppConfiguration
                {
                    Name = app.Name,
                    Id = app.Id,
                    InstanceId = app.InstanceId,
                    Type = app.Type,
                    RedirectUrl = AppUtility.CreateAdminAppUrl(app) + app.InstanceId,
                    Enabled = app.Enabled,
                    ExcludeFromExplorerSearchResults = true,
                    Image = app.Image,
                    SmallIcon = app.SmallIcon,
                    Authorization = app.Authorization,
                    SiteId = app.SiteId,
                    Locations = new List<string>(),
                    Links = new List<LinkResource>(),
                    Fields = new List<FieldMapping>(),
                    Metadata = new List<Interchange.Core.Entities.Metadata>(),
                    Refiners = new List<Refiner>(),
                    Previews = new List<Preview>(),
                    FieldMappings = new Dictionary<string, string>(),
                    Settings = new NameValueCollection(),
                    CustomSettings = new List<CustomSettingsField>()
                });
            }
            return managementApps;
        }
       
        public LicenseStatus GetLicensingInformation()
        {
            // The tenant configuration is requested with a null argument. Only its
            // FeatureDefinitionsKey is used to build the feature set behind the returned license
            // status.
            var tenantConfiguration = AppSettings.GetTenantConfig(null);
            var featureDefinitions = new FeatureDefinitions(tenantConfiguration.FeatureDefinitionsKey);
            return new LicenseStatus(featureDefinitions);
        }

        #endregion Cache XML Helpers

        #region Private Methods

        /// <summary>
        /// Gets all sites included root site
        /// </summary>
        /// <returns></returns>
        private List<SPSite> GetAllSites()
        {
            // Each entry from GetAllWebs is a comma-separated "siteId,webUrl[,title]" string. For
            // example, "x,sites/hr,HR" gives relative URL "/sites/hr" and absolute URL server URL
            // + "/sites/hr".
            var sites = new List<SPSite>();
            var customSiteUrls = ContentTypeServiceInstance.GetAllWebs();
            foreach (var customSiteUrl in customSiteUrls)
            {
                var data = customSiteUrl.Split(',');
                var siteId = data[0];
                var webUrl = data[1];
                // A missing or empty third field means no title. Such an entry takes the root site
                // URL as its absolute URL instead of the server URL plus the web path.
                var siteTitle = data.Length > 2 ? data[2] : string.Empty;
                // The web counts as the parent web only when its id equals the piped site/web id
                // of the root.
                var isParentWeb = siteId == CoreUtility.GetPipedSiteIdWebIdForRoot();
                sites.Add(new SPSite
                {
                    SiteId = siteId,
                    SiteTitle = siteTitle,
                    SiteRelativeUrl = "/" + webUrl,
                    SiteAbsoluteUrl = (string.IsNullOrEmpty(siteTitle)) ? ContentTypeServiceInstance.GetRootSiteUrl() : ContentTypeServiceInstance.GetServerUrl() + "/" + webUrl,
                    IsParentWeb = isParentWeb
                });
            }
            return sites;
        }

        #region XML Helpers

        #region Get/Create XML Document

        /// <summary>
        /// Gets XmlDocument from the cached file.
        /// </summary>
        /// <param name="filePath">Cache file path.</param>
        /// <returns></returns>
        private static XmlDocument GetXmlFromCacheFile(string filePath)
        {
            // Returns null, not an empty document, when the file is absent. Callers use that null
            // to decide between creating a new document and editing the existing one.
            var document = new XmlDocument();
            if (!AppManager.FileService.Exists(filePath))
            {
                return null;
            }
            var content = GetFileContent(filePath);
            document.LoadXml(content);
            return document;
        }

        #endregion Get/Create XML Document

        #region Read Widget Instances

        /// <summary>
        /// Gets widgets instances from the XML cache and reload on failure.
        /// </summary>
        /// <param name="uniqueId">Unique identifier for widget instances.</param>
        /// <returns></returns>
        private List<WidgetInstance> ReadWidgetInstancesFromStorageAndCache(string uniqueId)
        {
            // The in-memory cache is checked first. The XML file is only read when the cache
            // returns null or an empty list.
            var widgetInstancesKey = InterChangeKeys.GetWidgetInstancesCacheKey(uniqueId);
            var widgetInstances = AppManager.Caching.Get<List<WidgetInstance>>(widgetInstancesKey, false);
            TraceEvents.Log.Debug("ReadWidgetInstancesFromStorageAndCache - widgetinstances cacheKey => " + widgetInstancesKey);
            TraceEvents.Log.Debug($"ReadWidgetInstancesFromStorageAndCache - widgetInstances.Count => {widgetInstances?.Count}");
            if (widgetInstances == null || widgetInstances.Count == 0)
            {
                TraceEvents.Log.Debug("ReadWidgetInstancesFromStorageAndCache - widgetInstances not found");
                widgetInstances = new List<WidgetInstance>();
                // This file name pattern matches the one used by WriteWidgetInstancesToCache, so
                // reads see what that method saved.
                var widgetInstancesFilePath = CommonUtility.CombinePathWithTempUploadPath($"widgetinstancescache-{uniqueId}.xml");
                var document = GetXmlFromCacheFile(widgetInstancesFilePath);
                if (document != null)
                {
                    var widgetInstanceNodes = document.SelectNodes("//WidgetInstance");
                    TraceEvents.Log.Debug($"ReadWidgetInstancesFromStorageAndCache - widgetInstanceNodes.Count => {widgetInstanceNodes?.Count}");
                    // Every WidgetInstance element anywhere in the document becomes one instance.
                    // Each of its attributes is copied onto the property whose name matches the
                    // attribute name.
                    foreach (XmlElement xmlElement in widgetInstanceNodes)
                    {
                        var widgetItem = new WidgetInstance();
                        foreach (XmlAttribute attrs in xmlElement.Attributes)
                        {
                            widgetItem.SetProperty(attrs.Name, attrs.Value);
                        }

                        widgetInstances.Add(widgetItem);
                    }

                    TraceEvents.Log.Debug($"ReadWidgetInstancesFromStorageAndCache - Caching.Add => {widgetInstances?.Count}");
                    // The list is cached with a dependency on the file path. If the file is
                    // missing, nothing is cached and an empty list is returned, so the next call
                    // tries the file again.
                    AppManager.Caching.Add(widgetInstancesKey, widgetInstances, new CacheDependencyParam(widgetInstancesFilePath), false);
                   
                }
            }
            // The result of Clone is returned, not the list variable itself.
            return (List<WidgetInstance>)widgetInstances.Clone();
        }

        #endregion Read Widget Instances

        #endregion XML Helpers

        #region Widget Import

        /// <summary>
        /// Term set, content type and list provisioning each run only when the package config
        /// enables them. Without content type provisioning, ret counts as success.
        /// </summary>
        public WidgetImportResponse ImportWidgetContentType(string currentSiteId, ExportResponse request, WidgetImportResponse response, WidgetPackageConfig packageConfig)
        {
            // A null response is replaced with a fresh one. Its Status then decides whether the
            // status check below throws.
            if (response == null)
            {
                response = new WidgetImportResponse();
            }
            try
            {
                if (!string.IsNullOrWhiteSpace(request.Widgets.Terms) && packageConfig.ProvisionTermSet)
                {
                    TraceEvents.Log.Debug("ImportWidgetContentType => Adding TermSet for Widget " + request.Widgets.WidgetName);
                    TermStoreServiceInstance.AddTermSets(request.Widgets.Terms);
                }
                TraceEvents.Log.Debug("ImportWidgetContentType => Setting up Content Type for Widget " + request.Widgets.WidgetName);
                var ret = packageConfig.ProvisionContentType ? ListServiceInstance.SetUpContentType(request.Widgets.ContentTypes) : true;
                // This check runs after the term set and content type steps. If the incoming
                // response already has Status false, the exception is caught below and a failed
                // response carrying that message is returned.
                if (!response.Status)
                {
                    throw new System.Exception("Error importing widget " + request.Widgets.WidgetName);
                }

                if (ret)
                {
                    if (request.Widgets.WidgetInstances != null && packageConfig.ProvisionList)
                    {
                        TraceEvents.Log.Debug("ImportWidgetContentType => Provisioning list for Widget " + request.Widgets.WidgetName);
                        // The list is only provisioned when the request carries widget instances
                        // and the content type step succeeded.
                        ListServiceInstance.CreateOrUpdateListWithContentTypeForWidget(request, currentSiteId, packageConfig);
                    }
                }
                else
                {
                    response = new WidgetImportResponse()
                    {
                        Status = false,
                        StatusMessage = "Failed to build content type"
                    };
                }

                // The final status combines the incoming status with the content type result. For
                // example, Status true and ret false gives false.
                response.Status = response.Status && ret;
            }
            catch (Exception e)
            {
                // Any exception in the steps above is turned into a failed response whose message
                // includes the exception text and stack trace, so this method returns instead of
                // throwing.
                response = new WidgetImportResponse()
                {
                    Status = false,
                    StatusMessage = "unable to extract widget data from file, reason: ("
                   + e.Message + ") stack:" + e.StackTrace
                };
            }

            return response;
        }

        private static bool CheckVersionCompatibility(ExportResponse request)
        {
            // The comparison is an exact string match against the ProductVersion entry. For
            // example, "5.1" does not match "5.1.0".
            return request.Widgets.WidgetCompatibleVersion.Equals(CoreUtility.GetVersions()["ProductVersion"]);
        }

        private bool AddWidgetDefinition(Widget widget, WidgetPackageConfig config, string siteUrl = null)
        {
            var result = false;
            try
            {
                // Existing definitions are matched by WidgetClass alone. WidgetName is added to
                // this filter only when a new item is created.
                var filter = new Dictionary<string, string>()
                    {
                        { "WidgetClass", widget.WidgetClass }
                    };

                // Requests up to 1000 items with just the fields needed for comparison, optionally
                // from the given site URL.
                ListItemCollection widgetsCollection = ListServiceInstance.GetItemsFromList(InterChangeKeys.WidgetsList, filter,
                    new List<string>() { "ID", "Title", "WidgetName", "WidgetClass", "WidgetProperties" }, true, false,1000, siteUrl);
                if (widgetsCollection.Any())
                {
                    // The first item whose WidgetClass equals the widget's class is taken. If none
                    // of the returned items matches exactly, First throws, and the catch below
                    // reports the generic error.
                    var listItem = widgetsCollection.First(x => x["WidgetClass"].Equals(widget.WidgetClass));
                    string widgetDefinitionProperties = (listItem["WidgetProperties"]).ToString();
                    // UpdateJSOnly makes the properties count as identical even when they differ,
                    // so the stored WidgetProperties are never replaced in that mode.
                    var widgetDefinitionPropertiesAreIdentical = (string.Equals(widget.WidgetProperties, widgetDefinitionProperties) || config.UpdateJSOnly);

                    if (widgetDefinitionPropertiesAreIdentical)
                    {
                        TraceEvents.Log.Info("Widget Import widgetDefinitionPropertiesAreIdentical");

                        // For identical properties, only version and description are updated.
                        // Partial definitions skip this update unless UpdateJSOnly is set.
                        if (!config.IsPartialDefinition || config.UpdateJSOnly)
                        {
                            var data = new Dictionary<string, string>()
                            {
                                { "WidgetVersion", widget.WidgetVersion }
                            };

                            // A null description passes this check. Only an empty string leaves
                            // the stored description untouched.
                            if (widget.WidgetDescription !="")
                            {
                                data.Add("WidgetDescription", widget.WidgetDescription);
                            }

                            TraceEvents.Log.Error("Site Url " + ListServiceInstance.SpCurrentSiteUrl);

                            // Updates the item or items that match the WidgetClass filter in the
                            // widgets list.
                            ListServiceInstance.UpdateListContent(InterChangeKeys.WidgetsList, filter, data, true,false);
                        }

                        result = true;
                    }
                    else
                    {
                        TraceEvents.Log.Info($"Widget Import AddWidgetDefinition {config.IsPartialDefinition}");

                        // Changed properties are written together with the version, but only for
                        // full definitions. A partial definition with different properties leaves
                        // the item unchanged and still returns true.
                        if (!config.IsPartialDefinition)
                        {
                            var data = new Dictionary<string, string>()
                            {
                                { "WidgetProperties", widget.WidgetProperties },
                                { "WidgetVersion", widget.WidgetVersion }
                            };

                            if (widget.WidgetDescription != "")
                            {
                                data.Add("WidgetDescription", widget.WidgetDescription);
                            }

                            TraceEvents.Log.Error("Site Url " + ListServiceInstance.SpCurrentSiteUrl);
                            ListServiceInstance.UpdateListContent(InterChangeKeys.WidgetsList, filter, data, true,false);
                        }

                        result = true;
                    }
                }
                else
                {
                    // No item with this class exists, so a full record is added. It has all widget
                    // fields, including JS, CSS and content types.
                    filter.Add("WidgetName", widget.WidgetName);
                    TraceEvents.Log.Debug("Adding Widget Definition " + widget.WidgetName + " / " + widget.WidgetClass + " / IsAppManagerWidget = " + config.IsAppManagerWidget);
                    var data = new Dictionary<string, string>()
                    {
                        { "WidgetName", widget.WidgetName },
                        { "WidgetDescription", widget.WidgetDescription },
                        { "WidgetIcon", widget.WidgetIcon },
                        { "WidgetClass", widget.WidgetClass },
                        { "WidgetProperties", widget.WidgetProperties },
                        { "IsAppManagerWidget", config.IsAppManagerWidget.ToString() },
                        { "IsSystemShipped", widget.IsSystemShipped.ToString() },
                        { "IsModified", widget.IsModified.ToString() },
                        { "WidgetJS", widget.WidgetJS },
                        { "WidgetCSS", widget.WidgetCSS },
                        { "WidgetVersion", widget.WidgetVersion },
                        { "WidgetContentTypes", widget.WidgetContentTypes }
                    };
                    ListServiceInstance.AddListContent(InterChangeKeys.WidgetsList, filter, data, true,false);
                    result = true;
                }
                // This return is the only normal exit. Any exception from the list calls is caught
                // and replaced by one generic exception.
                return result;
            }
            catch (Exception) { }
            throw new Exception("Error while installing widget definition");
        }

        #endregion Widget Import

        #region Cache Write Methods

        /// <summary>
        /// When the file is missing, a new document holding all the given instances is built.
        /// Otherwise existing nodes are removed first and the given instances are appended, so no
        /// duplicate entries appear.
        /// </summary>
        private static void WriteWidgetInstancesToCache(List<WidgetInstance> widgetInstances, WidgetInstance widgetInstanceForPartialUpdate, string uniqueId)
        {
            try
            {
                TraceEvents.Log.Debug("WriteWidgetInstancesToCache(): widgetInstances =>" + JsonConvert.SerializeObject(widgetInstances));
                bool exists = false;
                // Same file name pattern as ReadWidgetInstancesFromStorageAndCache, so the read
                // path picks up this file.
                var widgetInstancesFilePath = CommonUtility.CombinePathWithTempUploadPath($"widgetinstancescache-{uniqueId}.xml");
                var document = GetXmlFromCacheFile(widgetInstancesFilePath);
                if (document != null)
                {
                    exists = true;
                }

                if (!exists)
                {
                    document = new XmlDocument();
                    //Add Parent node
                    var rootNode = document.CreateElement("WidgetInstances");

                    // Each instance becomes a node created by CacheXmlExtensions under the
                    // WidgetInstances root.
                    foreach (var wid in widgetInstances)
                    {
                        //Add Child Node
                        var widgetNode = CacheXmlExtensions.CreateWidgetInstanceNode(wid, document);
                        rootNode.AppendChild(widgetNode);
                    }
                    document.AppendChild(rootNode);
                }
                else
                {
                    XmlNode rootNode;
                    // A partial update removes the targeted instance and every instance in the
                    // incoming list before they are added back.
                    if (widgetInstanceForPartialUpdate != null)
                    {
                        //remove the widget which need to be updated or deleted
                        document.RemoveInstance(widgetInstanceForPartialUpdate);
                        //Remove all widgetinstances when reimporting the same widget
                        document.RemoveInstances(widgetInstances);
                    }
                    else
                    {
                        //get site id here
                        var widgetInstance = widgetInstances.FirstOrDefault();
                        // Without a partial target, all cached instances of the first incoming
                        // instance's SiteId are removed. The incoming list then replaces that
                        // site's set.
                        document.RemoveInstances(widgetInstance.SiteId);
                    }

                    //Move to Root node
                    rootNode = document.SelectSingleNode("WidgetInstances");

                    // The instances are appended under the existing WidgetInstances root element
                    // of the loaded document.
                    foreach (var wid in widgetInstances)
                    {
                        //Add Child Node
                        var widgetNode = CacheXmlExtensions.CreateWidgetInstanceNode(wid, document);
                        rootNode.AppendChild(widgetNode);
                    }
                }
                // The file is saved with the widget instances cache key, the same key the read
                // method uses for its cache entry.
                var cacheDependency = new[] { InterChangeKeys.GetWidgetInstancesCacheKey(uniqueId) };
                SaveFileContent(document, widgetInstancesFilePath, cacheDependency);                
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("WriteWidgetInstancesToCache() - Error detail: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// A full update rebuilds the definitions file from the given list. A partial update loads
        /// the existing file and replaces only the nodes whose WidgetName matches.
        /// </summary>
        private static void WriteWidgetDefinitionsToCache(List<WidgetDefinition> widgetDefinitions, string uniqueId, bool partialUpdate = false)
        {
            try
            {
                var widgetDefinitionFilePath = CommonUtility.CombinePathWithTempUploadPath($"widgetdefinitionscache-{uniqueId}.xml");
                XmlDocument document = null;
                var contentTypeObj = new ContentTypeService();
                // The content type service is pointed at the central site URL. Node creation uses
                // it for content type details.
                contentTypeObj.SpCurrentSiteUrl = new ConfigurationService().ResolveCentralSiteUrl(string.Empty);
                if (!partialUpdate)
                {
                    document = new XmlDocument();
                    //Add Parent node
                    var rootNode = document.CreateElement("WidgetDefinitions");

                    foreach (var wid in widgetDefinitions)
                    {
                        //Add Child Node
                        var widgetNode = CacheXmlExtensions.CreateWidgetDefinitionNode(wid, document, contentTypeObj);
                        rootNode.AppendChild(widgetNode);
                    }
                    document.AppendChild(rootNode);
                }
                else
                {
                     document = GetXmlFromCacheFile(widgetDefinitionFilePath);

                    foreach (var wid in widgetDefinitions)
                    {
                        // Nodes are collected into a list before any removal, so removing elements
                        // does not disturb the enumeration. A null WidgetName matches nodes whose
                        // WidgetName attribute is empty.
                        var nodes = document.SelectNodes("//WidgetDefinition").Cast<XmlElement>()
                            .Where(node => node.HasAttribute("WidgetName") && node.GetAttribute("WidgetName") == (wid.WidgetName ?? string.Empty))
                            .ToList();
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            nodes[i].ParentNode.RemoveChild(nodes[i]);
                        }
                    }
                    //Move to Root node
                    var rootNode = document.SelectSingleNode("//WidgetDefinitions");

                    // New nodes are appended after all the matching old ones are removed, so a
                    // definition listed twice is still added twice.
                    foreach (var wid in widgetDefinitions)
                    {
                        //Add Child Node
                        var widgetNode = CacheXmlExtensions.CreateWidgetDefinitionNode(wid, document, contentTypeObj);
                        rootNode.AppendChild(widgetNode);
                    }
                }

                // Specify cachekey for Invalidating and Updating Widget Definition And Widget Js
                var cacheDependency = new[] { InterChangeKeys.GetWidgetTypesCacheKey(uniqueId), InterChangeKeys.WidgetJsCacheKey };
                // Both the widget types key and the widget JS key are passed so that definitions
                // and widget scripts are refreshed together.
                SaveFileContent(document, widgetDefinitionFilePath, cacheDependency);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("WriteWidgetDefinitionsToCache() - Error detail: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Duplicate titles keep the first value. For example, [("A","1"),("A","2")] gives
        /// {"A":"1"}.
        /// </summary>
        private Dictionary<string, string> MapConfiguration(List<DigiConfig> config)
        {
            Dictionary<string, string> configurations = new Dictionary<string, string>();
            foreach (var siteAddress in config)
            {
                TraceEvents.Log.Debug("MapConfiguration => siteAddress: " + siteAddress.Title + " => " + siteAddress.Value);
                if (!configurations.ContainsKey(siteAddress.Title)) { configurations.Add(siteAddress.Title, siteAddress.Value); }
            }
            return configurations;
        }

        /// <summary>
        /// Always rewrites the configuration file from scratch. Each key/value pair becomes a Row
        /// element with key and value attributes.
        /// </summary>
        private static void WriteDigispaceConfigurationToCache(Dictionary<string, string> configuration, string uniqueId)
        {
            TraceEvents.Log.Info("WriteDigispaceConfigurationToCache uniqueId => " + uniqueId);
            var configurationKey = CommonUtility.CombinePathWithTempUploadPath($"configuration-{uniqueId}.xml");
            var document = new XmlDocument();
            // Any existing file is deleted before the new document is built and saved.
            if (AppManager.FileService.Exists(configurationKey))
            {
                AppManager.FileService.Delete(configurationKey);
            }
            //Add Parent node
            var rootNode = document.CreateElement("Configuration");

            foreach (var config in configuration)
            {
                //Add Child Node
                var configNode = document.CreateElement("Row");
                configNode.SetAttribute("key", config.Key);
                configNode.SetAttribute("value", config.Value);
                rootNode.AppendChild(configNode);
            }
            document.AppendChild(rootNode);
            TraceEvents.Log.Info("WriteDigispaceConfigurationToCache xmlDoc => " + document.InnerText);
            // Saving configuration is tied to five cache keys: connector config, Azure AD
            // enablement, feature, language-neutral lists feature and the config cache.
            var cacheDependency = new[] { InterChangeKeys.GetDigispaceConfigConnectorCacheKey(uniqueId), AppCachingKeys.GetWithRootSiteIdNoLanguage("enableazuread"), InterChangeKeys.GetWithNoLanguage("feature", CoreUtility.GetPipedSiteIdWebId()), InterChangeKeys.GetWithNoLanguage("feature-langneutrallists", CoreUtility.GetPipedSiteIdWebId()), InterChangeKeys.GetDigispaceConfigCacheKey()
                                        };
            SaveFileContent(document, configurationKey, cacheDependency);
        }

        /// <summary>
        /// The list holds widget instances despite the parameter name. Only ID, Title, WidgetName
        /// and WidgetInstanceId are written for each one, and the file is always rebuilt in full.
        /// </summary>
        private static void WriteDashboardPageToCache(List<WidgetInstance> widgetDefinitions, string uniqueId)
        {
            var dashboardKey = CommonUtility.CombinePathWithTempUploadPath($"dashboardwidgets-{uniqueId}.xml");

            var document = new XmlDocument();
            //Add Parent node
            var rootNode = document.CreateElement("DashboardWidgets");

            foreach (var wid in widgetDefinitions)
            {
                //Add Child Node
                var widgetNode = document.CreateElement("WidgetInstance");
                // These four attributes are the only instance data in the dashboard file.
                widgetNode.SetAttribute("ID", wid.ID);
                widgetNode.SetAttribute("Title", wid.Title);
                widgetNode.SetAttribute("WidgetName", wid.WidgetName);
                widgetNode.SetAttribute("WidgetInstanceId", wid.WidgetInstanceId);
                rootNode.AppendChild(widgetNode);
            }
            document.AppendChild(rootNode);

            var cacheDependency = new[] { InterChangeKeys.GetDashboardWidgetsCacheKey(uniqueId) };

            SaveFileContent(document, dashboardKey, cacheDependency);
 
        }
        /// <summary>
        /// Changes and returns the same dictionary it receives. The entries returned for both
        /// reference lists are appended to the "siteneutral" array of the JSON setting.
        /// </summary>
        private Dictionary<string, string> AppendIdsAndFormsListsToLanguageNeutral(Dictionary<string, string> configuration)
        {
            var key = "LanguageNeutralList";

            if (configuration.ContainsKey(key))
            {
                var setting = configuration[key];

                if (!string.IsNullOrEmpty(setting))
                {
                    // The first call reads the ReferenceList field of the IDs form list. The
                    // second reads the Title field of the IDs config list.
                    var formList = ConfigurationServiceInstance.GetReferenceLists(InterChangeKeys.IdsFormlist, "ReferenceList");
                    var configFormList = ConfigurationServiceInstance.GetReferenceLists(AppSettings.ZenlatroIdsConfig, "Title");
               
                    try
                    {
                        dynamic neutralList = JsonConvert.DeserializeObject(setting);
                        // A missing "siteneutral" property gives a null array, and the Add call
                        // below then throws. That failure is logged and the setting is left
                        // unchanged.
                        var neutralListArray = (JArray)neutralList["siteneutral"];
                        foreach(var form in formList)
                        {
                            neutralListArray.Add(form);
                        }
                        foreach (var form in configFormList)
                        {
                            neutralListArray.Add(form);
                        }
                        // For example, {"siteneutral":["Pages"]} plus one reference list "Forms"
                        // serializes to {"siteneutral":["Pages","Forms"]}.
                        var neutralSetting = JsonConvert.SerializeObject(neutralList);

                        // The old entry is removed and the re-serialized JSON is added under the
                        // same key.
                        configuration.Remove(key);
                        configuration.Add(key, neutralSetting);
                    }
                    catch (Exception ex)
                    {
                        TraceEvents.Log.Error("ConnectorService.AppendIDSAndFormsListsToLanguageNeutral =>" + ex.Message);
                    }
                }
            }

            return configuration;
        }

        #endregion Cache Write Methods

        #endregion Private Methods

        #endregion Methods
    }
}
