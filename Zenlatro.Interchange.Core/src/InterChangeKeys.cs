/*
 * Holds the application's cache-key templates, configuration list names and form field names as
 * static strings, and builds concrete cache keys from them. Most keys start with Prefix and are
 * made of colon-separated parts. The builders add the current site/web id from CoreUtility, the
 * language id from Cookie, a hash of an object, or caller values, and fill the {n} templates with
 * string.Format. Several builders read that ambient site and language state, so the same arguments
 * can give different keys in different contexts. Two members do not build keys: one returns the
 * persona count limit and one compares a tracker key with the tenant configuration.
 */
using Zenlatro.Common;
using static Zenlatro.Common.AppManager;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;

namespace Zenlatro.Interchange.Core
{
    /* [Overview]
     * Purpose: Class to handle caching keys in various scenarios that require consumption and/or generation of caching keys throughout the system.
     */
    public class InterChangeKeys : AppSettings
    {
        // Caching Keys
        private const string DigiWorkplaceConfigConnectorCacheKey = "zenlatro:DigiWorkplace:Configuration:Connector";
        /// <summary>
        /// These private bases are reached only through the matching Get...CacheKey(uniqueId)
        /// builders below, which append ":" and the lowercased id.
        /// </summary>
        private const string WidgetInstancesCacheKey = "zenlatro:WidgetInstances";
        private const string WidgetTypesCacheKey = "zenlatro:WidgetTypes";
        private const string DashboardWidgetsCacheKey = "zenlatro:DashboardWidgets";
        private const string PageObjectsCacheKey = "zenlatro:PageObjects";
        /// <summary>
        /// GetDecryptedFileKey appends the path unchanged, so two spellings of one path that differ
        /// only in case give two separate entries.
        /// </summary>
        private const string GetDecryptedFileContentKey = "zenlatro:decrypt";

        // Generic Cache Key
        public static readonly string Prefix = "zenlatro:";
        /// <summary>
        /// GetContentVariationKey writes this same text literally ("zenlatro:language:" plus
        /// "Variation:"), so changing this value does not move those keys.
        /// </summary>
        public static readonly string LanguagePrefix = "zenlatro:language:";
        public static readonly string InternalFieldPrefix = "Zenlatro."; //leaving the . at the end so that compiler wont remove the trailing . in .Net
        /// <summary>
        /// Static initializers run in source order, so these Prefix-based fields must stay below
        /// Prefix; placed above it they would read null and become just "SiteCollectionId" and so
        /// on.
        /// </summary>
        public static readonly string SiteCollectionId = Prefix + "SiteCollectionId";
        public static readonly string SubSiteId = Prefix + "SubSiteId";
        public static readonly string ClientConnectionType = Prefix + "ClientConnectionType";
        public static readonly string IsFirstLogin = Prefix + "IsFirstLogin";
        public static readonly string CachedCookieContainer = Prefix + "CachedCookieContainer";

        public static readonly string AppManagerTheme = Prefix + "AppManagerTheme";
        public static readonly string AppManagerDashboardManager = Prefix + "AppManagerDashboardManager";

