/*
 * Builds SharePoint CSOM ClientContext objects for BaseService and resolves the site-collection
 * identifier that later requests rely on. CreateClientContext picks a path in this order: a token
 * in SpAccessToken (or an S2S service-account pool), then a background SharePoint URL in session
 * state, then the configured auth mode. The credential-token and auth-mode paths then call
 * SetSiteCollectionIdToSession, which, unless DoNotUpdateCookies is set, calls GetSiteCollectionId
 * to store the piped site/web id and to cache the web template and a list-based mode string in
 * session state. Shared state includes SpAccessToken, SubSite, session keys from InterChangeKeys,
 * and a cached background password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Exceptions;
using Zenlatro.Common.Utilities;
using Zenlatro.Infrastructure.SharePoint;
using Zenlatro.Infrastructure.SharePoint.Authentication;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Core;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json;
using static Zenlatro.Logging.TraceEvents;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Common;

namespace Zenlatro.Interchange.Services
{
    public abstract partial class BaseService : ContextHelper, IBaseService, IInterchangeConnection
    {
        /// <summary>
        /// Returns the access token of a claims context for the site url when the token is AADWithUrl; otherwise returns the token itself.
        /// </summary>
        public static string GetAccessTokenForAdFalse(string token, string siteUrl)
        {
            Log.Debug("GetAccessTokenForAdFalse AADWithUrl " + siteUrl);

            // The comparison is exact and case-sensitive, and a null token throws here before any
            // logging of the result.
            if (token.Equals("AADWithUrl"))
            {
                // The claims context is only used to read its access token and is disposed on
                // return; the returned string is what the caller keeps.
                using (var context = GetClientContextUsingClaim(siteUrl, true))
                {
                    string accessTokenForAdFalse = context.GetAccessToken();
                    Log.Debug("GetAccessTokenForAdFalse AADWithUrl token = " + token + " / actualToken obtained = " + !String.IsNullOrEmpty(accessTokenForAdFalse));
                    return accessTokenForAdFalse;
                }
            }
            else
                return token;
        }

        /// <summary>
        /// Creates the Client Context using the sp access token
        /// </summary>
        /// <returns>ClientContext</returns>
        public ClientContext CreateClientContext(string siteUrl = "")
        {
            // Stays null until a switch case assigns it, so the catch block can tell a failure
            // during creation from one during SetSiteCollectionIdToSession.
            ClientContext context = null;
            Log.Debug("CreateClientContext SpAccessToken present = " + !String.IsNullOrEmpty(SpAccessToken));

            // Taken when a token already exists, or when the mode is S2S and the service-account
            // pool has at least one credential; otherwise the background URL and then the
            // auth-mode switch are tried.
            if (!String.IsNullOrEmpty(SpAccessToken) || (AppSettings.GetAuthMode() == "S2S" && AppSettings.ServiceAccountPool.Credential.Any()))
            {
                if (String.IsNullOrEmpty(siteUrl))
                {
                    siteUrl = SpCurrentSiteUrl;
                }


                // A token prefixed with "Credential " carries a JSON object of UserName, Password
                // and Domain, which GetCredentialContext turns into a NetworkCredential.
                if (!String.IsNullOrEmpty(SpAccessToken) && SpAccessToken.StartsWith("Credential "))
                {
                    return GetCredentialContext(siteUrl);
                }
                else if (AppSettings.GetAuthMode() == "S2S" && AppSettings.ServiceAccountPool.Credential.Any() && String.IsNullOrEmpty(SpAccessToken))
                {
                    //Get Random from pool, resolve context, build global access token in a efficent way.
                    SpAccessToken = "Credential " + Serializer.JsonSerialize(CommonUtility.GetRandomCredentialFromServiceAccountPool());
                    // SpAccessToken now holds the chosen pool credential, so later calls on this
                    // instance take the "Credential " branch above and reuse the same account
                    // instead of drawing another.
                    return GetCredentialContext(siteUrl);
                }
                else if (SpAccessToken.Equals("AADWithUrl"))
                {
                    // At this point SpAccessToken is non-empty, because an empty token with a
                    // non-empty S2S pool was handled by the branch above.
                    Log.Debug("CreateClientContext AADWithUrl " + siteUrl);
                    return GetClientContextUsingClaim(siteUrl, true);
                }
                else
                {
                    // Any other non-empty token is passed through as an OAuth access token;
                    // neither this branch nor the AADWithUrl branch calls
                    // SetSiteCollectionIdToSession.
                    Log.Debug("CreateClientContext GetOAuthClientContext " + siteUrl);
                    return GetOAuthClientContext(siteUrl, SpAccessToken);
                }
            }

            // A background URL in session state yields a context from GetBackgroundClientContext,
            // returned directly without the site-collection caching step.
            if (!String.IsNullOrEmpty(AppManager.SessionState.Get<String>(InterChangeKeys.BackgroundSharePointUrl)))
            {
                if (string.IsNullOrEmpty(siteUrl))
                {
                    siteUrl = AppManager.SessionState.Get<String>(InterChangeKeys.BackgroundSharePointUrl);
                }
                return GetBackgroundClientContext(siteUrl);
            }
            if (String.IsNullOrEmpty(siteUrl))
            {
                siteUrl = SpCurrentSiteUrl;
            }

            // Only reached with an empty SpAccessToken and no usable S2S pool, so "S2S" here means
            // high-trust without pooled credentials.
            var authMode = AppSettings.GetAuthMode();

            try
            {
                Log.Debug("CreateClientContext AuthMode " + authMode);
                switch (authMode)
                {
                    case "NTLM":
                        string username;
                        // TryGetValue leaves the variable null when a setting is missing;
                        // NetworkCredential is still built with whatever values were found.
                        Context.Settings.TryGetValue("UserName", out username);
                        string password;
                        Context.Settings.TryGetValue("Password", out password);
                        string domain;
                        Context.Settings.TryGetValue("Domain", out domain);
                        // The NTLM context targets the SPUrl setting stored in _spUrl, not the
                        // siteUrl argument resolved above.
                        Context.Settings.TryGetValue("SPUrl", out _spUrl);
                        NetworkCredential myCredentials = new NetworkCredential(username, password, domain);
                        context =
                            new ClientContext(_spUrl)
                            {
                                Credentials = myCredentials
                            };
                        break;

                    case "S2S":
                        context = GetClientContextUsingHighTrust();
                        break;

                    case "PING":
                        context = GetPingClientContextUsingClaim();
                        break;

                    // "IDP" and "ADFS" share the same claims path.
                    case "IDP":
                    case "ADFS":
                        context = GetAdfsClientContextUsingClaim();
                        break;

                    case "AAD":
                        context = GetClientContextUsingClaim(siteUrl, true);
                        break;

                    case "OAuth":
                        context = GetOAuthClientContext(siteUrl, "");
                        break;

                    case "Credentials":
                        context = GetCredentialClientContext(null, siteUrl);
                        break;

                    // Unknown modes throw; the catch below logs the URL and mode and rethrows.
                    default:
                        Log.Error("CreateClientContext: Invalid AuthMode detected:" + authMode);
                        throw new Exception("Invalid AuthMode");
                }

                // Runs for every mode in the switch, so a failing root-web query here also fails
                // context creation.
                SetSiteCollectionIdToSession(context);
            }
            catch (Exception ex)
            {
                if (context == null)
                {
                    Log.Error("CreateClientContext: context is null or unable to create context.");
                }

                Log.Error("CreateClientContext: Site URL: " + siteUrl);
                Log.Error("CreateClientContext: Current AuthMode is " + authMode);
                Log.Error(ex);

                // A bare throw keeps the original stack trace for callers.
                throw;
            }
            return context;
        }
        /// <summary>
        /// Loads Site and the root web in one ExecuteQuery round trip, then builds the piped
        /// site-id/web-id string and uses it as the key for two per-site session values that are
        /// computed only once per session.
        /// </summary>
        protected string GetSiteCollectionId(ClientContext context)
        {
            context.Load(context.Site);
            var rootWeb = GetRootWeb(context);
            context.Load(rootWeb);
            context.ExecuteQuery("BaseService.SetSiteCollectionIdToSession (CLASSIC)");
            string tempSiteId = CoreUtility.GetPipedFormatSiteIdWebId(context.Site.Id.ToString().Replace("{", "").Replace("}", ""), FormattedSiteId(rootWeb));

            string webTemplateKey = InterChangeKeys.GetSiteWebTemplate(tempSiteId);
            var webTemplate = AppManager.SessionState.Get<string>(webTemplateKey);
            // Only a missing value triggers a write, so the first template seen for a site id
            // stays in session.
            if (webTemplate == null )
            {
                webTemplate = rootWeb.WebTemplate;
                AppManager.SessionState.Put(webTemplateKey, webTemplate);
            }
            Log.Debug("BaseService:GetSiteCollecionId:WebTemplate " + webTemplate);

            string siteCollectionModeKey = InterChangeKeys.GetSiteCollectionMode(tempSiteId);
            var siteCollectionMode = AppManager.SessionState.Get<string>(siteCollectionModeKey);
            if (siteCollectionMode == null)
            {
                // GetAllLists returns an empty list on failure, which makes all three mode flags
                // False.
                var allLists = GetAllLists(rootWeb);
                Log.Debug("allLists => " + string.Join(",", allLists));
                // The three flags are mutually exclusive: both lists present gives
                // "False:False:True", only WidgetsList gives "True:False:False", only PageUrlsList
                // gives "False:True:False", neither gives "False:False:False".
                bool lookbookMode = allLists.Contains(InterChangeKeys.WidgetsList.ToLower()) && allLists.Contains(InterChangeKeys.PageUrlsList.ToLower());
                bool contentMode = !lookbookMode && allLists.Contains(InterChangeKeys.WidgetsList.ToLower());
                bool navigationMode = !contentMode && !lookbookMode && allLists.Contains(InterChangeKeys.PageUrlsList.ToLower());
                // bool.ToString produces "True"/"False", so the stored string uses those
                // capitalised words separated by colons.
                siteCollectionMode = $"{contentMode}:{navigationMode}:{lookbookMode}";
                AppManager.SessionState.Put(siteCollectionModeKey, siteCollectionMode);
            }
            Log.Debug("BaseService:GetSiteCollecionId:SiteCollectionMode " + siteCollectionMode);

            return tempSiteId;
        }

        /// <summary>
        /// Computes the same piped id as GetSiteCollectionId but has no session side effects.
        /// </summary>
        protected string GetSiteIdWebId(ClientContext context)
        {
            context.Load(context.Site);
            var rootWeb = GetRootWeb(context);
            context.Load(rootWeb);
            context.ExecuteQuery("BaseService.GetSiteIdWebId");
            return CoreUtility.GetPipedFormatSiteIdWebId(context.Site.Id.ToString().Replace("{", "").Replace("}", ""), FormattedSiteId(rootWeb));
        }
        /// <summary>
        /// Returns the Id of the web from GetWeb for the given URL, or string.Empty when context
        /// creation or the query fails; errors are only logged.
        /// </summary>
        public string GetSiteIdFromUrl(string url)
        {
            string returnSiteId = string.Empty;
            try
            {
                // The using block disposes the context whether the query succeeds or throws.
                using (ClientContext context = CreateClientContext(url))
                {
                    Web web = GetWeb(context);

                    Site site = context.Site;
                    var rootWeb = context.Site.RootWeb;
                    context.Load(web);
                    context.ExecuteQuery();

                    returnSiteId = web.Id.ToString();
                    Log.Debug($"{nameof(GetSiteIdFromUrl)}: Found Using SiteID: {returnSiteId} - SPURL:{url}");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"{nameof(GetSiteIdFromUrl)}: Unable to find SiteID!!!{ex.Message}");
            }
            return returnSiteId;
        }
        /// <summary>
        /// Titles are lower-cased so callers must compare against lower-cased names, as
        /// GetSiteCollectionId does with ToLower on the keys.
        /// </summary>
        List<string> GetAllLists(Web web)
        {
            List<string> allLists = new List<string>();
            try
            {
                var Lists = web.Lists;
                var results = web.Context.LoadQuery(Lists);
                web.Context.ExecuteQuery("BaseService.ListExists(allLists)");
                allLists = results.Select(l => l.Title.ToLower()).ToList();
            }
            catch (Exception exception)
            {
                // Failures are swallowed and the empty list created above is returned.
                Log.Error($"BaseService.ListExists(allLists) => {exception}");
            }
            return allLists;
        }

        /// <summary>
        /// Refreshes the stored site-collection id from the server when the cookie has none, when
        /// the current request posts an SPAppToken form field, or when CoreUtility reports an
        /// invalid site-collection mode.
        /// </summary>
        private void SetSiteCollectionIdToSession(ClientContext context)
        {
            Log.Debug("SetSiteCollectionIdToSession started");
            if (DoNotUpdateCookies)
            {
                Log.Debug("SetSiteCollectionIdToSession skipping set cookies");
            }
            else
            {
                Log.Debug("SetSiteCollectionIdToSession trying to set cookies");
                var cookieDoesNotHaveSiteCollectionId = String.IsNullOrEmpty(CoreUtility.GetSiteCollectionId(true));
                var contextNotNull = System.Web.HttpContext.Current != null;
                var contextHasSpAccessToken = contextNotNull && System.Web.HttpContext.Current.Request.Form["SPAppToken"] != null;
                var validSiteCollectionMode = CoreUtility.IsValidSiteCollectionMode();

                Log.Debug(
                    $"SetSiteCollectionIdToSession: cookieDoesNotHaveSiteCollectionId={cookieDoesNotHaveSiteCollectionId}, contextNotNull={contextNotNull}, contextHasSpAccessToken={contextHasSpAccessToken}, validSiteCollectionMode={validSiteCollectionMode}");
                // && binds tighter than ||, so this reads as: no cookie id, or (HTTP context
                // present and SPAppToken posted), or invalid mode; for example a cached id, no
                // SPAppToken and a valid mode skips the server call.
                if (cookieDoesNotHaveSiteCollectionId || contextNotNull && contextHasSpAccessToken || !validSiteCollectionMode)
                {
                    Log.Debug("SetSiteCollectionIdToSession: SiteCollectionId is not cached, reading from Server ");

                    // An SPAppToken post resets SubSite to null before the id is recomputed from
                    // the context.
                    if (contextNotNull && contextHasSpAccessToken)
                    {
                        Log.Debug("SetSiteCollectionIdToSession: Setting subsite as null");
                        SubSite = null;
                    }

                    Log.Debug("SetSiteCollectionIdToSession setting cookies");
                    // GetSiteCollectionId issues a server query and may also fill the template and
                    // mode session entries.
                    CoreUtility.SetSiteCollectionId(GetSiteCollectionId(context));
                }
            }
            Log.Debug("SetSiteCollectionIdToSession completed");
        }

        /// <summary>
        /// Builds the background user's password as a SecureString from one of two sources chosen
        /// by BackgroundPasswordMode.
        /// </summary>
        private static SecureString GetBackgroundUserPassword()
        {
            var secureString = new SecureString();

            string backgroundUserPassword;

            // "protecteddata" is matched ignoring case; any other value, including differently
            // spelled ones, reads the secret from the key vault URI.
            if (AppSettings.BackgroundPasswordMode.Equals("protecteddata", StringComparison.CurrentCultureIgnoreCase))
            {
                backgroundUserPassword = CommonUtility.Decrypt(AppSettings.BackgroundPassword);
            }
            else
            {
                backgroundUserPassword = KeyVaultUtility.GetSecret(AppSettings.KeyVaultSecretUri);
            }

            // Characters are appended one by one; the SecureString is not made read-only, so the
            // cached instance can still be changed.
            foreach (char c in backgroundUserPassword)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }
        /// <summary>
        /// Creates a context without a user request, choosing between the "OAuth:Background" bearer
        /// token, app-only id/secret, and a username/password credential in that order.
        /// </summary>
        protected ClientContext GetBackgroundClientContext(string sharepointSiteUrl)
        {
            ClientContext clientContext;
            var tenantConfig = AppSettings.GetTenantConfig(null);

            // An empty URL falls back to the tenant's configured SharePointUri.
            if (string.IsNullOrEmpty(sharepointSiteUrl))
                sharepointSiteUrl = tenantConfig.SharePointUri;

            if (AppSettings.GetBackgroundUser() == "OAuth:Background")
            {
                Log.Debug("Creating Background Client Context for " + sharepointSiteUrl + " as tenant = " + tenantConfig.TenantId + " / user = " + AppSettings.GetBackgroundUser());
                clientContext = new ClientContext(sharepointSiteUrl);
                // The token is fetched once here and captured by the handler, so every request
                // made through this context sends the same bearer value.
                var token = GetSpToken(tenantConfig.TenantId, AppSettings.GetBackgroundUser(), tenantConfig.BackgroundProcessorKey, false);
                clientContext.ExecutingWebRequest += (s, e) => e.WebRequestExecutor.WebRequest.Headers.Add("Authorization", "Bearer " + token);
            }
            else if (!string.IsNullOrEmpty(tenantConfig.SharePointAppOnlyAppId) && !string.IsNullOrEmpty(tenantConfig.SharePointAppOnlyAppSecret))
            {
                // App-only is used only when both the app id and the app secret are configured.
                clientContext = TokenHelper.GetClientContextWithAccessToken(sharepointSiteUrl, GetConfiguredAppOnlyAccessToken(sharepointSiteUrl));
            }
            else
            {
                clientContext = new ClientContext(sharepointSiteUrl);
                {
                    var domainUserName = AppSettings.GetBackgroundUser();
                    var backgroundPasswordCacheKey = InterChangeKeys.GetBackgroundPasswordCacheKey();
                    // The password is cached so the decrypt or key-vault call happens only when
                    // the cache entry is absent.
                    var cachedPassword = AppManager.Caching.Get<SecureString>(backgroundPasswordCacheKey);
                    if (cachedPassword == null)
                    {
                        cachedPassword = GetBackgroundUserPassword();
                        AppManager.Caching.Add(backgroundPasswordCacheKey, cachedPassword);
                    }

                    if (!String.IsNullOrEmpty(AppSettings.GetTenantConfig(null).SharePointAppId))
                    {
                        // Exchange the ADFS identity for one SPO can use.
                        clientContext.Credentials = new SharePointOnlineCredentials(domainUserName, cachedPassword);
                    }
                    else
                    {
                        // The name must contain a backslash; "CORP\svc" yields domain "CORP" and
                        // user "svc", while a name without one makes index 1 throw
                        // IndexOutOfRangeException.
                        var splitDomainUserName = domainUserName.Split('\\');
                        var domain = splitDomainUserName[0];
                        var userName = splitDomainUserName[1];

                        clientContext.Credentials = new NetworkCredential(userName, cachedPassword, domain);
                    }
                }
            }
            return clientContext;
        }

        /// <summary>
        /// Creates a context for a specific user identification; the site URL comes from
        /// CoreUtility.ResolveSiteAddress, and NTLM and S2S are not accepted here and fall to the
        /// invalid-mode error.
        /// </summary>
        public ClientContext CreateClientContextForMailAddin(string uniqueUserIdentification)
        {
            ClientContext context = null;

            var authMode = AppSettings.GetAuthMode();

            try
            {
                string spSiteUrl = CoreUtility.ResolveSiteAddress("", true);
                switch (authMode)
                {

                    case "PING":
                        // A context token from the request takes precedence; only without one is a
                        // claims helper built for the given user.
                        string contextTokenPing = ContextUtility.GetContextToken(false);
                        if (string.IsNullOrEmpty(contextTokenPing))
                        {
                            PINGClaimsHelper helper = new PINGClaimsHelper(spSiteUrl, uniqueUserIdentification);
                            context = new ClientContext(spSiteUrl);
                            context.ExecutingWebRequest += helper.clientContext_ExecutingWebRequest;
                        }
                        else
                        {
                            try
                            {
                                context = TokenHelper.GetClientContextWithContextToken(ContextUtility.GetSpHostUrl(false),
                                    contextTokenPing, System.Web.HttpContext.Current.Request.Url.Authority);
                            }
                            catch (Exception ex)
                            {
                                // Failures from the token helper are wrapped in
                                // SharePointException with the original as inner exception.
                                throw new SharePointException("GetClientContextUsingClaim: " + ex.Message, ex);
                            }
                        }

                        break;

                    case "ADFS":
                        string contextTokenAdfs = ContextUtility.GetContextToken(false);
                        if (string.IsNullOrEmpty(contextTokenAdfs))
                        {
                            ADFSClaimsHelper helper = new ADFSClaimsHelper(spSiteUrl, uniqueUserIdentification);
                            context = new ClientContext(spSiteUrl);
                            context.ExecutingWebRequest += helper.clientContext_ExecutingWebRequest;
                        }
                        else
                        {
                            try
                            {
                                context = TokenHelper.GetClientContextWithContextToken(ContextUtility.GetSpHostUrl(false),
                                    contextTokenAdfs, System.Web.HttpContext.Current.Request.Url.Authority);
                            }
                            catch (Exception ex)
                            {
                                throw new SharePointException("GetClientContextUsingClaim: " + ex.Message, ex);
                            }
                        }

                        break;

                    case "AAD":
                        string contextToken = ContextUtility.GetContextToken(false);
                        if (string.IsNullOrEmpty(contextToken))
                        {
                            var tenantConfig = AppSettings.GetTenantConfig(null);
                            // The AAD helper additionally needs the tenant's SharePointAppId.
                            SpOnlineClaimsHelper helper = new SpOnlineClaimsHelper(spSiteUrl, uniqueUserIdentification, tenantConfig.SharePointAppId);
                            context = new ClientContext(spSiteUrl);
                            context.ExecutingWebRequest += helper.clientContext_ExecutingWebRequest;
                        }
                        else
                        {
                            try
                            {
                                context = TokenHelper.GetClientContextWithContextToken(ContextUtility.GetSpHostUrl(false),
                                    contextToken, System.Web.HttpContext.Current.Request.Url.Authority);
                            }
                            catch (Exception ex)
                            {
                                throw new SharePointException("GetClientContextUsingClaim: " + ex.Message, ex);
                            }
                        }

                        break;

                    case "OAuth":
                        // OAuth and Credentials get empty URLs, leaving the URL choice to those
                        // helpers.
                        context = GetOAuthClientContext("", "");
                        break;

                    case "Credentials":
                        context = GetCredentialClientContext(null, "");
                        break;

                    default:
                        Log.Error("Invalid AuthMode detected:" + authMode);
                        throw new Exception("Invalid AuthMode");
                }

                // Unlike SetSiteCollectionIdToSession, this only checks for a missing cookie id
                // and DoNotUpdateCookies, not the SPAppToken post or the mode.
                if (String.IsNullOrEmpty(CoreUtility.GetSiteCollectionId(true)) && !DoNotUpdateCookies)
                {
                    Log.Debug("CreateClientContextForMailAddin: SiteCollectionId is not cached, reading from Server ");

                    CoreUtility.SetSiteCollectionId(GetSiteCollectionId(context));
                }
            }
            catch (Exception ex)
            {
                if (context == null)
                {
                    Log.Error("context is null or unable to create context.");
                }

                Log.Error("Current AuthMode is " + authMode);
                Log.Error(ex);

                throw;
            }
            return context;
        }

        private static ClientContext GetPingClientContextUsingClaim()
        {
            return GetClientContext("PING");
        }

        private static ClientContext GetAdfsClientContextUsingClaim()
        {
            return GetClientContext("ADFS");
        }

        /// <summary>
        /// Shared by the PING and ADFS wrappers: uses the request's context token when present,
        /// otherwise a claims helper for the resolved site URL without a user identification.
        /// </summary>
        private static ClientContext GetClientContext(String type)
        {
            ClientContext context;
            string contextToken = ContextUtility.GetContextToken(false);
            if (!String.IsNullOrEmpty(contextToken))
            {
                try
                {
                    // Needs System.Web.HttpContext.Current for the request authority.
                    context = TokenHelper.GetClientContextWithContextToken(ContextUtility.GetSpHostUrl(false),
                        contextToken, System.Web.HttpContext.Current.Request.Url.Authority);
                }
                catch (Exception ex)
                {
                    throw new SharePointException("GetClientContextUsingClaim: " + ex.Message, ex);
                }
            }
            else
            {
                string spSiteUrl = CoreUtility.ResolveSiteAddress("", true);
                switch (type)
                {
                    case "PING":
                        PINGClaimsHelper pingHelper = new PINGClaimsHelper(spSiteUrl);
                        context = new ClientContext(spSiteUrl);
                        context.ExecutingWebRequest += pingHelper.clientContext_ExecutingWebRequest;
                        break;

                    case "ADFS":
                        ADFSClaimsHelper adfsHelper = new ADFSClaimsHelper(spSiteUrl);
                        context = new ClientContext(spSiteUrl);
                        context.ExecutingWebRequest += adfsHelper.clientContext_ExecutingWebRequest;
                        break;

                    default:
                        // Only "PING" and "ADFS" are passed by the two wrappers above, so this
                        // case is not reached through them.
                        throw new Exception("invalid type; should have been caught above");
                }
            }
            return context;
        }
        private ClientContext GetCredentialContext(string siteUrl)
        {
            // Strips the "Credential " marker and parses the remaining JSON; the dictionary must
            // contain UserName, Password and Domain or the indexer throws KeyNotFoundException.
            var credentials = Serializer.JsonDeserialize<Dictionary<string, string>>(SpAccessToken.Replace("Credential ", ""));
            ClientContext context = new ClientContext(siteUrl)
            {
                Credentials = new NetworkCredential(credentials["UserName"], credentials["Password"], credentials["Domain"])
            };
            // The site-collection id step runs here, so both credential paths in
            // CreateClientContext get it.
            SetSiteCollectionIdToSession(context);
            return context;
        }
    }
}
