/*
 * Reads and edits the per-site XML configuration document kept by AppManager.DssConfig. It also
 * creates SharePoint lists and seed rows from XML files in the web application, and reads or
 * writes web properties through the SharePoint client object model. Loaded configurations are
 * cached through AppManager.Caching, and methods that change apps or settings clear the related
 * cache entries afterwards so the next Get reloads them. XML edits share one pattern: load the
 * document for a piped site id, find the site element by web id, change nodes, then save the whole
 * document back. Central and delivery sites are linked by copying appSettings keys between their
 * documents.
 */
using System;
using System.Linq;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Common;
using Zenlatro.Interchange.Core.Factory;
using Microsoft.SharePoint.Client;
using static Zenlatro.Logging.TraceEvents;
using System.Collections.Specialized;
using Zenlatro.Common.Entities;
using System.Collections.Generic;
using Newtonsoft.Json;
using Zenlatro.Common.Utilities;
using System.Net.Http;
using Zenlatro.Common.Entities.Query.Caml;
using System.IO;
using Newtonsoft.Json.Linq;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Entities.Query;
using Microsoft.SharePoint.Client.Utilities;
using MappingFieldType = Zenlatro.Common.Enums.MappingFieldType;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Keeps no configuration state of its own apart from the load lock. Each call either reloads
    /// the XML document for the site, reads the shared cache, or goes through the list and content
    /// type services.
    /// </summary>
    public class ConfigurationService : BaseService, IConfigurationService
    {
        /// <summary>
        /// Serializes the cache-miss path in Get so that concurrent callers on the same instance
        /// load and cache the configuration only once. Because it is an instance field, it does not
        /// order callers that hold different ConfigurationService objects.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Always reflects HttpContext.Current. The setter discards any value, so assigning this
        /// property has no effect. Get returns null whenever this is null.
        /// </summary>
        public HttpContext ServerContext
        {
            get => HttpContext.Current;
            set { }
        }

        /// <summary>
        /// Returns a clone of the site's ApplicationConfiguration and loads it from the config XML
        /// on a cache miss. An empty siteId means the current site; a given id is first converted
        /// to piped form. Returns null when there is no HTTP context or when the XML fails to load.
        /// When the file text is empty, a new empty configuration is returned and is not cached.
        /// </summary>
        public ApplicationConfiguration Get(string siteId = "")
        {
            siteId = string.IsNullOrEmpty(siteId) ? CoreUtility.GetPipedSiteIdWebId() : CoreUtility.GetPipedFormatSiteIdWebId(siteId);
            Log.Debug("ConfigurationService.Get siteId=> " + siteId);

            // The key includes the site but no language, so all languages of a site share one
            // cached configuration.
            var appConfigKey = AppCachingKeys.GetWithSiteIdNoLanguage(InterChangeKeys.AppConfigCacheKey, siteId);

            // This check runs before any cache access. Without a request context the method
            // returns null even when a cached configuration exists.
            if (ServerContext == null)
            {
                Log.Debug("ConfigurationService.Get Context is NULL!!!!");
                return null;
            }

            // First lookup without the lock; most calls end here on a hit.
            var cfg = AppManager.Caching.Get<ApplicationConfiguration>(appConfigKey);
            if (cfg != null)
            {
                Log.Debug($"ConfigurationService.Get appConfigKey CACHE HIT KEY=>{appConfigKey}, cfg.Apps.Count=>{cfg.Apps.Count}, cfg.AdministratorGroup=>{cfg.AdministratorGroup}");

                // The loop only logs app counts per type. The try keeps a logging failure from
                // stopping the cached value from being returned.
                try
                {
                    foreach (var app in cfg.Apps)
                    {
                        Log.Debug($"ConfigurationService.Get Looping Through APP=>{app.Key}, COUNTS=>{cfg.Apps[app.Key].Count}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("ConfigurationService.Get ERROR Looping Through " + ex.Message);
                }

                // Callers receive the result of Clone, not the cached object, so changes they make
                // do not go through the shared entry as far as Clone copies it.
                return (ApplicationConfiguration)cfg.Clone();
            }

            // Double-checked lookup. A second caller that waited on the lock finds the entry added
            // by the first caller and returns without reading the file again.
            lock (this._lock)
            {
                cfg = AppManager.Caching.Get<ApplicationConfiguration>(appConfigKey);
                if (cfg != null)
                {                
                    return (ApplicationConfiguration)cfg.Clone();
                }

                // Stays an empty configuration if ReadConfigFile returns empty text. That empty
                // result skips the cache, so the next call reads the file again.
                cfg = new ApplicationConfiguration();

                var xml = ReadConfigFile(siteId);

                if (!string.IsNullOrEmpty(xml))
                {
                    var loadxmlException = false;
                    try
                    {
                        // A load failure returns null below and leaves the cache untouched, so a
                        // broken file is retried on every call rather than cached.
                        cfg = Load(xml);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed to load configuration file. " + ex.Message);
                        loadxmlException = true;
                    }

                    if (!loadxmlException)
                    {
                        // Only a successful parse reaches the cache, and it is added while the
                        // lock is still held.
                        Log.Debug("ConfigurationService.Get appConfigKey CACHE MISS =>" + appConfigKey);
                        AppManager.Caching.Add(appConfigKey, cfg);
                        Log.Debug("ConfigurationService.Get cfg.AdministratorGroup=>" + cfg.AdministratorGroup);
                    }
                    else
                        return null;
                }
            }

            // Reached both after a fresh load and in the empty-file case; in each case the caller
            // gets a clone.
            return (ApplicationConfiguration)cfg.Clone();
        }

        /// <summary>
        /// Saves the app configuration data into application configuration list.
        /// </summary>
        /// <param name="config">The application configuration model</param>
        public void SaveAppConfiguration(AppConfiguration config)
        {
            // Maps the model onto list columns. Enabled is written as "1" or "0". Groups are
            // joined with ";", so ["Editors","Owners"] becomes "Editors;Owners". SiteId is taken
            // from the current site.
            var fieldValues = new Dictionary<string, string>
            {
                {"Title", config.Name},
                {"Enabled", config.Enabled ? "1" : "0"},
                {"AppId", config.Id},
                {"AppIcon", config.Image},
                {"AppAuthorization", string.Join(";", config.Group)},
                {"AppRedirectUrl", config.RedirectUrl},
                {"AppType", config.Type},
                {"AppInstanceId", config.InstanceId},
                {"SiteId", CoreUtility.GetCurrentSiteId(false)},                
            };

            // The row is found by AppInstanceId. An app already registered under this instance id
            // is updated in place; otherwise a new row is added. A repeated save with the same
            // instance id therefore takes the update path.
            var app = AppServiceInstance.GetConfiguredManagementAppByInstanceId(config.InstanceId);

            if (app == null)
            {
                ListServiceInstance.AddListContent(InterChangeKeys.AppsList, "AppInstanceId", config.InstanceId, fieldValues);
            }
            else
            {
                ListServiceInstance.UpdateListContent(InterChangeKeys.AppsList, "AppInstanceId", config.InstanceId, fieldValues);
            }

            // The cache refresh runs after the list write so that reloaded app data includes the
            // saved row.
            RefreshAppsCache();
        }

        /// <summary>
        /// Removes data for app instance.
        /// </summary>
        /// <param name="appInstanceId">The app InstanceId</param>
        public void RemoveManagementAppData(string appInstanceId)
        {
            // Deletes the rows whose AppInstanceId matches, then refreshes the caches so the
            // removed app drops out of the loaded admin apps.
            ListServiceInstance.DeleteListContent(InterChangeKeys.AppsList, "AppInstanceId", appInstanceId);
            this.RefreshAppsCache();
        }

        /// <summary>
        /// Refreshes the apps cache and recreates application configuration file.
        /// </summary>
        public void RefreshAppsCache()
        {
            // The management app list, field templates and app configuration entries are removed
            // first. The unload and load of admin apps that follow then start from the list rather
            // than from those cached entries.
            AppManager.Caching.Remove(InterChangeKeys.GetAllManagementAppsCacheKey());
            AppManager.Caching.RemoveAll(new[] { InterChangeKeys.GetFieldsTemplateItem });
            AppManager.Caching.RemoveAll(new[] { "zenlatro:appconfig" });
            AppServiceInstance.UnloadAppsFromContext("admin");
            AppServiceInstance.LoadAppsInContext("admin");
            // This wider removal runs after the admin apps are reloaded. It clears whatever
            // entries RemoveAll matches for AppCachingKeys.Prefix, so the next Get reads the XML
            // again.
            AppManager.Caching.RemoveAll(new[] { AppCachingKeys.Prefix });
        }     
        
        /// <summary>
        /// Gets the configuration data for an app based on its name
        /// </summary>
        /// <param name="appName">The appName parameter.</param>
        /// <param name="appid">The optional id based loader if name matching can't be used</param>
        /// <returns>The app configuration</returns>
        public AppConfiguration GetAppConfiguration(string appName, string appid = null)
        {
            // Builds the configuration in two stages. Column titles come from the list schema. The
            // site's XML app entry then supplies name, type, icon, roles, previews, settings and
            // field flags. Any exception is logged and rethrown.
            try
            {
                // The list is looked up by appName with an empty second argument; a null response
                // leaves fields empty.
                var listResponse = ContentTypeServiceInstance.GetListResponse(appName, string.Empty);
                List<string> fields = new List<string>();

                if (listResponse != null)
                {
                    // Keeps only columns a user can edit and see. Read-only, hidden, computed and
                    // taxonomy fields are dropped before their titles become field names.
                    listResponse.Properties = listResponse.Properties.Where(property => property.ReadOnlyField == false && property.Hidden == false && property.FieldTypeKind != MappingFieldType.Computed && property.FieldTypeKind != MappingFieldType.TaxonomyFieldType).ToList();

                    if (listResponse.Properties != null)
                    {
                        fields = listResponse.Properties.Select(property => property.Title).ToList();
                    }
                }



                // currentSiteId selects the site element inside the document, while the piped id
                // selects which document DssConfig returns.
                string currentSiteId = CoreUtility.GetCurrentSiteId(false);
                string siteId = CoreUtility.GetPipedSiteIdWebId();
                var xDoc = new XmlDocument();
                xDoc.Load(AppManager.DssConfig.Get(siteId));
                XmlNodeList xNodes = null;

                // Without appid, the lookup matches the list location named after the app wrapped
                // in slashes, for example "/News/" for News, under the site keyed by web id. With
                // appid, it matches the app element itself under the full current site id. Both
                // values go through XPathLiteral, so names containing quotes still form a valid
                // literal.
                xNodes = string.IsNullOrWhiteSpace(appid)
                    /*Classic format*/
                    ? xDoc.SelectNodes(
                        "/configuration/sites/site[@id=" + XPathLiteral(CoreUtility.GetWebIdFromPipedFormat(currentSiteId)) + "]/apps/app/location/list[@name=" + XPathLiteral("/" + appName + "/") + "]")
                    /*Modern format*/
                    : xDoc.SelectNodes(
                        "/configuration/sites/site[@id=" + XPathLiteral(currentSiteId) + "]/apps/app[@appid=" + XPathLiteral(appid) + "]");
                        


                // Starts empty. If neither the XML nor the list response yields data, the caller
                // gets this blank configuration instead of null.
                AppConfiguration cfg = new AppConfiguration();

                // Only the first match is used when several app entries qualify.
                if (xNodes != null && xNodes.Count > 0)
                {
                    //to accommodate both formats
                    var xNode = string.IsNullOrWhiteSpace(appid)
                        ? xNodes.Item(0).ParentNode.ParentNode
                        : xNodes.Item(0);

                    // In the classic case the match is the list element, so the two ParentNode
                    // steps climb from list to location to app. In the modern case the match is
                    // already the app element.
                    if (xNode != null)
                    {
                        cfg.Name = xNode.Attributes["name"] != null ? xNode.Attributes["name"].Value : string.Empty;
                        cfg.Type = xNode.Attributes["type"] != null ? xNode.Attributes["type"].Value : string.Empty;
                        cfg.Image = xNode.Attributes["icon"] != null ? xNode.Attributes["icon"].Value : string.Empty;

                        // Each allow element with a non-empty roles attribute adds one group. The
                        // roles value is kept whole and is not split.
                        var authNodes = xNode.SelectNodes("authorization/allow");

                        if (authNodes != null && authNodes.Count > 0)
                        {

                            foreach (XmlNode authNode in authNodes)
                            {
                                var role = authNode.Attributes["roles"] != null ? authNode.Attributes["roles"].Value : string.Empty;

                                if (!string.IsNullOrEmpty(role))
                                {
                                    cfg.Group.Add(role);
                                }

                            }
                        }
                        // Title is the raw list name attribute with its slashes, for example
                        // "/News/". It is empty when the app has no list location.
                        cfg.Title = xNode.SelectSingleNode("location/list/@name")?.Value ?? string.Empty;

                        // Previews are read only when a preview element exists. Each add child
                        // becomes one Preview, even when its name attribute is missing.
                        var previewNodes =
                            xNode.SelectSingleNode("preview") != null
                                ? xNode.SelectNodes("preview/add")
                                : null;

                        if (previewNodes != null && previewNodes.Count > 0)
                        {
                            foreach (XmlNode previewNode in previewNodes)
                            {
                                var previewName = previewNode.Attributes["name"] != null ? previewNode.Attributes["name"].Value : string.Empty;
                                var previewUrl = previewNode.Attributes["value"] != null ? previewNode.Attributes["value"].Value : string.Empty;

                                if (!string.IsNullOrEmpty(previewUrl))
                                {
                                    // Every double slash is removed, so a value of "//host/page"
                                    // is stored as "host/page".
                                    previewUrl = previewUrl.Replace("//", "");
                                }

                                cfg.Previews.Add(new Preview(previewName, previewUrl));
                            }
                        }

                        // Only SortField, ActiveField and DefaultImagePath are used; other keys
                        // are read and ignored. A setting without a key or value attribute throws,
                        // and the outer catch logs and rethrows it.
                        if (xNode.SelectSingleNode("settings") != null)
                        {
                            var settingNodes = xNode.SelectNodes("settings/add");

                            if (settingNodes != null && settingNodes.Count > 0)
                            {
                                foreach (XmlNode settingNode in settingNodes)
                                {
                                    var key = settingNode.Attributes["key"].Value;
                                    var value = settingNode.Attributes["value"].Value;
                                    switch (key)
                                    {
                                        case "SortField":
                                            cfg.SortField = value ?? string.Empty;
                                            break;
                                        case "ActiveField":
                                            cfg.ActiveField = value ?? string.Empty;
                                            break;
                                        case "DefaultImagePath":
                                            cfg.DefaultImagePath = value ?? string.Empty;
                                            break;
                                    }
                                }
                            }
                        }

                        // Explicit custom settings replace the defaults entirely. The factory list
                        // for the app type applies only when the customsettings element is absent.
                        // Each add element needs key, value and helptext attributes.
                        if (xNode.SelectSingleNode("customsettings") != null)
                        {
                            var customSettingNodes = xNode.SelectNodes("customsettings/add");

                            if (customSettingNodes != null && customSettingNodes.Count > 0)
                            {

                                foreach (XmlNode customSettingNode in customSettingNodes)
                                {
                                    var key = customSettingNode.Attributes["key"].Value;
                                    var value = customSettingNode.Attributes["value"].Value;
                                    var helptext = customSettingNode.Attributes["helptext"].Value;
                                    cfg.CustomSettings.Add(new CustomSettingsField
                                    {
                                        Name = key,
                                        HelpText = helptext,
                                        Value = value
                                    });
                                }
                            }
                        }
                        else
                        {
                            // The defaults are chosen by cfg.Type, which is empty when the app
                            // element has no type attribute.
                            cfg.CustomSettings = ContentAppFactory.GetCustomSettings(cfg.Type);
                        }

                        // Field flags are applied only when the list schema produced field names.
                        // XML field entries that name a column not in the list match nothing and
                        // are ignored.
                        if (fields != null && fields.Count > 0)
                        {
                            // Each field's ID comes from the ID attribute in its schema XML, found
                            // through GetColumnId by exact title.
                            cfg.Fields.AddRange(fields.Select(x => new FieldMapping()
                            {
                                Name = x,
                                ID = GetColumnId(listResponse, x)
                            }));

                            // Name matching is exact and case-sensitive, and every field with that
                            // name gets the flag.
                            var metaDataNodes = xNode.SelectNodes("fields/field[@metadata='true']");

                            if (metaDataNodes != null && metaDataNodes.Count > 0)
                            {
                                foreach (XmlNode metaDataNode in metaDataNodes)
                                {

                                    var name = metaDataNode.Attributes["name"].Value;

                                    if (!string.IsNullOrEmpty(name))
                                        cfg.Fields.Where(property => property.Name.Equals(name)).ToList().ForEach(meta => meta.IsMetaDataField = true);

                                }
                            }


                            var hiddenNodes = xNode.SelectNodes("fields/field[@display='false']");

                            if (hiddenNodes != null && hiddenNodes.Count > 0)
                            {

                                foreach (XmlNode hiddenNode in hiddenNodes)
                                {
                                    var name = hiddenNode.Attributes["name"].Value;

                                    if (!string.IsNullOrEmpty(name))
                                        cfg.Fields.Where(property => property.Name.Equals(name)).ToList().ForEach(meta => meta.IsHidden = true);

                                }
                            }


                            if (hiddenNodes != null && hiddenNodes.Count > 0)
                            {
                                foreach (XmlNode translateNode in hiddenNodes)
                                {
                                    var name = translateNode.Attributes["name"].Value;
                                    if (!string.IsNullOrEmpty(name))
                                        cfg.Fields.Where(property => property.Name.Equals(name)).ToList().ForEach(meta => meta.IsAutoTranslate = true);

                                }
                            }

                            // Image fields also get a Validation built from width, height and the
                            // "Image" kind. Both attributes must be present or reading them
                            // throws.
                            var imageNodes = xNode.SelectNodes("fields/field[@isImage='true']");

                            if (imageNodes != null && imageNodes.Count > 0)
                            {

                                foreach (XmlNode imageNode in imageNodes)
                                {
                                    string name = imageNode.Attributes["name"].Value
                                        , height = imageNode.Attributes["height"].Value
                                        , width = imageNode.Attributes["width"].Value;
                                    if (!string.IsNullOrEmpty(name))
                                        cfg.Fields.Where(property => property.Name.Equals(name)).ToList().ForEach(field =>
                                        {
                                            field.IsImage = true;
                                            field.Validation = new Validation(width, height, "Image");
                                        });

                                }
                            }


                            // All Fields irrespective of meta data/hidden/order
                            var fieldNodes = xNode.SelectNodes("fields/field");

                            // Display order is read from every field entry, whatever its other
                            // flags. Entries without displayorder keep their current order. A
                            // non-numeric value makes int.Parse throw when a field matches, which
                            // ends the whole call.
                            if (fieldNodes != null && fieldNodes.Count > 0)
                            {

                                foreach (XmlNode fieldNode in fieldNodes)
                                {
                                    var name = fieldNode.Attributes["name"].Value;
                                    var displayOrder = fieldNode.Attributes["displayorder"]?.Value;
                                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(displayOrder))
                                        cfg.Fields.Where(property => property.Name.Equals(name)).ToList().ForEach(field =>
                                        {
                                            field.DisplayOrder = int.Parse(displayOrder);
                                        });

                                }
                            }

                        }
                    }
                }
                else
                {
                    // Fallback when no XML entry matched. The list name and its editable column
                    // titles are used, with no IDs, flags or settings.
                    if (listResponse?.Properties != null)
                    {
                        cfg.Name = listResponse.Name;
                        if (fields.Any())
                        {
                            foreach (var metaData in fields.Select(name => new FieldMapping() { Name = name }))
                            {
                                cfg.Fields.Add(metaData);
                            }
                        }
                    }
                }
                return cfg;
            }
            catch (Exception e)
            {
                Log.Error(@"Error Get(appname)", e);
                throw;
            }
        }

        /// <summary>
        /// Wraps a value as an XPath 1.0 string literal. A value without apostrophes gets single
        /// quotes, and one with apostrophes but no double quotes gets double quotes, so O'Brien
        /// becomes "O'Brien". A value with both is split into concat, so a'b"c becomes
        /// concat('a',"'",'b"c'). Null is treated as empty.
        /// </summary>
        private static string XPathLiteral(string value)
        {
            value = value ?? string.Empty;
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Finds the first property whose Title equals the given title exactly and returns the ID
        /// attribute from its schema XML. Returns an empty string when TryParse yields no element
        /// or that element has no ID attribute.
        /// </summary>
        private static string GetColumnId(ListResponse listResponse, string title)
        {
            string id = "";
            // The filtered properties go into a new ListResponse, so listResponse.Properties
            // itself is not changed.
            var props = new ListResponse { Properties = listResponse.Properties.Where(property => property.Title == title).ToList() };

            string sxml = "";
            if (props.Properties.Count > 0)
            {
                sxml = props.Properties[0].SchemaXml;
            }

            XElement el = XElementExtensions.TryParse(null, sxml);
            if (el != null)
            {
                // The attribute name is compared exactly, so a lowercase id attribute is not
                // picked up.
                foreach (XAttribute x in el.Attributes())
                {
                    if (x.Name == "ID")
                    {
                        id = x.Value;
                        break;
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// Checks if the list files are updated or the model has changed and saves the data.
        /// </summary>
        public List<string> CheckForUpdates()
        {
            // Runs CreateRequiredLists once per application key. The flag is set in application
            // state only after creation returns, so a failure leaves it unset and the next call
            // tries again. The returned list is always empty.
            var key = CoreUtility.GetApplicationKey();

            if (!AppManager.ApplicationState.Get<bool>(key))
            {
                CreateRequiredLists();
                AppManager.ApplicationState.Put(key, true);
            }

            return new List<string>();
        }

        /// <summary>
        /// Create required lists 
        /// </summary>
        public string CreateRequiredLists(string module = null)
        {
            // With no module the definitions come from ~/prereq.xml; with module "news" they come
            // from ~/prereq_news.xml.
            var path = System.Web.HttpContext.Current.Server.MapPath("~/prereq" + (string.IsNullOrEmpty(module) ? string.Empty : "_" + module) + ".xml");
            var xDoc = new XmlDocument();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                xDoc.Load(fs);

            // Each list element below needs a name attribute or reading it throws.
            var xNodes = xDoc.SelectNodes("/lists/list");
            if (xNodes != null)
            {
                foreach (var xNode in xNodes.Cast<XmlNode>())
                {
                    var listName = xNode.Attributes["name"].Value;

                    // On a delivery site the languages list named in this check is never created
                    // here, whatever the file says.
                    if (CoreUtility.IsDeliverySite() && listName.ToLower().Equals("languages_ak")) continue;

                    // indexedcolumns is a comma list with empty entries dropped, so "Title,,Code"
                    // yields Title and Code. templateID defaults to 100 when absent and must be an
                    // integer when present.
                    var indexedCols = xNode.Attributes["indexedcolumns"]?.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var templateId = xNode.Attributes["templateID"] != null ? int.Parse(xNode.Attributes["templateID"].Value) : 100;

                    // noCrawl accepts only text that Convert.ToBoolean understands, such as "true"
                    // or "False"; other text throws.
                    var noCrawl = xNode.Attributes["noCrawl"] != null ? Convert.ToBoolean(xNode.Attributes["noCrawl"].Value) : false;

                    // SiteCollectionType all/classic/modern
                    var sitecollectionType = xNode.Attributes["sitecollectiontype"] != null ? xNode.Attributes["sitecollectiontype"].Value : "All";

                    // A list is created only if it does not exist yet and its sitecollectiontype
                    // fits the current site mode. Running the method again leaves existing lists,
                    // their fields and their data untouched.
                    if (!ContentTypeServiceInstance.DoesListExists(listName) && ShouldDeployList(sitecollectionType))
                    {
                        using (ClientContext ctx = this.GetClientContext())
                        {
                            var web = this.GetWeb(ctx);
                            var creationInfo = new ListCreationInformation
                            {
                                Title = listName,
                                TemplateType = templateId
                            };

                            // The description is cleared so the created list carries no template
                            // text.
                            var newList = web.Lists.Add(creationInfo);
                            newList.Description = "";

                            // Child elements named Field, compared case-insensitively, are added
                            // as field schema XML and placed in the default view.
                            foreach (var subNode in xNode.Cast<XmlNode>().Where(subNode => subNode.Attributes != null && subNode.Name.Equals("Field", StringComparison.CurrentCultureIgnoreCase)))
                            {
                                newList.Fields.AddFieldAsXml(subNode.OuterXml, true, AddFieldOptions.DefaultValue);
                            }

                            newList.Update();
                            // The list and its fields are committed in this first round trip.
                            // NoCrawl is then set in a second update of the created list.
                            ctx.ExecuteQuery("ConfigurationService.CreateRequiredLists");
                            if (noCrawl)
                            {
                                Log.Debug($"CreateRequiredList => listName = {listName} => noCrawl = {noCrawl}");
                                newList.NoCrawl = noCrawl;
                                newList.Update();
                                ctx.ExecuteQuery();
                            }

                            if (indexedCols != null && indexedCols.Length > 0)
                            {
                                // Indexes are created through the list service by list name after
                                // the list exists.
                                ListServiceInstance.CreateIndexForList(listName, indexedCols.ToList());
                            }

                            // ShouldAddDataToList returns true only for names in its fixed set, so
                            // only those lists receive the Data/Rows seed items.
                            if (ShouldAddDataToList(listName))
                            {
                                /// Adds the required data in Languages list, Application List, Digispace configuration list and in Widget list.
                                AddDataToList(xNode, newList, ctx);
                            }
                        }
                    }
                }

                // This removal runs once after all definitions, even when no list was created.
                AppManager.Caching.Remove(AppCachingKeys.GetWithSiteIdNoLanguage("spallobjects"));
            }

            // The message is the same whether lists were created or all of them already existed.
            return "Required lists successfully created.";
        }

        /// <summary>
        /// Gets information whether any app has been created or not
        /// </summary>
        /// <returns>True if any app has been created, otherwise false</returns>
        public bool HasAppsCreated()
        {
            // Returns true when the current site element has at least one app under an apps
            // element typed Content or Control; other app types do not count. The XPath type
            // comparison is case-sensitive.
            var currentSiteId = CoreUtility.GetCurrentSiteId(false);
            var siteId = CoreUtility.GetPipedSiteIdWebId();
            var xDoc = new XmlDocument();
            xDoc.Load(AppManager.DssConfig.Get(siteId));
            var contectApps =
                xDoc.SelectNodes(
                    "/configuration/sites/site[@id='" + CoreUtility.GetWebIdFromPipedFormat(currentSiteId) + "']/apps[@type='Content']/app");
            var controlApps = xDoc.SelectNodes(
                "/configuration/sites/site[@id='" + CoreUtility.GetWebIdFromPipedFormat(currentSiteId) + "']/apps[@type='Control']/app");

            if (contectApps.Count > 0 || controlApps.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the list for required lists that doesn't exist
        /// </summary>
        /// <returns></returns>
        public List<string> ExistRequiredLists()
        {
            // container is the returned result. listToCreate keeps the full missing set so the
            // subsite filter below can rebuild container from it.
            var container = new List<string>();
            var listToCreate = new List<string>();

            try
            {
                var path = System.Web.HttpContext.Current.Server.MapPath("~/prereq.xml");
                var xDoc = new XmlDocument();

                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    xDoc.Load(fs);
                var xNodes = xDoc.SelectNodes("/lists/list");

                if (xNodes != null)
                {
                    var request = new ContentTypeRequest { IncludeFields = false, Hidden = false };
                    // Compares against content types fetched without hidden entries. If that call
                    // yields nothing, no list is reported missing.
                    var res = ContentTypeServiceInstance.GetAll(request);

                    if (res != null && res.Count > 0)
                    {
                        foreach (var xNode in xNodes.Cast<XmlNode>())
                        {
                            // List elements without a name are skipped instead of throwing.
                            if (xNode.Attributes["name"] == null) continue;

                            var nodeValue = xNode.Attributes["name"].Value;
                            // Names compare case-insensitively, so a definition named Apps matches
                            // an existing apps list.
                            if (res.Any(p => p.Name.ToLower() == nodeValue.ToLower())) continue;
                            container.Add(nodeValue);
                            listToCreate.Add(nodeValue);
                        }
                    }
                }

                // add missing required lists on sub site as well
                if (!string.IsNullOrWhiteSpace(SubSite))
                {
                    // On a subsite, only lists whose name contains one of RequiredListsOnSubsites
                    // as a substring stay in the result.
                    container.Clear();

                    foreach (var list in listToCreate)
                    {
                        if (AppSettings.RequiredListsOnSubsites.Any(p => list.Contains(p))) container.Add(list);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing prereq.xml, surfaces as PreReqException with
                // the original exception inside it.
                throw new PreReqException("Error Checking Existing Lists", e);
            }

            return container;
        }

        /// <summary>
        /// Removes the control App from configuration
        /// </summary>
        /// <param name="appName">Name of the App</param>
        public void RemoveControlApp(string appName)
        {
            // Looks in every apps element typed control, compared case-insensitively, under the
            // current site and removes the first app whose name matches exactly. The document is
            // saved even when nothing was removed. An empty appName removes nothing.
            var currentSiteId = CoreUtility.GetCurrentSiteId(false);
            var siteId = CoreUtility.GetPipedSiteIdWebId();
            var xDoc = new XmlDocument();
            xDoc.Load(AppManager.DssConfig.Get(siteId));
            var appsNode = xDoc.SelectNodes("/configuration/sites/site[@id='" + CoreUtility.GetWebIdFromPipedFormat(currentSiteId) + "']/apps");

            foreach (XmlNode xNode in appsNode)
            {
                var appTypeValue = "";
                if (xNode.Attributes?["type"] != null)
                {
                    appTypeValue = xNode.Attributes["type"].Value;
                }

                if (appTypeValue.Equals("control", StringComparison.InvariantCultureIgnoreCase))
                {
                    // XPathLiteral lets names that contain quotes still match.
                    var appNode = xNode.SelectNodes("app[@name=" + XPathLiteral(appName) + "]");
                    if (!string.IsNullOrEmpty(appName) && appNode != null && appNode.Count > 0)
                    {
                        //remove instruction
                        XmlNode xItem = appNode[0];
                        var xParent = xItem.ParentNode;
                        if (xParent != null) xParent.RemoveChild(xItem);
                    }
                }
            }
            AppManager.DssConfig.Save(xDoc, siteId);
        }

        /// <summary>
        /// Adds Instruction
        /// </summary>
        /// <param name="instruction"> Instruction</param>
        public void AddInstruction(Zenlatro.Interchange.Core.Entities.Instructions.Instruction instruction)
        {
            try
            {
                // Inserts or updates an app element for the instruction under the first control
                // apps element of the current site. It then saves the document and clears the
                // cached configuration entries. Failures are logged and rethrown.
                string currentSiteId = CoreUtility.GetCurrentSiteId(false);
                string siteId = CoreUtility.GetPipedSiteIdWebId();
                var xDoc = new XmlDocument();
                xDoc.Load(AppManager.DssConfig.Get(siteId));
                var appsNode = xDoc.SelectNodes("/configuration/sites/site[@id='" + CoreUtility.GetWebIdFromPipedFormat(currentSiteId) + "']/apps");

                if (appsNode != null)
                {
                    foreach (XmlNode xNode in appsNode.Cast<XmlNode>())
                    {
                        //Set Control Apps
                        if (xNode.Attributes["type"].Value.Equals("control", StringComparison.InvariantCultureIgnoreCase)) // type
                        {
                            var rootNode = xNode;
                            var instructionExist = false;
                            XmlNode instructionNode = null;
                            // An existing app is found by id, compared case-insensitively with
                            // instruction.Id. Every app element here must have an id attribute or
                            // reading it throws.
                            var xApps = xNode.SelectNodes("app");

                            if (xApps != null)
                            {
                                // Update Instruction if exists
                                foreach (XmlNode xApp in xApps)
                                {
                                    var xAppId = xApp.Attributes["id"].Value;

                                    if (instruction.Id.Equals(xAppId, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        instructionExist = true;
                                        instructionNode = xApp;
                                        break;
                                    }
                                }
                            }

                            // Create instruction
                            if (!instructionExist)
                            {
                                var xItem = xDoc.CreateElement("app");
                                xItem.SetAttribute("name", instruction.Name);
                                rootNode.AppendChild(xItem);
                                // The new app element was appended last, so LastChild refers to
                                // it.
                                instructionNode = rootNode.LastChild;
                            }

                            // Set name
                            if (instructionNode != null)
                            {
                                // Name, id and icon are each overwritten if present or added if
                                // missing, so repeated saves keep a single attribute of each.
                                if (instructionNode.Attributes?["name"] != null)
                                {
                                    instructionNode.Attributes["name"].InnerText = instruction.Name;
                                }
                                else
                                {
                                    var attr = xDoc.CreateAttribute("name");
                                    attr.InnerText = instruction.Name;
                                    instructionNode.Attributes?.Append(attr);
                                }

                                //Set id
                                if (instructionNode.Attributes?["id"] != null)
                                {
                                    instructionNode.Attributes["id"].InnerText = instruction.Id;
                                }
                                else
                                {
                                    var attr = xDoc.CreateAttribute("id");
                                    attr.InnerText = instruction.Id;
                                    instructionNode.Attributes?.Append(attr);
                                }

                                //Set icon
                                if (instructionNode.Attributes?["icon"] != null)
                                {
                                    // Icon and roles come from the first category only, so
                                    // CategoryList must have at least one entry.
                                    instructionNode.Attributes["icon"].InnerText = instruction.CategoryList[0].Image;
                                }
                                else
                                {
                                    var attr = xDoc.CreateAttribute("icon");
                                    attr.InnerText = instruction.CategoryList[0].Image;
                                    instructionNode.Attributes?.Append(attr);
                                }

                                //Set authorization
                                var authNode = instructionNode.SelectSingleNode("authorization");
                                if (authNode == null)
                                {
                                    authNode = xDoc.CreateElement("authorization");
                                    instructionNode.AppendChild(authNode);
                                }
                                // RemoveAll clears the existing allow children, and any attributes
                                // on authorization, so the roles are replaced rather than merged.
                                authNode.RemoveAll();

                                if (instruction.CategoryList[0].Authorization != null)
                                {
                                    foreach (var role in instruction.CategoryList[0].Authorization)
                                    {
                                        var allow = xDoc.CreateElement("allow", "");
                                        authNode.AppendChild(allow);
                                        // IsEmpty makes each allow element serialize as a
                                        // self-closing tag.
                                        allow.IsEmpty = true;
                                        allow.SetAttribute("roles", role);
                                    }
                                }
                            }

                            // Only the first control apps element is processed; the loop stops
                            // after it.
                            break;
                        }
                    }
                }

                // The document is saved even when no control apps element exists, in which case it
                // is written unchanged.
                AppManager.DssConfig.Save(xDoc, siteId);
                AppManager.Caching.RemoveAll(new[] { AppCachingKeys.Prefix });
            }
            catch (Exception e)
            {
                Log.Error(@"Error SaveInstruction", e);
                throw;
            }
        }

        /// <summary>
        /// Updates data for ContentAppTypeResponse in DSSConfig
        /// </summary>
        /// <param name="types">List of ContentAppTypeResponse</param>
        public void UpdateContentAppTypes(List<ContentAppTypeResponse> types)
        {
            // Stores the enabled type names as a comma list. For example, A enabled, B disabled
            // and C enabled give "A,C". A null list writes an empty value.
            var typesNames = "";

            if (types != null)
            {
                typesNames = string.Join(",", types.Where(x => x.Enabled).Select(x => x.Name));
            }

            var xDoc = new XmlDocument();
            var currentSiteId = CoreUtility.GetCurrentSiteId(false);
            var siteId = CoreUtility.GetPipedSiteIdWebId();

            // currentSiteId must parse as a GUID or the constructor throws. For the empty GUID
            // nothing is loaded or written.
            if (new Guid(currentSiteId) != Guid.Empty)
            {
                xDoc.Load(AppManager.DssConfig.Get(siteId));
                var appSettings = xDoc.SelectSingleNode("/configuration/sites/site[@id='" + CoreUtility.GetWebIdFromPipedFormat(currentSiteId) + "']/appSettings");

                if (appSettings != null)
                {
                    var AppSetingsFound = false;
                    // Every existing ContentAppTypes entry is overwritten, with the key compared
                    // case-insensitively, and each child needs a key attribute. A new add element
                    // is appended only when none was found.
                    foreach (XmlNode node in appSettings.ChildNodes)
                    {
                        var lowerNodeKey = node.Attributes["key"].Value.ToLower();

                        if (lowerNodeKey == "contentapptypes")
                        {
                            node.Attributes["value"].Value = typesNames;
                            AppSetingsFound = true;
                        }
                    }

                    if (!AppSetingsFound)
                    {
                        var xItem = xDoc.CreateElement("add");
                        xItem.SetAttribute("key", "ContentAppTypes");
                        xItem.SetAttribute("value", typesNames);
                        appSettings.AppendChild(xItem);
                    }

                    // Nothing is saved when the site has no appSettings element.
                    AppManager.DssConfig.Save(xDoc, siteId);
                }
            }
        }

        /// <summary>
        ///  Gets the control app node from dssconfig by name
        /// </summary>
        /// <returns></returns>
        public XElement GetControlAppNode(string id)
        {
            XElement app = null;


            // An empty site id is passed, so ReadConfigFile decides which document is read.
            var xmlstring = ReadConfigFile(string.Empty);
            var xDoc = new XmlDocument();
            xDoc.LoadXml(xmlstring);

            
            // Converting through XmlNodeReader gives an XElement tree that the LINQ to XML queries
            // below can use.
            var xml = XElement.Load(new XmlNodeReader(xDoc));

            // Only apps elements that are direct children of the loaded root are searched. Each
            // needs a type attribute, and each app needs an id attribute, or the read throws.
            var appNodes = xml.Elements("apps").Where(a => a.Attribute("type").Value.Equals("control", StringComparison.InvariantCultureIgnoreCase));

            if (appNodes != null)
            {
                foreach (var appNode in appNodes.Elements("app"))
                {
                    //Set control apps
                    var appID = appNode.Attribute("id").Value;

                    // Returns the first app whose id matches case-insensitively, or null when none
                    // matches.
                    if (appID.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    {
                        app = appNode;
                        break;
                    }
                }
            }

            return app;
        }

        /// <summary>
        /// Gets the Instruction Name
        /// </summary>
        /// <returns>Instruction Name</returns>
        public String GetInstructionListName()
        {
            // The name comes from app settings, not from the XML document.
            return AppSettings.ZenlatroIdsConfig;
        }

        /// <summary>
        /// Gets the SystemEmail saved in DssConfig
        /// </summary>
        /// <param name="siteId">System id for which System Email is needed</param>
        /// <returns>Returns the SystemEmail</returns>
        public string GetSystemEmail(string siteId)
        {
            // Returns the SystemEmail value under the site's appSettings. If the key appears more
            // than once, the last one wins. Errors are logged and an empty string is returned, so
            // an unset value and a failure look the same.
            Log.Debug($"GetSystemEmail - SiteId Param = {siteId}");
            var email = string.Empty;

            try
            {
                // A supplied siteId serves both to pick the document and as the site whose web id
                // is matched. The current site values are used only when siteId is empty.
                var currentSiteId = siteId;
                var siteIdInPipedFormat = siteId;
                if (string.IsNullOrEmpty(siteId))
                {
                    currentSiteId = CoreUtility.GetCurrentSiteId(false);
                    siteIdInPipedFormat = CoreUtility.GetPipedSiteIdWebId();
                }
                Log.Debug($"GetSystemEmail - CoreUtility.GetCurrentSiteId() = {currentSiteId}");

                Log.Debug($"GetSystemEmail - currentSiteId = {currentSiteId}");
                var xDoc = new XmlDocument();
                xDoc.Load(AppManager.DssConfig.Get(siteIdInPipedFormat));

                Log.Debug($"GetSystemEmail - dssconfig loaded for {siteIdInPipedFormat}");

                var xnodes = xDoc.SelectSingleNode(
                        "/configuration/sites/site[@id=" + XPathLiteral(CoreUtility.GetWebIdFromPipedFormat(currentSiteId)) + "]/appSettings");
                if (xnodes != null)
                {
                    Log.Debug($"GetSystemEmail - (xnodes != null) = {xnodes != null}");
                    // Children without attributes, such as text or comments, are skipped, but each
                    // element child needs key and value attributes.
                    foreach (var node in xnodes.ChildNodes.Cast<XmlNode>().Where(node => node.Attributes != null))
                    {
                        var key = node.Attributes["key"].Value;
                        var value = node.Attributes["value"].Value;
                        if (key == "SystemEmail")
                        {
                            Log.Debug("GetSystemEmail - key = " + key);
                            email = value;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error("Error GetSystemEmail", ex);

            }
            Log.Debug($"GetSystemEmail - ret = {email}");
            return email;
        }


        /// <summary>
        /// Gets the control app based on configuration
        /// </summary>
        /// <returns></returns>
        public AppConfiguration GetCurrentAppConfiguration()
        {
            // Matches the route id against content app instance ids, both lowercased. Returns null
            // when there are no content apps or no instance id matches.
            AppConfiguration appConfig = null;

            if (Context.Config.Apps.ContainsKey("content"))
            {
                var contentApps = Context.Config.Apps["content"];

                var currentId = GetRouteAppId();

                appConfig = contentApps.Find(c => c.InstanceId.ToLower() == currentId);
            }

            return appConfig;
        }

        /// <summary>
        /// Reads the web's property bag in one round trip and returns a value for each requested
        /// name, using an empty string for names the bag lacks. A name repeated in propertyNames
        /// makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, string> GetProperties(string siteId, List<string> propertyNames)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            using (ClientContext ctx = this.GetClientContext())
            {
                var web = this.GetWebById(ctx, siteId);
                ctx.Load(web, x => x.AllProperties);
                ctx.ExecuteQuery("ConfigurationService.GetProperties");
                var propertyBag = web.AllProperties;
                foreach (var propertyName in propertyNames)
                {
                    properties.Add(propertyName, propertyBag.FieldValues.ContainsKey(propertyName) ? propertyBag[propertyName].ToString() : string.Empty);
                }
            }
            return properties;
        }


        /// <summary>
        /// Single-name form of GetProperties. It loads the property bag and returns the value's
        /// ToString, or an empty string when the key is absent.
        /// </summary>
        public string GetProperty(string siteId, string propertyName)
        {
            using (ClientContext ctx = this.GetClientContext())
            {
                var web = this.GetWebById(ctx, siteId);
                ctx.Load(web, x => x.AllProperties);
                ctx.ExecuteQuery("ConfigurationService.GetProperty");
                var propertyBag = web.AllProperties;

                return propertyBag.FieldValues.ContainsKey(propertyName) ? propertyBag[propertyName].ToString() : string.Empty;

            }
        }

        /// <summary>
        /// Assigns the bag entry and calls web.Update so the change goes out in one ExecuteQuery.
        /// The bag is not loaded first, and an existing value is overwritten.
        /// </summary>
        public void SetProperty(string siteId, string propertyName, string propertyValue)
        {
            using (ClientContext ctx = this.GetClientContext())
            {
                var web = this.GetWebById(ctx, siteId);

                PropertyValues propertyBag = web.AllProperties;
                propertyBag[propertyName] = propertyValue;
                web.Update();
                ctx.ExecuteQuery("ConfigurationService.SetProperty");
            }
        }


        /// <summary>
        /// Changes the title of the web identified by siteId and commits it in one round trip.
        /// </summary>
        public void SetTitle(string siteId, string title)
        {
            using (ClientContext ctx = this.GetClientContext())
            {
                var web = this.GetWebById(ctx, siteId);

                web.Title = title;
                web.Update();
                ctx.ExecuteQuery("ConfigurationService.SetTitle");
            }
        }


        /// <summary>
        /// Writes ServerRelativeUrl for the web identified by siteId and commits it through Update
        /// and ExecuteQuery.
        /// </summary>
        public void SetSiteUrl(string siteId, string url)
        {
            using (ClientContext ctx = this.GetClientContext())
            {
                var web = this.GetWebById(ctx, siteId);

                web.ServerRelativeUrl = url;
                web.Update();
                ctx.ExecuteQuery("ConfigurationService.SetSiteUrl");
            }
        }

        /// <summary>
        /// Returns Title and Url of the web after a single ExecuteQuery; a completed call yields
        /// exactly these two keys.
        /// </summary>
        public Dictionary<string, string> GetSiteSettings(string siteId)
        {
            var dict = new Dictionary<string, string>();
            using (ClientContext ctx = this.GetClientContext())
            {
                var web = this.GetWebById(ctx, siteId);
                ctx.ExecuteQuery("ConfigurationService.GetSiteSettings");
                dict.Add("Title", web.Title);
                dict.Add("Url", web.Url);
            }
            return dict;
        }

        /// <summary>
        /// Gets the Feature Definitions
        /// </summary>
        public FeatureDefinitions FeatureDefinitions
        {
            // Returns an empty FeatureDefinitions unless the root site's configuration has
            // MultilingualContentModeEnabled set to text that converts to true; "False" or a
            // missing value both give the empty set. Otherwise, definitions built from the tenant
            // key are cached per current site and reused.
            get
            {
                Log.Debug("FeatureDefinitions = CoreUtility.GetPipedSiteIdWebIdForRoot() = " + CoreUtility.GetPipedSiteIdWebIdForRoot());

                var appConfig = Get(CoreUtility.GetPipedSiteIdWebIdForRoot());

                Log.Debug("FeatureDefinitions = AppSettings.GetTenantConfig().FeatureDefinitionsKey = " + AppSettings.GetTenantConfig().FeatureDefinitionsKey);

                Log.Debug("FeatureDefinitions = appConfig?.MultilingualContentModeEnabled = " + appConfig?.MultilingualContentModeEnabled);
                Log.Debug("FeatureDefinitions = appConfig?.SiteAddress = " + appConfig?.SiteAddress);

                // Convert.ToBoolean throws for text other than true or false, so a malformed flag
                // surfaces as an exception from this getter.
                if (appConfig == null || string.IsNullOrEmpty(appConfig.MultilingualContentModeEnabled) || (!string.IsNullOrEmpty(appConfig.MultilingualContentModeEnabled) && !Convert.ToBoolean(appConfig.MultilingualContentModeEnabled)))
                    return new FeatureDefinitions();

                // The key uses the current site while the flag is read from the root site, so each
                // site keeps its own cached copy.
                var cacheKey = InterChangeKeys.GetWithNoLanguage("feature", CoreUtility.GetPipedSiteIdWebId());
                Log.Debug("FeatureDefinitions = cachekey = " + cacheKey);

                var featureDefinitions = AppManager.Caching.Get<FeatureDefinitions>(cacheKey);
                if (featureDefinitions != null) return featureDefinitions;

                // Built only on a cache miss, so a change to the tenant key is not picked up until
                // this entry is cleared.
                featureDefinitions = new FeatureDefinitions(AppSettings.GetTenantConfig().FeatureDefinitionsKey);
                Log.Debug("FeatureDefinitions = adding to cached = " + cacheKey);

                AppManager.Caching.Add(cacheKey, featureDefinitions);
                return featureDefinitions;
            }
        }

        /// <summary>
        /// Sets the default language and registers the language manager app.
        /// </summary>
        /// <param name="key">The feature key</param>
        public bool EnableFeatureKey(string key, string defaultLanguageId)
        {
            try
            {
                // The order matters. The default language is set first, the Language Manager app
                // is registered next, and the language caches are cleared last so that no stale
                // default survives. Any exception is logged, and the method returns false.
                UpdateLanguageManager(defaultLanguageId);

                // The site collection id, not the current web id, is passed to
                // AddLanguageManagerSettings.
                var result = CoreUtility.GetSiteCollectionId(false);

                AddLanguageManagerSettings(result);

                AppManager.Caching.RemoveAll(new[] { InterChangeKeys.GetNoPrefix(InterChangeKeys.LanguagePrefix) });

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(" Exception in EnableFeatureKey" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Registers the Language Manager admin app once; if the apps list already has a row titled
        /// Language Manager, it returns without change. The new app is visible to the current
        /// user's groups except everyone, gets a fresh instance id, and is saved through
        /// SaveAppConfiguration, which refreshes the app caches.
        /// </summary>
        public void AddLanguageManagerSettings(string siteId)
        {
            var item = ListServiceInstance.GetItemsFromList(InterChangeKeys.AppsList, "Title", "Language Manager", new List<string>() { "Title" }, true);
            if (item.Count > 0)
            {
                return;
            }
            var config = new AppConfiguration
            {
                Name = "Language Manager",
                Enabled = true,
                Id = "LanguageManager",
                Image = "fa fa-cog",
                Group = UserServiceInstance.GetCurrentUserGroups().Where(grp => !grp.Equals("everyone", StringComparison.CurrentCultureIgnoreCase)).ToList(),
                RedirectUrl = "/LanguageManager",
                Type = "admin",
                InstanceId = Guid.NewGuid().ToString(),
                SiteId = siteId
            };
            ConfigurationServiceInstance.SaveAppConfiguration(config);
        }
        /// <summary>
        /// Validates and returns the feature definitions based on a license key
        /// </summary>
        /// <param name="licenseKey">The license key</param>
        /// <returns>The Feature Definitions based on a license key</returns>
        public FeatureDefinitions ValidateLicense(string licenseKey)
        {
            // Logs only whether a key was supplied, not the key itself. Definitions are built from
            // the given key on every call without caching.
            Log.Debug($"ConfigurationService.ValidateLicense({!string.IsNullOrWhiteSpace(licenseKey)})");
            var featureDefinitions = new FeatureDefinitions(licenseKey);
            return featureDefinitions;
        }

        /// <summary>
        /// Gets the reference lists.
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns></returns>
        public List<string> GetReferenceLists(string listName, string fieldName)
        {
            // Collects the values of one field from a list, returning an empty list when nothing
            // can be read.
            var lst = new List<string>{};

            Log.Debug($"ConfigurationService.GetReferenceLists => LISTNAME == {listName} / CENTRAL SITE == {CoreUtility.IsCentralSite()} / DELIVERY LIST == {CheckIfDeliverySiteList(listName)}");

            // On a central site, for a list held by delivery sites, every delivery site is queried
            // and the values are merged. Otherwise the list on the configuration site is read once
            // and every row's value is kept, duplicates included.
            if (CoreUtility.IsCentralSite() && CheckIfDeliverySiteList(listName))
            {
                var listsites = CoreUtility.GetDeliverySiteListFromCentralSite();

                if(listsites != null)
                {
                    foreach(var site in listsites)
                    {
                        try
                        {
                            // Each query asks for at most 4999 items. A failing site is logged and
                            // skipped, so the remaining sites still contribute.
                            var referenceItems = ListServiceInstance.GetItemsFromList(listName, null, new List<string>() { fieldName }, true, true, 4999, site);

                            foreach (ListItem refItem in referenceItems)
                            {
                                // A value already collected from an earlier site is not added
                                // again, and a null field value is added as an empty string.
                                if (!lst.Contains(refItem[fieldName]?.ToString()))
                                {
                                    lst.Add(refItem[fieldName]?.ToString() ?? string.Empty);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            Log.Error($"ConfigurationService.GetReferenceLists => SKIPPING SITE => {site} => LIST = {listName} => ERROR => {ex}");
                        }
                    }
                }
            }
            else
            {
                try
                {
                    var referenceItems = ListServiceInstance.GetItemsFromList(listName, null, new List<string>() { fieldName }, true, true, 4999, AppSettings.ConfigurationSiteUrl);

                    foreach (ListItem refItem in referenceItems)
                    {
                        lst.Add(refItem[fieldName]?.ToString() ?? string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"ConfigurationService.GetReferenceLists => SKIPPING LIST => {listName} => ERROR => {ex}");
                }
            }

            return lst;
        }

        /// <summary>
        /// Returns true when the configuration list on the root web has at least one row whose
        /// Title is MultiLingualEnabled and whose Value is the text true. The query stops after one
        /// row.
        /// </summary>
        public bool IsLanguageEnabled()
        {
            bool result = false;
            using (ClientContext ctx = GetClientContext())
            {
                var web = GetRootWeb(ctx);

                var gList = web.Lists.GetByTitle("DigispaceConfigurationIDS_AK");
                ctx.Load(gList);

                ctx.ExecuteQuery("ConfigurationService.IsLanguageEnabled");

                var camlQuery = new CamlQuery
                {
                    ViewXml = "<View><Query><Where><And><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">MultiLingualEnabled</Value></Eq><Eq><FieldRef Name=\"Value\" /><Value Type=\"Text\">true</Value></Eq></And></Where></Query><RowLimit>1</RowLimit></View>"
                };
                var listItems = gList.GetItems(camlQuery);

                ctx.Load(listItems);
                ctx.ExecuteQuery("ConfigurationService.IsLanguageEnabled(2)");

                if (listItems.Count > 0)
                {
                    result = true;
                }

                ctx.ExecuteQuery("ConfigurationService.IsLanguageEnabled(3)");
            }
            return result;
        }

        /// <summary>
        /// Returns each roles value from allow entries of apps typed Reports for the site, in
        /// document order and without removing duplicates. A failure is logged and whatever was
        /// collected so far is returned.
        /// </summary>
        public List<string> GetAuthorizedGroupsForReporting(string siteId = null)
        {
            var authGroups = new List<string>();

            try
            {
                var currentSiteId = siteId;
                var siteIdInPipedFormat = siteId;
                if (string.IsNullOrEmpty(siteId))
                {
                    currentSiteId = CoreUtility.GetCurrentSiteId(false);
                    siteIdInPipedFormat = CoreUtility.GetPipedSiteIdWebId();
                }

                var xDoc = new XmlDocument();
                xDoc.Load(AppManager.DssConfig.Get(siteIdInPipedFormat));


                // The site is matched by the web id part of the id, wrapped with XPathLiteral.
                var xnodes = xDoc.SelectNodes("/configuration/sites/site[@id=" + XPathLiteral(CoreUtility.GetWebIdFromPipedFormat(currentSiteId)) + "]/apps[@type='Reports']/app/authorization/allow");

                foreach (XmlNode node in xnodes)
                {
                    if(node.Attributes["roles"] != null)
                        authGroups.Add(node.Attributes["roles"].Value);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return authGroups;
        }

        /// <summary>
        /// Seeds language rows from ~/Languages.xml into lists that must already exist. A row is
        /// added only when no item has the same LanguageCode, so reruns add only missing languages.
        /// A missing list throws, which is logged and rethrown and ends the run at that list.
        /// </summary>
        public bool ProvisionAllLanguages()
        {
            try
            {
                var path = System.Web.HttpContext.Current.Server.MapPath("~/Languages.xml");
                var xDoc = new XmlDocument();
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    xDoc.Load(fs);

                var xNodes = xDoc.SelectNodes("/lists/list");

                if (xNodes != null)
                {
                    foreach (var xNode in xNodes.Cast<XmlNode>())
                    {
                        var listName = xNode.Attributes["name"].Value;

                        if (ContentTypeServiceInstance.DoesListExists(listName))
                        {

                            using (ClientContext ctx = this.GetClientContext())
                            {
                                var web = this.GetWeb(ctx);
                                var newList = web.Lists.GetByTitle(listName);
                                ctx.Load(newList);
                                ctx.ExecuteQuery("ConfigurationService.ProvisionAllLanguages");

                                var languageNodes = xNode.SelectNodes("Data/Rows/Row");

                                var referenceProperties = new List<string>() { "LanguageCode" };


                                foreach (var languageNode in languageNodes.Cast<XmlNode>())
                                {
                                    // Each Row must have a Field named LanguageCode; otherwise
                                    // SelectSingleNode returns null and reading InnerText throws.
                                    var languageCode = languageNode.SelectSingleNode("Field[@Name='LanguageCode']").InnerText;

                                    var q = new CamlQuery();

                                    var criteriaList = new List<Dictionary<string, string>>
                                    {
                                        new Dictionary<string, string>()
                                        {
                                            ["LanguageCode"] = languageCode
                                        }
                                    };

                                    // The filter matches on LanguageCode only, and the built CAML
                                    // query returns at most 1000 rows.
                                    var filterQuery = ListServiceInstance.CreateFilterQuery(criteriaList, referenceProperties);
                                    filterQuery.ListName = listName;
                                    var camlQ = CamlQueryRequestBuilder.Build(filterQuery, 1000);
                                    q.ViewXml =  camlQ.QueryText;
                                    var items = newList.GetItems(q);
                                    ctx.Load(items);
                                    // This round trip also sends items added for earlier rows,
                                    // because added items wait in the client context until the
                                    // next ExecuteQuery.
                                    ctx.ExecuteQuery();
                                    if (items.Count == 0)
                                    {
                                        var creationInfo = new ListItemCreationInformation();
                                        var listItem = newList.AddItem(creationInfo);
                                        // Each Field child sets one column named by its Name
                                        // attribute; a child without Name throws.
                                        foreach (var subNode in languageNode.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                                        {
                                            var tit = "";
                                            if (subNode.Attributes["Title"] != null)
                                            {
                                                tit = subNode.Attributes["Title"].Value;
                                            }

                                            var value = subNode.InnerText;
                                            var propName = subNode.Attributes["Name"].Value;

                                            // The column name "Start Date" is written as
                                            // StartDate.
                                            if (propName == "Start Date")
                                            {
                                                propName = "StartDate";
                                            }

                                            // {Token_SiteUrl} becomes the web URL and title joined
                                            // by ", ". A value containing {0} is formatted with
                                            // the web URL and followed by ", " and the Title
                                            // attribute, so "{0}/pages" with Title Home gives the
                                            // URL plus "/pages, Home".
                                            if (value.Contains("Token_"))
                                            {
                                                if (value.Contains("{Token_SiteUrl"))
                                                {
                                                    value = value.Replace("{Token_SiteUrl}", web.Url + ", " + web.Title);
                                                }
                                            }


                                            if (value.Contains("{0}"))
                                            {
                                                value = string.Format(value, web.Url) + ", " + tit;
                                            }
                                            // Remaining tokens such as {NewGuid} or {SiteId} are
                                            // replaced by ReplaceTokens after the URL tokens.
                                            value = ReplaceTokens(value);

                                            listItem[propName] = value;
                                            listItem.Update();
                                        }
                                    }
                                }
                                // Commits the items added for the last rows of this list.
                                ctx.ExecuteQuery("ConfigurationService.ProvisionAllLanguages(2)");
                            }
                        }
                        else
                        {
                            throw new Exception("List " + listName + " does not exists");
                        }
                    }
                }
                return true;

            }
            catch (Exception e)
            {
                Log.Error("Error provisioning all languages", e);
                throw e;
            }

        }

        /// <summary>
        /// Returns the url for centralized site when in delivery site
        /// </summary>
        public string ResolveCentralSiteUrl(string defaultUrl)
        {
            // On a delivery site the URL comes from the CentralSiteCollectionUrl key in the root
            // site's configuration; it is null when the key is unset and empty when reading fails.
            // On other sites defaultUrl is used, falling back to the root site URL when it is
            // empty.
            Log.Info("ResolveCentralSiteUrl defaultUrl => " + defaultUrl);
            var url = CoreUtility.IsDeliverySite() ? GetDssKey(CoreUtility.GetPipedSiteIdWebIdForRoot(), "CentralSiteCollectionUrl") :
                        (!string.IsNullOrEmpty(defaultUrl) ? defaultUrl : ContentTypeServiceInstance.GetRootSiteUrl());
            Log.Info("ResolveCentralSiteUrl url => " + url);
            return url;
        }

        /// <summary>
        /// Returns the site id for centralized site when in delivery site
        /// </summary>
        public string ResolveCentralSiteId(string defaultId)
        {
            // Same resolution as ResolveCentralSiteUrl, using the CentralSiteCollectionId key and
            // the root site id as fallbacks.
            return CoreUtility.IsDeliverySite() ? GetDssKey(CoreUtility.GetPipedSiteIdWebIdForRoot(), "CentralSiteCollectionId") :
                        (!string.IsNullOrEmpty(defaultId) ? defaultId : ContentTypeServiceInstance.GetRootSiteId());
        }

        /// <summary>
        /// Sets one appSettings key for the site whose web id comes from siteId. An existing add
        /// element gets its value replaced; otherwise a new one is appended. The whole document is
        /// saved on each call, and any failure is rethrown.
        /// </summary>
        public void AddDssKey(string siteId, string key, string value)
        {
            var xDoc = new XmlDocument();
            try
            {
                xDoc.Load(AppManager.DssConfig.Get(siteId));
                XmlNode root = xDoc.DocumentElement;
                // The //site and //appSettings axes search at any depth, so the first site element
                // with this id anywhere in the document is used.
                XmlElement configEntryToUpdate = (XmlElement)root.SelectSingleNode("//site[@id=" + XPathLiteral(CoreUtility.GetWebIdFromPipedFormat(siteId)) + "]//appSettings/add[@key=" + XPathLiteral(key) + "]");
                if (configEntryToUpdate != null)
                {
                    configEntryToUpdate.SetAttribute("value", value);
                }
                else
                {
                    // When no appSettings element exists for the site, one is added to the site
                    // element first.
                    XmlNode appSettings = root.SelectSingleNode("//site[@id=" + XPathLiteral(CoreUtility.GetWebIdFromPipedFormat(siteId)) + "]//appSettings")
                        ?? root.SelectSingleNode("//site[@id=" + XPathLiteral(CoreUtility.GetWebIdFromPipedFormat(siteId)) + "]").AppendChild(xDoc.CreateElement("appSettings"));
                    XmlElement newEntry = xDoc.CreateElement("add");
                    newEntry.SetAttribute("key", key);
                    newEntry.SetAttribute("value", value);
                    appSettings.AppendChild(newEntry);
                }

                // Saves even when the value did not change, because the document is written after
                // both branches.
                AppManager.DssConfig.Save(xDoc, siteId);
            }
            catch (Exception ex)
            {
                // Rethrown so callers do not report an unsaved key as saved.
                Log.Error(ex);
                throw;
            }
        }
        /// <summary>
        /// Returns the value of one appSettings key for the site. The result is null when the key
        /// or its value attribute is absent, and empty when loading or querying fails; callers that
        /// test with IsNullOrEmpty treat both the same.
        /// </summary>
        public string GetDssKey(string siteId, string key)
        {
            var xDoc = new XmlDocument();
            try
            {
                Log.Debug("GetDssKey siteId => " + siteId);

                xDoc.Load(AppManager.DssConfig.Get(siteId));
                XmlNode root = xDoc.DocumentElement;
                XmlElement configEntryToUpdate = (XmlElement)root.SelectSingleNode("//site[@id=" + XPathLiteral(CoreUtility.GetWebIdFromPipedFormat(siteId)) + "]//appSettings/add[@key=" + XPathLiteral(key) + "]");
                var result = configEntryToUpdate?.Attributes["value"]?.Value;
                Log.Info("GetDssKey siteId => " + siteId + ", key => " + key + ", value found => " + (result != null));
                return result;
            }
            catch (Exception ex)
            {
                Log.Error("Error in GetDssKey siteId => " + siteId + ", key => " + key);
                Log.Error(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes each entry through AddDssKey, so every key costs a full load and save of the
        /// document. Returns true for any non-null dictionary, including an empty one, and false
        /// only for null.
        /// </summary>
        private bool CopyCentralSiteDssData(Dictionary<string, string> centralSiteData, string pipedSiteIdWebId)
        {
            if (centralSiteData != null)
            {
                foreach(var item in centralSiteData)
                {
                    AddDssKey(pipedSiteIdWebId, item.Key, item.Value);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes every entry with AddDssKey and returns true for any non-null dictionary, even an
        /// empty one. A failing AddDssKey throws out of the loop after the earlier keys were
        /// already saved.
        /// </summary>
        public bool SetCentralSiteUrlData(Dictionary<string, string> centralSiteData, string pipedSiteIdWebId)
        {
            if(centralSiteData != null)
            {
                foreach (var item in centralSiteData)
                {
                    AddDssKey(pipedSiteIdWebId, item.Key, item.Value);
                }
                return true; 
            }
            return false;
        }

        /// <summary>
        /// Reads one key through GetDssKey, which takes the same arguments in the reverse order.
        /// </summary>
        public string GetCentralSiteUrlData(string key, string pipedSiteIdWebId)
        {
            return GetDssKey(pipedSiteIdWebId, key);            
        }

        /// <summary>
        /// Refreshes the values of site collection mode
        /// </summary>
        public void RefreshSiteCollectionMode()
        {
            // Removes the cached site collection mode and web template for the root site from
            // session state, then calls GetSiteCollectionId with a new client context; its return
            // value is not used.
            var keyName = InterChangeKeys.GetSiteCollectionMode(CoreUtility.GetPipedSiteIdWebIdForRoot());
            var webKeyName = InterChangeKeys.GetSiteWebTemplate(CoreUtility.GetPipedSiteIdWebIdForRoot());
            AppManager.SessionState.Remove(keyName);
            AppManager.SessionState.Remove(webKeyName);
            using (ClientContext ctx = this.GetClientContext())
            {
                GetSiteCollectionId(ctx);
            }
        }

        public string TryGetRootWebIdForSite(string siteUrl)
        {
            // The default result is two empty GUIDs joined by an underscore. Callers compare
            // against this value to tell that the lookup failed.
            var result = $"{Guid.Empty}_{Guid.Empty}";

            Log.Info("siteUrl => "+siteUrl);
           

            if (!string.IsNullOrEmpty(siteUrl))
            {
                try
                {
                    using (var ctx = GetClientContextNoConfig(siteUrl))
                    {
                        // Returns Site.Id and Web.Id of the web at siteUrl in the form
                        // siteId_webId. RootWeb is loaded only so it can be logged. When the web
                        // does not exist or any call fails, the default remains.
                        if (ctx.WebExistsFullUrl(siteUrl))
                        {
                            ctx.Load(ctx.Web);
                            ctx.Load(ctx.Site);
                            ctx.Load(ctx.Site.RootWeb);

                            ctx.ExecuteQuery();
                            Log.Info("TryGetRootWebIdForSite ctx: " + ctx.Site.Url);
                            Log.Info("TryGetRootWebIdForSite RootWeb: " + ctx.Site.RootWeb.ServerRelativeUrl + " - Site: " 
                                + ctx.Site.ServerRelativeUrl + " - Web: " + ctx.Web.ServerRelativeUrl);


                            Log.Info($"TryGetRootWebIdForSite RootWebId: {ctx.Site.RootWeb.Id} - SiteId: {ctx.Site.Id} - WebId: {ctx.Web.Id}");
                            result = $"{ctx.Site.Id}_{ctx.Web.Id}";
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies MultilingualEnabled and MachineTranslatorKey from the central site's
        /// configuration into this collection's root configuration. A URL ending in a slash, an
        /// empty URL, or a site that cannot be resolved returns false. Keys that are empty or
        /// absent at the central site are skipped, and true is returned even when neither was
        /// copied.
        /// </summary>
        public bool ApplyCentralDssSettingsToDelivery(string centralSiteCollectionUrl)
        {
            /* make sure no trailing "/" */
            var lastSlashIndex = centralSiteCollectionUrl.LastIndexOf('/');

            // "sites/central/" has its last slash at Length - 1 and is rejected. An empty string
            // gives -1 on both sides and is rejected too. A null URL throws here.
            if (lastSlashIndex == centralSiteCollectionUrl.Length - 1) return false;

            var centralSiteId = TryGetRootWebIdForSite(centralSiteCollectionUrl);
            var valid = centralSiteId != $"{Guid.Empty}_{Guid.Empty}";

            Log.Info("ApplyCentralDssSettingsToDelivery centralSiteId " + centralSiteId + ", centralSiteUrl ==> " + centralSiteCollectionUrl);
            Log.Info($"ApplyCentralDssSettingsToDelivery settingsValid {valid}");

            if (valid)
            {
                Dictionary<string, string> centralSiteData = new Dictionary<string, string>();
                // The piped id returned by TryGetRootWebIdForSite is used directly as the siteId
                // for reading the central document.
                var multilingual = GetDssKey(centralSiteId, "MultilingualEnabled");
                var machineKey = GetDssKey(centralSiteId, "MachineTranslatorKey");

                if (!string.IsNullOrEmpty(multilingual))
                {
                    centralSiteData.Add("MultilingualEnabled", multilingual);
                    Log.Info("ApplyCentralDssSettingsToDelivery Copied => MultilingualEnabled => " + multilingual);
                }

                if (!string.IsNullOrEmpty(machineKey))
                {
                    centralSiteData.Add("MachineTranslatorKey", machineKey);
                    Log.Info("ApplyCentralDssSettingsToDelivery Copied => MachineTranslatorKey");
                }

                return CopyCentralSiteDssData(centralSiteData, CoreUtility.GetPipedSiteIdWebIdForRoot());
            }

            return false;
        }
        /// <summary>
        /// Validates and Save the centralized Site url in DssConfig
        /// </summary>
        /// <param name="centralSiteCollectionUrl">Centralized Site url</param>
        /// <returns>Returns true if url is valid else returns false</returns>
        public bool ValidateAndSaveCentralSiteUrl(string centralSiteCollectionUrl)
        {
            /* make sure no trailing "/" */
            var lastSlashIndex = centralSiteCollectionUrl.LastIndexOf('/');

            // Same trailing-slash and empty-string rejection as ApplyCentralDssSettingsToDelivery.
            if (lastSlashIndex == centralSiteCollectionUrl.Length - 1) return false;            

            var centralSiteId = TryGetRootWebIdForSite(centralSiteCollectionUrl);
            var valid = centralSiteId != $"{Guid.Empty}_{Guid.Empty}";

            Log.Info("ValidateAndSaveCentralSiteUrl centralSiteId " + centralSiteId);
            Log.Info($"ValidateAndSaveCentralSiteUrl centralSiteId {valid}");

            // Saves the URL and the piped id under CentralSiteCollectionUrl and
            // CentralSiteCollectionId in the root site's configuration, then registers this
            // delivery site in the central configuration.
            if (valid)
            {
                Dictionary<string, string> centralSiteData = new Dictionary<string, string>();
                centralSiteData.Add("CentralSiteCollectionUrl", centralSiteCollectionUrl);
                centralSiteData.Add("CentralSiteCollectionId", centralSiteId);
                Log.Info("ValidateAndSaveCentralSiteUrl CentralSiteCollectionUrl => " + centralSiteCollectionUrl +" ,CentralSiteCollectionId => "+ centralSiteId +" ");
                var result = SetCentralSiteUrlData(centralSiteData, CoreUtility.GetPipedSiteIdWebIdForRoot());

                if (result)
                {
                    // The result of registering at the central site does not affect the returned
                    // value.
                    AddUpdateDeliverySiteListInCentralConfig(centralSiteCollectionUrl);
                }

                return result;
            }

            return false;
        }

        /// <summary>
        /// Gets information about app manager themes
        /// </summary>
        /// <returns>App manager themes information with directory path to read files from and themes information</returns>
        public AppManagerThemes GetAppManagerThemes()
        {
            // Deserializes ~/themes.json on every call without caching; a missing or malformed
            // file throws.
            AppManagerThemes themeInformation = new AppManagerThemes();
            var themesJsonFile = System.Web.HttpContext.Current.Server.MapPath("~/themes.json");
            string json =  System.IO.File.ReadAllText(themesJsonFile);
            themeInformation = JsonConvert.DeserializeObject<AppManagerThemes>(json);
            return themeInformation;
        }


        /// <summary>
        /// Gets All the user preferences
        /// </summary>
        /// <returns>UserPreferenceSettings object</returns>
        public UserPreferenceSettings GetUserPreferencesData()
        {
            // Reads the preferences JSON from the UserPreferences area on every call without
            // caching; a missing file throws.
            UserPreferenceSettings userPrefs = new UserPreferenceSettings();
            var userPrefJson = System.Web.HttpContext.Current.Server.MapPath("~/Areas/UserPreferences/Content/userpreferences.json");
            string json = System.IO.File.ReadAllText(userPrefJson);
            userPrefs = JsonConvert.DeserializeObject<UserPreferenceSettings>(json);
            return userPrefs;
        }

        /// <summary>
        /// Method to get Details of a particular user preference
        /// </summary>
        /// <param name="name">Name of the userPreference you would like to fetch</param>
        /// <returns>Returns a KeyValue store of values in the user preference</returns>
        public Dictionary<string, string> GetUserPreferencesByName(string name)
        {
            // Matches preference sections by name case-insensitively and merges their values. If
            // two sections with that name share a key, Add throws ArgumentException. Returns an
            // empty dictionary when no section matches.
            Dictionary<string, string> userPreference = new Dictionary<string, string>();
            UserPreferenceSettings userPrefs = ConfigurationServiceInstance.GetUserPreferencesData();
            foreach (var prefs in userPrefs.UserPreferences)
            {
                if (prefs.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)) { 
                    foreach (var values in prefs.Values)
                    {
                        userPreference.Add(values.Key, values.Value);
                    }
                }
            }

            return userPreference;
        }

        /// <summary>
        /// Gets the DateTime formats for forms
        /// </summary>
        /// <param name="name">Name of the overall section (Ex : Date)</param>
        /// <param name="key">Name of the particular key (Ex : de)</param>
        /// <returns>Returns a KeyValue store of values in the user preference</returns>
        public Dictionary<string, string> GetUserPrefDateTimeFormatByKey(string name, string key)
        {
            // Returns the moment and date picker formats of the first value whose key matches
            // case-insensitively, for example name Date with key de. A second section with the
            // same name makes Add throw on the repeated keys.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            UserPreferenceSettings userPrefs = ConfigurationServiceInstance.GetUserPreferencesData();
            foreach (var prefs in userPrefs.UserPreferences)
            {
                if (prefs.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    var value = prefs.Values.Where(x => x.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                    var format = value.Formats;
                    dict.Add("momentformat", format.MomentFormat);
                    dict.Add("datepickerformat", format.DatePickerFormat);
                }
            }

            return dict;
        }


        /// <summary>
        /// Gets Details of Dashboard widgets from dashboard.json
        /// </summary>
        /// <returns>List of widget data</returns>
        public List<DashboardSettings> GetDashboardWidgetData()
        {
            // Reads ~/Content/dashboard/dashboard.json as a list of widget settings on every call.
            // Failures are logged and rethrown.
            try
            {
                var dashboardSettings = new List<DashboardSettings>();
                var dashboardJsonPath = System.Web.HttpContext.Current.Server.MapPath("~/Content/dashboard/dashboard.json");
                var dashboardJson = System.IO.File.ReadAllText(dashboardJsonPath);
                if (dashboardJson != null)
                {
                    dashboardSettings = JsonConvert.DeserializeObject<List<DashboardSettings>>(dashboardJson);
                }
                return dashboardSettings;
            }
            catch(Exception ex)
            {
                Log.Error($"ConfigurationService.GetDashboardWidgetData(), {ex}");
                throw;
            }
        }

        /// <summary>
        /// Gets the configuration of every app of the given type.
        /// </summary>
        /// <param name="appType">The app type</param>
        /// <returns>One configuration per configured app</returns>
        protected List<AppConfiguration> GetAppConfigurationByType(string appType)
        {
            // Reads every app element with the given type attribute under the current site and
            // builds one configuration for each, without consulting the list schema. Returns an
            // empty list when nothing matches; failures are logged and rethrown.
            var configurations = new List<AppConfiguration>();

            try
            {
                var currentSiteId = CoreUtility.GetCurrentSiteId(false);
                var siteId = CoreUtility.GetPipedSiteIdWebId();
                var xDoc = new XmlDocument();
                xDoc.Load(AppManager.DssConfig.Get(siteId));

                var appNodes = xDoc.SelectNodes("/configuration/sites/site[@id=" + XPathLiteral(CoreUtility.GetWebIdFromPipedFormat(currentSiteId)) + "]/apps/app[@type=" + XPathLiteral(appType) + "]");

                if (appNodes == null)
                {
                    return configurations;
                }

                foreach (XmlNode appNode in appNodes)
                {
                    var cfg = new AppConfiguration
                    {
                        Name = appNode.Attributes["name"]?.Value ?? string.Empty,
                        Type = appNode.Attributes["type"]?.Value ?? string.Empty,
                        Image = appNode.Attributes["icon"]?.Value ?? string.Empty
                    };

                    // Only allow elements with a non-empty roles attribute add a group.
                    foreach (XmlNode authNode in appNode.SelectNodes("authorization/allow"))
                    {
                        var role = authNode.Attributes["roles"]?.Value;
                        if (!string.IsNullOrEmpty(role))
                        {
                            cfg.Group.Add(role);
                        }
                    }

                    var listNode = appNode.SelectSingleNode("location/list");
                    // Title drops every slash, so "/News/" becomes "News". A list element without
                    // a name attribute throws.
                    cfg.Title = listNode != null ? listNode.Attributes["name"].Value.Replace("/", "") : string.Empty;

                    if (appNode.SelectSingleNode("preview") != null)
                    {
                        foreach (XmlNode previewNode in appNode.SelectNodes("preview/add"))
                        {
                            var previewName = previewNode.Attributes["name"]?.Value ?? string.Empty;
                            var previewUrl = previewNode.Attributes["value"]?.Value ?? string.Empty;
                            // Every double slash is removed from the preview URL, and missing name
                            // or value attributes default to empty.
                            cfg.Previews.Add(new Preview(previewName, previewUrl.Replace("//", "")));
                        }
                    }

                    if (appNode.SelectSingleNode("settings") != null)
                    {
                        foreach (XmlNode settingNode in appNode.SelectNodes("settings/add"))
                        {
                            // Settings need key and value attributes; only the three known keys
                            // are kept.
                            var key = settingNode.Attributes["key"].Value;
                            var value = settingNode.Attributes["value"].Value ?? string.Empty;

                            if (key == "SortField") cfg.SortField = value;
                            else if (key == "ActiveField") cfg.ActiveField = value;
                            else if (key == "DefaultImagePath") cfg.DefaultImagePath = value;
                        }
                    }

                    // Explicit custom settings replace the factory defaults; the defaults for the
                    // type are used only when the element is absent.
                    if (appNode.SelectSingleNode("customsettings") != null)
                    {
                        foreach (XmlNode customSettingNode in appNode.SelectNodes("customsettings/add"))
                        {
                            cfg.CustomSettings.Add(new CustomSettingsField
                            {
                                Name = customSettingNode.Attributes["key"].Value,
                                Value = customSettingNode.Attributes["value"].Value,
                                HelpText = customSettingNode.Attributes["helptext"].Value
                            });
                        }
                    }
                    else
                    {
                        cfg.CustomSettings = ContentAppFactory.GetCustomSettings(cfg.Type);
                    }

                    // Field flags go through MarkFields, which ignores entries with an empty name.
                    foreach (XmlNode metaDataNode in appNode.SelectNodes("fields/field[@metadata='true']"))
                    {
                        MarkFields(cfg.Fields, metaDataNode.Attributes["name"].Value, field => field.IsMetaDataField = true);
                    }

                    var hiddenNodes = appNode.SelectNodes("fields/field[@display='false']");

                    foreach (XmlNode hiddenNode in hiddenNodes)
                    {
                        MarkFields(cfg.Fields, hiddenNode.Attributes["name"].Value, field => field.IsHidden = true);
                    }

                    foreach (XmlNode translateNode in hiddenNodes)
                    {
                        MarkFields(cfg.Fields, translateNode.Attributes["name"].Value, field => field.IsAutoTranslate = true);
                    }

                    foreach (XmlNode imageNode in appNode.SelectNodes("fields/field[@isImage='true']"))
                    {
                        var name = imageNode.Attributes["name"].Value;
                        var height = imageNode.Attributes["height"].Value;
                        var width = imageNode.Attributes["width"].Value;
                        MarkFields(cfg.Fields, name, field =>
                        {
                            field.IsImage = true;
                            field.Validation = new Validation(width, height, "Image");
                        });
                    }

                    foreach (XmlNode fieldNode in appNode.SelectNodes("fields/field"))
                    {
                        var name = fieldNode.Attributes["name"].Value;
                        var displayOrder = fieldNode.Attributes["displayorder"]?.Value;
                        // Entries without displayorder are skipped. A non-numeric value throws a
                        // FormatException only when MarkFields runs the action on a matching
                        // field.
                        if (!string.IsNullOrEmpty(displayOrder))
                        {
                            MarkFields(cfg.Fields, name, field => field.DisplayOrder = int.Parse(displayOrder));
                        }
                    }

                    configurations.Add(cfg);
                }

                return configurations;
            }
            catch (Exception e)
            {
                Log.Error(@"Error Get(appname)", e);
                throw;
            }
        }

        /// <summary>
        /// Applies an action to every field with the given name.
        /// </summary>
        private static void MarkFields(List<FieldMapping> fields, string name, Action<FieldMapping> mark)
        {
            // Empty names are ignored. Otherwise every field whose Name equals name ordinally,
            // case-sensitive, gets the action. ToList takes a snapshot before the actions run.
            if (string.IsNullOrEmpty(name)) return;

            fields.Where(property => property.Name.Equals(name)).ToList().ForEach(mark);
        }

        /// <summary>
        /// Checks if an app should be displayed according to the mode it is currently in : modern/classic
        /// </summary>
        /// <param name="value">string comprising site collection type of the list, retrieved from prereq xml</param>
        /// <returns></returns>
        private bool ShouldDeployList(string value)
        {
            // Null or empty counts as "all". The value is lowercased and split on commas without
            // trimming. On a modern site "modern" or "all" qualifies, otherwise "classic" or
            // "all". So "Classic,Modern" deploys on both, while "classic, modern" deploys only on
            // classic sites because of the leading space.
            var sColType = string.IsNullOrEmpty(value) ? "all" : value;
            string[] types = (sColType).ToLower().Split(',');

            if (CoreUtility.IsModernSite())
            {
                return types.Any(mode => mode == "modern" || mode == "all") || types.Length == 0;
            }

            return types.Any(mode => mode == "classic" || mode == "all") || types.Length == 0;
        }

        /// <summary>
        /// Checks if a list should be provisioned with data (features like language may require the list is provisioned beforehand)
        /// </summary>
        /// <param name="listName">The value for list name</param>
        /// <returns></returns>
        private bool ShouldAddDataToList(string listName)
        {
            // Returns true only when listName is in this fixed set, compared case-insensitively
            // under the current culture; only those lists get seed rows in CreateRequiredLists.
            var skipDataTables = new List<string>()
            {
                InterChangeKeys.AppsList,
                InterChangeKeys.WidgetsList,
                InterChangeKeys.DigispaceConfigurationList,
                InterChangeKeys.LaguageListName,
                InterChangeKeys.PageLayoutsList,
                InterChangeKeys.ContainerLayoutsList,
                InterChangeKeys.PageTypesList,
                InterChangeKeys.TaxonomyPageRoutesList,
                InterChangeKeys.StreamCardsList,
                InterChangeKeys.DashboardAppManagerList
            };

            return skipDataTables.Any(lName => lName.Equals(listName, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Adds the required data in Languages list, Application List, Digispace configuration list and in Widget list.
        /// </summary>
        /// <param name="node">The list xml node from xml</param>
        /// <param name="newList">The newly created list</param>
        /// <param name="ctx">The client context</param>
        private void AddDataToList(XmlNode node, List newList, ClientContext ctx)
        {
            // Seeds the newly created list from the Data/Rows/Row elements of its definition, but
            // only when the list has no items yet. A list that already holds data is left as it
            // is.
            var itemCount = ListServiceInstance.GetItemsFromList(newList.Title, new Dictionary<string, string>(), new List<string> { "Title" }, true, false).Count;
            if (itemCount > 0) return;

            var web = this.GetWeb(ctx);

            var languageNodes = node.SelectNodes("Data/Rows/Row");

            // Each row is committed in its own ExecuteQuery. A row that fails is logged and the
            // remaining rows are still added.
            foreach (var languageNode in languageNodes.Cast<XmlNode>())
            {
                ctx.Load(newList);
                ctx.ExecuteQuery("ConfigurationService.AddDataToList");
                var creationInfo = new ListItemCreationInformation();
                var listItem = newList.AddItem(creationInfo);
                foreach (var subNode in languageNode.Cast<XmlNode>().Where(subNode => subNode.Attributes != null))
                {
                    var tit = "";
                    if (subNode.Attributes["Title"] != null)
                    {
                        tit = subNode.Attributes["Title"].Value;
                    }

                    var value = subNode.InnerText;
                    var propName = subNode.Attributes["Name"].Value;

                    // Column renaming and token handling follow the same rules as
                    // ProvisionAllLanguages, with ReplaceTokens applied last.
                    if (propName == "Start Date")
                    {
                        propName = "StartDate";
                    }

                    if (value.Contains("Token_"))
                    {
                        if (value.Contains("{Token_SiteUrl"))
                        {
                            value = value.Replace("{Token_SiteUrl}", web.Url + ", " + web.Title);
                        }
                    }

                    if (value.Contains("{0}"))
                    {
                        value = string.Format(value, web.Url) + ", " + tit;
                    }
                    value = ReplaceTokens(value);

                    listItem[propName] = value;
                    listItem.Update();
                }

                try
                {
                    newList.Update();
                    ctx.ExecuteQuery("ConfigurationService.AddDataToList(2)");
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Replaces the token in the string to custom value.
        /// </summary>
        /// <param name="inputstring">The string to replace.</param>
        /// <returns>The processed string.</returns>
        private string ReplaceTokens(string inputstring)
        {
            // Replaces fixed tokens in this order: {NewGuid}, {SiteId}, {UserGroups},
            // {AssetLibrary}, {PageLibraryName}. Each token is replaced at every occurrence with
            // one computed value, so a string with two {NewGuid} tokens gets the same GUID twice.
            var resultstring = inputstring;
            if (resultstring.Contains("{NewGuid}"))
            {
                resultstring = resultstring.Replace("{NewGuid}", System.Guid.NewGuid().ToString());
            }

            if (resultstring.Contains("{SiteId}"))
            {
                resultstring = resultstring.Replace("{SiteId}", CoreUtility.GetCurrentSiteId(false));
            }

            if (resultstring.Contains("{UserGroups}"))
            {

                // {UserGroups} becomes the current user's groups except everyone, joined with ";",
                // so Owners and Members give "Owners;Members".
                resultstring = resultstring.Replace("{UserGroups}", string.Join(";", UserServiceInstance.GetCurrentUserGroups().Where(grp => !grp.Equals("everyone", StringComparison.CurrentCultureIgnoreCase)).ToList()));
            }

            if (resultstring.Contains("{AssetLibrary}"))
            {
                // The library names depend on whether the site is modern, so the same seed data
                // yields different values on modern and classic sites.
                resultstring = resultstring.Replace("{AssetLibrary}", CoreUtility.IsModernSite() ? "Zenlatro Library" : "Style Library");
            }

            if (resultstring.Contains("{PageLibraryName}"))
            {
                resultstring = resultstring.Replace("{PageLibraryName}", CoreUtility.IsModernSite() ? "SitePages" : "Pages");
            }

            return resultstring;
        }


        /// <summary>
        /// Gets the app setting.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>The settings</returns>
        private static NameValueCollection GetAppSettings(XElement node)
        {
            // Collects trimmed key and value pairs from settings/add children and skips blank
            // keys. A repeated key is added again, and NameValueCollection joins such values with
            // commas when read by key. A missing key or value attribute throws.
            var container = new NameValueCollection();
            if (node.Element("settings") != null)
            {
                foreach (var item in node.Element("settings").Elements("add"))
                {
                    var key = item.Attribute("key").Value.Trim();
                    var value = item.Attribute("value").Value.Trim();
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        container.Add(key, value);
                    }
                }
            }
            return container;
        }

        /// <summary>
        /// Gets the route id from the context to be used for fetching info about a specific app record.
        /// </summary>
        /// <returns>Route id</returns>
        private static string GetRouteAppId()
        {
            // Reads the "id" route value of the current request and lowercases it; the result is
            // empty when the route has no id. A current HttpContext is required.
            var appId = string.Empty;

            if (HttpContext.Current.Request.RequestContext.RouteData.Values != null && HttpContext.Current.Request.RequestContext.RouteData.Values.ContainsKey("id"))
            {
                appId = HttpContext.Current.Request.RequestContext.RouteData.Values["id"].ToString().ToLower();
            }

            return appId;
        }

        /// <summary>
        /// Builds lowercased list names, plus list IDs, that count as language-neutral beyond
        /// featureDefs. Sources are the LanguageNeutralList JSON in the central site's cached
        /// configuration and every list without variation fields. Entries already in featureDefs or
        /// already collected are skipped, so the result has no duplicates and none of the caller's
        /// entries.
        /// </summary>
        private List<string> GetAllNonValidLists(List<string> featureDefs)
        {
            var invalidLists = new List<string>();
            try
            {
                var currentSiteUrl = ContentTypeServiceInstance.GetUrlById(CoreUtility.GetPipedSiteIdWebIdForCurrentSite());
                Log.Debug("ConfigurationService.GetAllNonValidLists => currentSiteUrl = " + currentSiteUrl);
                // On a delivery site the cached configuration comes from the central site; on
                // other sites the current site serves as its own central site.
                var centralSiteUrl = CoreUtility.IsDeliverySite() ? ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl()) : currentSiteUrl;
                Log.Debug("ConfigurationService.GetAllNonValidLists => centralSiteUrl = " + centralSiteUrl);
                var configurations = ConnectorServiceInstance.GetConfigurationFromCache(CommonUtility.GetUniqueId(centralSiteUrl));
                string languageNeutralListValue = "";

                foreach (var digiconfig in configurations)
                {
                    if (digiconfig.Title.Equals("LanguageNeutralList", StringComparison.CurrentCultureIgnoreCase))
                    {
                        languageNeutralListValue = digiconfig.Value;
                        Log.Debug("ConfigurationService.GetAllNonValidLists => languageNeutralListValue = " + languageNeutralListValue);
                        break;
                    }
                }

                // The JSON holds a "siteneutral" array and optionally an array keyed by the
                // lowercased current site URL, such as {"siteneutral":["news"]} plus that URL key
                // mapped to ["events"]. Each part is read in its own try, so a missing or
                // malformed part is logged without losing the other.
                if (!string.IsNullOrEmpty(languageNeutralListValue))
                {
                    dynamic langNeutralLs = JsonConvert.DeserializeObject(languageNeutralListValue);
                    Log.Debug($"ConfigurationService.GetAllNonValidLists => languageNeutralList = {langNeutralLs}");

                    try
                    {
                        JArray langNeutralListSiteNeutral = langNeutralLs["siteneutral"];
                        Log.Debug($"ConfigurationService.GetAllNonValidLists => siteNeutral = {langNeutralListSiteNeutral}");

                        foreach (var item in langNeutralListSiteNeutral)
                        {
                            if (!featureDefs.Contains(item.ToString().ToLower()) && !invalidLists.Contains(item.ToString().ToLower()))
                            {
                                invalidLists.Add(item.ToString().ToLower());
                                Log.Debug("ConfigurationService.GetAllNonValidLists => siteNeutral => " + item.ToString().ToLower());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }

                    try
                    {
                        JArray langNeutralListSiteSiteSpecific = langNeutralLs[currentSiteUrl.ToLower()];
                        Log.Debug($"ConfigurationService.GetAllNonValidLists => siteSpecific = {langNeutralListSiteSiteSpecific}");

                        foreach (var item in langNeutralListSiteSiteSpecific)
                        {
                            if (!featureDefs.Contains(item.ToString().ToLower()) && !invalidLists.Contains(item.ToString().ToLower()))
                            {
                                invalidLists.Add(item.ToString().ToLower());
                                Log.Debug("ConfigurationService.GetAllNonValidLists => siteSpecific => " + item.ToString().ToLower());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            // This part runs outside the try blocks, so a failure while listing content types
            // propagates to the caller.
            var listResponse = ContentTypeServiceInstance.GetAll(new ContentTypeRequest() { Hidden = false, IncludeFields = true });
            var listResponses = listResponse.Where(l => l.VariationFieldsExist == false).ToList();

            for (var i = 0; i < listResponses.Count; i++)
            {
                Log.Debug("GetAllNonValidLists - " + listResponses[i].Name + " is Language Neutral");

                if (!featureDefs.Contains(listResponses[i].Name.ToLower()) && !invalidLists.Contains(listResponses[i].Name.ToLower()))
                {
                    invalidLists.Add(listResponses[i].Name.ToLower());
                }

                // The list ID is added in its original case alongside the lowercased name.
                if (!featureDefs.Contains(listResponses[i].Id) && !invalidLists.Contains(listResponses[i].Id))
                {
                    invalidLists.Add(listResponses[i].Id);
                }


            }
            return invalidLists;
        }


        /// <summary>
        /// Makes idItem the only default language. Every item currently flagged IsDefault is set to
        /// false first, then idItem is flagged default and active, and finally the configuration is
        /// cached again through a new ConnectorService. If idItem was already default, the clearing
        /// pass resets it before it is set back to true.
        /// </summary>
        private void UpdateLanguageManager(string idItem)
        {
            var result = ListServiceInstance.GetItemsFromList(InterChangeKeys.LaguageListName, "IsDefault", "true", new List<string>() { "ID" }, true);
            foreach (ListItem item in result)
            {
                var itemid = item["ID"]?.ToString() ?? string.Empty;

                var updatereqfalse = new List<ItemField>
                {
                    new ItemField()
                    {
                        Name = "IsDefault",
                        Id = "IsDefault",
                        Value = "false",
                        Type = typeof(bool)
                    }
                };

                ContentTypeServiceInstance.Update(InterChangeKeys.LaguageListName, itemid, updatereqfalse);
            }

            var updatereq = new List<ItemField>
            {
                new ItemField()
                {
                    Name = "IsDefault",
                    Id = "IsDefault",
                    Value = "true",
                    Type = typeof(bool)
                },
                new ItemField()
                {
                    Name = "IsActive",
                    Id = "IsActive",
                    Value = "true",
                    Type = typeof(bool)
                }
            };

            ContentTypeServiceInstance.Update(InterChangeKeys.LaguageListName, idItem, updatereq);

            new ConnectorService().CacheDigispaceConfiguration();

        }

        /// <summary>
        /// Gets the language neutral lists.
        /// </summary>
        /// <returns></returns>
        public List<string> GetLanguageNeutralLists()
        {
            // Returns an empty list unless the root site's configuration has
            // MultilingualContentModeEnabled converting to true. Otherwise it gathers lowercased
            // list names from every prereq*.xml in the application folder, the reference lists
            // (except on delivery sites) and the lists from GetAllNonValidLists. It then removes
            // widgetproperties_ak and adds rail_ak.
            List<string> ret = new List<string>();

            var appConfig = Get(CoreUtility.GetPipedSiteIdWebIdForRoot());

            Log.Debug("GetLanguageNeutralLists = appConfig?.MultilingualContentModeEnabled = " + appConfig?.MultilingualContentModeEnabled);
            Log.Debug("GetLanguageNeutralLists = appConfig?.SiteAddress = " + appConfig?.SiteAddress);

            if (appConfig != null && !string.IsNullOrEmpty(appConfig.MultilingualContentModeEnabled) && (!string.IsNullOrEmpty(appConfig.MultilingualContentModeEnabled) && Convert.ToBoolean(appConfig.MultilingualContentModeEnabled)))
            {
                try
                {
                    string[] filePaths = null;
                    XmlDocument xDoc = new XmlDocument();

                    // Falls back to the AppDomain base directory when the hosting path is null, as
                    // it is outside a hosted web application.
                    filePaths = System.IO.Directory.GetFiles(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, "prereq*.xml");

                    foreach (string file in filePaths)
                    {
                        // The same XmlDocument is reused, and Load replaces its content for each
                        // file.
                        xDoc.Load(file);
                        using (XmlNodeReader reader = new XmlNodeReader(xDoc))
                        {
                            var xElement = XElement.Load(reader);
                            ret.AddRange(xElement.Elements("list").Select(p => p.Attribute("name")?.Value.ToLower()).ToList());
                        }
                    }

                    // do not include central site lang list for delivery site users
                    if (!CoreUtility.IsDeliverySite())
                    {
                        ret.AddRange(GetReferenceLists(AppSettings.ZenlatroIdsConfig, "Title"));
                        ret.AddRange(GetReferenceLists(InterChangeKeys.IdsFormlist, "ReferenceList"));

                    }

                    // Passing ret as featureDefs keeps GetAllNonValidLists from returning names
                    // already collected here.
                    ret.AddRange(GetAllNonValidLists(ret));

                    // List.Remove drops only the first occurrence, so a name listed in two prereq
                    // files remains once.
                    ret.Remove("widgetproperties_ak");
                    ret.Add("rail_ak");
                }
                catch (Exception ex)
                {
                    // Any failure clears the partial result, so callers get either the full set or
                    // an empty list.
                    ret.Clear();
                    Log.Error("Error getting Language Neutral Lists");
                    Log.Error(ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Adds/Updates delivery site list in central site dss's configuration - this will be used by central site to find out if changes have been made to the central configuration.
        /// </summary>
        /// <param name="centralSiteCollectionUrl">The url</param>
        /// <returns></returns>
        public bool AddUpdateDeliverySiteListInCentralConfig(string centralSiteCollectionUrl)
        {
            // Adds this delivery site's URL to a JSON array stored under
            // DeliverySitesInCentralConfig in the central site's configuration; ["siteA"] plus
            // siteB becomes ["siteA","siteB"], and a URL already present is not added again.
            // Returns true also when no web exists at the URL, and false only when an exception is
            // caught.
            try
            {
                using (var ctx = GetClientContextNoConfig(centralSiteCollectionUrl))
                {
                    if (ctx.WebExistsFullUrl(centralSiteCollectionUrl))
                    {
                        ctx.Load(ctx.Web);
                        ctx.Load(ctx.Site);
                        ctx.ExecuteQuery();
                        // The piped id of the web at the central URL selects which configuration
                        // document is read and written.
                        var pipedFormatRootWebId = CoreUtility.GetPipedFormatSiteIdWebId(ctx.Site.Id.ToString(), ctx.Web.Id.ToString());

                        var existingList = GetDssKey(pipedFormatRootWebId, InterChangeKeys.DeliverySitesInCentralConfig);
                        var sites = new List<string>();
                        var deliverySiteUrl = CoreUtility.ResolveSiteAddress("", true);
                        if (!string.IsNullOrEmpty(existingList))
                        {
                            // An empty or missing key starts a new list. Otherwise the stored text
                            // must be a JSON string array or deserialization throws into the
                            // catch.
                            sites = JsonConvert.DeserializeObject<List<string>>(existingList);
                        }

                        if (!sites.Contains(deliverySiteUrl))
                            sites.Add(deliverySiteUrl);

                        // The whole array is written back through AddDssKey, which loads and saves
                        // the central document again.
                        AddDssKey(pipedFormatRootWebId, InterChangeKeys.DeliverySitesInCentralConfig, JsonConvert.SerializeObject(sites));
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Log.Error("AddUpdateDeliverySiteListInCentralConfig => "+ ex.Message);                
                return false;
            }
        }        
    }
}
