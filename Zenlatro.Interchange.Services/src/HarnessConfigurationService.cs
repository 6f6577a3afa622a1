/*
 * Implements IConfigurationService with a fixed configuration built from the first content app
 * type that ContentAppFactory.GetContentApps returns. Only Get, GetCurrentAppConfiguration and the
 * FeatureDefinitions property do any work. Every other method throws NotSupportedException, so
 * callers using this implementation through the interface must avoid them. Get rebuilds the
 * configuration on every call, and GetCurrentAppConfiguration takes the first content app from
 * that result.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Linq;

namespace Zenlatro.Interchange.Services
{
    public class HarnessConfigurationService : IConfigurationService
    {
        /// <summary>
        /// ServerContext is only stored here; no member of this class reads it.
        /// </summary>
        public HttpContext ServerContext { get; set; }

        public void AddInstruction(Instruction instruction)
        {
            // Adding instructions is not supported by this implementation. Every other write or
            // provisioning method below throws NotSupportedException in the same way.
            throw new NotSupportedException();
        }

        public string CreateRequiredLists(string module = null)
        {
            throw new NotSupportedException();
        }

        public List<string> ExistRequiredLists()
        {
            throw new NotSupportedException();
        }

        public ApplicationConfiguration Get(string siteId = "")
        {
            // A new configuration is built on each call, so changes a caller makes to the returned
            // object are not kept.
            var defaultConfig = new ApplicationConfiguration();
            var types = ContentAppFactory.GetContentApps();
            // With no content app types, the configuration is returned without a content entry,
            // and GetCurrentAppConfiguration then returns null.
            if (types.Count > 0)
            {
                // Only the first content app type is used; any further types are ignored.
                defaultConfig.SiteAddress = types[0].SharepointURL;
                defaultConfig.AdministratorGroup = types[0].AdminGroup;
                var listName = types[0].ListName;
                // The list id is stored in lower case. ToLower throws if ListId is null.
                var listId = types[0].ListId.ToLower();

                // The single app maps the list name to the description field and grants full
                // control to the type's admin group. For example, a first type with ListName
                // Documents gives the location /Documents/ and a description mapping named
                // Documents.
                List<AppConfiguration> contentApps = new List<AppConfiguration>
            {
                new AppConfiguration
                {
                    Name = "user generated",
                    Image = "/images/app-icons/ak-app-default.png",
                    Locations = new List<string> {"/" + listName + "/"},
                    Fields = new List<FieldMapping>
                    {
                        new FieldMapping
                        {
                            MappingType = Interchange.Core.Enums.FieldMappingType.Description,
                            Name = listName
                        }
                    },
                    Type = types[0].Name,
                    Id = listId,
                    Authorization = new List<Authorization>
                    {
                        new Authorization(Interchange.Core.Entities.Security.StandardPermission.FullControl,
                            defaultConfig.AdministratorGroup)
                    }
                }
            };

                // The app list is stored under the content key, which GetCurrentAppConfiguration
                // looks up.
                defaultConfig.Apps.Add("content", contentApps);
            }
            return defaultConfig;
        }

        public AppConfiguration GetAppConfiguration(string appName, string appid = null)
        {
            // Looking up an app by name or id is not supported; callers get the single content app
            // from GetCurrentAppConfiguration instead.
            throw new NotSupportedException();
        }

        public XElement GetControlAppNode(string id)
        {
            throw new NotSupportedException();
        }

        public string GetInstructionListName()
        {
            throw new NotSupportedException();
        }

        public string GetSystemEmail(string siteId)
        {
            throw new NotSupportedException();
        }

        public bool HasAppsCreated()
        {
            throw new NotSupportedException();
        }

        public void RemoveControlApp(string appName)
        {
            throw new NotSupportedException();
        }

        public void UpdateContentAppTypes(List<ContentAppTypeResponse> types)
        {
            throw new NotSupportedException();
        }

        public AppConfiguration GetCurrentAppConfiguration()
        {
            // This stays null when Get produced no content entry.
            AppConfiguration contentApp = null;
            
            var appConfig = Get();
            
            if (appConfig.Apps.ContainsKey("content"))  
            {
                if (appConfig.Apps.Count > 0)
                {
                    // Get always builds the content list with exactly one element, so index 0 is
                    // that app.
                    contentApp = appConfig.Apps["content"][0];
                }
            }
            return contentApp;
        }

        public List<string> CheckForUpdates()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, string> GetProperties(string siteId, List<string> propertyNames)
        {
            throw new NotSupportedException();
        }

        public string GetProperty(string siteId, string propertyName)
        {
            throw new NotSupportedException();
        }

        public void SetProperty(string siteId, string propertyName, string propertyValue)
        {
            throw new NotSupportedException();
        }

        public void SaveAppConfiguration(AppConfiguration config)
        {
            throw new NotSupportedException();
        }

        public void RemoveManagementAppData(string appInstanceId)
        {
            throw new NotSupportedException();
        }

        public void RefreshAppsCache()
        {
            throw new NotSupportedException();
        }

        public void SetTitle(string siteId, string title)
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, string> GetSiteSettings(string siteId)
        {
            throw new NotSupportedException();
        }

        public void SetSiteUrl(string siteId, string url)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each read returns a new FeatureDefinitions instance, while ValidateLicense and
        /// EnableFeatureKey throw.
        /// </summary>
        public FeatureDefinitions FeatureDefinitions => new FeatureDefinitions();

        public FeatureDefinitions ValidateLicense(string licenseKey)
        {
            throw new NotSupportedException();
        }

        public bool EnableFeatureKey(string key, string defaultLanguageId)
        {
            throw new NotSupportedException();
        }

        public bool IsLanguageEnabled()
        {
            throw new NotSupportedException();
        }

        public List<string> GetAuthorizedGroupsForReporting(string siteId = null)
        {
            throw new NotSupportedException();
        }

        public void AddLanguageManagerSettings(string siteId)
        {
            throw new NotSupportedException();
        }

        public bool ProvisionAllLanguages()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Central site resolution, DSS keys and site collection mode methods are all unsupported
        /// and throw.
        /// </summary>
        public string ResolveCentralSiteUrl(string defaultUrl)
        {
            throw new NotSupportedException();
        }

        public string ResolveCentralSiteId(string defaultId)
        {
            throw new NotSupportedException();
        }

        public void AddDssKey(string siteId, string key, string value)
        {
            throw new NotSupportedException();
        }

        public bool SetCentralSiteUrlData(Dictionary<string, string> centralSiteData, string pipedSiteIdWebId)
        {
            throw new NotSupportedException();
        }

        public string GetCentralSiteUrlData(string key, string pipedSiteIdWebId)
        {
            throw new NotSupportedException();
        }

        public void RefreshSiteCollectionMode()
        {
            throw new NotSupportedException();
        }

        public string TryGetRootWebIdForSite(string siteUrl)
        {
            throw new NotSupportedException();
        }

        public bool ValidateAndSaveCentralSiteUrl(string centralSiteCollectionUrl)
        {
            throw new NotSupportedException();
        }

        public bool ApplyCentralDssSettingsToDelivery(string centralSiteCollectionUrl)
        {
            throw new NotSupportedException();
        }

        public string GetDssKey(string siteId, string key)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reference lists, themes, user preferences, dashboard widgets and language-neutral lists
        /// are not available from this implementation, and each of these methods throws.
        /// </summary>
        public List<string> GetReferenceLists(string listName, string fieldName)
        {
            throw new NotSupportedException();
        }

        public AppManagerThemes GetAppManagerThemes()
        {
            throw new NotSupportedException();
        }
        public UserPreferenceSettings GetUserPreferencesData()
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, string> GetUserPreferencesByName(string name)
        {
            throw new NotSupportedException();
        }

        public Dictionary<string, string> GetUserPrefDateTimeFormatByKey(string name, string key)
        {
            throw new NotSupportedException();
        }

        public List<DashboardSettings> GetDashboardWidgetData()
        {
            throw new NotSupportedException();
        }

        public List<string> GetLanguageNeutralLists()
        {
            throw new NotSupportedException();
        }
    }
}