        public static readonly string CurrentUser = Prefix + "CurrentUser";
        public static readonly string CurrentUserObjectId = Prefix + "CurrentUserObjectId";
        public static readonly string CurrentUserTimeZone = Prefix + "CurrentUserTimeZone";
        public static readonly string SkipUserTimeZone = Prefix + "SkipUserTimeZone";
        public static readonly string AppConfigCacheKey = Prefix + "dssconfig";
        public static readonly string WidgetJsCacheKey = Prefix + "widgetjs";
        public static readonly string PersonaUserCacheKey = Prefix + "persona";
        public static readonly string GetFieldsTemplateItem = Prefix + "templateitem:";
        public static readonly string DirectoryConfigCacheKey = Prefix + "Directory:Configuration";
        public static readonly string DigiWorkplaceCacheKey = Prefix + "DigiWorkplace:Configuration";
        /// <summary>
        /// Filled by GetFormGuidCacheKey; for example, form "Leave" on site "s1" gives
        /// "zenlatro:FormGuids:Leave:s1".
        /// </summary>
        public static readonly string FormGuidCacheKey = Prefix + "FormGuids:{0}:{1}"; /* {0}=FormName?{1}=siteId */
        public static readonly string FormItemsCacheKey = Prefix + "FormItems:{0}:{1}:{2}"; /* {0}=cacheName?{1}=formItemFieldName?{2}=siteId  */
        /// <summary>
        /// The site id comes first here, while GetFormItemCountCacheKey takes the form name first
        /// and swaps the two into place.
        /// </summary>
        public static readonly string FormItemCountCacheKey = Prefix + "FormItemCount:{0}:{1}"; /* {0}=siteId?{1}=Formname */
        /// <summary>
        /// The single placeholder takes the whole tail, so these keys have no namespace segment
        /// after "zenlatro:"; GetEmailNameCacheKey puts an MD5 hash there.
        /// </summary>
        public static readonly string EmailNameCacheKey = Prefix + "{0}";
        /// <summary>
        /// This key has no placeholder, so formatting it with no arguments returns it unchanged.
        /// </summary>
        public static readonly string BackgroundPasswordCacheKey = Prefix + "BackgroundPassword";
        public static readonly string AkTokenCacheKey = Prefix + "GraphToken:{0}:{1}";
        /// <summary>
        /// This key does not start with Prefix, so it sits outside the "zenlatro:" key space.
        /// </summary>
        public static readonly string AllManagementAppsCacheKey = "managementapps:all:{0}";
        public static readonly string DssSettingsCacheKey = Prefix + "dsssettings";
        public static readonly string AppConfigurationPerAppCacheKey = Prefix + "appconfig:{0}";
        public static readonly string ReferenceListIdToFormTitleCacheKey = Prefix + "ReferenceListIdToFormTitle";
        public static readonly string IdsNew = Prefix + "Ids:New";
        public static readonly string AddedControls = Prefix + "AddedControls";
        public static readonly string AuthHighTrustLoggedIn = Prefix + "AuthHighTrustLoggedIn";
        public static readonly string AuthCachedCookieContainer = Prefix + "AuthCachedCookieContainer";
        public static readonly string AuthCookieExpires = Prefix + "expires";
        public static readonly string InterchangeUrl = Prefix + "InterchangeUrl";
        public static readonly string BackgroundSharePointUrl = Prefix + "BackgroundSharePointUrl";
        public static readonly string ViewManagerCacheKey = Prefix + "ViewManagerCacheKey";
        public static readonly string UserKey = Prefix + "User:{0}";

        // Config list names more Inconsistency - SOME config lists start with prefix "Zenlatro", others just have '_AK' in the end.
        // Internal Cobfig Lists - these should not be used by the end user(oer Admin as content by our app managers or any other app or tool etc.
        public static readonly string DirectoryConfigurationList = "DirectoryIDS_AK";
        public static readonly string AppsList = "Apps_AK";
        public static readonly string DashboardWidgetsList = "DashboardWidgets_AK";
        public static readonly string DashboardAppManagerList = "DashboardAppManager_AK";
        public static readonly string WidgetsList = "Widgets_AK";
        public static readonly string StreamCardsList = "StreamCards_AK";
        public static readonly string PageLayoutsList = "PageLayouts_AK";
        public static readonly string ContainerLayoutsList = "ContainerLayouts_AK";
        public static readonly string PageTypesList = "PageTypes_AK";
        public static readonly string PageUrlsList = "PageUrls_AK";
        public static readonly string WidgetPropertiesList = "WidgetProperties_AK";
        public static readonly string PageDataList = "PageData_AK";
        public static readonly string DigispaceConfigurationList = "DigispaceConfigurationIDS_AK";
        public static readonly string TaxonomyPageRoutesList = "TaxonomyPageRoutes_AK";
        public static readonly string IdsFormSubmissionslist = "FormSubmissions_AK";
        public static readonly string IdsReferencelist = "ReferenceList";
        public static readonly string IdsFormlist = "Forms_AK";
        public static readonly string RailAKlist = "Rail_AK";
        public static readonly string IdsCommentslist = "Comments_AK";
        public static readonly string WidgetViewsList = "WidgetViews_AK";
        public static readonly string PageWidgetsList = "PageWidgets_AK";
        public static readonly string PageObjectsList = "PageObjects_AK";
        public static readonly string SavedLayoutsList = "SavedLayouts_AK";

