/*
 * Provides static helpers that views call to read state for the current content app, the current
 * language, the user's theme and tenant feature flags. Every helper resolves its services through
 * ObjectFactory on each call, and the class holds no fields, so each answer reflects the app
 * configuration, cookies, session and cache at that moment. App helpers share GetCurrentApp or
 * GetCurrentIContentApp and fall back to an empty string, "/" or false when neither yields an app.
 * Language helpers fall back in turn to cookie values, the default language and Constants.EnUS.
 * Feature helpers validate the tenant key again through FeatureKeyEnabled on every call, and only
 * the app manager theme is cached.
 */
using Zenlatro.Common;
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Workflow;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using static Zenlatro.Common.AppManager;

namespace Zenlatro.Interchange.Core.Utilities
{
    public static class ViewHelperUtility
    {
        /// <summary>
        /// Starts with an empty list, so callers get an empty list rather than null when no content
        /// app resolves; otherwise the app's own Navigation list is returned as is.
        /// </summary>
        public static List<CustomNavigationItem> GetContentAppNavigation()
        {
            List<CustomNavigationItem> customNavigation = new List<CustomNavigationItem>();

            IContentApp iContentApp = GetCurrentIContentApp();

            if (iContentApp != null)
            {
                customNavigation = iContentApp.Navigation;
            }

            return customNavigation;
        }

        public static string GetContentAppTitle()
        {
            string title = string.Empty;

            IContentApp iContentApp = GetCurrentIContentApp();

            if (iContentApp != null)
            {
                title = iContentApp.Title;
            }

            return title;
        }

        public static string GetContentAppLayout()
        {
            var layout = string.Empty;
            Zenlatro.Logging.TraceEvents.Log.Debug($"1 - IC - Multiple Sites - ViewHelperUtility.GetContentAppLayout() => finding app");
            var iContentApp = GetCurrentIContentApp();
            Zenlatro.Logging.TraceEvents.Log.Debug($"1 - IC - Multiple Sites - ViewHelperUtility.GetContentAppLayout() => found app => {iContentApp != null}");

            if (iContentApp != null)
            {
                Zenlatro.Logging.TraceEvents.Log.Debug($"1 - IC - Multiple Sites - ViewHelperUtility.GetContentAppLayout() => getting layout => {iContentApp.Layout}");
                layout = iContentApp.Layout;
            }

            return layout;
        }

        /// <summary>
        /// Builds the app's root path from its Type and InstanceId, for example Type "news" and
        /// InstanceId "7" give "/news/7/"; with no current app the site root "/" is returned.
        /// </summary>
        public static string GetContentAppHomeUrl()
        {
            string HomeUrl = "/";

            AppConfiguration app = GetCurrentApp();

            if (app != null)
            {
                HomeUrl = "/" + app.Type + "/" + app.InstanceId + "/";
            }

            return HomeUrl;
        }

        public static string GetContentAppIconUrl()
        {
            string IconUrl = string.Empty;

            AppConfiguration app = GetCurrentApp();

            if (app != null)
            {
                IconUrl = app.Image;
            }

            return IconUrl;
        }

        public static string GetContentAppSmallIconUrl()
        {
            string IconUrl = string.Empty;

            AppConfiguration app = GetCurrentApp();

            if (app != null)
            {
                IconUrl = app.SmallIcon;
            }

            return IconUrl;
        }
        /// <summary>
        /// Passes null to the factory and returns its result unchanged; the debug lines only trace
        /// whether an app was found and its Title, and they read Title only after the null check.
        /// </summary>
        private static IContentApp GetCurrentIContentApp()
        {
            IContentApp iContentApp = ContentAppFactory.GetContentAppInstance(null);
            Zenlatro.Logging.TraceEvents.Log.Debug($"1 - IC - Multiple Sites - ViewHelperUtility.GetCurrentIContentApp() => app is NULL => {iContentApp == null}");

            if (iContentApp != null)
            {
                Zenlatro.Logging.TraceEvents.Log.Debug($"1 - IC - Multiple Sites - ViewHelperUtility.GetCurrentIContentApp() => app => {iContentApp.Title}");
                Zenlatro.Logging.TraceEvents.Log.Debug($"1 - IC - Multiple Sites - ViewHelperUtility.GetCurrentIContentApp() => app is IContentApp => {iContentApp != null}");
            }

            return iContentApp;
        }

