using Zenlatro.Common;
using Zenlatro.Common.Utilities;
using Zenlatro.Infrastructure.SharePoint;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Security;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;
using Zenlatro.Common.Enums.Interchange.Core;
using RestSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RestSharp;
using System.Collections.Specialized;
using AppSettings = Zenlatro.Common.AppSettings;
using Newtonsoft.Json;
using System.Dynamic;

namespace Zenlatro.Interchange.Services
{
    public abstract partial class BaseService : ContextHelper, IBaseService, IInterchangeConnection
    {
        /// <summary>
        /// Builds the site's configuration from its XML and caches it per site and XML text.
        /// Callers always get a clone, never the cached instance.
        /// </summary>
        protected ApplicationConfiguration Load(string config)
        {
            var siteId = CoreUtility.GetCurrentSiteId();
            // The key hashes the site id together with the full XML, so any edit to the XML
            // produces a new key and a fresh parse.
            var cachingKey = CommonUtility.GetHash(siteId + config);
            var cachedConfig = AppManager.Caching.Get<ApplicationConfiguration>(cachingKey);

            // A clone is returned so that callers can change their copy without altering what
            // later requests read from the cache.
            if (cachedConfig != null)
                return cachedConfig.Clone() as ApplicationConfiguration;

            TraceEvents.Log.Debug("ConfigurationService.Load config length=>" + (config?.Length ?? 0));

            cachedConfig = new ApplicationConfiguration();

            try
            {
                var xResult = XDocument.Parse(config);

                var configuration = xResult.Element("configuration");

                // Site-level settings are read only when appSettings holds at least one add
                // element. Otherwise the ViewSiteUrl fallback below does not run either.
                if (configuration.Element("appSettings") != null)
                {
                    if (configuration.Element("appSettings").Elements("add").Count() > 0)
                    {
                        foreach (var node in configuration.Element("appSettings").Elements("add"))
                        {
                            // Every add element must have both key and value attributes. A missing
                            // one throws inside the try and is handled by the catch below.
                            var key = node.Attribute("key").Value.Trim();
                            var value = node.Attribute("value").Value.Trim();

                            // Keys are matched case-insensitively. Unknown keys are ignored, and a
                            // repeated key overwrites the earlier value.
                            switch (key.ToLower())
                            {
                                case "siteaddress":
                                    var defaultTenantConfigSharePointUri = AppSettings.GetTenantConfig().SharePointUri;
                                    // An empty siteaddress falls back to the tenant's SharePoint
                                    // URI.
                                    cachedConfig.SiteAddress = string.IsNullOrEmpty(value) ? defaultTenantConfigSharePointUri : value;
                                    break;
                                case "defaultimagepath":
                                    cachedConfig.DefaultImagePath = value;
                                    break;
                                case "viewsiteurl":
                                    cachedConfig.ViewSiteUrl = value;
                                    break;
                                case "systememail":
                                    cachedConfig.SystemEmail = value;
                                    break;
                                case "defaultmetadatafields":
                                    // Stored in lower case so later comparisons against it do not
                                    // depend on case.
                                    cachedConfig.DefaultMetaDataFields = value.ToLower();
                                    break;
                                case "administratorgroup":
                                    cachedConfig.AdministratorGroup = value;
                                    break;
                                case "contentapptypes":
                                    cachedConfig.ContentAppTypes = value;
                                    break;
                                case "multilingualenabled":
                                    cachedConfig.MultilingualContentModeEnabled = value;
                                    break;
                                case "multilingualfeatureenabled":
                                    cachedConfig.MultilingualFeatureKeyEnabled = value;
                                    break;
                                case "machinetranslatorkey":
                                    cachedConfig.MachineTranslatorKey = value;
                                    break;
                                case "appmanagerthemeskey"://Added to support App Manager in 4.9 Release
                                    cachedConfig.AppManagerThemeKey = value;
                                    break;
                                case "uselistsasmultilingual":
                                    cachedConfig.UseListsAsMultilingual = value;
                                    break;
                                case "upgradefrom48":
                                    cachedConfig.UpgradeFrom48 = value;
                                    break;
                                default:
                                    break;
                            }
                        }

                        // When ViewSiteUrl is missing or blank it takes SiteAddress, so it is set
                        // whenever SiteAddress is.
                        if (string.IsNullOrWhiteSpace(cachedConfig.ViewSiteUrl))
                        {
                            cachedConfig.ViewSiteUrl = cachedConfig.SiteAddress;
                        }
                        TraceEvents.Log.Error("AppSettings.GetTenantConfig().FeatureDefinitionsKey = " + AppSettings.GetTenantConfig().FeatureDefinitionsKey);
                        TraceEvents.Log.Error("AppSettings.MultilingualFeatureKeyEnabled = " + cachedConfig.MultilingualFeatureKeyEnabled);
                    }
                }

                // add apps
                foreach (var appsNode in configuration.Elements("apps"))
                {
                    // Every apps group must carry a type attribute. Its lower-cased form becomes
                    // the key in Apps.
                    var type = appsNode.Attribute("type").Value;
                    var typeLower = type.ToLower();

                    // The group's own settings form the base for each app's settings in this
                    // group.
                    var appSettings = AppUtility.ConvertAppSettingsNode(appsNode, cachedConfig, null);
                    var appConfigCollection = new List<AppConfiguration>();

                    // Control groups are built later from stored instructions, and admin groups
                    // are not listed here at all. An app inside another group can still become
                    // admin or control through its own type attribute.
                    if (type.Equals("control", StringComparison.InvariantCultureIgnoreCase) ||
                        type.Equals("admin", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // do nothing
                        continue;
                    }

                    // Now process all apps, we have already skipped control and admin.
                    var instanceId = "";
                    foreach (var appNode in appsNode.Elements("app"))
                    {
                        // Each app must have a name attribute.
                        var name = appNode.Attribute("name").Value;
                        var appType = type;
                        var redirectUrl = "";
                        if (appNode.Attribute("type") != null)
                        {
                            appType = appNode.Attribute("type").Value;
                        }

                        if (appNode.Attribute("redirecturl") != null)
                        {
                            redirectUrl = appNode.Attribute("redirecturl").Value;
                        }

                        var id = "";
                        // Reports apps take their id from the id attribute, and their InstanceId
                        // stays empty. Other apps take the id of the last List found under any
                        // Location element, and an empty id if there is none.
                        if (type.Equals("Reports", StringComparison.InvariantCultureIgnoreCase))
                        {
                            id = appNode.Attribute("id").Value;
                        }
                        else
                        {
                            foreach (var locationAppSetting in appNode.Descendants())
                            {
                                if (locationAppSetting.Name.LocalName.Equals("Location", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foreach (var node in locationAppSetting.Descendants())
                                    {
                                        if (node.Name.LocalName.Equals("List", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            id = node.Attribute("id").Value;
                                        }
                                    }
                                }
                            }

                            // Non-report apps must have an appid attribute. A missing one throws
                            // and ends parsing through the catch below.
                            instanceId = appNode.Attribute("appid").Value;
                        }

                        var excludeFromSearch = false;

                        // Control, admin and reports apps are always left out of search results.
                        // For other apps a value that does not parse as a boolean counts as false.
                        if (appType.Equals("control", StringComparison.InvariantCultureIgnoreCase)
                            || appType.Equals("admin", StringComparison.InvariantCultureIgnoreCase)
                            || appType.Equals("reports", StringComparison.InvariantCultureIgnoreCase))
                        {
                            excludeFromSearch = true;
                        }
                        else if (appNode.Attribute("excludefromexplorersearchresults") != null)
                        {
                            var excludeFromSearchValue = appNode.Attribute("excludefromexplorersearchresults").Value.Trim();
                            bool.TryParse(excludeFromSearchValue, out excludeFromSearch);
                        }

                        // Gives the app settings a non-null base even when the group has no
                        // settings.
                        if (appSettings == null)
                        {
                            appSettings = new NameValueCollection();
                        }

                        // Set Auth permissions
                        var auth = AppUtility.ConvertAuthorizationsNode(appNode);

                        //SF 7630, 8833 make sure admin app gets correct admin authorization permission
                        if ((auth == null || auth.Count == 0)
                            && appType.Equals("admin", StringComparison.InvariantCultureIgnoreCase)
                            && !string.IsNullOrWhiteSpace(cachedConfig.AdministratorGroup))
                        {
                            auth = new List<Authorization>
                            {
                                new Authorization(StandardPermission.Read, cachedConfig.AdministratorGroup)
                            };
                        }

                        var app = new AppConfiguration
                        {
                            Name = name,
                            Id = id,
                            InstanceId = instanceId,
                            Type = appType,
                            RedirectUrl = redirectUrl,
                            ExcludeFromExplorerSearchResults = excludeFromSearch,
                            Image = AppUtility.ConvertIconNode(appNode),
                            SmallIcon = AppUtility.ConvertSmallIconNode(appNode),
                            Authorization = auth,
                            Locations = AppUtility.ConvertLocationsNode(appNode),
                            Links = AppUtility.ConvertBrowseLinksNode(appNode),
                            Fields = AppUtility.ConvertFieldsNode(appNode),
                            Metadata = AppUtility.ConvertMetadataNode(appNode),
                            Refiners = AppUtility.ConvertRefinersNode(appNode),
                            Previews = AppUtility.ConvertPreviewsNode(appNode),
                            FieldMappings = AppUtility.ConvertMappingsNode(appNode),
                            Settings = AppUtility.ConvertAppSettingsNode(appNode, cachedConfig, appSettings),
                            CustomSettings = AppUtility.ConvertCustomSettings(appNode),
                            Curated = AppUtility.ConvertCuratedNode(appNode)
                        };

                        // Each flag below is copied only when its setting parses as a boolean. A
                        // missing key reads as null, which fails to parse, so the property keeps
                        // its default.
                        var hideAddNewItemKeyPresent = bool.TryParse(app.Settings["HideAddNewItem"], out var hideAddNewItem);

                        if (hideAddNewItemKeyPresent)
                        {
                            app.HideAddNewItem = hideAddNewItem;
                        }

                        var hideDeleteItemKeyPresent = bool.TryParse(app.Settings["HideDeleteItem"], out var hideDeleteItem);

                        if (hideDeleteItemKeyPresent)
                        {
                            app.HideDeleteItem = hideDeleteItem;
                        }


                        var enableCommentsKeyPresent = bool.TryParse(app.Settings["EnableComments"], out var enableComments);
                        if (enableCommentsKeyPresent)
                        {
                            app.EnableComments = enableComments;
                        }

                        var enableAutoTranslateKeyPresent = bool.TryParse(app.Settings["EnableAutoTranslate"], out var enableAutoTranslate);
                        if (enableAutoTranslateKeyPresent)
                        {
                            app.EnableAutoTranslate = enableAutoTranslate;
                        }
                        var enableCreatedByFilterKeyPresent = bool.TryParse(app.Settings["EnableCreatedByFilter"], out var enableCreatedByFilter);
                        if (enableCreatedByFilterKeyPresent)
                        {
                            app.EnableCreatedByFilter = enableCreatedByFilter;
                        }
                        var isCheckTitleUniqueFilterKeyPresent = bool.TryParse(app.Settings["CheckTitleUniqueness"], out var isCheckTitleUnique);
                        if (isCheckTitleUniqueFilterKeyPresent)
                        {
                            app.CheckTitleUniqueness = isCheckTitleUnique;
                        }

                        var enablePermissionSettings = bool.TryParse(app.Settings["EnablePermissionSettings"], out var enablePermissionSetting);
                        if (enablePermissionSettings)
                        {
                            app.EnablePermissionSettings = enablePermissionSetting;
                        }
                        //SF-11746 enable and disable Social reactions for blogs and announcements
                        var enablesocialReactionKeyPresent = bool.TryParse(app.Settings["EnableSocialReactions"], out var enableSocialReactions);
                        if (enablesocialReactionKeyPresent)
                        {
                            app.EnableSocialReactions = enableSocialReactions;
                        }
                        //AK 14004 enable and disable Persona in Content App
                        var enablePersonaKeyPresent = bool.TryParse(app.Settings["EnablePersonas"], out var enablePersonas);
                        if (enablePersonaKeyPresent)
                        {
                            app.EnablePersonas = enablePersonas;
                        }
                        //AK 14004 Persona settings is required to store the app or not
                        var isPersonaSettingsRequiredKeyPresent = bool.TryParse(app.Settings["IsPersonaSettingsRequired"], out var isPersonaSettingsRequired);
                        if (isPersonaSettingsRequiredKeyPresent)
                        {
                            app.IsPersonaSettingsRequired = isPersonaSettingsRequired;
                        }
                        //AK 20075 Enable/Disable Link required Button.
                        var LinkRequiredForQuickLinksKeyPresent = bool.TryParse(app.Settings["LinkRequiredForQuickLinks"], out var LinkRequiredForQuickLinks);
                        if (LinkRequiredForQuickLinksKeyPresent)
                        {
                            app.LinkRequiredForQuickLinks = LinkRequiredForQuickLinks;
                        }
                        //AK 22300 Enable/Disable Delete Confirmation
                        var DeleteConfirmationForQuickLinksKeyPresent = bool.TryParse(app.Settings["DeleteConfirmationForQuickLinks"], out var DeleteConfirmationForQuickLinks);
                        if (DeleteConfirmationForQuickLinksKeyPresent)
                        {
                            app.DeleteConfirmationForQuickLinks = DeleteConfirmationForQuickLinks;
                        }
                        //AK 22324 Enable/Disable Distribution Settings
                        var EnableContentDistributionKeyPresent = bool.TryParse(app.Settings["EnableContentDistributionSetting"], out var EnableContentDistribution);
                        if (EnableContentDistributionKeyPresent)
                        {
                            app.EnableContentDistributionSetting = EnableContentDistribution;
                        }
                        // From here on the app is reached through the list's last entry.
                        appConfigCollection.Add(app);

                        //Adding setting node 
                        if (appNode.Element("settings") != null)
                        {
                            foreach (var appNode1 in appNode.Element("settings").Elements("add"))
                            {
                                var key = appNode1.Attribute("key").Value.Trim();
                                var value = appNode1.Attribute("value").Value.Trim();

                                // Entries with a blank key are skipped. An entry with a non-blank
                                // key overwrites any value with the same key.
                                if (!string.IsNullOrWhiteSpace(key))
                                {
                                    var appConfigCollectionLastIndex = appConfigCollection.Count - 1;
                                    appConfigCollection[appConfigCollectionLastIndex].Settings[key] = value;
                                }
                            }

                        }

                        // Looks the app up by name. If two apps in a group share a name, the
                        // earlier one receives the field.
                        var field = appConfigCollection.FirstOrDefault(x => x.Name == name);
                        // Adds a string field named after the first location without its slashes.
                        // For example, "/News/" gives "News".
                        if (field.Locations.Count > 0)
                            field.Fields.Add(
                            new FieldMapping(field.Locations[0].Replace("/", ""),
                                "",
                                FieldMappingType.String, typeof(string)
                                )
                            );
                    }

                    // A second group with the same type throws on Add, and the catch below handles
                    // it.
                    cachedConfig.Apps.Add(typeLower, appConfigCollection);

                }


            }
            catch (Exception e)
            {
                // Parse errors are swallowed only when the site still needs an upgrade. In that
                // case the partly filled configuration continues on, gets its control apps and is
                // cached.
                if (!DssConfigService.NeedsUpgrade(CoreUtility.GetPipedSiteIdWebId()))
                {
                    TraceEvents.Log.Error(string.Format("Error parsing configuration file. {0}", e));
                    throw;
                }
            }

            #region Resolve Control Apps

            // Runs after the XML so that control apps always come from stored instructions and
            // replace any "control" entry.
            __AddControlApps(cachedConfig, config);

            #endregion

            // Cached as built, including a partial result from a site awaiting upgrade.
            AppManager.Caching.Add(cachingKey, cachedConfig);

            var output = cachedConfig.Clone() as ApplicationConfiguration;
            return output;
        }

        /// <summary>
        /// Rebuilds Apps["control"] with one app per stored instruction. If the instructions cannot
        /// be read, the configuration is left untouched.
        /// </summary>
        private void __AddControlApps(ApplicationConfiguration config, string configXml)
        {
            // Get list of categories from settings 
            List<Instruction> instructions = new List<Instruction>();
            try
            {
                // Only the first page of up to 1000 instructions is read. Anything beyond that
                // gets no control app.
                var query = new Common.Entities.Query.CamlQueryCriteria()
                {
                    Paging = new Common.Entities.Paging(1, 1000),
                    FetchCount = false
                };
                instructions = GetListForInstruction(query);
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                return;
                // if there's an error then this is probably the initial setup.
            }

            List<AppConfiguration> appCollection = new List<AppConfiguration>();
            foreach (var item in instructions)
            {
                var appName = "";

                // A matching control node in the XML supplies the display name. Without one, the
                // instruction's name is used.
                var appMatchingCategoryNode = __GetControlAppNode(item.Id, configXml);
                if (appMatchingCategoryNode != null)
                {
                    appName = appMatchingCategoryNode.Attribute("name").Value;
                }

                // Only the first category of an instruction is used, so every instruction needs at
                // least one. A category "Cat" yields the location "/Cat/" and a string field
                // "Cat".
                var app = new AppConfiguration()
                {
                    Id = item.Name,
                    InstanceId = item.Name,
                    Name = appName != "" ? appName : item.Name,
                    Type = "Control",
                    Image = item.CategoryList[0].Image,
                    SmallIcon = AppUtility.GetSmallIcon(item.CategoryList[0].Image),
                    Locations = new List<string>()
                    {
                        "/" + item.CategoryList[0].Category + "/",
                    },
                    Fields = new List<FieldMapping>()
                    {
                        new FieldMapping(
                            item.CategoryList[0].Category,
                            "",
                            FieldMappingType.String, typeof(string))
                    },
                    Metadata = new List<Metadata>(),
                    ExcludeFromExplorerSearchResults = true,
                    Authorization = new List<Authorization>()
                };

                // Each group in the category's authorization gets Read. A null list leaves the app
                // with an empty authorization list.
                if (item.CategoryList[0].Authorization != null)
                {
                    foreach (var security in item.CategoryList[0].Authorization)
                    {
                        app.Authorization.Add(new Authorization(StandardPermission.Read, security));
                    }
                }

                appCollection.Add(app);
            }

            // Any earlier "control" entry is always dropped, so on a subsite or with no
            // instructions Apps has no "control" key.
            if (config.Apps.ContainsKey("control"))
            {
                config.Apps.Remove("control");
            }

            if (appCollection.Count > 0 && !CoreUtility.IsSubSite())
            {
                config.Apps.Add("control", appCollection);
            }

        }

        /// <summary>
        /// Gets the control app node with the given id from the site configuration.
        /// Returns null if no such node is found.
        /// </summary>
        public XElement __GetControlAppNode(string id, string configXml = "")
        {
            XElement appNode = null;

            if (string.IsNullOrWhiteSpace(configXml))
            {
                configXml = ReadConfigFile();
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(configXml);

            XElement siteCollectionDocument = XElement.Load(new XmlNodeReader(doc));
            var appXmlNode = siteCollectionDocument.Elements("apps")
                .Where(a => a.Attribute("type").Value.Equals("control", StringComparison.InvariantCultureIgnoreCase));

            if (appXmlNode != null)
            {
                // Scans the app elements of every apps group whose type is control, compared
                // without regard to case. Each of those groups needs a type attribute and each app
                // needs an id attribute. The first case-insensitive match wins.
                foreach (var app in appXmlNode.Elements("app"))
                {
                    var appId = app.Attribute("id").Value;

                    if (appId.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    {
                        appNode = app;
                        break;
                    }
                }
            }

            return appNode;
        }

        /// <summary>
        /// Returns the site's section wrapped in a configuration root. The result is empty when the
        /// ids are missing or empty, the stored stream is empty, or the document has no root. A
        /// missing site node throws.
        /// </summary>
        protected string ReadConfigFile(string siteId = "")
        {
            // A caller-supplied siteId serves both as the piped id for the lookup and as the
            // source of the web id.
            var pipedSiteId = siteId;
            if (string.IsNullOrWhiteSpace(siteId))
            {
                siteId = CoreUtility.GetCurrentSiteId(false);
                pipedSiteId = CoreUtility.GetPipedSiteIdWebId();
            }

            string xmlString = "";

            // The empty Guid counts as no site.
            if (string.IsNullOrEmpty(pipedSiteId) || string.IsNullOrEmpty(siteId) || (siteId == Guid.Empty.ToString()))
                return xmlString;


            var xmlDoc = new XmlDocument();
            var appSettingsStream = AppManager.DssConfig.Get(pipedSiteId);

            if (appSettingsStream.Length == 0)
                return xmlString;

            // The stream may already have been read elsewhere, so it is rewound before loading.
            if (appSettingsStream.Position > 0)
            {
                appSettingsStream.Position = 0;
            }

            xmlDoc.Load(appSettingsStream);

            if (xmlDoc.DocumentElement == null)
                return xmlString;

            // The XPath starts with //, so the site node is found anywhere in the document by its
            // web id.
            var siteNode = xmlDoc.DocumentElement.SelectSingleNode("//configuration/sites/site[@id='" + CoreUtility.GetWebIdFromPipedFormat(siteId) + "']");

            if (siteNode != null)
            {
                // Wrapping the inner XML in a configuration element gives Load the root element it
                // reads from.
                xmlString = "<configuration>" + siteNode.InnerXml + "</configuration>";
            }
            else
            {
                throw new Exception("dssconfig for site " + siteId + " is null");
            }

            return xmlString;


        }

        protected string GetConfiguredAppOnlyAccessToken(string siteUrl)
        {
            var webUrl = new Uri(siteUrl);
            string realm = TokenHelper.GetRealmFromTargetUrl(webUrl);

            var tenantConfig = AppSettings.GetTenantConfig();
            // Requests an app-only token with the tenant's app id and secret, for the site's host
            // and realm.
            var token = TokenHelper.GetAppOnlyAccessToken(tenantConfig.SharePointAppOnlyAppId,
                    tenantConfig.SharePointAppOnlyAppSecret,
                    "00000003-0000-0ff1-ce00-000000000000",// cannot use TokenHelper.SharePointPrincipal
                    webUrl.Authority,
                    realm);

            string accessToken = token.AccessToken;

            return accessToken;

        }

        private static XmlNode RemoveAdminAppsNode(XmlNode siteNode)
        {
            XmlNode adminAppsNode = siteNode.SelectSingleNode("//apps[@type='Admin']");
            siteNode.RemoveChild(adminAppsNode);
            return siteNode;
        }
        protected bool LanguageVariationEnabled()
        {
            return ConfigurationServiceInstance.FeatureDefinitions.LanguageVariationEnabled;
        }
        /// <summary>
        /// A missing key, or a value that does not parse as a boolean, gives false.
        /// </summary>
        protected bool LanguageVariationEnabled(string siteId)
        {
            bool languageVariationEnabled = false;
            bool.TryParse(ConfigurationServiceInstance.GetDssKey(siteId, "MultilingualFeatureEnabled"), out languageVariationEnabled);
            return languageVariationEnabled;
        }
        /// <summary>
        /// Replaces the language id and code fields. Existing entries are matched without regard to
        /// case and removed, and removing a missing entry does nothing. Afterwards each field
        /// appears once, at the end of the list.
        /// </summary>
        protected void ResetLanguageIdAndCode(List<ItemField> fields, Language language)
        {
            //remove
            fields.Remove(fields.Find(p => p.Name.ToLower() == "aklanguageid"));
            //add
            fields.Add(new ItemField("AkLanguageId", language.LanguageId));

            //remove
            fields.Remove(fields.Find(p => p.Name.ToLower() == "aklanguagecode"));
            //add
            fields.Add(new ItemField("AkLanguageCode", language.Code));
        }
        /// <summary>
        /// Does nothing unless versioning is enabled. Otherwise it sets the value 2 on the first
        /// field whose Id is "_ModerationStatus", if there is one.
        /// </summary>
        protected void SetModerationStatusToPending(List<ItemField> fields, bool versionEnabled)
        {
            if (!versionEnabled) return;
            if (fields.FirstOrDefault(x => x.Id != null && x.Id.Equals("_ModerationStatus")) != null)
                fields.FirstOrDefault(x => x.Id != null && x.Id.Equals("_ModerationStatus")).Value = 2;
        }
        /// <summary>
        /// Returns the user held in session state, or the current user from the user service.
        /// </summary>
        /// <returns>user</returns>
        protected MappingUser GetCurrentUser()
        {
            // The user stored in session state takes precedence. The user service is asked only
            // when none is stored.
            var user = AppManager.SessionState.Get<MappingUser>(InterChangeKeys.CurrentUser);

            return user ?? UserServiceInstance.GetCurrent();
        }

        /// <summary>
        /// Returns the session's cached object id, or reads it from the user's profile and caches
        /// it. A missing property stores null or empty, so the profile is queried again on the next
        /// call.
        /// </summary>
        protected string GetAdUserObjectId()
        {
            var objectId = AppManager.SessionState.Get<string>(InterChangeKeys.CurrentUserObjectId);

            if (!string.IsNullOrEmpty(objectId))
                return objectId;

            using (var clientContext = GetClientContextNoConfig())
            {
                var peopleManager = new PeopleManager(clientContext);
                var personProperties = peopleManager.GetMyProperties();
                clientContext.Load(personProperties, personsD => personsD.UserProfileProperties);
                clientContext.ExecuteQuery("BaseService.GetAdUserObjectId");

                if (personProperties.UserProfileProperties != null)
                {
                    if (personProperties.UserProfileProperties.ContainsKey("msOnline-ObjectId"))
                    {
                        objectId = personProperties.UserProfileProperties["msOnline-ObjectId"];
                    }
                }
            }

            AppManager.SessionState.Put(InterChangeKeys.CurrentUserObjectId, objectId);

            return objectId;
        }

        #region Regex
        /// <summary>
        /// Scan and Sanitize SPO lists based on the input validation mode
        /// </summary>
        /// <param name="columnValue"></param>
        /// <param name="columnName"></param>
        /// <param name="fields"></param>
        protected string ScanVulnerability(string columnValue, string columnName, FieldCollection fields)
        {
            string targetValue = columnValue;

            // With no validation the input comes back unchanged.
            if ((int)AppSettings.GetRxssInputValidationMode() != (int)RxssInputValidation.None)
            {
                try
                {
                    TraceEvents.Log.Info($"ScanVulnerability field count => {fields.Count}");
                    // Only Text and Note columns are scanned, and an unknown column name leaves
                    // the value unchanged.
                    var field = fields.Where(x => x.InternalName.Equals(columnName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                    if (field != null && (field.TypeAsString.Equals("Text", StringComparison.CurrentCultureIgnoreCase) ||
                    field.TypeAsString.Equals("Note", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        targetValue = RunRegex(targetValue, field.InternalName);
                    }
                }
                catch (Exception ex)
                {
                    // Only the rejection raised in sanitize mode reaches the caller. Any other
                    // error is logged, and the original value is returned.
                    if (ex.Message.Equals("Validation error, input stream detected invalid characters"))
                    {
                        throw ex;
                    }

                    TraceEvents.Log.Error("RunSecurityAndUpdateListItem Error -  " + ex.Message);
                }
            }

            return targetValue;
        }
        
        /// <summary>
        /// Scan and Sanitize CMPL lists based on the input validation mode
        /// </summary>
        /// <param name="field"></param>
        protected string ScanVulnerability(ItemField field)
        {
            var targetValue = field.Value?.ToString();

            // With no validation the input comes back unchanged.
            if ((int) AppSettings.GetRxssInputValidationMode() != (int) RxssInputValidation.None)
            {
                try
                {
                    // Only Text and MultiLine fields are scanned.
                    if (field != null && (field.Type == typeof(Zenlatro.Interchange.Core.Entities.Types.Text) ||
                        field.Type == typeof(Zenlatro.Interchange.Core.Entities.Types.MultiLine)))
                    {
                        targetValue = RunRegex(targetValue, field.Name);
                    }
                }
                catch (Exception ex)
                {
                    // Only the rejection raised in sanitize mode reaches the caller. Any other
                    // error is logged, and the original value is returned.
                    if (ex.Message.Equals("Validation error, input stream detected invalid characters"))
                    {
                        throw ex;
                    }

                    TraceEvents.Log.Error("RunSecurityAndUpdateListItem Error -  " + ex.Message);
                }
            }

            return targetValue;
        }

        /// <summary>
        /// Scan and Sanitize SPO and CMPL lists based on the input validation mode
        /// </summary>
        /// <param name="columnValue"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private string RunRegex(string columnValue, string fieldName)
        {
            TraceEvents.Log.Info($"In RunRegex RxssInputValidationMode {AppSettings.GetRxssInputValidationMode()}");
            string targetValue = columnValue;

            // The pattern list is loaded once, on first use. If loading fails it stays as an empty
            // list and is not reloaded, so nothing is stripped.
            if (regexList == null)
            {
                regexList = GetRegexFromDigispaceConfig();
            }

            // Patterns run in order, each on the output of the one before. Every match is removed.
            foreach (string pattern in regexList)
            {
                Regex regex = new Regex(pattern, RegexOptions.Multiline | RegexOptions.Compiled);
                targetValue = regex.Replace(targetValue, string.Empty);
            }

            // If any pattern matched, Error mode rejects the input by throwing. Scrub mode
            // records the before and after values and returns the stripped text. Any other mode
            // returns the stripped text without logging.
            if (!columnValue.Equals(targetValue))
            {
                if (AppSettings.GetRxssInputValidationMode() == RxssInputValidation.Error)
                {
                    throw new Exception("Validation error, input stream detected invalid characters");
                }
                else if (AppSettings.GetRxssInputValidationMode() == RxssInputValidation.Scrub)
                {
                    TraceEvents.Log.Info($"Before Security Replace = FieldName - {fieldName} = {columnValue} , After Replace = FieldName - {fieldName} = {targetValue}");
                }
            }

            return targetValue;
        }
        #endregion
        /// <summary>
        /// Only non user mode authentication apps need additional checking for background setting
        /// </summary>
        /// <returns></returns>
        protected bool IsBackgroundUserConfigured()
        {
            // True only for this exact string, compared case-sensitively.
            return AppSettings.GetBackgroundUser() == "OAuth:Background";
        }

        /// <summary>
        /// Gets the Regex configration from digispaceConfig in cache. 
        /// These values are used to sanitize the inputs from the user.
        /// </summary>
        /// <returns>List of regexes to perform scan on</returns>
        private static List<string> GetRegexFromDigispaceConfig()
        {
            List<string> regexList = new List<string>();

            try
            {
                TraceEvents.Log.Error($"GetRegexFromDigispaceConfig Called");
                //getting the digispacedevconfiguration
                ConnectorService connectorService = new ConnectorService();
                var digispaceConfig = connectorService.GetDigispaceConfiguration();

                // The RXSS value is read as a bracketed, comma-separated list of quoted patterns.
                // For example, ["a","b c"] gives a and b c.
                var regexConfigValue = digispaceConfig["RXSS"];

                if (regexConfigValue != null)
                {
                    // Splitting on every comma means a pattern that itself contains a comma is cut
                    // into pieces.
                    regexList = regexConfigValue
                        .TrimStart(new char[] { '[' })
                        .TrimEnd(new char[] { ']' })
                        .Split(',')
                        .ToList();

                    for (int i = 0; i < regexList.Count; i++)
                    {
                        // Spaces around each entry are trimmed first, then the surrounding quotes.
                        regexList[i] = regexList[i].Trim().TrimStart(new char[] { '"' }).TrimEnd(new char[] { '"' });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure returns whatever list was built so far, which may be empty.
                TraceEvents.Log.Error("LoadRegexJson Error -  " + ex.Message);
            }

            return regexList;
        }
    }
}