        // These are for Empowered Forms - NOT USE ALOT - NOT IMPORTANT
        public static readonly string IdsOrderFields = "ColumnOrder";
        public static readonly string IdsFormDefinition = "FormDefinition";
        public static readonly string IdsFormDescription = "FormDescription";
        public static readonly string IdsFormPostback = "PostBack";
        public static readonly string IdsFormCategories = "Categories";
        public static readonly string IdsFormRestrictions = "FormRestrictions";
        public static readonly string IdsActionButtonText = "ActionButtonText";
        public static readonly string IdsFormWorkflow = "Workflow";
        public static readonly string IdsReferenceListId = "ReferenceListId";
        public static readonly string IdsLibraryExclusionTitle = "Library Exclusion Management";
        public static readonly string IdsLandingConfigurationTitle = "Landing Management";
        public static readonly string LandingDefaultSite = Prefix + "LandingDefaultSite";
        public static readonly string SitesExclusionLibraryList = Prefix + "SitesExclusionLibraryList";
        public static readonly string SessionLastErrorName = Prefix + "session:lasterrorname";
        public static readonly string IdsAppInstanceId = Prefix + "ids:appinstanceid";
        public static readonly string FormsAppInstanceId = Prefix + "forms:appinstanceid";

        // Variation settings
        public static readonly string LaguageListName = "Languages_AK";
        public static readonly string PersonaListName = "Persona_AK";
        /// <summary>
        /// readonly fixes only the array reference; its elements can still be reassigned, and any
        /// such change is seen by every user of the class.
        /// </summary>
        public static readonly string[] VariationSupportedAppTypes = { "Author", "Slider", "QuickLinks" };//add app types that needs variation here.
        public static readonly string TemplateSiteUrl = "TemplateSiteURL";

        /// <summary>
        /// Spelled with the literal "zenlatro:" instead of Prefix, to the same effect. Site "s1"
        /// with content type "Document" gives "zenlatro:contenttypelist:s1:Document", so
        /// SiteContentTypeKey for "s1" is a leading part of every such key.
        /// </summary>
        public static readonly string ListsByContentTypeKey = "zenlatro:contenttypelist:{0}:{1}";
        public static readonly string SiteContentTypeKey = "zenlatro:contenttypelist:{0}";
        public static readonly string InstalledWidgetsKey = "zenlatro:installedwidgets:{0}";
        public static readonly string ReusableContent = "Reusable Content";

        /// <summary>
        /// The message names two personas, which matches the fallback limit in
        /// GetPersonaCountLimit; keep the two in step.
        /// </summary>
        public static readonly string PersonaLimitExceededMessage = "Zenlatro includes two Personas with your license.  Please contact your Zenlatro account manager to upgrade to an unlimited persona license.";

        //HTML
        public static readonly string GenericHtmlList = "GenericHTML_AK";

        //Stepper
        public static readonly string StepperPlansList = "StepPlans_AK";
        public static readonly string StepperInstancesList = "StepPlanInstances_AK";

        // We cant have slash '/' in metadata.property.key it wont work.. it is ok to not to have slash in the key 
        public static readonly string DeliverySitesInCentralConfig = "DeliverySites";

        #region Persona Specific KeyGeneration Functions - BE CAREFUL AS THIS HOLDS THE SITE ID PIPED WEB NAME WITH SITE CREATOR FOR WEB NAMES - ENSURES UNIQNESS

