/*
 * Keeps a per-site key/value configuration in a memory cache backed by XML files in the temp
 * upload folder, and reads widgets, reusable HTML, page data and saved layouts from SharePoint
 * lists or from those files. Each site's entries are keyed by a unique id derived from a resolved
 * site address, so code that writes the cache and code that reads it must derive the id from the
 * same address. The update methods read the current entries through GetConfigurationFromCache,
 * merge their changes into a map from MapConfiguration, and pass the whole map to
 * WriteDigispaceConfigurationToCache. SaveSiteLogo uploads a base64 image into the asset library,
 * checking the file out and back in as the library's versioning and checkout settings require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Instructions;
using Zenlatro.Logging;
using AutoMapper;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;
using Newtonsoft.Json;
using File = Microsoft.SharePoint.Client.File;

namespace Zenlatro.Interchange.Services
{
    public partial class ConnectorService : BaseService, IConnectorService
    {
        /// <summary>
        /// Rebuilds the cached configuration from GetDigispaceConfiguration, keyed by the id of the
        /// central site resolved from the current site address. The whole configuration is logged
        /// as key=value pairs joined by semicolons, so every value appears in the trace.
        /// </summary>
        public void CacheDigispaceConfiguration()
        {
            var siteAddress = ConfigurationServiceInstance.ResolveCentralSiteUrl(CoreUtility.ResolveSiteAddress());
            var uniqueId = CommonUtility.GetUniqueId(siteAddress);
            TraceEvents.Log.Info($"CacheDigispaceConfiguration siteAddress = > {siteAddress} , uniqueId => {uniqueId}");
            var configuration = GetDigispaceConfiguration();
            TraceEvents.Log.Info($"CacheDigispaceConfiguration configuration = > {String.Join(";", configuration.Select(x => x.Key + "=" + x.Value).ToArray())}");
            //Write the configuration to the cache
            WriteDigispaceConfigurationToCache(configuration, uniqueId);
        }

        /// <summary>
        /// Replaces the allpersonas value with the given string and rewrites the cache. If the
        /// freshly loaded configuration has no allpersonas key, nothing is added and the
        /// configuration is written back unchanged. The id here is built from the root site URL,
        /// whereas CacheDigispaceConfiguration builds it from ResolveSiteAddress.
        /// </summary>
        public void CachePersonasConfiguration(string allPersonas)
        {
            var currentSiteUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());
            var uniqueId = CommonUtility.GetUniqueId(currentSiteUrl);
            var configuration = GetDigispaceConfiguration();
            if (configuration.ContainsKey("allpersonas"))
            {
                configuration["allpersonas"] = allPersonas;
            }
            WriteDigispaceConfigurationToCache(configuration, uniqueId);
        }
        /// <summary>
        /// Merges list names into the JSON stored under personaenabledlist, a map from lower-cased
        /// site URL to list names, for the web whose id matches the current site. Null or empty
        /// input returns before any lookup. If the cached configuration has no such key, the map is
        /// written back without the addition.
        /// </summary>
        public void AddPersonaEnabledListsToCache(List<string> addPersonaEnabledList)
        {
            if (addPersonaEnabledList == null || addPersonaEnabledList.Count == 0) return;
            TraceEvents.Log.Debug($"AddPersonaEnabledListsToCache => ConnectorService SpCurrentSiteUrl: {SpCurrentSiteUrl}");
            var siteAddress = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());
            TraceEvents.Log.Debug($"AddPersonaEnabledListsToCache => ContentTypeServiceInstance SpCurrentSiteUrl: {ContentTypeServiceInstance.SpCurrentSiteUrl}");
            var uniqueId = CommonUtility.GetUniqueId(siteAddress);
            var personaEnabledListsTemp = GetPersonaEnabledListsForSite(ContentTypeServiceInstance.GetRootSiteUrl());
            // Reads the cached list rather than calling GetDigispaceConfiguration, so when the
            // file was loaded the map also carries the two appended application-setting entries.
            var configuration = GetConfigurationFromCache(uniqueId);
            var configurationMap = MapConfiguration(configuration);
            var keyPersonaEnabledList = "personaenabledlist";
            TraceEvents.Log.Debug($"AddPersonaEnabledListsToCache => siteAddress: {siteAddress} => uniqueId: {uniqueId}");
            // siteurl, list[]
            if (configurationMap.ContainsKey(keyPersonaEnabledList))
            {
                // A stored JSON value of null deserializes to null, hence the fallback to an empty
                // map.
                var personaEnabledListObj = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(configurationMap[keyPersonaEnabledList]);
                if (personaEnabledListObj == null)
                {
                    personaEnabledListObj = new Dictionary<string, List<string>>();
                }
                var currentSiteId = CoreUtility.GetCurrentSiteId(false);
                var webs = ContentTypeServiceInstance.GetAllWebs();
                foreach (var web in webs)
                {
                    // Each web string is comma-separated. The first part holds a piped-format id
                    // that GetWebIdFromPipedFormat reduces to a web id, and the second part is the
                    // URL, lower-cased so that keys match regardless of case.
                    var siteId = CoreUtility.GetWebIdFromPipedFormat(web.Split(',')[0]);
                    var siteUrl = web.Split(',')[1]?.ToLower();
                    TraceEvents.Log.Debug($"AddPersonaEnabledListsToCache => siteId: {siteId} => siteUrl: {siteUrl} => currentSiteId: {currentSiteId}");
                    // Only the first web whose id equals the current site id is updated; the break
                    // below ends the loop there.
                    if (currentSiteId.Equals(siteId, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!personaEnabledListObj.ContainsKey(siteUrl))
                        {
                            personaEnabledListObj.Add(siteUrl, null);
                        }
                        // A site entry that was just added with null, or that is stored as null,
                        // starts from an empty list.
                        var existingLists = personaEnabledListObj[siteUrl] ?? new List<string>();
                        foreach (var addList in addPersonaEnabledList)
                        {
                            // Duplicates are checked ignoring case, so adding "Docs" when "docs"
                            // exists leaves one entry. Repeats within the input collapse the same
                            // way, because each added name joins existingLists before the next
                            // name is checked.
                            var existsInList = existingLists.Any(existingList =>
                        existingList.Equals(addList, StringComparison.CurrentCultureIgnoreCase));
                            if (!existsInList)
                            {
                                TraceEvents.Log.Debug($"AddPersonaEnabledListsToCache - Add List ({addList}) - Added");
                                existingLists.Add(addList);
                            }
                            else
                            {
                                TraceEvents.Log.Debug($"AddPersonaEnabledListsToCache - Add List ({addList}) - Already Present");
                            }
                        }
                        personaEnabledListObj[siteUrl] = existingLists;
                        TraceEvents.Log.Debug($"AddPersonaEnabledListsToCache (Updated) => siteId: {siteId} => siteUrl: {siteUrl} => currentSiteId: {currentSiteId} => personaEnabledList: {String.Join(",", existingLists)}");
                        break;
                    }
                }
                // This runs even when no web matched, and it still turns a stored null into {}.
                configurationMap[keyPersonaEnabledList] = JsonConvert.SerializeObject(personaEnabledListObj);
            }
            WriteDigispaceConfigurationToCache(configurationMap, uniqueId);
        }
        /// <summary>
        /// Applies inserts and overwrites to the cached configuration for the given id and writes
        /// the full map back. A null update set just rewrites the current entries. This method
        /// never removes a key.
        /// </summary>
        public void UpdateDigispaceConfigurationCache(Dictionary<string, string> configurationUpdates, string uniqueId)
        {
            TraceEvents.Log.Info($"UpdateDigispaceConfigurationCache uniqueId => {uniqueId}");
            var configuration = GetConfigurationFromCache(uniqueId);
            var configurationMap = MapConfiguration(configuration);
            if (configurationUpdates != null)
            {
                foreach (var key in configurationUpdates.Keys)
                {
                    if (configurationMap.ContainsKey(key))
                    {
                        configurationMap[key] = configurationUpdates[key];
                    }
                    else
                    {
                        configurationMap.Add(key, configurationUpdates[key]);
                    }
                }
            }
            WriteDigispaceConfigurationToCache(configurationMap, uniqueId);
        }         

        /// <summary>
        /// Returns the widgets flagged IsAppManagerWidget=true from the widgets list, with null
        /// fields turned into empty strings. Any failure is logged at debug level and returns the
        /// widgets built up to that point, which may be none.
        /// </summary>
        public List<Widget> GetAppManagerWidgets()
        {
            var widgets = new List<Widget>();
            try
            {
                var query = new Dictionary<string, string> { { "IsAppManagerWidget", "true" } };
                var columns = new List<string> { "ID", "Title", "WidgetName", "WidgetClass", "WidgetProperties", "WidgetContentTypes" };
                var widgetsFromList = ListServiceInstance.GetItemsFromList(InterChangeKeys.WidgetsList, query, columns, true);
                foreach (var widget in widgetsFromList)
                {
                    widgets.Add(new Widget
                    {
                        ID = widget["ID"] == null ? string.Empty : widget["ID"].ToString(),
                        Title = widget["Title"] == null ? string.Empty : widget["Title"].ToString(),
                        WidgetName = widget["WidgetName"] == null ? string.Empty : widget["WidgetName"].ToString(),
                        WidgetClass = widget["WidgetClass"] == null ? string.Empty : widget["WidgetClass"].ToString(),
                        WidgetProperties = widget["WidgetProperties"] == null ? string.Empty : widget["WidgetProperties"].ToString(),
                        WidgetContentTypes = widget["WidgetContentTypes"] == null ? string.Empty : widget["WidgetContentTypes"].ToString()
                    });
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Debug($"Error getting app manager widgets list => {ex}");
            }

            return widgets;
        }

        /// <summary>
        /// Reads dashboard widget instances from the memory cache or, on a miss, from
        /// dashboardwidgets-{uniqueId}.xml, copying every attribute of each WidgetInstance element
        /// onto the object through SetProperty. The parsed list is cached with a dependency on that
        /// file. A missing file returns an empty list without caching it, so the next call checks
        /// for the file again.
        /// </summary>
        public List<WidgetInstance> GetDashboardWidgetsFromCache(string uniqueId)
        {
            var cacheKey = InterChangeKeys.GetDashboardWidgetsCacheKey(uniqueId);
            var widgetInstances = AppManager.Caching.Get<List<WidgetInstance>>(cacheKey);
            try
            {
                if (widgetInstances == null)
                {
                    widgetInstances = new List<WidgetInstance>();
                    var digisPaceconfigFile = CommonUtility.CombinePathWithTempUploadPath(string.Format("dashboardwidgets-{0}.xml", uniqueId));
                    var doc = new XmlDocument();
                    if (!AppManager.FileService.Exists(digisPaceconfigFile))
                    {
                        return widgetInstances;
                    }
                    doc.LoadXml(GetFileContent(digisPaceconfigFile));
                    var widgetInstanceNodes = doc.SelectNodes("//WidgetInstance");
                    foreach (XmlElement widgetInstanceNode in widgetInstanceNodes)
                    {
                        var widgetInstance = new WidgetInstance();
                        foreach (XmlAttribute attribute in widgetInstanceNode.Attributes)
                        {
                            widgetInstance.SetProperty(attribute.Name, attribute.Value);
                        }
                        widgetInstances.Add(widgetInstance);
                    }
                    AppManager.Caching.Add(cacheKey, widgetInstances, new CacheDependencyParam(digisPaceconfigFile));
                }
            }
            catch (Exception ex)
            {
                // On a failure the partly filled list is cleared and nothing is cached, so callers
                // get an empty list. Only the inner exception's message is logged.
                widgetInstances.Clear();
                TraceEvents.Log.Error("Error detail: " + ex.InnerException?.Message);
            }
            return widgetInstances;
        }

        /// <summary>
        /// Returns configuration pairs for the id, from the memory cache or from the Row elements
        /// of configuration-{uniqueId}.xml. The attribute names key and value are matched ignoring
        /// case. A row missing either one gets an empty string for it, and a row with neither still
        /// yields an entry with two empty strings.
        /// </summary>
        public List<DigiConfig> GetConfigurationFromCache(string uniqueId)
        {
            var cacheKey = InterChangeKeys.GetDigispaceConfigConnectorCacheKey(uniqueId);
            var configurations = AppManager.Caching.Get<List<DigiConfig>>(cacheKey);
            try
            {
                if (configurations == null)
                {
                    configurations = new List<DigiConfig>();
                    var digisPaceconfigFile = CommonUtility.CombinePathWithTempUploadPath(string.Format("configuration-{0}.xml", uniqueId));
                    var doc = new XmlDocument();
                    if (!AppManager.FileService.Exists(digisPaceconfigFile))
                    {
                        return configurations;
                    }
                    doc.LoadXml(GetFileContent(digisPaceconfigFile));
                    var rows = doc.SelectNodes("//Row");
                    foreach (XmlElement element in rows)
                    {
                        var key = "";
                        var value = "";
                        foreach (XmlAttribute attribute in element.Attributes)
                        {
                            switch (attribute.Name.ToLower())
                            {
                                case "key":
                                    key = attribute.Value;
                                    break;
                                case "value":
                                    value = attribute.Value;
                                    break;
                            }
                        }
                        configurations.Add(new DigiConfig(key, value));
                    }
                    // Two application settings are appended after the file rows, so they appear
                    // whenever the file is parsed, even if the file already holds those keys.
                    configurations.Add(new DigiConfig("InstrumentationKey", AppSettings.InstrumentationKey));
                    configurations.Add(new DigiConfig("AppInsightAppId", AppSettings.AppInsightAppId));

                    // The lifetime is time-based, not tied to the file. TimeSpan(0, 0, n) is n
                    // seconds, so an interval of 300 keeps the list for five minutes.
                    AppManager.Caching.Add(cacheKey, configurations, new TimeSpan(0, 0, AppSettings.Caching.CacheStaticFilesInterval));
                }
            }
            catch (Exception ex)
            {
                // Any failure yields an empty list that is not cached, so the next call reads the
                // file again.
                configurations.Clear();
                TraceEvents.Log.Error("Error detail: " + ex.InnerException?.Message);
            }
            return configurations;
        }


        /// <summary>
        /// Builds one script text from widgetdefinitionscache-{uniqueId}.xml. For each requested
        /// name, every WidgetDefinition element whose WidgetName attribute matches exactly, with
        /// case, contributes each child's text, decoded from base64 as UTF-8. Returns null only
        /// when the file does not exist; a later failure returns whatever was decoded before it.
        /// </summary>
        public string GetWidgetsJS(List<string> widgetNames, string uniqueId)
        {
            var widgetDefinitions = new List<string>();
            try
            {
                var widgetDefinitionsFile = CommonUtility.CombinePathWithTempUploadPath(string.Format("widgetdefinitionscache-{0}.xml", uniqueId));
                var doc = new XmlDocument();
                if (!AppManager.FileService.Exists(widgetDefinitionsFile))
                {
                    return null;
                }
                doc.LoadXml(GetFileContent(widgetDefinitionsFile));
                foreach (var widget in widgetNames)
                {
                    // The XPath query runs once per requested name, so the output follows the
                    // order of widgetNames first and document order second.
                    var widgetDefinitionNodes = doc.SelectNodes("//WidgetDefinition").Cast<XmlElement>()
                        .Where(node => node.HasAttribute("WidgetName") && node.GetAttribute("WidgetName") == widget);
                    foreach (XmlElement widgetDefinition in widgetDefinitionNodes)
                    {
                        // Each child node is cast to XmlCDataSection, so a child of any other kind
                        // throws and ends decoding through the catch below.
                        foreach (XmlCDataSection section in widgetDefinition.ChildNodes)
                        {
                            widgetDefinitions.Add(Encoding.UTF8.GetString(Convert.FromBase64String(section.InnerText)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("Error detail: " + ex.InnerException?.Message);
            }
            // Two definitions A and B come out as A, a newline, the asterisk separator line, a
            // newline, then B. With no definitions the result is an empty string.
            return string.Join(Environment.NewLine + "/********************/" + Environment.NewLine, widgetDefinitions.ToArray());
        }
        /// <summary>
        /// Returns title-to-HTML pairs for items in the reusable content list whose ShowInRibbon is
        /// true. The list name comes from the ReusableContentList configuration entry, trimmed, or
        /// from InterChangeKeys.ReusableContent when that entry is missing or blank. With
        /// multilingual support on, only items whose AkLanguageId equals languageId, ignoring case,
        /// are kept.
        /// </summary>
        public Dictionary<string, string> GetReusableContent(string languageId)
        {
            var reusableContents = new Dictionary<string, string>();
            try
            {
                var isMultiLingualFeatureEnabled = ViewHelperUtility.IsMultiLingualFeatureEnabled();
                var columns = isMultiLingualFeatureEnabled
                    ? new List<string> { "Title", "ReusableHtml", "AkLanguageId", "ShowInRibbon" }
                    : new List<string> { "Title", "ReusableHtml", "ShowInRibbon" };
                var siteAddress = CoreUtility.ResolveSiteAddress();
                var uniqueId = CommonUtility.GetUniqueId(siteAddress);
                var configuration = GetConfigurationFromCache(uniqueId);
                var reusableContentListName = configuration.FirstOrDefault(s => s.Title.Equals("ReusableContentList", StringComparison.InvariantCultureIgnoreCase))?.Value;
                var listName = !string.IsNullOrWhiteSpace(reusableContentListName) ? reusableContentListName.Trim() : InterChangeKeys.ReusableContent;
                var items = ListServiceInstance.GetItemsFromList(listName, new Dictionary<string, string>(), columns, true, true);
                for (var i = 0; i < items.Count; i++)
                {
                    var dict = items[i].FieldValues;
                    // A missing or unparsable ShowInRibbon leaves showInRibbon false, so that item
                    // is skipped.
                    bool.TryParse(dict["ShowInRibbon"]?.ToString(), out var showInRibbon);
                    // The first qualifying item with a given title wins. The title check comes
                    // before the language check, so an item in another language does not block a
                    // later one with the same title.
                    if (dict != null && !reusableContents.ContainsKey(dict["Title"]?.ToString()) && showInRibbon)
                    {
                        if (isMultiLingualFeatureEnabled)
                        {
                            if (string.Equals(languageId, dict["AkLanguageId"]?.ToString(), StringComparison.InvariantCultureIgnoreCase))
                            {
                                reusableContents.Add(dict["Title"]?.ToString(), dict["ReusableHtml"]?.ToString());
                            }
                        }
                        else
                        {
                            reusableContents.Add(dict["Title"]?.ToString(), dict["ReusableHtml"]?.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return reusableContents;
        }
        /// <summary>
        /// Uploads a base64 image as DigitalWorkPlace/Images/{fileName} in the asset library and
        /// returns a path that starts with a slash. An empty or null file name returns an empty
        /// string without uploading. Names with invalid file-name characters, or . and .., are
        /// rejected before any SharePoint call. Every failure is logged and rethrown.
        /// </summary>
        public string SaveSiteLogo(string imageData, string fileName)
        {
            var publicWebImageUrl = "";
            try
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || fileName == "." || fileName == "..")
                    {
                        throw new ArgumentException("Invalid file name.", nameof(fileName));
                    }
                    using (ClientContext clientContext = GetClientContext())
                    {
                        var realWeb = GetWeb(clientContext);

                        // Everything up to and including the first comma is dropped, so a data-URL
                        // header such as data:image/png;base64, is removed and only the payload is
                        // decoded. With no comma, IndexOf returns -1 and the whole string is
                        // decoded.
                        var base64Data = imageData.Substring(imageData.IndexOf(',') + 1);
                        var imageBytes = System.Convert.FromBase64String(base64Data);
                        var stream = new MemoryStream();
                        stream.Write(imageBytes, 0, imageBytes.Length);
                        stream.Position = 0;

                        var sitesAssetsDocLibrary = realWeb.Lists.GetByTitle(CoreUtility.GetAssetLibraryName());
                        // The versioning, checkout and permission properties, the root folder URL
                        // and the current user are all loaded in one round trip, because the later
                        // steps read them.
                        clientContext.Load(sitesAssetsDocLibrary,
                            l => l.EnableVersioning,
                            l => l.EnableMinorVersions,
                            l => l.EffectiveBasePermissions,
                            l => l.ForceCheckout
                        );
                        clientContext.Load(sitesAssetsDocLibrary.RootFolder,
                            x => x.ServerRelativeUrl);
                        clientContext.Load(realWeb.CurrentUser);
                        clientContext.ExecuteQuery("ConnectorService.SaveSiteLogo");

                        // A missing file shows up as a server FileNotFoundException, which sets
                        // file to null so the upload creates the file. Any other server error
                        // propagates.
                        File file = null;
                        try
                        {
                            file = clientContext.Web.GetFileByServerRelativeUrl($"{sitesAssetsDocLibrary.RootFolder.ServerRelativeUrl}/DigitalWorkPlace/Images/{fileName}");
                            clientContext.Load(file, fl => fl.ServerRelativeUrl, fl => fl.CheckedOutByUser,
                                fl => fl.CheckOutType);
                            clientContext.ExecuteQuery("ConnectorService.SaveSiteLogo(2)");
                        }
                        catch (ServerException sex)
                        {
                            if (sex.ServerErrorTypeName == "System.IO.FileNotFoundException")
                            {
                                file = null;
                            }
                            else
                            {
                                throw;
                            }
                        }

                        // Holds major when the library keeps versions and no otherwise.
                        var isMajorVersion = sitesAssetsDocLibrary.EnableVersioning ? "major" : "no";
                        var permissions = sitesAssetsDocLibrary.GetUserEffectivePermissions(realWeb.CurrentUser.LoginName);
                        clientContext.ExecuteQuery("ConnectorService.SaveSiteLogo(3)");
                        // Without EditListItems on the library, the upload is refused with an
                        // InvalidOperationException from the else branch.
                        var effectiveBasePermissions = permissions.Value.Has(PermissionKind.EditListItems);
                        if(effectiveBasePermissions) { 
                        var fileInfo = new FileCreationInformation()
                        {
                            Url = sitesAssetsDocLibrary.RootFolder.ServerRelativeUrl + "/DigitalWorkPlace/Images/" + fileName,
                            ContentStream = stream,
                            Overwrite = true
                        };
                        // An existing file that is not checked out is checked out when the library
                        // forces checkout or keeps versions. A file checked out by another user
                        // stops the upload. A file checked out by the current user is overwritten
                        // as it is.
                        if(file != null) { 
                            if (file.CheckOutType == CheckOutType.None)
                            {
                                if (!(!sitesAssetsDocLibrary.ForceCheckout && !isMajorVersion.Equals("major")) ||
                                    isMajorVersion.Equals("minor"))
                                {
                                    file.CheckOut();
                                }
                            }
                            else
                            {
                                if (file.CheckedOutByUser != null &&
                                    file.CheckedOutByUser.Id != realWeb.CurrentUser.Id)
                                {
                                    throw new AuthorFileIsCheckedOut("File is already checked out by another user.");
                                }
                            }

                        }
                        // This runs before the Images folder is looked up and the file is added,
                        // since both need that path to exist.
                        EnsureFolders(realWeb, sitesAssetsDocLibrary.RootFolder.ServerRelativeUrl, "DigitalWorkPlace", "Images/" + fileName);
                        var parentFolder = realWeb.GetFolderByServerRelativeUrl($"{sitesAssetsDocLibrary.RootFolder.ServerRelativeUrl}/DigitalWorkPlace/Images");
                        // Overwrite is set, so a file with the same name is replaced. Any CheckOut
                        // queued above is sent with the next ExecuteQuery, together with the
                        // upload.
                        var uploadFile = parentFolder.Files.Add(fileInfo);
                        parentFolder.Update();
                        parentFolder.Context.ExecuteQuery("ConnectorService.SaveSiteLogo(4)");
                        clientContext.Load(uploadFile, fl => fl.CheckOutType);
                        clientContext.ExecuteQuery("ConnectorService.SaveSiteLogo(5)");
                        // A file still checked out after the upload is checked in as a major
                        // version when versioning is on, or with an overwrite check-in when the
                        // library forces checkout. A file that is not checked out is left alone.
                        if (isMajorVersion.Equals("major") && uploadFile.CheckOutType != CheckOutType.None)
                        {
                            uploadFile.CheckIn("Site Logo updated", CheckinType.MajorCheckIn);
                        }
                        else if (isMajorVersion.Equals("minor") && uploadFile.CheckOutType != CheckOutType.None)
                        {
                            uploadFile.CheckIn("Site Logo updated", CheckinType.MinorCheckIn);
                        }
                        else if (sitesAssetsDocLibrary.ForceCheckout && uploadFile.CheckOutType != CheckOutType.None)
                        {
                            uploadFile.CheckIn("Site Logo updated", CheckinType.OverwriteCheckIn);
                        }
                        uploadFile.Context.ExecuteQuery("ConnectorService.SaveSiteLogo(6)");
                            // The returned path has no web prefix. For an asset library named
                            // SiteAssets and the file logo.png, it is
                            // /SiteAssets/DigitalWorkPlace/Images/logo.png.
                            publicWebImageUrl = "/" + CoreUtility.GetAssetLibraryName() + "/DigitalWorkPlace/Images/" + fileName;
                        }else{
                            throw new InvalidOperationException ("You don't have required permissions.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
                throw;
            }
            return publicWebImageUrl;
        }
        /// <summary>
        /// Returns (true, first page-widget map) for the page, or (false, null) on any failure,
        /// including an empty result from GetDataForPage, because First throws on it. The last
        /// argument is the inverse of IsSubsitePageDeliveryMode. A missing entry converts from null
        /// to false, so true is passed. A non-boolean value throws and is caught.
        /// </summary>
        public Tuple<bool, PageWidgetMap> GetPageWidgets(string pageId, string uniqueId)
        {
            Tuple<bool, PageWidgetMap> result = new Tuple<bool, PageWidgetMap>(false, null);
            try
            {
                var configuration = GetConfigurationFromCache(uniqueId);
                var isSubsitePageDeliveryMode = Convert.ToBoolean(configuration.Where(x => x.Title == "IsSubsitePageDeliveryMode")?.FirstOrDefault()?.Value);
                var pageObjs = new PageManagementService().GetDataForPage(pageId, null, !isSubsitePageDeliveryMode);
                result = new Tuple<bool, PageWidgetMap>(true, pageObjs.First());
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return result;
        }
        /// <summary>
        /// Adds the page through PageManagementService and returns its status string, or -1 when
        /// anything throws, including a non-boolean IsSubsitePageDeliveryMode value. The whole page
        /// is serialized to the debug log before the call.
        /// </summary>
        public string AddDynamicPage(PageObject page, string uniqueId)
        {
            var pageCreationStatus = "-1";
            try
            {
                TraceEvents.Log.Debug($"AddDynamicPage => page == null => {page == null}");
                TraceEvents.Log.Debug($"AddDynamicPage => page => {JsonConvert.SerializeObject(page)}");
                var configuration = GetConfigurationFromCache(uniqueId);
                var isSubsitePageDeliveryMode = Convert.ToBoolean(configuration.Where(x => x.Title == "IsSubsitePageDeliveryMode")?.FirstOrDefault()?.Value);
                pageCreationStatus = new PageManagementService().AddPage(page, !isSubsitePageDeliveryMode);
                TraceEvents.Log.Debug($"AddDynamicPage => updating pageobjects cache");
                TraceEvents.Log.Debug("AddDynamicPage => updated pageobjects cache");
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return pageCreationStatus;
        }
        /// <summary>
        /// Adds a saved-layout item whose title is SavedLayout- followed by the layout title, with
        /// SPPageLayoutId defaulting to 2210 when it is empty. The string returned by
        /// AddListContent is passed back to the caller. Any exception, including a null page,
        /// returns -1.
        /// </summary>
        public string SaveNewLayout(SavedLayout page)
        {
            try
            {
                var selectList = new Dictionary<string, string>() { { "PageLayoutTitle", page.PageLayoutTitle }, };
                var itemObject = new Dictionary<string, string>() { { "Title", $"SavedLayout-{page.PageLayoutTitle}" }, { "PageLayoutId", page.PageLayoutId }, { "PageLayoutTitle", page.PageLayoutTitle }, { "PageLayout", page.PageLayout }, { "SPPageLayoutId", string.IsNullOrEmpty(page.SPPageLayoutId) ? "2210" : page.SPPageLayoutId } };
                var listService = new ListService();
                // A new ListService is pointed at the central site resolved from an empty address,
                // instead of going through ListServiceInstance.
                listService.SpCurrentSiteUrl = new ConfigurationService().ResolveCentralSiteUrl(string.Empty);
                return listService.AddListContent(InterChangeKeys.SavedLayoutsList, selectList, itemObject, true, false);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return "-1";
        }
    }
}
