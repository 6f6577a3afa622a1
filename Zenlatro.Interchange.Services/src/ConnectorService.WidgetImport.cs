/*
 * Merges dashboard widget instances with page-specific ones, imports widget packages into site
 * lists, files and caches, and stores widget termset and content type JSON in a per-tenant
 * repository area. GetWidgetInstancesFromCache reads the dashboard instances first. It then
 * appends instances built from the cached page objects for one page version. ImportFromZip
 * extracts a package and hands it to the short Import overload, which enables every install step
 * and calls the full Import. The full Import checks version compatibility, upserts view and
 * instance rows, saves widget files, refreshes caches, imports content types and registers
 * dependencies. RegisterWidgetDependenciesToCentralRepository writes dependency files that
 * SetupContentTypeForWidget later reads back, and both validate the widget name before building
 * paths. CacheDashboardWidgets loads enabled dashboard rows and writes them to the dashboard
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using OfficeDevPnP.Core.Entities;
using OfficeDevPnP.Core.Framework.ChangeTracking;
using OfficeDevPnP.Core.Framework.TimerJobs;
using OfficeDevPnP.Core.Entities.SearchModel;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Services.Instructions;
using Zenlatro.Logging;
using Zenlatro.Common;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Interfaces;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Zenlatro.Common.Utilities;
using OfficeDevPnP.Core.Diagnostics;
using System.Web.Script.Serialization;
using Zenlatro.Interchange.Services.Core;
using System.Net.Http.Headers;
using System.Net.Http;

namespace Zenlatro.Interchange.Services
{
    public partial class ConnectorService : BaseService, IConnectorService
    {

        /// <summary>
        /// Starts from the instances read for uniqueId and appends page-specific instances found in
        /// the cached page objects of pageDeliveryUniqueId for the version whose PageVersionId
        /// equals pageId. Page objects are only used when pageId is non-empty and they were found.
        /// An instance is skipped when its id is already among the dashboard instances. Duplicate
        /// ids are logged but never removed, and any exception inside the try empties the list
        /// before it is returned.
        /// </summary>
        public List<WidgetInstance> GetWidgetInstancesFromCache(string uniqueId, string pageDeliveryUniqueId, string pageId = null, string userPersona = null)
        {
            // Falling back to uniqueId means a caller that passes only uniqueId gets page objects
            // looked up under the same id as the dashboard instances.
            if (string.IsNullOrEmpty(pageDeliveryUniqueId))
            {
                pageDeliveryUniqueId = uniqueId;
            }
            // This read happens before the try block, so a failure here reaches the caller instead
            // of being logged and turned into an empty list.
            List<WidgetInstance> widgetInstances = ReadWidgetInstancesFromStorageAndCache(uniqueId);
            TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - widgetInstances.Count => {widgetInstances?.Count}");
        
            // If pageId is provided, add widgets from pageObjects for that specific page version
            string pagesCacheKey = InterChangeKeys.GetPageObjectsCacheKey(pageDeliveryUniqueId);
            List<PageWidgetMap> pageObjects = GetPageObjectsFromCache(pageDeliveryUniqueId, userPersona);
            // pagesCacheKey is built only for this debug line; the lookup itself goes through
            // GetPageObjectsFromCache with the delivery id and persona.
            TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - pagesCacheKey => {pagesCacheKey}");
            TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - pageObjects.Count => {pageObjects?.Count}");

            try
            {
                // Without a pageId, or without cached page objects, the method returns the
                // dashboard instances as read, after the duplicate check below.
                if (pageObjects != null && !string.IsNullOrEmpty(pageId))
                {
                    // Find the page version with matching pageId
                    var pageVersions = pageObjects.Where(x => x.Page.Versions.Any(v => v.PageVersionId == pageId)).ToList();

                    if (pageVersions != null)
                    {
                        TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - pageVersions({pageId}) => {pageVersions.Count}");

                        var pageSpecificInstances = new List<WidgetInstance>();

                        // More than one page object can contain a version with this pageId, and
                        // each one that does adds its own page-specific widgets.
                        foreach (var pageObject in pageVersions)
                        {
                            // Find the specific page version
                            var pageVersion = pageObject.Page.Versions.Where(v => v.PageVersionId == pageId).FirstOrDefault();
                            TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - found pageVersions({pageId}) => {(pageVersion != null)}");

                            // An empty fallback list lets the loops below run zero times when no
                            // version of this page object matches.
                            var pageWidgets = pageVersion != null ? pageVersion.PageWidgets : new List<PageWidgetItem>();
                            TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - pageVersions({pageId}) - Total Widget Instances Count => {pageWidgets?.Count}");

                            // Get page-specific widget instances (those with VirtualWidgetInstanceId) else they are already dashboard widgets
                            var pageSpecificWidgets = pageWidgets.Where(pw => !string.IsNullOrEmpty(pw.VirtualWidgetInstanceId)).ToList();
                            TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - pageVersions({pageId}) - Page Specific Instances Count => {pageSpecificWidgets.Count()}");

                            // Only page widgets with a VirtualWidgetInstanceId get here, and that
                            // virtual id becomes the WidgetInstanceId. For example, a page widget
                            // with virtual id "v1" turns into a WidgetInstance with id "v1" that
                            // carries the page widget's layout, grid, zone and property values.
                            foreach (var pw in pageSpecificWidgets)
                            {
                                WidgetInstance wi = new WidgetInstance();
                                wi.WidgetInstanceId = pw.VirtualWidgetInstanceId;
                                wi.WidgetName = pw.WidgetName;
                                wi.WidgetProperties = pw.WidgetProperties;
                                wi.ZoneId = pw.ZoneId;
                                wi.ContainerId = pw.ContainerId;
                                wi.DisplayOrder = pw.DisplayOrder;
                                wi.Grid = pw.Grid;
                                wi.LayoutId = pw.LayoutId;
                                wi.Title = pw.Title;
                                wi.WidgetIcon = pw.WidgetIcon;
                                wi.WidgetDescription = pw.WidgetDescription;
                                wi.WidgetOptions = pw.WidgetOptions;

                                TraceEvents.Log.Debug("GetWidgetInstancesFromCache - Generics blarg");
                                // The scan compares only against the dashboard instances. Ids
                                // collected earlier into pageSpecificInstances are not checked, so
                                // the same virtual id coming from two matching page objects is
                                // added twice and then reported by the duplicate check below.
                                var exists = false;
                                for (int i = 0; i < widgetInstances.Count; i++)
                                {
                                    var widgetInstance = widgetInstances[i];
                                    if (widgetInstance.WidgetInstanceId == wi.WidgetInstanceId)
                                    {
                                        exists = true;
                                        break;
                                    }
                                }

                                // A page-specific instance whose id matches a dashboard instance
                                // is dropped, so the dashboard copy wins.
                                if (exists)
                                {
                                    TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - pageVersions({pageId}) - SKIPPING instance => {wi.WidgetInstanceId}");
                                }
                                else
                                {
                                    TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - pageVersions({pageId}) - Adding instance => {wi.WidgetInstanceId}");
                                    pageSpecificInstances.Add(wi);
                                }
                            }
                        }

                        // Add page-specific instances on top of dashboard instances
                        if (pageSpecificInstances.Count > 0)
                        {
                            TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - {widgetInstances?.Count}:AddRange:Start - Why????????????????");
                            // Appending keeps every dashboard instance ahead of the page-specific
                            // ones in the returned list.
                            widgetInstances.AddRange(pageSpecificInstances);
                            TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - {widgetInstances?.Count}:AddRange:End - Why????????????????");
                        }
                    }
                }

                // Groups the merged list by WidgetInstanceId and keeps only the ids that occur
                // more than once, formatted as text. For example, ids A, B, A give one entry,
                // "WidgetInstanceId = A, WidgetInstanceCount = 2". The query is deferred, so it
                // runs once for Count() and again for string.Join.
                var ids = from instances in widgetInstances
                          group instances by instances.WidgetInstanceId into g
                          where g.Count() > 1
                          select g into y
                          select $"WidgetInstanceId = {y.Key}, WidgetInstanceCount = {y.Count()}";

                // Duplicates are only reported in the log; the returned list still contains them.
                if (ids.Count() > 0)
                {
                    TraceEvents.Log.Debug("Found multiple widget instances for " + string.Join("/", ids));
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Debug($"GetWidgetInstancesFromCache - {widgetInstances?.Count}:Exception");
                // After any error in the merge or the duplicate check, the caller receives an
                // empty list rather than the dashboard instances alone.
                widgetInstances.Clear();
                TraceEvents.Log.Error($"GetWidgetInstancesFromCache() - Error detail: {ex}");
            }

            return widgetInstances;
        }

        /// <summary>
        /// Resolves the site URL from the id and runs the full import with all four steps enabled:
        /// definition, instances, content and content type registration. ImportFromZip enters
        /// through this overload.
        /// </summary>
        public WidgetImportResponse Import(string currentSiteId, ExportResponse request, bool languageNeutralQuery = false, bool updateWidgetCache = true)
        {
            string siteId = currentSiteId;
            string siteUrl = GetSiteUrlById(currentSiteId);
            return Import(new WidgetInstallDetails() { SiteId = siteId, SiteUrl = siteUrl, InstallDefinition = true, InstallInstances = true, InstallContent = true, RegisterContentTypes = true }, request, languageNeutralQuery, updateWidgetCache);
        }

        /// <summary>
        /// Runs up to four steps in a fixed order, each gated by a flag on installDetails: the
        /// definition with its views and files, the instance rows with a cache refresh, the content
        /// types, and then dependency registration. A rejected definition marks the response failed
        /// but does not stop the later steps. Exceptions are turned into a failed response instead
        /// of being thrown.
        /// </summary>
        public WidgetImportResponse Import(WidgetInstallDetails installDetails, ExportResponse request, bool languageNeutralQuery = false, bool updateWidgetCache = true)
        {
            string siteUrl = installDetails.SiteUrl;
            // For a subsite, activeSiteUrl and siteId switch to the subsite values, which are used
            // for token replacement and as the SiteId key. siteUrl stays the parent URL and is
            // used for relative display template URLs.
            string activeSiteUrl = installDetails.IsSubsite ? installDetails.SubSiteUrl : installDetails.SiteUrl;
            string siteId = installDetails.IsSubsite ? installDetails.SubsiteId : installDetails.SiteId;
            // RootSiteUrl is only used when exactly one instance is re-cached after import.
            string RootSiteUrl = this.ConfigurationServiceInstance.ResolveCentralSiteUrl(this.ContentTypeServiceInstance.GetRootSiteUrl());
            string RootSiteId = this.ConfigurationServiceInstance.ResolveCentralSiteId(siteId);

            TraceEvents.Log.Info($"IsModern => {CoreUtility.IsModernSite()} , IsCentral => {CoreUtility.IsCentralSite()}, IsDelivery => {CoreUtility.IsDeliverySite()}, IsLegacy => {CoreUtility.IsLegacySite()}");
            TraceEvents.Log.Info($"SiteUrl {installDetails.SiteUrl} , SiteId {installDetails.SiteId} , Import.languageNeutralQuery => {languageNeutralQuery}");

            // The response starts as a success, and later steps only change it when they fail,
            // apart from the content type step, which replaces it.
            WidgetImportResponse response = new WidgetImportResponse() { Status = true, StatusMessage = "widget imported successfully" };

            try
            {
                // Tokens are replaced before the compatibility check, so both the check and the
                // mismatch message use the resolved version string.
                request.Widgets.WidgetCompatibleVersion = ListServiceInstance.ReplaceTokens(request.Widgets.WidgetCompatibleVersion, activeSiteUrl, siteId);

                bool isCompatible = CheckVersionCompatibility(request);

                if (isCompatible)
                {
                    // The definition is deserialized even when InstallDefinition is false, because
                    // the instance rows and the cache refresh use its WidgetName.
                    Widget widgetDefinition = JsonConvert.DeserializeObject<Widget>(request.Widgets.WidgetDefinition);
                    List<WidgetViewsItem> widgetViews = new List<WidgetViewsItem>();
                    List<WidgetInstancesItem> widgetInstances = new List<WidgetInstancesItem>();
                    // When Options is empty, this default WidgetPackageConfig supplies the flags
                    // used below, such as UpdateJSOnly and IsDashboardWidget.
                    WidgetPackageConfig options = new WidgetPackageConfig();

                    if (!string.IsNullOrEmpty(request.Widgets.Options))
                    {
                        TraceEvents.Log.Info("Widget Import request.Widgets.Options NOT NULL");
                        options = JsonConvert.DeserializeObject<WidgetPackageConfig>(request.Widgets.Options);
                    }
                    else
                    {
                        TraceEvents.Log.Info("Widget Import request.Widgets.Options IS NULL");
                    }

                    TraceEvents.Log.Info($"Widget Import Install Definition = {installDetails.InstallDefinition}");

                    if (installDetails.InstallDefinition)
                    {


                        if (!string.IsNullOrEmpty(request.Widgets.WidgetViews))
                        {
                            widgetViews = JsonConvert.DeserializeObject<List<WidgetViewsItem>>(request.Widgets.WidgetViews);
                        }

                        TraceEvents.Log.Info($"Widget Import Partial Definition = {options.IsPartialDefinition}");
                        TraceEvents.Log.Info($"Widget Import UpdateJSOnly = {options.UpdateJSOnly}");

                        // For a partial definition, the package's WidgetName overrides the name
                        // inside the definition JSON. The view rows, instance rows and cache
                        // refresh then all use the package name.
                        if (options.IsPartialDefinition)
                        {
                            if (request.Widgets.WidgetName != widgetDefinition.WidgetName)
                            {
                                widgetDefinition.WidgetName = request.Widgets.WidgetName;
                            }
                        }

                        #region insert/update definition

                        // Both dictionaries are reused and cleared on each pass of the loop below,
                        // so no key or value carries over from one view to the next.
                        Dictionary<string, string> keyValues = new Dictionary<string, string>();
                        Dictionary<string, string> dataValues = new Dictionary<string, string>();
                        bool exists = false;

                        keyValues.Clear();

                        // The result gates the views and file saves. A false result sets the
                        // failure message but leaves the instance step free to run.
                        bool retVal = AddWidgetDefinition(widgetDefinition, options);

                        if (retVal)
                        {
                            // UpdateJSOnly skips the view rows and the HTML and CSS files, while
                            // the JS files are saved whenever the definition is accepted.
                            if (!options.UpdateJSOnly)
                            {
                                foreach (var widgetView in widgetViews)
                                {
                                    keyValues.Clear();
                                    keyValues.Add("ViewId", widgetView.ViewId);

                                    exists = false;
                                    // Upsert pattern: the lookup by ViewId decides between add and
                                    // update. Because exists is reset to false just before, the
                                    // OR-assignment acts as a plain assignment.
                                    exists |= this.ListServiceInstance.GetItemsFromList(InterChangeKeys.WidgetViewsList, keyValues, new List<string>() { "ID" }, true, true, 1000).Any();

                                    dataValues.Clear();
                                    dataValues.Add("WidgetName", this.ListServiceInstance.ReplaceTokens(widgetDefinition.WidgetName, activeSiteUrl, siteId));
                                    dataValues.Add("WidgetClass", this.ListServiceInstance.ReplaceTokens(widgetDefinition.WidgetClass, activeSiteUrl, siteId));
                                    dataValues.Add("ViewId", this.ListServiceInstance.ReplaceTokens(widgetView.ViewId, activeSiteUrl, siteId));
                                    dataValues.Add("ViewName", this.ListServiceInstance.ReplaceTokens(widgetView.ViewName, activeSiteUrl, siteId));
                                    dataValues.Add("ViewTemplateUrl", this.ListServiceInstance.ReplaceTokens(widgetView.ViewTemplateUrl, activeSiteUrl, siteId));
                                    // Every imported view row is flagged as not system shipped and
                                    // as modified.
                                    dataValues.Add("IsSystemShipped", "0");
                                    dataValues.Add("IsModified", "1");

                                    if (!exists)
                                    {
                                        this.ListServiceInstance.AddListContent(InterChangeKeys.WidgetViewsList, keyValues, dataValues, true, true);
                                    }
                                    else
                                    {
                                        this.ListServiceInstance.UpdateListContent(InterChangeKeys.WidgetViewsList, keyValues, dataValues, true, true);
                                    }
                                }

                                WidgetManagerImportUtility.SaveWidgetFile(this.ContentTypeServiceInstance, request.Widgets.WidgetViewHTML);
                                WidgetManagerImportUtility.SaveWidgetFile(this.ContentTypeServiceInstance, request.Widgets.WidgetCSSFiles);
                            }

                            WidgetManagerImportUtility.SaveWidgetFile(this.ContentTypeServiceInstance, request.Widgets.WidgetJSFiles);
                        }
                        else
                        {
                            response.Status = false;
                            response.StatusMessage = "Widget Definition is Incompatible with Import";
                        }

                        #endregion
                    }

                    if (installDetails.InstallInstances)
                    {
                        #region insert/update instances

                        Dictionary<string, string> keyValues = new Dictionary<string, string>();
                        Dictionary<string, string> dataValues = new Dictionary<string, string>();
                        bool exists = false;

                        // With UpdateJSOnly the instance list stays empty. No instance rows are
                        // written, and the cache refresh below is skipped because Count is 0.
                        if (!options.UpdateJSOnly)
                        {
                            if (!string.IsNullOrEmpty(request.Widgets.WidgetInstances))
                            {
                                widgetInstances = JsonConvert.DeserializeObject<List<WidgetInstancesItem>>(request.Widgets.WidgetInstances);
                            }

                            // Display template URLs are made relative to the parent siteUrl, or to
                            // GetSiteURLForViews when siteUrl is empty.
                            widgetInstances = WidgetManagerImportUtility.MakeDisplayTemplateUrlRelative(string.IsNullOrEmpty(siteUrl) ? this.ContentTypeServiceInstance.GetSiteURLForViews() : siteUrl, widgetInstances);

                            foreach (var widgetInstance in widgetInstances)
                            {

                                keyValues.Clear();
                                // Instance rows are keyed by the pair of SiteId and
                                // WidgetInstanceId, so the same instance id imported into two
                                // sites makes two rows. languageNeutralQuery is passed to both the
                                // lookup and the write.
                                keyValues.Add("SiteId", siteId);
                                keyValues.Add("WidgetInstanceId", widgetInstance.WidgetInstanceId);

                                exists = false;
                                exists |= ListServiceInstance.GetItemsFromList(InterChangeKeys.WidgetPropertiesList, keyValues, new List<string>() { "ID" }, true, languageNeutralQuery).Any();

                                dataValues.Clear();
                                dataValues.Add("WidgetName", this.ListServiceInstance.ReplaceTokens(widgetDefinition.WidgetName, activeSiteUrl, siteId));
                                dataValues.Add("WidgetDescription", this.ListServiceInstance.ReplaceTokens(widgetInstance.WidgetDescription, activeSiteUrl, siteId));
                                dataValues.Add("WidgetIcon", widgetInstance.WidgetIcon);
                                dataValues.Add("Title", this.ListServiceInstance.ReplaceTokens(widgetInstance.Title, activeSiteUrl, siteId));
                                dataValues.Add("SiteId", this.ListServiceInstance.ReplaceTokens(siteId, activeSiteUrl, siteId));
                                // Properties and options go through CleanWidgetJSON first and then
                                // through token replacement. WidgetIcon and WidgetPriority are
                                // stored exactly as given.
                                dataValues.Add("WidgetProperties", this.ListServiceInstance.ReplaceTokens(WidgetManagerImportUtility.CleanWidgetJSON(widgetInstance.WidgetProperties), activeSiteUrl, siteId));
                                dataValues.Add("WidgetOptions", this.ListServiceInstance.ReplaceTokens(WidgetManagerImportUtility.CleanWidgetJSON(widgetInstance.WidgetOptions), activeSiteUrl, siteId));
                                dataValues.Add("WidgetInstanceId", this.ListServiceInstance.ReplaceTokens(widgetInstance.WidgetInstanceId, activeSiteUrl, siteId));
                                // IsDashboardVisibleWidget comes from the package options, so
                                // every instance in one package gets the same value.
                                dataValues.Add("IsDashboardVisibleWidget", options.IsDashboardWidget ? "1" : "0");
                                dataValues.Add("IsModified", "1");
                                dataValues.Add("WidgetPriority", widgetInstance.WidgetPriority);

                                if (!exists)
                                {
                                    ListServiceInstance.AddListContent(InterChangeKeys.WidgetPropertiesList, keyValues, dataValues, true, languageNeutralQuery);
                                }
                                else
                                {
                                    ListServiceInstance.UpdateListContent(InterChangeKeys.WidgetPropertiesList, keyValues, dataValues, true, languageNeutralQuery);
                                }
                            }
                        }

                        // The definitions are always re-cached by widget name. With more than one
                        // imported instance, all instances are re-cached through a null argument;
                        // with exactly one, only that id is refreshed against RootSiteUrl and
                        // siteId. For example, three instances lead to CacheWidgetInstances(null),
                        // and one instance "w1" leads to CacheWidgetInstances("w1", false,
                        // RootSiteUrl, siteId).
                        if (updateWidgetCache)
                        {
                            if (widgetInstances.Count > 0)
                            {
                                IConnectorService connectorSvc = this.ConnectorServiceInstance;
                                connectorSvc.CacheWidgetDefinitions(widgetDefinition.WidgetName);
                                if (widgetInstances.Count > 0 && !options.UpdateJSOnly)
                                {
                                    if (widgetInstances.Count > 1)
                                    {
                                        connectorSvc.CacheWidgetInstances(null);
                                    }
                                    else
                                    {
                                        connectorSvc.CacheWidgetInstances(widgetInstances[0].WidgetInstanceId, false, RootSiteUrl, siteId);
                                    }
                                }
                            }
                        }

                        #endregion
                    }

                    if (installDetails.InstallContent)
                    {
                        // Uses installDetails.SiteId even for a subsite. The response built so far
                        // is passed in and replaced by the returned object.
                        response = ImportWidgetContentType(installDetails.SiteId, request, response, options);
                    }

                    if (installDetails.RegisterContentTypes)
                    {
                        // The boolean result is ignored, so a failure to store the dependencies
                        // never changes the response.
                        RegisterWidgetDependenciesToCentralRepository(request.Widgets);
                    }
                }
                else
                {
                    // On a version mismatch nothing is written, and the message reports both the
                    // package version and the ProductVersion.
                    TraceEvents.Log.Info("Widget version " + request.Widgets.WidgetCompatibleVersion + " does not match latest version " + CoreUtility.GetVersions()["ProductVersion"]);
                    response.Status = false;
                    response.StatusMessage = "Widget version " + request.Widgets.WidgetCompatibleVersion + " does not match latest version " + CoreUtility.GetVersions()["ProductVersion"];
                }
            }
            catch (JsonSerializationException)
            {
                // A JsonSerializationException from any of the DeserializeObject calls gets this
                // fixed message. Other exceptions put their message and stack trace into
                // StatusMessage.
                response.Status = false;
                response.StatusMessage = "error while parsing JSON data";
            }
            catch (Exception ex)
            {
                response.Status = false;
                response.StatusMessage = "error while importing widget data reason: (" + ex.Message + ") stack:" + ex.StackTrace;
            }

            return response;
        }

        /// <summary>
        /// Writes the widget's termsets and content types JSON to files under
        /// repo/{tenant}/{site}/{widget}/termsets and .../contenttypes inside the temp upload area.
        /// A file is written only when its data is non-empty and the file does not exist yet, so
        /// re-importing changed data keeps the earlier file. Returns true unless an exception
        /// occurs, and skipped writes still count as success.
        /// </summary>
        public bool RegisterWidgetDependenciesToCentralRepository(WidgetExportResponse widget)
        {
            bool isSucceeded = false;
            try
            {
                string siteName = this.ConfigurationServiceInstance.ResolveCentralSiteUrl(this.ContentTypeServiceInstance.GetRootSiteUrl()).Replace(":", "_").Replace("/", "_");
                string tenantid = AppSettings.GetTenantId(null);
                string widgetTermsets = widget.Terms;
                // The name is checked before any path is composed, so it cannot add extra segments
                // or step up with "..". The exception it throws is caught below, and the method
                // then returns false.
                EnsureWidgetNameIsSingleSegment(widget.WidgetName);
                string path = CommonUtility.CombinePathWithTempUploadPath($@"repo/{tenantid}/{siteName}/{widget.WidgetName}/termsets", false);
                string widgetContentTypes = widget.ContentTypes;
                string contenttypepath = CommonUtility.CombinePathWithTempUploadPath($@"repo/{tenantid}/{siteName}/{widget.WidgetName}/contenttypes", false);


                TraceEvents.Log.Debug($"RegisterWidgetDependenciesToCentralRepository => repourl = {siteName}");
                TraceEvents.Log.Debug($"RegisterWidgetDependenciesToCentralRepository => WidgetName = {widget.WidgetName}");
                TraceEvents.Log.Debug($"RegisterWidgetDependenciesToCentralRepository => WidgetName({widget.WidgetName}) Terms = {widget.Terms}");
                TraceEvents.Log.Debug($"RegisterWidgetDependenciesToCentralRepository => WidgetName({widget.WidgetName}) Content Types = {widget.ContentTypes}");


                // An empty termset string and an existing file lead to the same skip branch, which
                // the log message reflects.
                if (!string.IsNullOrEmpty(widgetTermsets) && !AppManager.FileService.Exists(path))
                {
                    AppManager.FileService.WriteAllText(widgetTermsets, path);
                    TraceEvents.Log.Debug($"Termsets stored in central repro path {path}");
                }
                else
                {
                    TraceEvents.Log.Debug($"Skipped => Termsets already exist in central repro path {path} or widget {widget.WidgetName} does not have termsets");
                }

                if (!string.IsNullOrEmpty(widgetContentTypes) && !AppManager.FileService.Exists(contenttypepath))
                {
                    AppManager.FileService.WriteAllText(widgetContentTypes, contenttypepath);
                    TraceEvents.Log.Debug($"Content Types stored in central repro path {contenttypepath}");
                }
                else
                {
                    TraceEvents.Log.Debug($"Skipped => Content Types already exist in central repro path {contenttypepath} or widget {widget.WidgetName} does not have content types");
                }

                isSucceeded = true;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error($"Error storing widget dependencies to central repro for widget {widget.WidgetName} ==> {ex}");
            }

            return isSucceeded;
        }

        /// <summary>
        /// Reads back the files that RegisterWidgetDependenciesToCentralRepository stored for this
        /// widget, wraps them in a minimal ExportResponse and runs ImportWidgetContentType for the
        /// current site. A missing file leaves its value as an empty string, which is still passed
        /// on. The result is the status of that import, or false on an exception.
        /// </summary>
        public bool SetupContentTypeForWidget(string widgetName)
        {
            bool isSucceeded = false;
            try
            {
                string siteName = this.ConfigurationServiceInstance.ResolveCentralSiteUrl(this.ContentTypeServiceInstance.GetRootSiteUrl()).Replace(":", "_").Replace("/", "_");
                string tenantid = AppSettings.GetTenantId(null);
                string widgetTermsets = string.Empty;
                // Uses the same validation and the same path scheme as the registration method, so
                // both resolve to the same files for a given tenant, central site and widget name.
                EnsureWidgetNameIsSingleSegment(widgetName);
                string path = CommonUtility.CombinePathWithTempUploadPath($@"repo/{tenantid}/{siteName}/{widgetName}/termsets", false);
                string widgetContentTypes = string.Empty;
                string contenttypepath = CommonUtility.CombinePathWithTempUploadPath($@"repo/{tenantid}/{siteName}/{widgetName}/contenttypes", false);

                TraceEvents.Log.Debug($"SetupContentTypeForWidget => repourl = {siteName}");
                TraceEvents.Log.Debug($"SetupContentTypeForWidget => WidgetName = {widgetName}");

                if (AppManager.FileService.Exists(path))
                {
                    widgetTermsets = AppManager.FileService.ReadAllText(path);
                    TraceEvents.Log.Debug($"SetupContentTypeForWidget => WidgetName({widgetName}) Terms = {widgetTermsets}");
                }
                else
                {
                    TraceEvents.Log.Debug($"Skipped => Widget {widgetName} does not have termsets");
                }

                if (AppManager.FileService.Exists(contenttypepath))
                {
                    widgetContentTypes = AppManager.FileService.ReadAllText(contenttypepath);
                    TraceEvents.Log.Debug($"SetupContentTypeForWidget => WidgetName({widgetName}) Content Types = {widgetContentTypes}");
                }
                else
                {
                    TraceEvents.Log.Debug($"Skipped => Widget {widgetName} does not have content types");
                }

                ExportResponse exportdata = new ExportResponse()
                {
                    Widgets = new WidgetExportResponse() { WidgetName = widgetName, Terms = widgetTermsets, ContentTypes = widgetContentTypes }
                };

                WidgetImportResponse response = new WidgetImportResponse() { Status = true };
                // The target is the piped site and web id of the current site, and ProvisionList
                // is false in the package options.
                response = ImportWidgetContentType(CoreUtility.GetPipedSiteIdWebIdForCurrentSite(), exportdata, response, new WidgetPackageConfig() { ProvisionList = false });
                isSucceeded = response.Status;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error($"Error storing widget dependencies to central repro for widget {widgetName} ==> {ex}");
            }

            return isSucceeded;
        }

        /// <summary>
        /// Throws for ".", ".." or any character from Path.GetInvalidFileNameChars, which include
        /// directory separators such as '/'. A null or empty name passes, and the caller's path
        /// then has an empty widget segment.
        /// </summary>
        private static void EnsureWidgetNameIsSingleSegment(string widgetName)
        {
            if (string.IsNullOrEmpty(widgetName))
            {
                return;
            }

            if (widgetName == "." || widgetName == ".." || widgetName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException($"Widget name '{widgetName}' is not a valid folder name.", nameof(widgetName));
            }
        }

        /// <summary>
        /// Extracts the uploaded package into a temp directory, reads its widget data and imports
        /// it into request.SiteId with every step enabled, the default languageNeutralQuery of
        /// false and a cache refresh. Extraction errors and any exception escaping Import become a
        /// failed response with the message and stack trace.
        /// </summary>
        public WidgetImportResponse ImportFromZip(WidgetImportRequest request)
        {
            WidgetImportResponse response = new WidgetImportResponse();

            try
            {
                ExtractZipResponse extractedZip = WidgetManagerImportUtility.ExtractZipToTempDirectory(request.WidgetName, request.FileName, request.FileType, request.FileSize, request.FileStream);
                // The widget name returned by the extraction, not request.WidgetName, selects
                // which extracted widget is read.
                ExportResponse extractedData = WidgetManagerImportUtility.ExtractWidgetData(extractedZip.filepath, extractedZip.widgetname);


                response = this.Import(request.SiteId, extractedData);
            }
            catch (Exception ex)
            {
                response = new WidgetImportResponse() { Status = false, StatusMessage = "unable to extract widget data from file, reason: (" + ex.Message + ") stack:" + ex.StackTrace };
            }

            return response;
        }

        /// <summary>
        /// Reads the rows with Enabled = 1 from the dashboard widgets list of the root site. Each
        /// row becomes a WidgetInstance with its WidgetId column mapped to WidgetInstanceId, and
        /// missing values become empty strings. The list is written to the dashboard cache under
        /// the unique id derived from the root site URL.
        /// </summary>
        public void CacheDashboardWidgets()
        {
            string siteUrl = ContentTypeServiceInstance.GetRootSiteUrl();
            string uniqueId = CommonUtility.GetUniqueId(siteUrl);
            List<string> lstFields = new List<string>() { "ID", "Title", "WidgetName", "WidgetId", "Enabled" };
            Dictionary<string, string> keyValues = new Dictionary<string, string>() { { "Enabled", "1" } };
            // A new ListService is used here with the root siteUrl passed explicitly, instead of
            // the shared ListServiceInstance used by Import.
            ListItemCollection items = new ListService().GetItemsFromList(InterChangeKeys.DashboardWidgetsList, keyValues, lstFields, true, true, 4999, siteUrl);
            List<WidgetInstance> dashboardInstances = new List<WidgetInstance>();
            foreach (ListItem item in items)
            {
                WidgetInstance widgetInstance = new WidgetInstance()
                {
                    ID = item["ID"]?.ToString() ?? "",
                    Title = item["Title"]?.ToString() ?? "",
                    WidgetName = item["WidgetName"]?.ToString() ?? "",
                    WidgetInstanceId = item["WidgetId"]?.ToString() ?? "",
                };
                dashboardInstances.Add(widgetInstance);
            }
            WriteDashboardPageToCache(dashboardInstances, uniqueId);
        }
    }
}
