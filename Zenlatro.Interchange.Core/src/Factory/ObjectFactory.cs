/*
 * Resolves services from a static Unity container and builds the ApplicationContext they run with.
 * Get resolves a type, and when the result is an IBaseService, it attaches a context whose
 * settings carry the current subsite id. GetContext reads the authority of the current request
 * URL, language values from the app cookie, and the SharePoint app token, web URL, host URL and
 * language. It takes these either from the request, rewriting the cookie, or from the existing
 * cookie. Container must be assigned before any other member is called.
 */
using System;
using System.Runtime.CompilerServices;
using Zenlatro.Interchange.Core.Entities;
using System.Collections.Generic;
using Unity;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using System.Web;
using Zenlatro.Common;
using Zenlatro.Common.Utilities;
using static Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Core.Factory
{
    public static class ObjectFactory
    {
        private static IUnityContainer _unityContainer;

        /// <summary>
        /// The setter rejects null, but the getter returns null until a container is assigned, and
        /// every resolve below then fails.
        /// </summary>
        public static IUnityContainer Container
        {
            get
            {
                return _unityContainer;
            }
            set
            {
                if (value == null)
                {
                    throw new Exception("Unity container is NULL, please pass it in to Container property");
                }
                _unityContainer = value;
            }
        }

        public static T Get<T>()
        {
            // Passing "" makes Get look up the subsite id itself.
            return Get<T>(null, "");
        }

        public static T Resolve<T>()
        {
            // Unlike Get, this attaches no context or subsite to the resolved object.
            return (T)Container.Resolve(typeof(T));
        }
        public static T Get<T>(string subSite)
        {
            return Get<T>(null, subSite);
        }

        public static T Get<T>(ApplicationContext context, string subSite = "")
        {
            Log.Debug($"ObjectFactory.Get called=>{typeof(T)}");

            var item = Container.Resolve(typeof(T));
            // The subsite lookup runs for every type, including results that are not an
            // IBaseService.
            if (string.IsNullOrEmpty(subSite))
            {
                subSite = CoreUtility.GetSubsiteId(true);
            }
            // set the context to this
            if (item is IBaseService)
            {
                if (context == null)
                {
                    context = GetContext();
                }
                // Only a non-null, empty Settings is replaced. With subSite "abc" it becomes
                // {Subsite: abc}; with an empty subsite it becomes an empty dictionary. Null or
                // filled settings are left as they are.
                if (context.Settings != null && context.Settings.Count == 0)
                {
                    Dictionary<string, string> setting = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(subSite))
                    {
                        setting.Add("Subsite", subSite);
                    }
                    context.Settings = setting;
                }
                (item as IBaseService).Context = context;
            }
            return (T)item;
        }
        public static IConfigurationService GetConfiguration()
        {
            return (IConfigurationService)Container.Resolve(typeof(IConfigurationService));
        }

        /// <summary>
        /// Applies the same settings rule as Get to a freshly built context without resolving any
        /// service.
        /// </summary>
        public static ApplicationContext GetContextWithSettings(string subSite = "")
        {
            Log.Debug("ObjectFactory.GetContextWithSettings");

            ApplicationContext context = GetContext();
            if (string.IsNullOrEmpty(subSite))
            {
                subSite = CoreUtility.GetSubsiteId(true);
            }

            if (context.Settings != null && context.Settings.Count == 0)
            {
                Dictionary<string, string> setting = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(subSite))
                {
                    setting.Add("Subsite", subSite);
                }
                context.Settings = setting;
            }

            return context;
        }


        /// <summary>
        /// With includeConfig false, the configuration service is skipped and a blank
        /// ApplicationConfiguration is used.
        /// </summary>
        public static ApplicationContext GetContext(bool includeConfig = true)
        {
            Log.Debug("ObjectFactory.GetContext(1)");
            string url = "";
            string spAppToken = "";
            string spAppWebUrl = "";
            string spHostUrl = "";
            string spLanguage = "";
            int languageId = 0;
            int defaultLanguageId = 0;
            string spSiteCollectionId = Guid.Empty.ToString() + "_" + Guid.Empty.ToString();
            // Without an HTTP request, every SharePoint value stays empty and both language ids
            // stay 0.
            if (HttpContext.Current != null)
            {
                Log.Debug("ObjectFactory.GetContext(2)");
                // Keeps only the scheme, host and port of the request URL.
                url = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority);
                var cookie = Zenlatro.Common.AppManager.Cookie.GetHttpCookie() as HttpCookie;

                // These language values come from the cookie helpers before the branch below, so
                // the refresh branch writes back these values and not ones taken from the request.
                languageId = Zenlatro.Common.AppManager.Cookie.GetLanguageId();
                string spLanguageDirection = Zenlatro.Common.AppManager.Cookie.GetLanguageDirection();
                defaultLanguageId = Zenlatro.Common.AppManager.Cookie.GetDefaultLanguageId();

                // The app token is only ever logged as "[hidden]", never as its value.
                Log.Debug($"ObjectFactory.GetContext(3) => url = {url}, " +
                    $"languageId = {languageId}, " +
                    $"languageDirection = {spLanguageDirection}, " +
                    $"defaultLanguageId = {defaultLanguageId}, " +
                    $"akuCookie == null = {cookie == null}, " +
                    $"SPAppToken = {(HttpContext.Current.Request.Unvalidated["SPAppToken"] == null ? "" : "[hidden]")}, " +
                    $"AutoLogin = {HttpContext.Current.Request.Form["AutoLogin"]}");


                // A token on the request wins over an existing cookie; a missing cookie also
                // forces a refresh from the request, even without a token.
                if (cookie == null || HttpContext.Current.Request.Unvalidated["SPAppToken"] != null)
                {
                    // Unvalidated reads bypass ASP.NET request validation for these values.
                    spAppToken = HttpContext.Current.Request.Unvalidated["SPAppToken"];
                    spAppWebUrl = HttpContext.Current.Request.Unvalidated["SPAppWebUrl"];
                    spHostUrl = HttpContext.Current.Request.Unvalidated["SPHostUrl"];
                    spLanguage = HttpContext.Current.Request.Unvalidated["SPLanguage"];
                    spSiteCollectionId = HttpContext.Current.Request.Unvalidated["sitecollectionid"];
                    Log.Debug($"ObjectFactory.GetContext(4) => spAppToken = {(string.IsNullOrEmpty(spAppToken) ? "" : "[hidden]")}, spAppWebUrl = {spAppWebUrl}, spHostUrl = {spHostUrl}, spSiteCollectionId = {spSiteCollectionId}, spLanguage = {spLanguage}");
                    // The subsite id and landing site are reset to empty, Authorized is "true"
                    // only when a token is present, and the site URL is stored Base64-encoded.
                    Dictionary<string, string> cookieValue = new Dictionary<string, string>
                    {
                        { "SPAppToken", spAppToken },
                        { "SPAppWebUrl", spAppWebUrl },
                        { "SPHostUrl", spHostUrl },
                        { "SPLanguage", spLanguage },
                        { "languageid", languageId.ToString() }, //languageid
                        { "languagedirection", spLanguageDirection },
                        { "defaultlanguageid", defaultLanguageId.ToString() }, // defaultlanguageid
                        { InterChangeKeys.SubSiteId, "" },
                        { InterChangeKeys.LandingDefaultSite,  "" },
                        { AppSettings.OAuth.Authorized , string.IsNullOrEmpty(spAppToken) ? "" : "true"},
                        { AppSettings.OAuth.SiteUrl, CommonUtility.Base64Encode(spHostUrl)},
                        { "selectedSiteCollection", spHostUrl},
                        { InterChangeKeys.SiteCollectionId, spSiteCollectionId}
                    };
                    Zenlatro.Common.AppManager.Cookie.SetValue(cookieValue);

                    Log.Debug("ObjectFactory.GetContext(5) - AppManager.Cookie Set");
                }
                else
                {
                    // The existing cookie supplies the values, and the request's own parameters
                    // are ignored.
                    spAppToken = cookie["SPAppToken"];
                    spAppWebUrl = cookie["SPAppWebUrl"];
                    spHostUrl = cookie["SPHostUrl"];
                    spLanguage = cookie["SPLanguage"];
                    Log.Debug($"ObjectFactory.GetContext(6) => spAppToken = {(string.IsNullOrEmpty(spAppToken) ? "" : "[hidden]")}, spAppWebUrl = {spAppWebUrl}, spHostUrl = {spHostUrl}, spLanguage = {spLanguage}");
                }
            }
            Log.Debug($"ObjectFactory.GetContext(7) spAppToken:{(string.IsNullOrEmpty(spAppToken) ? "" : "[hidden]")}, url:{url}, spLanguage:{spLanguage}, defaultLanguageId:{defaultLanguageId}, languageId:{languageId}");

            // When includeConfig is true, the configuration is fetched from the configuration
            // service on every call.
            var applicationContext = new ApplicationContext()
            {
                Config = includeConfig ? GetConfiguration().Get() : new ApplicationConfiguration(),
                Url = url,
                SPAppToken = spAppToken,
                SPAppWebUrl = spAppWebUrl,
                SPHostUrl = spHostUrl,
                SPLanguage = spLanguage,
                DefaultLanguageId = defaultLanguageId,
                LanguageId = languageId
            };
            Log.Debug("ObjectFactory.GetContext(8) return context");
            return applicationContext;


        }
    }
}
