using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// Contract for widget and page caching, imports, layouts, validation, email, checkout and
    /// licensing.
    /// </summary>
    public interface IConnectorService : IBaseService
    {
        /// <summary>
        /// Gets the Digicards Configuration from Xhub
        /// </summary>
        /// <returns></returns>
        Dictionary<string, string> GetDigispaceConfiguration();

        /// <summary>
        /// General configuration as key/value pairs, apart from the Digispace configuration.
        /// </summary>
        Dictionary<string, string> GetConfiguration();

        /// <summary>
        /// Update the configuration from Xhub
        /// </summary>
        void UpdateDigispaceConfiguration(KeyValuePair<string, string> configurationItem);

        /// <summary>
        /// Returns application configuration settings for the current context
        /// </summary>
        /// <returns></returns>
        ApplicationConfiguration GetApps(string siteId);

        /// <summary>
        /// Views defined for the named widget.
        /// </summary>
        List<WidgetViews> GetViewsForWidget(string widgetName);

        /// <summary>
        /// Widgets listed in the app manager.
        /// </summary>
        List<Widget> GetAppManagerWidgets();

        /// <summary>
        /// With no instance id the cache load is not limited to one instance. The flag asks for a
        /// query that ignores language.
        /// </summary>
        void CacheWidgetInstances(string widgetInstanceId = null, bool languageNeutralQuery = false, string siteUrl = null, string siteId = null);

        /// <summary>
        /// Caches a single widget instance as a model, using the given widget properties.
        /// </summary>
        void CacheWidgetInstancesAsModel(string widgetInstanceId, string siteUrl, string widgetProps, string siteId);

        /// <summary>
        /// Caches a widget instance that sits on a page, including its virtual instance id.
        /// </summary>
        void CachePageWidgetInstancesAsModel(string pageId, string widgetInstanceId, string virtualWidgetInstanceId, string siteUrl, string widgetProps);

        /// <summary>
        /// Caches the given page object under uniqueId. The page-version methods below work on
        /// entries stored by uniqueId.
        /// </summary>
        void CachePageObjects(PageWidgetMap pageObject, string uniqueId);

        /// <summary>
        /// Caches the page objects of the site at the given URL.
        /// </summary>
        void CachePageObjectsByUrl(string siteUrl);

        /// <summary>
        /// Loads and caches page objects, optionally limited to one page id or page type, and
        /// returns whether this succeeded.
        /// </summary>
        bool CachePageObjects(string uniqueId, string pageId = null, string pageType = null);

        /// <summary>
        /// Caches one widget of a page under uniqueId.
        /// </summary>
        void CachePageWidgetInstance(PageWidgetMap pageWidget, string uniqueId);

        /// <summary>
        /// Inserts the page version into the cache under uniqueId, replacing any version already
        /// there; returns whether this succeeded.
        /// </summary>
        bool AddOrReplacePageVersionInCache(PageVersion pageVersion, string uniqueId);

        /// <summary>
        /// Updates only the properties of a cached page version.
        /// </summary>
        bool UpdatePageVersionPropertiesInCache(PageVersion pageVersion, string uniqueId);

        /// <summary>
        /// Replaces the widget list of a cached page version.
        /// </summary>
        bool UpdatePageVersionWidgetsInCache(string pageVersionId, List<PageWidgetItem> pageVersionWidgets, string uniqueId);

        /// <summary>
        /// Removes a page version from the cache; returns whether this succeeded.
        /// </summary>
        bool RemovePageVersionFromCache(string pageVersionId, string uniqueId);

        /// <summary>
        /// Updates the properties of a cached page.
        /// </summary>
        bool UpdatePagePropertiesInCache(string pageId, Dictionary<string, string> pageProperties, string uniqueId);

        /// <summary>
        /// Reads widget instances from the cache, optionally limited to one page and one user
        /// persona.
        /// </summary>
        List<WidgetInstance> GetWidgetInstancesFromCache(string uniqueId, string pageDeliveryUniqueId, string pageId = null, string userPersona = null);

        /// <summary>
        /// Widget definitions cached under uniqueId.
        /// </summary>
        List<WidgetDefinition> GetWidgetDefinitionsFromCache(string uniqueId);

        /// <summary>
        /// Configuration cached under uniqueId.
        /// </summary>
        List<DigiConfig> GetConfigurationFromCache(string uniqueId);

        /// <summary>
        /// Applies the given key/value updates to the cached Digispace configuration.
        /// </summary>
        void UpdateDigispaceConfigurationCache(Dictionary<string, string> configurationUpdates, string uniqueId);

        /// <summary>
        /// Dashboard widgets cached under uniqueId.
        /// </summary>
        List<WidgetInstance> GetDashboardWidgetsFromCache(string uniqueId);

        /// <summary>
        /// Caches Widget definition(s) based on name
        /// </summary>
        /// <param name="widgetName">Name of the widget to cache</param>
        void CacheWidgetDefinitions(string widgetName = null);

        /// <summary>
        /// Fills the dashboard widget cache.
        /// </summary>
        void CacheDashboardWidgets();
        /// <summary>
        /// Fills the Digispace configuration cache.
        /// </summary>
        void CacheDigispaceConfiguration();
        /// <summary>
        /// Returns the script for the named widgets as one string.
        /// </summary>
        string GetWidgetsJS(List<string> widgetNames, string uniqueId);

        /// <summary>
        /// Imports widgets from the zip archive described in the request.
        /// </summary>
        WidgetImportResponse ImportFromZip(WidgetImportRequest request);

        /// <summary>
        /// Imports into the site with the given id. updateWidgetCache is true by default, so the
        /// cache is refreshed unless the caller sets it to false.
        /// </summary>
        WidgetImportResponse Import(string currentSiteId, ExportResponse request, bool languageNeutralQuery = false, bool updateWidgetCache = true);
        /// <summary>
        /// Same import, with the target taken from the install details instead of a site id.
        /// </summary>
        WidgetImportResponse Import(WidgetInstallDetails installDetails, ExportResponse request, bool languageNeutralQuery = false, bool updateWidgetCache = true);

        /// <summary>
        /// Gets Reusable Content Item which has fallback to English as a default language
        /// </summary>
        /// <param name="languageId">LanguageId of the content item to be retrieved</param>
        /// <returns>Dictionary of ReusableContente items filtered based on siteTarget and PagesTarget properties</returns>
        Dictionary<string, string> GetReusableContent(string languageId);

        /// <summary>
        /// Saves the image data as the site logo under the file name and returns a string result.
        /// </summary>
        string SaveSiteLogo(string imageData, string fileName);

        /// <summary>
        /// The flag tells whether the page was found, and the map holds the page's widgets.
        /// </summary>
        Tuple<bool, PageWidgetMap> GetPageWidgets(string pageId, string uniqueId);

        /// <summary>
        /// Page objects from the cache, filtered by the user's personas.
        /// </summary>
        List<PageWidgetMap> GetPageObjectsFromCache(string uniqueId, string userPersonas);

        /// <summary>
        /// Adds a dynamic page and returns a string result.
        /// </summary>
        string AddDynamicPage(PageObject page, string uniqueId);

        /// <summary>
        /// Updates a page object and returns whether this succeeded.
        /// </summary>
        bool UpdatePageObject(PageObject page);

        /// <summary>
        /// Saves a new layout and returns a string result.
        /// </summary>
        string SaveNewLayout(SavedLayout page);

        /// <summary>
        /// With no layout name, all saved layouts are returned.
        /// </summary>
        List<SavedLayout> GetSavedLayouts(string layoutName = null);

        /// <summary>
        /// Container layouts available for pages.
        /// </summary>
        List<ContainerLayout> GetContainerLayouts();

        /// <summary>
        /// Page layouts available for pages.
        /// </summary>
        List<PageLayout> GetPageLayouts();

        /// <summary>
        /// When useRootWeb is set, page types are read from the root web.
        /// </summary>
        List<PageTypeObject> GetPageTypes(bool useRootWeb);

        /// <summary>
        /// Caches the persona configuration passed as one string.
        /// </summary>
        void CachePersonasConfiguration(string allPersona);

        /// <summary>
        /// Adds the given lists to the cache as persona-enabled.
        /// </summary>
        void AddPersonaEnabledListsToCache(List<string> addPersonaEnabledList);

        /// <summary>
        /// App icons keyed by name.
        /// </summary>
        Dictionary<string, string> GetAppIcons();

        /// <summary>
        /// Widget icons keyed by name.
        /// </summary>
        Dictionary<string, string> GetWidgetIcons();

        /// <summary>
        /// Creates a folder under the given path and returns a string result.
        /// </summary>
        string CreateFolder(string filePath, string folderName);

        /// <summary>
        /// Sets or clears a like on a list item, depending on the like flag.
        /// </summary>
        void SetLike(string listName, int itemId, bool like);

        /// <summary>
        /// Each Validate method checks one part of the system and returns the result as
        /// ValidateSettings.
        /// </summary>
        ValidateSettings ValidateAzureConnectionString();
        ValidateSettings ValidateCacheWidgetDefinitions(string siteUrl = null);
        ValidateSettings ValidateDigispaceConfiguration();
        ValidateSettings ValidatePageCache(string siteUrl = null);
        /// <summary>
        /// Needs the people query instance that is to be checked.
        /// </summary>
        ValidateSettings ValidateAzureSearchSetting(IPeopleQuery peopleQueryInstance);
        ValidateSettings ValidateOAuthToken();
        ValidateSettings ValidateContentDistributionSetting();
        ValidateSettings ValidatePeopleSync(IPeopleQuery peopleQueryInstance);
        /// <summary>
        /// Needs the form service instance that is to be checked.
        /// </summary>
        ValidateSettings ValidateFormProcessing(IFormService formServiceInstance);

        /// <summary>
        /// Checks whether a file exists at the relative URL.
        /// </summary>
        bool FileExist(string relativeURL);

        /// <summary>
        /// Share the page by using email
        /// </summary>
        /// <param name="emailProperties">email properties</param>
        /// <returns>true or false based on email success</returns>
        bool SendEmail(Zenlatro.Common.Entities.EmailProps emailProperties);

        /// <summary>
        /// Share the page by using email
        /// </summary>
        /// <param name="request">email properties</param>
        /// <returns>true or false based on email success</returns>
        bool ShareObject(Zenlatro.Common.Entities.ShareObjectRequest request);

        /// <summary>
        /// Checks if a folder exists
        /// </summary>
        /// <param name="relativeURL">the folder url to check</param>
        /// <returns>true or false</returns>
        bool FolderExist(string relativeURL);

        /// <summary>
        /// Checks if a given Layout exists
        /// </summary>
        /// <param name="layoutId">the layout id to check</param>
        /// <returns>true or false</returns>
        bool ValidatePageLayout(string layoutId);

        /// <summary>
        /// Checkout the document using the AKTwoWayQueryService service.
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="itemId"></param>
        /// <returns>boolean value indicating the item has been checked out</returns>
        bool Checkout(System.Guid listId, int itemId);

        /// <summary>
        /// Get checkout status for a given item
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="itemId"></param>
        /// <returns>boolean value indicating whether item has been checked out - true or false</returns>
        bool CheckoutStatus(System.Guid listId, int itemId);

        /// <summary>
        /// Follows the given object
        /// </summary>
        /// <param name="request">follow object request properties</param>
        /// <returns></returns>
        string FollowObject(Zenlatro.Common.Entities.FollowObjectRequest request);

        /// <summary>
        /// Adds a Configuration to the system
        /// </summary>
        /// <param name="config"></param>
        /// <param name="siteUrl"></param>
        /// <returns></returns>
        bool AddOrEditConfiguration(DigiConfig config, string siteUrl);

        /// <summary>
        /// Registers a widget into AppCatalog
        /// </summary>
        /// <param name="widget"></param>
        /// <returns></returns>
        bool RegisterWidgetDependenciesToCentralRepository(WidgetExportResponse widget);

        /// <summary>
        /// Sets up list and content types for a widget
        /// </summary>
        /// <param name="widgetName"></param>
        /// <returns></returns>
        bool SetupContentTypeForWidget(string widgetName);
        /// <summary>
        /// Current license status.
        /// </summary>
        LicenseStatus GetLicensingInformation();
    }
}