        /// <summary>
        /// Shared lookup for the app-configuration helpers below; each caller re-runs it, so one
        /// view using several helpers asks the configuration service several times.
        /// </summary>
        private static AppConfiguration GetCurrentApp()
        {
            return ObjectFactory.Get<IConfigurationService>().GetCurrentAppConfiguration();
        }

        /// <summary>
        /// Checks only the AddListItems permission against the current app; with no current app the
        /// user is treated as unable to add items.
        /// </summary>
        public static bool CanAddListItems()
        {
            bool canAddListItems = false;
            AppConfiguration app = GetCurrentApp();
            if (app != null)
            {
                // check if user is allowed to add items to the list
                List<MappingPermissionKind> permissions = new List<MappingPermissionKind>() { MappingPermissionKind.AddListItems };
                canAddListItems = ObjectFactory.Get<IContentTypeService>().DoesUserHavePermissionToApp(permissions, app);
            }

            return canAddListItems;
        }

        /// <summary>
        /// Reads the flag from the app's item configuration rather than from the app itself; with
        /// no current app the button stays visible because false is returned.
        /// </summary>
        public static bool HideAddNewItem()
        {
            bool hideAddNewItem = false;
            AppConfiguration app = GetCurrentApp();

            if (app != null)
            {
                AppConfiguration itemConfig = ObjectFactory.Get<IAppService>().GetItemConfiguration(app);
                hideAddNewItem = itemConfig.HideAddNewItem;
            }

            return hideAddNewItem;
        }

        /// <summary>
        /// Same lookup as HideAddNewItem but for the delete flag, again defaulting to false (not
        /// hidden) when there is no current app.
        /// </summary>
        public static bool HideDeleteItem()
        {
            bool hideDeleteItem = false;
            AppConfiguration app = GetCurrentApp();

            if (app != null)
            {
                AppConfiguration itemConfig = ObjectFactory.Get<IAppService>().GetItemConfiguration(app);
                hideDeleteItem = itemConfig.HideDeleteItem;
            }

            return hideDeleteItem;
        }

        public static bool PermitsApprovals()
        {
            return true;
        }

        /// <summary>
        /// An app counts as submit-only as soon as it has at least one workflow subscription,
        /// because items must then go through the workflow instead of being published directly. If
        /// app.Id does not parse as a Guid, no workflow lookup is made and false is returned.
        /// </summary>
        public static bool SubmitOnly()
        {
            bool submitOnly = false;
            AppConfiguration app = GetCurrentApp();
            if (app != null)
            {
                Guid appGuid;
                // check if workflow exists for the app, and if it does, determine if we need to only submit - never publish directly
                if (Guid.TryParse(app.Id, out appGuid))
                {
                    // The empty string is passed as the second argument, and a null result is
                    // treated the same as an empty list.
                    List<WorkflowSubscriptionResponse> subscriptions = ObjectFactory.Get<IWorkflowService>().GetWorkflowSubscriptions(appGuid, string.Empty);
                    if (subscriptions != null && subscriptions.Count > 0)
                    {
                        submitOnly = true;
                    }
                }
            }

            return submitOnly;
        }

        /// <summary>
        /// Versioning is reported on if the list has versioning, or if it has moderation and the
        /// app is not submit-only. Example: EnableVersioning false, EnableModeration true and one
        /// workflow subscription make SubmitOnly true, so the result is false; with no subscription
        /// the same list gives true. SubmitOnly resolves the current app again on its own.
        /// </summary>
        public static bool IsVersioningEnabled()
        {
            bool enableVersioning = false;
            AppConfiguration app = GetCurrentApp();
            if (app != null)
            {
                ListSettings listSettings = ObjectFactory.Get<IContentTypeService>().GetListSettings(app.Id);
                enableVersioning = listSettings.EnableVersioning || (!SubmitOnly() && listSettings.EnableModeration);
            }

            return enableVersioning;
        }