        /// <summary>
        /// When the persona feature is enabled, int.MaxValue stands for no practical limit;
        /// otherwise the limit is 2.
        /// </summary>
        public static int GetPersonaCountLimit()
        {
            return ViewHelperUtility.IsPersonaFeatureEnabled() ? int.MaxValue : 2;
        }

        /// <summary>
        /// Scoped to the current site/web; for "s|w" the key is "zenlatro:s|w:subsites", with no
        /// "site:" segment.
        /// </summary>
        public static string GetSubsitesKey()
        {
            return Prefix + CoreUtility.GetPipedSiteIdWebId() + ":subsites";
        }

        /// <summary>
        /// The site id is inserted as given, with no lowercasing; "s1" gives
        /// "zenlatro:installedwidgets:s1".
        /// </summary>
        public static string GetInstalledWidgetsCacheKey(string siteId)
        {
            return string.Format(InstalledWidgetsKey, siteId);
        }

        public static string GetListsByContentTypeCacheKey(string siteId, string contentTypeName)
        {
            return string.Format(ListsByContentTypeKey, siteId, contentTypeName);
        }

        public static string GetSiteContentTypeCacheKey(string siteId)
        {
            return string.Format(SiteContentTypeKey, siteId);
        }

        /// <summary>
        /// Appends the current site/web id to the fixed settings key; "s|w" gives
        /// "zenlatro:dsssettings:s|w".
        /// </summary>
        public static string GetDssKey()
        {
            return DssSettingsCacheKey + ":" + CoreUtility.GetPipedSiteIdWebId();
        }

        public static string GetAppConfigKeyForApp(string appId)
        {
            // App id and site/web id are joined with "-" inside the single placeholder. For
            // example, app "a1" on site/web "s|w" gives "zenlatro:appconfig:a1-s|w".
            return string.Format(AppConfigurationPerAppCacheKey, appId + "-" + CoreUtility.GetPipedSiteIdWebId());
        }

        /// <summary>
        /// Although it starts with the language prefix, the key carries no language id. List
        /// "Pages", item 12 on "s|w" gives "zenlatro:language:Variation:s|w:Pages:12".
        /// </summary>
        public static string GetContentVariationKey(string listName, int itemId)
        {
            return "zenlatro:language:Variation:" + CoreUtility.GetPipedSiteIdWebId() + ":" + listName + ":" + itemId;
        }

        //Added to get cache key for the all the management app
        public static string GetAllManagementAppsCacheKey(string siteId = "")
        {
            // A null, empty or whitespace siteId falls back to the current site's piped id.
            // Otherwise the value passes through, so "s1" gives "managementapps:all:s1".
            var siteIdToUse = string.IsNullOrWhiteSpace(siteId) ? CoreUtility.GetPipedSiteIdWebIdForCurrentSite() : siteId;
            TraceEvents.Log.Debug("GetAllManagementAppsCacheKey Called - SiteId: " + siteIdToUse);
            return string.Format(AllManagementAppsCacheKey, siteIdToUse);
        }

        /// <summary>
        /// Formatting with no arguments returns the template as is, "zenlatro:BackgroundPassword".
        /// </summary>
        public static string GetBackgroundPasswordCacheKey()
        {
            return string.Format(BackgroundPasswordCacheKey);
        }

        /// <summary>
        /// string.Equals(string) compares ordinally and case-sensitively. trackerKey must not be
        /// null, since Equals is called on it. A null configured key simply yields false.
        /// </summary>
        public static bool ValidateTrackerKey(string trackerKey)
        {
            return (trackerKey.Equals(GetTenantConfig().BackgroundProcessorKey));
        }

        public static string GetEmailNameCacheKey(string emailAddress)
        {
            // Only the hash produced by CommonUtility.Md5Hash enters the key, placed directly
            // after Prefix; the address itself does not appear.
            return string.Format(EmailNameCacheKey, CommonUtility.Md5Hash(emailAddress));
        }

        /*
        Usage: InterChangeKeys.GetFormGuidCacheKey(item.FileRef, siteId)
         * */
        public static string GetFormGuidCacheKey(string formName, string siteId)
        {
            return string.Format(FormGuidCacheKey, formName, siteId);
        }

