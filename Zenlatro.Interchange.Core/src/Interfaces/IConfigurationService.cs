using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Entities.Instructions;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// Contract for site configuration, including lists, properties, licensing, central site data
    /// and languages.
    /// </summary>
    public interface IConfigurationService
    {
        /// <summary>
        /// Features that the current configuration makes available.
        /// </summary>
        FeatureDefinitions FeatureDefinitions { get; }

        /// <summary>
        /// An empty siteId is the default argument and marks a call made without an explicit site.
        /// </summary>
        ApplicationConfiguration Get(string siteId = "");

        /// <summary>
        /// Determines if all configuration lists exist
        /// </summary>
        /// <returns></returns>
        List<string> ExistRequiredLists();

        /// <summary>
        /// Create Configuration Lists
        /// </summary>
        string CreateRequiredLists(string module = null);

        /// <summary>
        /// Gets the settings for the specified app
        /// </summary>
        /// <param name="appName">App Name</param>
        /// <returns></returns>
        AppConfiguration GetAppConfiguration(string appName, string appid = null);

        /// <summary>
        /// Returns the configuration of the app in the current context.
        /// </summary>
        AppConfiguration GetCurrentAppConfiguration();

        /// <summary>
        /// Determines if there are apps defined in the system configuration
        /// </summary>
        bool HasAppsCreated();

        /// <summary>
        /// Removes the Control app from XHub using specified name
        /// </summary>
        /// <param name="appName"></param>
        void RemoveControlApp(string appName);

        /// <summary>
        /// Adds an Instruction
        /// </summary>
        /// <param name="instruction">Instruction information and File Contents</param>
        void AddInstruction(Instruction instruction);

        /// <summary>
        /// Adds the Apps in the ContentApps_SC list for use in the system
        /// </summary>
        /// <param name="types">List of ContentApps_SC to add</param>
        void UpdateContentAppTypes(List<ContentAppTypeResponse> types);

        /// <summary>
        /// Gets the name of the Instruction List
        /// </summary>
        /// <returns>Instruction List Name</returns>
        string GetInstructionListName();

        /// <summary>
        /// Gets the email configured for the system
        /// </summary>
        /// <returns>System Email Address</returns>
        string GetSystemEmail(string siteId);

        /// <summary>
        /// Gets the control app node for specified AppId
        /// </summary>
        /// <param name="id">MosaicId</param>
        /// <returns>Item</returns>
        XElement GetControlAppNode(string id);

        /// <summary>
        /// Checks for any Zenlatro lists on the site
        /// </summary>
        ///<returns>list of lists</returns>
        List<string> CheckForUpdates();

        /// <summary>
        /// Reads several properties of a site at once and returns them keyed by name.
        /// </summary>
        Dictionary<string, string> GetProperties(string siteId, List<string> propertyNames);
        /// <summary>
        /// Reads a single property of a site.
        /// </summary>
        string GetProperty(string siteId, string propertyName);
        /// <summary>
        /// Writes a single property of a site.
        /// </summary>
        void SetProperty(string siteId, string propertyName, string propertyValue);

        /// <summary>
        /// Save the degine instance into configuration XML file
        /// </summary>
        /// <param name="config"></param>
        void SaveAppConfiguration(AppConfiguration config);

        /// <summary>
        /// Removes the application configurations data in web resource file
        /// </summary>
        /// <param name="appInstanceId"></param>
        void RemoveManagementAppData(string appInstanceId);

        /// <summary>
        /// Refreshes Apps the in the Apps_SC list
        /// </summary>
        void RefreshAppsCache();

        /// <summary>
        /// Sets the site name
        /// </summary>
        /// <param name="title"></param>
        void SetTitle(string siteId, string title);

        /// <summary>
        /// Sets the site url
        /// </summary>
        /// <param name="url"></param>
        void SetSiteUrl(string siteId, string url);

        /// <summary>
        /// Gets SiteSettings_SC from hub site
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        Dictionary<string, string> GetSiteSettings(string siteId);
        /// <summary>
        /// Checks the license key and returns the features it unlocks. This does not save the key;
        /// EnableFeatureKey does.
        /// </summary>
        FeatureDefinitions ValidateLicense(string licenseKey);

        /// <summary>
        /// Saves the license key for unlocking features in the system
        /// </summary>
        /// <param name="key"></param>
        bool EnableFeatureKey(string key, string defaultLanguageId);

        /// <summary>
        /// Checks repository for a list entry in the Languages_SC named Language_SC
        /// </summary>
        /// <returns></returns>
        bool IsLanguageEnabled();

        /// <summary>
        /// Gets authorized Groups from Settings_SC list in hub
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        List<string> GetAuthorizedGroupsForReporting(string siteId = null);

        /// <summary>
        /// Adds the language manager settings to the given site.
        /// </summary>
        void AddLanguageManagerSettings(string siteId);

        /// <summary>
        /// Adds languages that dont exist 
        /// </summary>
        /// <returns></returns>
        bool ProvisionAllLanguages();
        /// <summary>
        /// If Central is not already configured then sets hub related information from default URL and ID
        /// </summary>
        /// <param name="defaultUrl"></param>
        /// <returns></returns>
        string ResolveCentralSiteUrl(string defaultUrl);

        /// <summary>
        /// Resolves the central site id, with the default id to use when none is configured.
        /// </summary>
        string ResolveCentralSiteId(string defaultId);
        /// <summary>
        /// Stores a key/value pair for the site; GetDssKey reads it back.
        /// </summary>
        void AddDssKey(string siteId, string key, string value);
        /// <summary>
        /// Saves central site data for a site given as siteId and webId joined by a pipe, and
        /// returns whether the save succeeded.
        /// </summary>
        bool SetCentralSiteUrlData(Dictionary<string, string> centralSiteData, string pipedSiteIdWebId);
        /// <summary>
        /// Reads one value of central site data for the piped siteId and webId pair.
        /// </summary>
        string GetCentralSiteUrlData(string key, string pipedSiteIdWebId);
        /// <summary>
        /// Reloads the site collection mode.
        /// </summary>
        void RefreshSiteCollectionMode();
        /// <summary>
        /// Returns the root web id of the site. The Try prefix suggests a failed lookup returns a
        /// value rather than throwing.
        /// </summary>
        string TryGetRootWebIdForSite(string siteUrl);
        /// <summary>
        /// Checks the central site collection URL and saves it, returning whether this succeeded.
        /// </summary>
        bool ValidateAndSaveCentralSiteUrl(string centralSiteCollectionUrl);

        /// <summary>
        /// Copies the central site's settings to the delivery side and returns whether this
        /// succeeded.
        /// </summary>
        bool ApplyCentralDssSettingsToDelivery(string centralSiteCollectionUrl);
        /// <summary>
        /// Reads a value stored with AddDssKey.
        /// </summary>
        string GetDssKey(string siteId, string key);
        /// <summary>
        /// Names of lists whose content is not split by language.
        /// </summary>
        List<string> GetLanguageNeutralLists();
        /// <summary>
        /// Names of lists that reference the given list through the given field.
        /// </summary>
        List<string> GetReferenceLists(string listName, string fieldName);
        /// <summary>
        /// Themes available in the app manager.
        /// </summary>
        AppManagerThemes GetAppManagerThemes();

        /// <summary>
        /// Gets User's Date and Time Formatting Preferences from Settings_SC list in current site
        /// </summary>
        /// <returns></returns>
        UserPreferenceSettings GetUserPreferencesData();
        /// <summary>
        /// User preferences stored under the given name, as key/value pairs.
        /// </summary>
        Dictionary<string, string> GetUserPreferencesByName(string name);
        /// <summary>
        /// Date and time format preferences for the given name and key.
        /// </summary>
        Dictionary<string, string> GetUserPrefDateTimeFormatByKey(string name, string key);
        /// <summary>
        /// Settings for the dashboard widgets.
        /// </summary>
        List<Common.Entities.DashboardSettings> GetDashboardWidgetData();
    }
}
