/*
 * Builds the string-to-string configuration map that front-end components read. It starts from the
 * Title/Value items of the configuration list on the resolved central site, then adds computed
 * defaults only for keys the list did not already set, so a list entry always overrides the
 * computed value. Most computed entries are JSON strings. Some sections sit in try/catch: a
 * failure there is logged and either leaves the key out or stores a fallback. Later steps read
 * earlier entries such as TemplateFolderName and IsSubsitePageDeliveryMode, so list values steer
 * how the rest is computed.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.OAuth2;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Interchange.Core.Entities.Persona;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Service for Connector class
    /// </summary>
    public partial class ConnectorService : BaseService, IConnectorService
    {
        /// <summary>
        /// Returns all the key-Value pair set over DigispaceConfiguration list.
        /// This Api will be called by External components most importantly SPFX/digispace
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetDigispaceConfiguration()
        {
            string ConfigurationSite = ConfigurationServiceInstance.ResolveCentralSiteUrl(AppSettings.ConfigurationSiteUrl);

            Log.Info("GetDigispaceConfiguration url = > " + ConfigurationSite);

            // Only Title and Value are loaded; every item becomes one dictionary entry before any
            // default is considered.
            ListItemCollection configItems = ListServiceInstance.GetItemsFromList(InterChangeKeys.DigispaceConfigurationList, string.Empty, string.Empty, new List<string> { "Title", "Value" }, true, ConfigurationSite);
            var response = new Dictionary<string, string>();
            // A null Value is stored as an empty string, but Titles must be unique and non-null,
            // because Add throws on a repeated key and ToString throws on a null Title.
            foreach (ListItem configItem in configItems)
                response.Add(configItem["Title"].ToString(), configItem["Value"]?.ToString() ?? string.Empty);

            // Fetched once up front so the TenantId and ClientId defaults below come from the same
            // config object.
            TenantAuthConfig tenantConfig = TenantProvider.GetConfig(true);
            
            //Front end Site url and Interchange Central url
            if (CoreUtility.IsCentralSite())
            {
                //InterchangeCentralLoginURL
                if (!response.ContainsKey("InterchangeCentralLoginURL"))
                {
                    // The central branch passes the configuration site to GetAppManagerUrl, while
                    // the other branch calls the parameterless overload; a null result is stored
                    // as an empty string in both.
                    var appManagerSite = ListServiceInstance.GetAppManagerUrl(ConfigurationSite);
                    response.Add("InterchangeCentralLoginURL", appManagerSite ?? string.Empty);
                }
                if (!response.ContainsKey("CentralPipedSiteIdWebId"))
                {
                    // The same root piped id is published under CentralPipedSiteIdWebId here and
                    // under RootPipedSiteIdWebId in the other branch, so consumers must read the
                    // key matching the site type.
                    response.Add("CentralPipedSiteIdWebId", CoreUtility.GetPipedSiteIdWebIdForRoot());
                }
            }
            else //Front end Site url and Interchange Central url
            {
                //InterchangeLoginURL
                if (!response.ContainsKey("InterchangeLoginURL"))
                {
                    var appManagerSite = ListServiceInstance.GetAppManagerUrl();
                    response.Add("InterchangeLoginURL", appManagerSite ?? string.Empty);
                }
                //front end
                if (!response.ContainsKey("RootPipedSiteIdWebId"))
                {
                    response.Add("RootPipedSiteIdWebId", CoreUtility.GetPipedSiteIdWebIdForRoot());
                }
            }

            //Asset library detection
            if (CoreUtility.IsModernSite())
            {
                // The default library name depends only on the modern-site check; a list entry
                // named AssetLibraryName wins in either case.
                if (!response.ContainsKey("AssetLibraryName"))
                {
                    response.Add("AssetLibraryName", "Zenlatro Library");
                }
            }
            else
            {
                if (!response.ContainsKey("AssetLibraryName"))
                {
                    response.Add("AssetLibraryName", "Style Library");
                }
            }

            //Azure Tenant Id
            if (!response.ContainsKey("TenantId"))
            {
                response.Add("TenantId", tenantConfig.TenantId);
            }

            //Azure Client Id
            if (!response.ContainsKey("ClientId"))
            {
                response.Add("ClientId", tenantConfig.ClientId);
            }
            
            // The returned dictionary replaces response, so every later ContainsKey check runs
            // against whatever this call returns.
            if (!CoreUtility.IsDeliverySite())
            {
                //Lists lead to WebAPI retrieval every Time which is not recommended (code list and form list)
                response = AppendIdsAndFormsListsToLanguageNeutral(response);
            }

            //languages
            if (!response.ContainsKey("ActiveLanguages"))
            {
                // Stored as a JSON string, like the other collection-valued entries.
                response.Add("ActiveLanguages", JsonConvert.SerializeObject(GetSiteVisibleLanguages()));
            }
            
            //persona
            if (!response.ContainsKey("allpersonas"))
            {
                // The persona service is pointed at the configuration site rather than the current
                // site, so personas come from the same place as the list values.
                var personaService = new PersonaService() { SpCurrentSiteUrl = ConfigurationSite };
                var personaList = personaService.GetPersonasList(string.Empty);
                response.Add("allpersonas", personaService.GetPersonaModelForCache(personaList));
            }

            //personaEnableList
            if (!response.ContainsKey("personaenabledlist"))
            {
                // Collects string lists per key across sites; a key seen more than once is merged
                // with Union, so existing [A,B] and new [B,C] become [A,B,C], keeping first-seen
                // order and dropping duplicates.
                var personaEnabledListsForSite = new Dictionary<string, List<string>>();

                // Central sites gather every delivery site and then the root site, legacy sites
                // gather only the root site, and any other site type ends with an empty map that
                // serializes as "{}".
                if (CoreUtility.IsCentralSite())
                {
                    var siteList = CoreUtility.GetDeliverySiteListFromCentralSite();

                    if (siteList != null)
                    {
                        foreach (var site in siteList)
                        {
                            try
                            {
                                // Each delivery site's lists are merged into the result before
                                // the root-site lists are added. A failing site is logged and
                                // skipped, so one broken site does not break the configuration.
                                var siteLists = GetPersonaEnabledListsForSite(site);
                                // Writing through the indexer rather than Add lets a key repeated
                                // across sites be merged instead of throwing.
                                foreach (var siteKey in siteLists.Keys)
                                    personaEnabledListsForSite[siteKey] = personaEnabledListsForSite.TryGetValue(siteKey, out var existingSiteList) ? existingSiteList.Union(siteLists[siteKey]).ToList() : siteLists[siteKey];
                            }
                            catch (Exception e)
                            {
                                // The loop continues with the next site, so the result may lack
                                // that site's lists.
                                Log.Error($"ConnectorService.GetDigispaceConfiguration(PersonaEnabledLists) => SKIPPING DELIVERY SITE => {site} => ERROR => {e}");
                            }
                        }
                    }
                }
                
                if (CoreUtility.IsCentralSite() || CoreUtility.IsLegacySite())
                {
                    var contentTypeService = new ContentTypeService();

                    // The root site URL comes from ContentTypeService and is queried after all
                    // delivery sites, so its entries are merged into theirs.
                    var personaEnabledListsForRootSite = GetPersonaEnabledListsForSite(contentTypeService.GetRootSiteUrl());

                    //When From central site there could be cases where the above code to retrive persona enabled lists is called more than once
                    //Hence Merge the personaEnabledListsForSite
                    //When From Root Site this will happen only once
                    foreach (var key in personaEnabledListsForRootSite.Keys)
                    {
                        // A list name already present from a delivery site is merged with the
                        // root-site entry.
                        personaEnabledListsForSite[key] = personaEnabledListsForSite.TryGetValue(key, out var existingList) ? existingList.Union(personaEnabledListsForRootSite[key]).ToList() : personaEnabledListsForRootSite[key];
                    }
                }
                
                // Added even when no site contributed, so consumers always find the key.
                response.Add("personaenabledlist", JsonConvert.SerializeObject(personaEnabledListsForSite));
            }
            
            //taxonomypageroutes
            try
            {
                if (!response.ContainsKey("taxonomypageroutes"))
                {
                    var taxonomyPageRouteItems = ListServiceInstance.GetItemsFromList(InterChangeKeys.TaxonomyPageRoutesList, null, null, new List<string> { "Term", "ListName", "PageUrl" }, true, null);

                    // Maps each Term to an anonymous object that serializes as
                    // {"url":...,"list":...}.
                    var taxPageRoutesDict = new Dictionary<string, object>();
                    foreach (ListItem item in taxonomyPageRouteItems)
                    {
                        var key = item["Term"]?.ToString();
                        var url = item["PageUrl"]?.ToString();
                        var list = item["ListName"]?.ToString();

                        // The first item for a term wins and later items with the same term are
                        // ignored; a null Term throws here, and the catch below then leaves
                        // taxonomypageroutes out entirely.
                        if (!taxPageRoutesDict.ContainsKey(key))
                        {
                            taxPageRoutesDict.Add(key, new { url, list });
                        }
                    }

                    Log.Info("taxonomypageroutes success => " + JsonConvert.SerializeObject(taxPageRoutesDict));

                    response.Add("taxonomypageroutes", JsonConvert.SerializeObject(taxPageRoutesDict));
                }
            }
            catch (Exception e)
            {
                // Unlike LanguageTokens, no fallback value is stored, so the key is simply absent
                // after a failure.
                Log.Info("taxonomypageroutes failed");

                Log.Error(e);
            }

            //pagetypes
            if (!response.ContainsKey("pagetypes"))
            {
                //Only for subsite when pageDeliveryMode is set to subsite shouldn't go central site
                var isSubsitePageDeliveryMode = response.ContainsKey("IsSubsitePageDeliveryMode") && Convert.ToBoolean(response["IsSubsitePageDeliveryMode"]);

                // GetPageTypes receives true unless the list sets IsSubsitePageDeliveryMode to a
                // true value; for example "True" converts to true and passes false. A value
                // Convert.ToBoolean cannot parse throws outside any try.
                var pageTypes = GetPageTypes(!isSubsitePageDeliveryMode);

                // Sized to the count and filled by index, so it serializes as a JSON array in the
                // same order as the page types.
                var pageTypesObject = new dynamic[pageTypes.Count];

                for (var i = 0; i < pageTypes.Count; i++)
                {
                    var pageType = pageTypes[i];
                    dynamic item = new
                    {
                        pageType = pageType.PageType,
                        pageDescription = pageType.Description,
                        pageList = pageType.ReferenceList,
                        pageTypeDefinition = pageType.PageTypeDefinition,
                        pageTypeColumns = pageType.AdditionalSelectColumns
                    };

                    pageTypesObject[i] = (item);
                }

                response.Add("pagetypes", JsonConvert.SerializeObject(pageTypesObject));
            }
            
            //containerlayouts
            if (!response.ContainsKey("containerlayouts"))
            {
                var ac = GetContainerLayouts();

                var acObject = new dynamic[ac.Count];

                for (var i = 0; i < ac.Count; i++)
                {
                    var container = ac[i];

                    dynamic item = new
                    {
                        layoutId = container.LayoutId,
                        layoutTitle = "containerlayouts." + container.LayoutTitle,
                        layoutClass = container.LayoutClass,
                        layoutZones = container.LayoutZones,
                        layoutTemplate = container.LayoutTemplate
                    };
                    acObject[i] = (item);
                }

                response.Add("containerlayouts", JsonConvert.SerializeObject(acObject));
            }

            //pagelayouts
            if (!response.ContainsKey("pagelayouts"))
            {
                var layouts = GetPageLayouts();
                var layoutsObjects = new dynamic[layouts.Count];
                for (var i = 0; i < layouts.Count; i++)
                {
                    var layout = layouts[i];
                    dynamic item = new
                    {
                        layoutId = layout.PageLayoutId,
                        layoutTitle = "addnewpage." + layout.PageLayoutId,
                        layoutImage = "background: url('imageurl') " + layout.PageLayoutImage + ";right: 120px;width: 190px;",
                        layoutTemplate = layout.PageLayoutTemplate,
                        spPageLayoutId = !string.IsNullOrEmpty(layout.SPPageLayoutId) ? layout.SPPageLayoutId : "2210",
                        displayOrder = layout.DisplayOrder,
                        selectedLayout = i == 0
                    };
                    layoutsObjects[i] = (item);
                }
                response.Add("pagelayouts", JsonConvert.SerializeObject(layoutsObjects));
            }

            //LanguageTokens
            if (!response.ContainsKey("LanguageTokens"))
            {
                try
                {
                    // Only the en-us language file is read; no other language is loaded here.
                    var language = "en-us";
                    var siteUrl = CoreUtility.ResolveSiteAddress("", true);
                    // The path is
                    // siteUrl/assetLibrary/TemplateFolderName/Content/language/en-us.js; if the
                    // list did not supply TemplateFolderName, the indexer throws and the catch
                    // stores the null fallback.
                    string langContent = GetLanguageFile(siteUrl, siteUrl + "/" + CoreUtility.GetAssetLibraryName() + "/" + response["TemplateFolderName"] + "/Content/language/" + language + ".js");
                    Log.Debug("LanguageTokens => " + langContent);

                    // Removes every semicolon and the "lang = " prefix so a JavaScript assignment
                    // parses as JSON; a semicolon inside token text is removed too.
                    dynamic languageObject = JsonConvert.DeserializeObject(langContent.Replace(";", "").Replace("lang = ", ""));
                    // Wraps the parsed tokens under an "en-us" property, for example
                    // {"en-us":{"save":"Save"}}.
                    response.Add("LanguageTokens", "{\"en-us\":" + JsonConvert.SerializeObject(languageObject) + "}");
                }
                catch (Exception e)
                {
                    // Any failure stores a JSON object with a null en-us value, so consumers
                    // always receive valid JSON under this key.
                    response.Add("LanguageTokens", "{\"en-us\": null }");
                    Log.Debug("LanguageTokens => " + e.Message);
                }
            }
            
            //taxonomytermset
            if (!response.ContainsKey("GlobalTermsets"))
            {
                try
                {
                    Log.Info("Getting GlobalTermsets");
                    // A failure is logged at debug level only and leaves GlobalTermsets out of the
                    // response.
                    var globalTermsets = new TermStoreService().GetGlobalTermSetList();
                    response.Add("GlobalTermsets", JsonConvert.SerializeObject(globalTermsets));
                    Log.Info("GlobalTermsets added");
                }
                catch (Exception e)
                {
                    Log.Debug("GlobalTermsets => " + e.Message);
                }
            }
            
            //appmanagerwidgets
            if (!response.ContainsKey("AppManagerWidgets"))
            {
                try
                {
                    Log.Info("Getting AppManagerWidgets");
                    // Widget names are lowercased before serialization; a null WidgetName throws,
                    // and the catch then omits the key.
                    var appManagerWidgets = GetAppManagerWidgets().Select(w => w.WidgetName.ToLower()).ToList();
                    response.Add("AppManagerWidgets", JsonConvert.SerializeObject(appManagerWidgets));
                    Log.Info("AppManagerWidgets added");
                }
                catch (Exception e)
                {
                    Log.Debug("AppManagerWidgets => " + e.Message);
                }
            }

            // The caller receives list values plus whichever computed entries succeeded; keys
            // whose step failed may be absent.
            return response;
        }
    }
}
