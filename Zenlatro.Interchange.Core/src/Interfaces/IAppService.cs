using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// Contract for looking up apps and their configurations, fields, languages and previews.
    /// Several methods apply a security filter by default and an admin access filter only on
    /// request.
    /// </summary>
    public interface IAppService : IBaseService
    {
        /// <summary>
        /// Get <see cref="App"/> entity from list item id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        App GetItemFromListId(string id);
        /// <summary>
        /// Get <see cref="App"/> entity from Content type Id of the given list
        /// </summary>
        /// <param name="id"></param>
        /// <param name="applySecurityFilter"></param>
        /// <param name="applyAdminAccessFilter"></param>
        /// <returns></returns>
        App GetItemFromAppId(string id, bool applySecurityFilter = true, bool applyAdminAccessFilter = false);
        /// <summary>
        /// Returns App entity defined in given AppId and AppInstanceId
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="appInstanceId"></param>
        /// <returns></returns>
        App GetItem(string appId, string appInstanceId);
        /// <summary>
        /// Get the App configuration for an App
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        AppConfiguration GetItemConfiguration(App app);
        /// <summary>
        /// Get App configuration form virtual page locations
        /// </summary>
        /// <param name="location"></param>
        /// <returns></returns>
        AppConfiguration GetItemConfigurationByLocation(string location, string appId = null);
        /// <summary>
        /// Returns a list of App entity with apply criteria filter query and admin user access
        /// </summary>
        /// <param name="criteria"></param>
        /// <param name="applySecurityFilter"></param>
        /// <param name="applyAdminAccessFilter"></param>
        /// <returns></returns>
        Task<List<App>> GetList(Criteria criteria, bool applySecurityFilter = true, bool applyAdminAccessFilter = false);
        /// <summary>
        /// Returns a list of App entity with apply criteria filter for given user
        /// </summary>
        /// <param name="criteria"></param>
        /// <param name="userEmail"></param>
        /// <returns></returns>
        Task<List<App>> GetListForUser(Criteria criteria, string userEmail);

        /// <summary>
        /// Retrieves application configurations based on the specified type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        List<AppConfiguration> GetList(string type);

        /// <summary>
        /// Used to save the position of apps in the mosaic system for the current user
        /// </summary>
        /// <param name="idList"></param>
        void SavePositions(List<string> idList);

        /// <summary>
        /// Used to save the position of apps in the mosaic system for a user
        /// </summary>
        /// <param name="idList"></param>
        void SavePositions(string userId, List<string> idList);

        /// <summary>
        /// Returns true or false for state of ContentApproval in given app item
        /// </summary>
        /// <param name="app"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        bool ContentApprovalRequired(App app, string itemId = "");

        /// <summary>
        /// Get display/preview URLs for a given app or app configuration
        /// </summary>
        /// <param name="item"></param>
        /// <param name="app"></param>
        /// <returns>Dictionary object with Preview Name, Preview Url</returns>
        Dictionary<string, string> GetItemPreviews(Item item, App app);
        /// <summary>
        /// Overload of GetItemPreviews that takes the app configuration directly, for callers that
        /// hold a configuration rather than an App.
        /// </summary>
        Dictionary<string, string> GetItemPreviews(Item item, AppConfiguration appConfig);

        /// <summary>
        /// Get fields for a given app
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        TemplateItem GetFields(App app);

        /// <summary>
        /// Gets fields for a given app
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        TemplateItem GetContentFields(App app);

        /// <summary>
        /// Counterpart to GetContentFields that returns the metadata fields of the app as a
        /// TemplateItem.
        /// </summary>
        TemplateItem GetMetadataFields(App app);

        /// <summary>
        /// Orders the fields for an app
        /// </summary>
        /// <param name="appName">Name of the app to order by</param>
        /// <param name="originalFields">Field objects to order</param>
        /// <returns>Ordered fields</returns>
        List<TemplateField> ReorderFields(string appName, List<TemplateField> originalFields);

        /// <summary>
        /// Orders the fields for an app
        /// </summary>
        /// <param name="appName">Name of the app to order by</param>
        /// <param name="originalFields">Item Field objects to order</param>
        /// <returns>Ordered item fields</returns>
        List<ItemField> ReorderFields(string appName, List<ItemField> originalFields);

        /// <summary>
        /// Gets the list of users for the app
        /// </summary>
        /// <param name="app">App containing list users</param>
        /// <returns>List of MappingUsers</returns>
        List<MappingUser> GetUsersForApp(App app);

        /// <summary>
        /// Determines if a feature, using it's property, is enabled for the current app
        /// </summary>
        /// <param name="feature">Feature Property</param>
        /// <param name="app"></param>
        /// <returns></returns>
        bool IsFeatureEnabledForApp(string feature, App app);

        /// <summary>
        /// Retrieves Management Apps configured in the system
        /// </summary>
        /// <returns>List of management app objects</returns>
        List<App> GetConfiguredManagementAppsAll(string siteId = "");

        /// <summary>
        /// Retrieves specified Management App configured in the system
        /// </summary>
        /// <returns>List of management app objects</returns>
        List<App> GetConfiguredManagementAppsByName(string appName);

        /// <summary>
        /// Retrieves specified Management App configured in the system
        /// </summary>
        /// <returns>List of management app objects</returns>
        List<App> GetConfiguredManagementAppsByType(string appType);

        /// <summary>
        /// Retrieves specified Management App configured in the system
        /// </summary>
        /// <param name="appInstanceId"></param>
        /// <returns>App object</returns>
        App GetConfiguredManagementAppByInstanceId(string appInstanceId);

        /// <summary>
        /// Caches the Management Apps configured in the system
        /// </summary>
        void CacheAllManagementApps(string siteId = "");

        /// <summary>
        /// Caches the specified Management Apps configured in the system for the current context
        /// </summary>
        /// <param name="appType"></param>
        /// <param name="siteId"></param>
        void LoadAppsInContext(string appType, string siteId = "");

        /// <summary>
        /// Clears cached Apps from the current context
        /// </summary>
        /// <param name="appType"></param>
        void UnloadAppsFromContext(string appType);

        /// <summary>
        /// Retrieves Management Apps configured in the system
        /// </summary>
        /// <returns>List of management app objects</returns>
        List<AppConfiguration> GetManagementAppConfigurations(string siteId = "");

        /// <summary>
        /// Adds one app configuration to the set of management app configurations, despite the
        /// plural name.
        /// </summary>
        void AddAppConfigurations(AppConfiguration apps);
        /// <summary>
        /// Removes an app configuration by its id string.
        /// </summary>
        void RemoveAppConfiguration(string id);

        /// <summary>
        /// Gets list of all Active languages in the ZenlatroLanguages_SC List
        /// </summary>
        /// <returns></returns>
        List<Language> GetActiveLanguages();

        /// <summary>
        /// Gets list of all Languages in the ZenlatroLanguages_SC List
        /// </summary>
        /// <returns></returns>
        List<Language> GetAllLanguages();

        /// <summary>
        /// Returns the language marked as default, which callers can use when no language id is
        /// given.
        /// </summary>
        Language GetDefaultLanguage();
        /// <summary>
        /// A languageId of 0 is the default argument and marks the call as made without an explicit
        /// language.
        /// </summary>
        Language GetLanguage(int languageId = 0);

        /// <summary>
        /// Get list metadata for a given app
        /// </summary>
        /// <param name="listName">name of list</param>
        /// <param name="siteId">If null uses current site</param>
        /// <returns></returns>
        TemplateItem GetFieldsForList(string listName, string siteId);
        /// <summary>
        /// Async check of whether the current user may open the app with the given id.
        /// </summary>
        Task<bool> IsUserAuthorizedForApp(string appId);

        /// <summary>
        /// Get all preview URL tokens used in a given list of app previews
        /// </summary>
        /// <param name="previews">List of previews with url</param>
        /// <returns>List of matching previewUrl tokens</returns>
        List<string> GetPreviewUrlTokenList(List<Preview> previews);
    }
}