        /*
        Usage: InterChangeKeys.GetFormItemsCacheKey(cacheName,fiValues[0]?.ToString(), siteId)
         * */
        public static string GetFormItemsCacheKey(string cacheName, string formItemFieldName, string siteId)
        {
            // A null field name, as the usage line's ?.ToString() can pass, is written by
            // string.Format as empty; ("c", null, "s1") gives "zenlatro:FormItems:c::s1".
            return string.Format(FormItemsCacheKey, cacheName, formItemFieldName, siteId);
        }

        /*
        Usage: InterChangeKeys.GetFormItemCountCacheKey(formname, siteId);
         */
        public static string GetFormItemCountCacheKey(string formname, string siteId)
        {
            // The arguments are reordered to match the template, so ("Leave", "s1") gives
            // "zenlatro:FormItemCount:s1:Leave".
            return string.Format(FormItemCountCacheKey, siteId, formname);
        }

        public static string GetDigispaceConfigCacheKey()
        {
            // Uses the root site/web id instead of the current one, giving
            // "zenlatro:DigiWorkplace:Configuration:site:" followed by that id.
            return DigiWorkplaceCacheKey + ":site:" + CoreUtility.GetPipedSiteIdWebIdForRoot();
        }

        public static string GetDigispaceConfigConnectorCacheKey(string uniqueId)
        {
            // Lowercasing makes "ABC" and "abc" share one entry. uniqueId must not be null,
            // because ToLower is called on it. The same holds for the four builders that follow.
            return DigiWorkplaceConfigConnectorCacheKey + ":" + uniqueId.ToLower();
        }

        public static string GetWidgetTypesCacheKey(string uniqueId)
        {
            // For example, "Abc" gives "zenlatro:WidgetTypes:abc".
            return WidgetTypesCacheKey + ":" + uniqueId.ToLower();
        }

        public static string GetWidgetInstancesCacheKey(string uniqueId)
        {
            return WidgetInstancesCacheKey + ":" + uniqueId.ToLower();
        }

        public static string GetPageObjectsCacheKey(string uniqueId)
        {
            return PageObjectsCacheKey + ":" + uniqueId.ToLower();
        }

        public static string GetDashboardWidgetsCacheKey(string uniqueId)
        {
            return DashboardWidgetsCacheKey + ":" + uniqueId.ToLower();
        }

        public static string GetWidgetJsCacheKey(string uniqueId, string widgetNames)
        {
            // Only uniqueId is lowercased; widgetNames goes in as given, so a difference in its
            // casing or order gives a separate entry.
            return WidgetJsCacheKey + ":" + uniqueId.ToLower() + ":" + widgetNames;
        }

        public static string GetPersonaForUserCacheKey(string userId, string siteid)
        {
            // userId is lowercased but siteid is not; ("Ann", "S1") gives
            // "zenlatro:persona:ann:S1".
            return PersonaUserCacheKey + ":" + userId.ToLower() + ":" + siteid;
        }

        public static string GetDecryptedFileKey(string path)
        {
            return GetDecryptedFileContentKey + ":" + path;
        }

        public static string GetViewManagerCacheKey()
        {
            // Returns a fixed key with no site or language part, so every context shares one
            // entry; the same holds for GetDirectoryConfigCacheKey.
            return ViewManagerCacheKey;
        }

        #endregion Persona Specific KeyGeneration Functions

        public static string GetDirectoryConfigCacheKey()
        {
            return DirectoryConfigCacheKey;
        }

        public static string Get(params object[] keys)
        {
            // The language comes from the request's cookie, so the same keys give different
            // entries per language. For example, keys ("news", 5) with language 1033 give
            // "zenlatro:lang:1033:news:5".
            return string.Format("{0}lang:{1}:{2}", Prefix, Cookie.GetLanguageId(), string.Join(":", keys));
        }