        /// <summary>
        /// Decides whether the app's list should be treated as multilingual: the site must have
        /// UseListsAsMultilingual set to true, at least one active language must exist, and neither
        /// the app id nor its location-derived type may be in the language-neutral list.
        /// </summary>
        public static bool IsMultiLanguageSupportedForApp(App app)
        {
            var appId = "";
            var appType = "";

            if (app != null)
            {
                appId = app.Id;
                AppConfiguration appConfig = ObjectFactory.Get<IAppService>().GetItemConfiguration(app);
                if (appConfig.IsContentApp())
                {
                    // The type comes from the first configured location with every slash removed,
                    // so "/news/" becomes "news"; it is lower-cased before the neutral-list
                    // lookup, while appId is compared as stored.
                    appType = appConfig != null ? appConfig.Locations[0].Replace("/", "") : "";
                }
            }
            else
            {
                // With no app passed in, the id is taken from the "id" route value of the current
                // HTTP request, so this branch needs a live request context; a missing route value
                // leaves appId empty.
                appId = System.Web.HttpContext.Current.Request.RequestContext.RouteData.Values["id"] != null ? System.Web.HttpContext.Current.Request.RequestContext.RouteData.Values["id"].ToString() : "";
            }



            var configSettings = ObjectFactory.Resolve<IConfigurationService>().Get(CoreUtility.GetPipedSiteIdWebIdForRoot());

            List<string> languageNeutralList = ObjectFactory.Resolve<IConfigurationService>().FeatureDefinitions.LanguageNeutralList;

            // Convert.ToBoolean accepts only "true" or "false" (case-insensitive); any other
            // non-empty text throws FormatException rather than returning false.
            bool useListsAsMultilingual = !string.IsNullOrEmpty(configSettings.UseListsAsMultilingual) && Convert.ToBoolean(configSettings.UseListsAsMultilingual);
            bool isLangAppMLNeutral = (!string.IsNullOrEmpty(appId) && languageNeutralList != null && languageNeutralList.Contains(appId)) ||
                (!string.IsNullOrEmpty(appType) && languageNeutralList != null && languageNeutralList.Contains(appType.ToLower()));
            return useListsAsMultilingual && ObjectFactory.Get<IAppService>().GetActiveLanguages().Count >= 1 && !isLangAppMLNeutral;
        }

        /// <summary>
        /// Resolves a language id from either a numeric string or a language code. Blank input
        /// returns 0; "1036" returns 1036 directly without checking that the language is active;
        /// "EN-us" matches an active language with Code "en-US" because the comparison ignores
        /// case; an unknown code returns 0.
        /// </summary>
        public static int GetActiveLanguageIdForCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return 0;
            }

            int id;

            if (int.TryParse(code, out id))
            {
                return id;
            }

            // Requests the list unsorted because only a match is needed, which avoids the name
            // sort.
            List<Language> langList = GetListActiveLanguages(false);
            foreach (Language l in langList)
            {
                if (code.Equals(l.Code, StringComparison.OrdinalIgnoreCase))
                {
                    return l.LanguageId;
                }
            }