        public static string GetPersonaCountKey()
        {
            // Gives "zenlatro:maxpersonasallowed", with no site part.
            return Prefix + "maxpersonasallowed";
        }

        public static string GetWithNoLanguage(params object[] keys)
        {
            // ("a", 1) gives "zenlatro:a:1". With no keys the result is just "zenlatro:".
            return Prefix + string.Join(":", keys);
        }

        public static string GetTypeKey<T>(T t, params object[] keys)
        {
            // Scoped by current site/web, language, the keys and a hash of t; t is used only
            // through that hash. Keys ("news") give "zenlatro:site:s|w:lang:1033:news:" followed
            // by the hash.
            return string.Format("{0}site:{1}:lang:{2}:{3}:{4}", Prefix, CoreUtility.GetPipedSiteIdWebId(), Cookie.GetLanguageId(), string.Join(":", keys), CommonUtility.GetHash(t));
        }

        public static string GetWithRootSiteIdNoLanguage(params object[] keys)
        {
            // Like GetWithNoLanguage, but placed under the root site's id; ("menu") gives
            // "zenlatro:site:" plus the root id plus ":menu".
            return Prefix + "site:" + CoreUtility.GetPipedSiteIdWebIdForRoot() + ":" + string.Join(":", keys);
        }

        public static string GetWithSiteIdParamNoLanguage(string siteId, params object[] keys)
        {
            // The caller supplies the site id, so the key does not depend on the current context.
            return Prefix + "site:" + siteId + ":" + string.Join(":", keys);
        }

        public static string GetNoPrefix(params object[] keys)
        {
            // The result has no Prefix, so it sits outside the "zenlatro:" key space; ("a", "b")
            // gives "a:b".
            return string.Join(":", keys);
        }

        public static string GetSiteCreatorCacheKey(params object[] keys)
        {
            // ("x", 2) gives "zenlatro:sitecreator:x:2".
            return string.Format("{0}sitecreator:{1}", Prefix, string.Join(":", keys));
        }

        //Similr to cache key for WidgetTypesCacheKey except this includes SiteId value which is relevant for hub sites
        public static string GetWidgetInstanceCountCacheKey(string widgetName, string siteId = "")
        {
            // A null, empty or whitespace siteId is replaced with the current site's piped id
            // before the key is built.
            if (string.IsNullOrWhiteSpace(siteId))
            {
                siteId = CoreUtility.GetPipedSiteIdWebIdForCurrentSite();
            }
            // There is no ":" between the base key and "site:". For example, widget "Hero" on site
            // "s1" gives "zenlatro:WidgetTypessite:s1:hero". This keeps it apart from
            // GetWidgetTypesCacheKey's "zenlatro:WidgetTypes:..." keys.
            return WidgetTypesCacheKey + "site:" + siteId + ":" + widgetName.ToLower();
        }

        public static string GetSiteWebTemplate(string siteIdOrWebId)
        {
            // This key has no "site:" segment; id "s1" gives
            // "zenlatro:s1:IsModernSite:WebTemplate".
            return GetWithNoLanguage(siteIdOrWebId, "IsModernSite", "WebTemplate");
        }

        public static string GetSiteCollectionMode(string siteIdOrWebId)
        {
            return GetWithNoLanguage(siteIdOrWebId, "SiteCollectionMode");
        }

        public static string GetAppManagerThemeCacheKey(string tenantId, string siteId, string userId)
        {
            TraceEvents.Log.Debug("InterChangeKeys.GetAppManagerThemeCacheKey() AppManagerThemeCacheKey => tenantId-" + tenantId + ", siteId-" + siteId + ",userId-" + userId + " ");
            // The three ids are run together with no separator. "t1", "s1", "u1" give
            // "zenlatro:AppManagerTheme:t1s1u1".
            return AppManagerTheme + ":" + tenantId + siteId + userId;
        }

        public static string GetAppManagerDashboardManager(string siteId)
        {
            // Site "s1" gives "zenlatro:AppManagerDashboardManager:s1".
            return AppManagerDashboardManager + ":" + siteId;
        }
    }
}