            return 0;
        }

        /// <summary>
        /// The cookie's language id wins when it is positive; otherwise the default language's
        /// LanguageId is used. Any exception, from the cookie or the service, is logged as a
        /// warning and Constants.EnUS is returned instead of propagating.
        /// </summary>
        public static int GetCurrentLanguageId()
        {
            try
            {
                // default the lang id if not set
                return Cookie.GetLanguageId() > 0 ? Cookie.GetLanguageId() : ObjectFactory.Get<IAppService>().GetDefaultLanguage().LanguageId;
            }
            catch (Exception ex)
            {
                Logging.TraceEvents.Log.Warning("ViewHelperUtility.GetCurrentLanguageId(): " + ex.Message);
                return Constants.EnUS;
            }
        }

        /// <summary>
        /// Prefers the cookie code, then the default language's code, and keeps "en-us" only when
        /// both are empty. There is no try/catch here, so an exception from GetDefaultLanguage
        /// reaches the caller.
        /// </summary>
        public static string GetCurrentLanguageCode()
        {
            var currentCode = "en-us";
            if (!string.IsNullOrEmpty(Cookie.GetLanguageCode()))
            {
                currentCode = Cookie.GetLanguageCode();
            }
            else
            {
                var langData = ObjectFactory.Get<IAppService>();
                var code = langData.GetDefaultLanguage().Code;
                if (!string.IsNullOrEmpty(code))
                    currentCode = code;
            }

            return currentCode;
        }

        /// <summary>
        /// Asks the app service for language 0 and returns its Direction, or an empty string when
        /// no language comes back.
        /// </summary>
        public static string GetFieldDirection()
        {
            Language l = ObjectFactory.Get<IAppService>().GetLanguage(0);
            return l != null ? l.Direction : "";
        }

        /// <summary>
        /// Shows the versions button only when there are at least two active languages and at least
        /// one of them has no variation of the item yet. Example: active 1033 and 1036 with a
        /// variation only for 1033 finds 1036, so true; with variations for both, match is null and
        /// the result is false.
        /// </summary>
        public static bool DisplayVersionsButton(string listName, string itemId, string siteId = null)
        {
            List<Language> allLanguages = ObjectFactory.Get<IAppService>().GetActiveLanguages();
            IContentTypeService contentTypeService = ObjectFactory.Get<IContentTypeService>();
            // Convert.ToInt32 turns a null itemId into 0 and throws FormatException on non-numeric
            // text; the same conversion is used by the variation helpers below.
            List<LanguageVariation> contentLanguagesVariations = contentTypeService.GetContentVariations(listName, Convert.ToInt32(itemId), siteId);
            Language match = allLanguages.FirstOrDefault(l => !contentLanguagesVariations.Any(v => v.AkLanguageId == l.LanguageId));
            return allLanguages.Count > 1 && match != null ? true : false;
        }

        /// <summary>
        /// Returns the item Id of the variation whose AkLanguageId equals languageId, taking the
        /// first when several match; the caller is expected to pass a language that has a
        /// variation.
        /// </summary>
        public static int GetItemIdFromVariation(string listName, string itemId, int languageId, string siteId = null)
        {
            IContentTypeService contentTypeService = ObjectFactory.Get<IContentTypeService>();
            List<LanguageVariation> contentLanguagesVariations = contentTypeService.GetContentVariations(listName, Convert.ToInt32(itemId), siteId);
            return contentLanguagesVariations.FirstOrDefault(l => l.AkLanguageId == languageId).Id;
        }

        /// <summary>
        /// Returns the active languages that still lack a variation of the item, that is, the
        /// languages a new variation could be created in; together with
        /// GetLanguagesVariationsCreated it splits the active languages into two disjoint lists.
        /// </summary>
        public static List<Language> GetLanguagesVariationsAvailable(string listName, string itemId, string siteId = null)
        {
            List<Language> allLanguages = ObjectFactory.Get<IAppService>().GetActiveLanguages();
            IContentTypeService contentTypeService = ObjectFactory.Get<IContentTypeService>();

            // For lists in CentralSiteLists the service is pointed at the central site URL first,
            // so the variation lookup reads the central list rather than the current site's list.
            if (AppSettings.CentralSiteLists.Contains(listName))
            {
                CoreUtility.SetSpCurrentSiteUrl(contentTypeService);
            }

            List<LanguageVariation> contentLanguagesVariations = contentTypeService.GetContentVariations(listName, Convert.ToInt32(itemId), siteId);
            return allLanguages.Where(l => contentLanguagesVariations.All(p => p.AkLanguageId != l.LanguageId)).ToList();
        }

        /// <summary>
        /// Returns the active languages that already have a variation of the item, with the same
        /// central-site redirection as above, in the order the app service returned them.
        /// </summary>
        public static List<Language> GetLanguagesVariationsCreated(string listName, string itemId, string siteId = null)
        {
            List<Language> allLanguages = ObjectFactory.Get<IAppService>().GetActiveLanguages();
            IContentTypeService contentTypeService = ObjectFactory.Get<IContentTypeService>();

            if (AppSettings.CentralSiteLists.Contains(listName))
            {
                CoreUtility.SetSpCurrentSiteUrl(contentTypeService);
            }

            List<LanguageVariation> contentLanguagesVariations = contentTypeService.GetContentVariations(listName, Convert.ToInt32(itemId), siteId);
            return allLanguages.Where(l => contentLanguagesVariations.Any(p => p.AkLanguageId == l.LanguageId)).ToList();
        }

        /// <summary>
        /// Sorting is in place on the list returned by the service, using string.CompareTo on Name,
        /// so ordering follows the current culture; pass false when only lookups are needed.
        /// </summary>
        public static List<Language> GetListActiveLanguages(bool sort = true)
        {
            List<Language> langList = ObjectFactory.Get<IAppService>().GetActiveLanguages();
            if (sort)
            {
                langList.Sort((l1, l2) => l1.Name.CompareTo(l2.Name));
            }

            return langList;
        }

        /// <summary>
        /// Picks the language for the current request in three steps: the active language whose id
        /// equals GetCurrentLanguageId, else the first entry flagged both IsDefault and IsActive,
        /// else a built-in en-US language. The last step means callers never receive null.
        /// </summary>
        public static Language GetCurrentLanguage()
        {
            Language currentLanguage = null;
            int currentLanguageId = ViewHelperUtility.GetCurrentLanguageId();
            List<Language> listLanguages = ViewHelperUtility.GetListActiveLanguages(sort: false);

            Language activeCurrentLanguage = listLanguages.Where(x => x.LanguageId == currentLanguageId).FirstOrDefault();
            Language activeDefaultLanguage = listLanguages.Where(x => x.IsDefault == true && x.IsActive == true).FirstOrDefault();
            if (activeCurrentLanguage != null)
            {
                Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.GetCurrentLanguage() => currentLanguage = activeCurrentLanguage => {activeCurrentLanguage.LanguageId}");
                currentLanguage = activeCurrentLanguage;
            }
            else if (activeDefaultLanguage != null)
            {
                Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.GetCurrentLanguage() => currentLanguage = activeDefaultLanguage => {activeDefaultLanguage.LanguageId}");
                currentLanguage = activeDefaultLanguage;
            }
            else
            {
                Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.GetCurrentLanguage() => currentLanguage = fallback to english => 1033");
                // The synthesized language uses Constants.EnUS as its id and "en-US" as its code
                // and is marked default, active and site-visible so callers can treat it like a
                // real entry.
                currentLanguage = new Language() { IsDefault = true, IsActive = true, IsSiteVisible = true, LanguageId = Constants.EnUS, Code = "en-US" };
            }
            return currentLanguage;
        }

        public static List<Language> GetListAllLanguages()
        {
            return ObjectFactory.Get<IAppService>().GetAllLanguages();
        }

        /// <summary>
        /// Returns the record Id, not the LanguageId, of the language whose LanguageId equals
        /// Constants.EnUS, searching all languages rather than only active ones; 0 when it is
        /// absent.
        /// </summary>
        public static int GetEnglishLanguage()
        {
            List<Language> langList = GetListAllLanguages();
            Language language = langList.Where<Language>(l => l.LanguageId == Constants.EnUS).FirstOrDefault();
            return language != null ? language.Id : 0;
        }

        public static bool LanguageVariationEnabled()
        {
            return ObjectFactory.Get<IConfigurationService>().FeatureDefinitions.LanguageVariationEnabled;
        }

        /// <summary>
        /// Reads the tenant's feature key, treating null as an empty string, and validates it
        /// through ValidateLicense on every call; all the Is*FeatureEnabled helpers go through
        /// here.
        /// </summary>
        public static Interchange.Core.FeatureDefinitions FeatureKeyEnabled()
        {
            string featureDefinitionsKey = AppSettings.GetTenantConfig().FeatureDefinitionsKey != null && !string.IsNullOrEmpty(AppSettings.GetTenantConfig().FeatureDefinitionsKey) ? AppSettings.GetTenantConfig().FeatureDefinitionsKey : "";
            Interchange.Core.FeatureDefinitions featureDefinitions = ObjectFactory.Get<IConfigurationService>().ValidateLicense(featureDefinitionsKey);
            return featureDefinitions;
        }

        /// <summary>
        /// The translator counts as enabled only when the configured key (null treated as empty)
        /// yields a non-empty access token, so each call requests a token from the translator
        /// service.
        /// </summary>
        public static bool AzureTranslateKeyEnabled()
        {
            ApplicationConfiguration configSettings = ObjectFactory.Get<IConfigurationService>().Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            string azureTranslatorKey = configSettings.MachineTranslatorKey != null ? configSettings.MachineTranslatorKey
                                            : "";
            IMachineTranslatorService MachineTranslatorService = ObjectFactory.Get<IMachineTranslatorService>();
            return string.IsNullOrEmpty(MachineTranslatorService.GetAccessToken(azureTranslatorKey)) ? false : true;
        }

        /// <summary>
        /// Reads configuration of the central site resolved from the root site id, not of the
        /// current site. Requires a valid license and both MultilingualContentModeEnabled and
        /// MultilingualFeatureKeyEnabled equal to "true" ignoring case; a null string compares as
        /// not equal, giving false.
        /// </summary>
        public static bool IsMultiLingualActive()
        {
            Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.IsMultiLingualActive()");
            var featureDefinitions = FeatureKeyEnabled();
            var config = ObjectFactory.Resolve<IConfigurationService>();
            ApplicationConfiguration configSettings = config.Get(config.ResolveCentralSiteId(CoreUtility.GetPipedSiteIdWebIdForRoot()));
            return (featureDefinitions.IsValid ? (configSettings.MultilingualContentModeEnabled?.ToLower() == "true") && (configSettings.MultilingualFeatureKeyEnabled?.ToLower() == "true") : false);
        }

        /// <summary>
        /// Returns the site-level theme key for the root site; a null configuration or any
        /// exception yields an empty string, which GetAppManagerTheme treats as no admin theme.
        /// </summary>
        public static string GetAdminAppManagerTheme()
        {
            try
            {
                var siteConfig = ObjectFactory.Resolve<IConfigurationService>().Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
                return (siteConfig == null ? "" : siteConfig.AppManagerThemeKey);
            }
            catch (Exception ex)
            {
                Zenlatro.Logging.TraceEvents.Log.Error($"ViewHelperUtility.GetAppManagerTheme() => {ex}");
                return "";
            }
        }

        /// <summary>
        /// Resolves the theme per user in order: cached value, the user's "appmanager_theme"
        /// preference, the site admin theme, then "zenlatro". The cache key combines tenant id, the
        /// fixed category "all" and the normalized login, which is empty when there is no current
        /// user.
        /// </summary>
        public static string GetAppManagerTheme()
        {
            try
            {
                var user = ObjectFactory.Resolve<IUserService>().GetCurrent();
                var currentLogin = (user == null ? "" : MappingUser.NormalizeUserPrincipalName(user.LoginName, user.Email));
                var category = "all";
                var tenantId = AppSettings.GetTenantId();

                var cachedTheme = Caching.Get<string>(InterChangeKeys.GetAppManagerThemeCacheKey(tenantId, category, currentLogin), false);
                // An empty cached value counts as a miss, so the lookup chain runs again.
                if (!string.IsNullOrEmpty(cachedTheme))
                    return cachedTheme;

                var AppManagerTheme = ObjectFactory.Resolve<IUserService>().GetUserPreferencesByKey("appmanager_theme", false);
                var AkuThemeKey = (!string.IsNullOrEmpty(AppManagerTheme) ? AppManagerTheme : GetAdminAppManagerTheme());
                AkuThemeKey = (!string.IsNullOrEmpty(AkuThemeKey) ? AkuThemeKey : "zenlatro");
                // The chosen key, including the "zenlatro" fallback, is cached under the same key
                // read above; the exception path below returns "zenlatro" without caching it.
                Caching.Add(InterChangeKeys.GetAppManagerThemeCacheKey(tenantId, category, currentLogin), AkuThemeKey, false);
                Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.GetUserPrefAppManagerTheme() AppManagerTheme => {AkuThemeKey}");
                return AkuThemeKey;
            }
            catch (Exception ex)
            {
                Zenlatro.Logging.TraceEvents.Log.Error($"ViewHelperUtility.GetUserPrefAppManagerTheme() => {ex}");
                return "zenlatro";
            }
        }

        /// <summary>
        /// Requires a valid license whose ActivatedFeatures entry "M" equals "1", and the site's
        /// MultilingualFeatureKeyEnabled equal to "true" ignoring case; a missing "M" entry gives
        /// false without throwing.
        /// </summary>
        public static bool IsMultiLingualFeatureEnabled()
        {
            Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.IsMultiLingualFeatureEnabled()");
            var featureDefinitions = FeatureKeyEnabled();
            var config = ObjectFactory.Resolve<IConfigurationService>();
            ApplicationConfiguration configSettings = config.Get(config.ResolveCentralSiteId(CoreUtility.GetPipedSiteIdWebIdForRoot()));
            var featureEnabled = (featureDefinitions.IsValid && featureDefinitions.ActivatedFeatures.ContainsKey("M") ? featureDefinitions.ActivatedFeatures["M"].Equals("1") : false) && configSettings.MultilingualFeatureKeyEnabled?.ToLower() == "true";
            Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.IsMultiLingualFeatureEnabled -> feature enabled -> {featureEnabled}");
            return featureEnabled;
        }

        /// <summary>
        /// Depends only on the license: a valid key whose ActivatedFeatures entry "P" equals "1".
        /// </summary>
        public static bool IsPersonaFeatureEnabled()
        {
            Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.IsPersonaFeatureEnabled()");
            var featureDefinitions = FeatureKeyEnabled();
            var WebPartsConfiguration = ObjectFactory.Get<IConfigurationService>().Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            return (featureDefinitions.IsValid && featureDefinitions.ActivatedFeatures.ContainsKey("P") ? featureDefinitions.ActivatedFeatures["P"].Equals("1") : false);
        }

        public static bool IsActivityStreamFeatureEnabled()
        {
            Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.IsActivityStreamFeatureEnabled()");
            var featureDefinitions = FeatureKeyEnabled();
            return featureDefinitions.ActivityStreamEnabled;
        }
        public static bool IsSocialFeatureEnabled()
        {
            Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.IsSocialFeatureEnabled()");
            var featureDefinitions = FeatureKeyEnabled();
            return featureDefinitions.SocialEnabled;
        }
        public static bool IsOptimizerFeatureEnabled()
        {
            Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.IsOptimizerFeatureEnabled()");
            var featureDefinitions = FeatureKeyEnabled();
            return featureDefinitions.OptimizerEnabled;
        }
        /// <summary>
        /// Needs both a working translator token and a valid license; AzureTranslateKeyEnabled runs
        /// first, so a failed token check skips license validation.
        /// </summary>
        public static bool IsMultilingualAndAutoTranslateEnabled()
        {
            Zenlatro.Logging.TraceEvents.Log.Debug($"ViewHelperUtility.IsMultilingualAndAutoTranslateEnabled()");
            bool isMultilingualAndAutoTranslateEnabled = AzureTranslateKeyEnabled() && FeatureKeyEnabled().IsValid;
            return isMultilingualAndAutoTranslateEnabled;
        }

        /// <summary>
        /// Uses the FeatureDefinitions already held by the configuration service, not a fresh
        /// ValidateLicense call; with none loaded the key is reported as not expired. Expires is
        /// compared with local DateTime.Now.
        /// </summary>
        public static bool FeatureKeyExpired()
        {
            return (ObjectFactory.Get<IConfigurationService>().FeatureDefinitions != null && ObjectFactory.Get<IConfigurationService>().FeatureDefinitions.Expires < DateTime.Now);
        }

        public static bool IsSubsite()
        {
            return CoreUtility.GetSubsiteId(true) != null;
        }

        /// <summary>
        /// Uses the profile image saved in session when it holds non-whitespace text; otherwise the
        /// DefaultAvatar from the configuration obtained with an empty-string argument.
        /// </summary>
        public static string GetUserProfileImage()
        {
            var Image = string.Empty;
            var ProfileImage = SessionState.Get<string>("zenlatro:ProfileImage");
            if (!string.IsNullOrWhiteSpace(ProfileImage))
            {
                Image = ProfileImage;
            }
            else
            {
                Image = ObjectFactory.GetConfiguration().Get(string.Empty).DefaultAvatar;
            }
            return Image;
        }

        /// <summary>
        /// Returns null when the list lookup returns no response, because of the null-conditional
        /// access.
        /// </summary>
        public static string GetSharepointListUrl(string listName)
        {
            return ObjectFactory.Get<IContentTypeService>().GetListResponse(listName: listName, siteId: null)?.ServerUrl;
        }

        /// <summary>
        /// Returns the session profile title, or an empty string when it is missing or whitespace.
        /// </summary>
        public static string GetUserProfileTitle()
        {
            var Title = string.Empty;
            var ProfileTitle = SessionState.Get<string>("zenlatro:ProfileTitle");
            if (!string.IsNullOrWhiteSpace(ProfileTitle))
            {
                Title = ProfileTitle;
            }
            return Title;
        }

        /// <summary>
        /// With no AdministratorGroup configured every user is treated as an admin. Otherwise the
        /// user must belong to one of the comma-separated groups, compared ignoring case; entries
        /// are not trimmed, so the setting must have no spaces around commas. Membership of a group
        /// named "administrator" grants access in either case.
        /// </summary>
        public static bool IsUserAdmin()
        {
            var AdminAccess = true;
            var AdminGroup = ObjectFactory.Get<IAppService>().Context.Config.AdministratorGroup;
            if (!string.IsNullOrEmpty(AdminGroup))
            {
                string[] arrayAdminGroup = AdminGroup.Split(',');
                var UserGroups = ObjectFactory.Resolve<IUserService>();
                //If Content administrators set in configuration then user should be a member of one of the groups to see the Link
                var Member = UserGroups.GetCurrentUserGroups().Where(i => arrayAdminGroup.Any(String => string.Equals(String, i, StringComparison.CurrentCultureIgnoreCase))).FirstOrDefault();
                if (Member == null)
                    AdminAccess = false;
                var Administrator = UserGroups.GetCurrentUserGroups().Where(i => i.ToString().ToLower() == "administrator").FirstOrDefault();
                if (Administrator != null)
                    AdminAccess = true;

            }
            return AdminAccess;
        }
        /// <summary>
        /// Returns the parsed UseListsAsMultilingual setting of the root site; the same
        /// Convert.ToBoolean rule applies, so text other than true or false throws.
        /// </summary>
        public static bool SiteNotUpgradedFrom48NonML()
        {
            ApplicationConfiguration siteConfig = ObjectFactory.Resolve<IConfigurationService>().Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            return (!string.IsNullOrEmpty(siteConfig.UseListsAsMultilingual) && Convert.ToBoolean(siteConfig.UseListsAsMultilingual));
        }
        /// <summary>
        /// A list is neutral when its name is in the language-neutral list (ignoring case) or when
        /// the site does not use lists as multilingual. Example: "News" absent from the neutral
        /// list gives true when UseListsAsMultilingual is "false" and false when it is "true".
        /// </summary>
        public static bool IsListLanguageNeutral(string listName)
        {
            bool langNeutralList = false;
            bool notUpgradedFrom48NonML;

            if (AreLanguageNeutralListsDefined())
            {
                List<string> ListLangNeutral = ObjectFactory.Resolve<IConfigurationService>().FeatureDefinitions.LanguageNeutralList;
                langNeutralList = ListLangNeutral.Any(lang => listName.ToLower() == lang.ToLower());
            }
            Zenlatro.Logging.TraceEvents.Log.Debug($"BaseService.IsListLanguageNeutral => langNeutralList = {langNeutralList} / listName = {listName}");

            notUpgradedFrom48NonML = SiteNotUpgradedFrom48NonML();
            if (langNeutralList)
            {
                return true;
            }
            if (!notUpgradedFrom48NonML)
                return true;
            else return false;
        }


        /// <summary>
        /// True only when feature definitions are loaded and their neutral list has at least one
        /// entry, which lets IsListLanguageNeutral skip the lookup otherwise.
        /// </summary>
        public static bool AreLanguageNeutralListsDefined()
        {
            var featureDef = ObjectFactory.Resolve<IConfigurationService>().FeatureDefinitions;
            var areDefined = (featureDef != null && featureDef.LanguageNeutralList != null && featureDef.LanguageNeutralList.Count > 0);
            Zenlatro.Logging.TraceEvents.Log.Debug($"BaseService.AreLanguageNeutralListsDefined => featureDef != null => {(featureDef != null)} / featureDef.LanguageNeutralList == null => {featureDef?.LanguageNeutralList == null} / areDefined => {areDefined} / ");
            return areDefined;
        }

        /// <summary>
        /// Multilingual handling applies only to a positive language id on a site that uses lists
        /// as multilingual; 0 or a negative id always gives false.
        /// </summary>
        public static bool IsMLEnabledBasedOnLanguageId(int langId)
        {
            bool notUpgradedFrom48NonML = SiteNotUpgradedFrom48NonML();
            bool mlEnabled = (langId > 0) && notUpgradedFrom48NonML;
            Zenlatro.Logging.TraceEvents.Log.Debug($"BaseService.IsMLEnabledBasedOnLanguageId => langId > 0 = {(langId > 0)} / notUpgradedFrom48NonML = {notUpgradedFrom48NonML} / mlEnabled = {mlEnabled}");
            return mlEnabled;
        }
        /// <summary>
        /// Builds the definitions directly from the tenant key without ValidateLicense and without
        /// the null-to-empty substitution used in FeatureKeyEnabled, then wraps them in a
        /// LicenseStatus.
        /// </summary>
        public static LicenseStatus GetLicensingInfo()
        {
            string featureDefinitionsKey = AppSettings.GetTenantConfig().FeatureDefinitionsKey;
            FeatureDefinitions feature = new FeatureDefinitions(featureDefinitionsKey);
            LicenseStatus status = new LicenseStatus(feature);
            return status;
        }
    }
}
