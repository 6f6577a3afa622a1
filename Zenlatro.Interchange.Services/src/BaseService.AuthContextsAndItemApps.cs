/*
 * Builds SharePoint CSOM ClientContext objects for the current request and decorates items with
 * app fields. GetClientContextNoConfig picks the authentication path. It checks a held token or
 * the service account pool first, then a background URL held in session, and then the configured
 * auth mode. The token, pool and background paths return early. Only the auth-mode switch records
 * the site collection id in session. The instance's SpAccessToken can be set during that choice,
 * so later calls on the same instance reuse it. AddAppsToItems, GetAppForItem and
 * GetAppFieldsForItem run as a chain: each item is matched to an app, and ids, links and an
 * edit-permission flag are appended to its Fields.
 */
using AutoMapper;
using Zenlatro.Infrastructure.SharePoint;
using Zenlatro.Infrastructure.SharePoint.Authentication;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Principal;
using System.Threading;
using System.Web;
using Zenlatro.Interchange.Core.Enums;
using System.Security;
using Zenlatro.Common;
using System.Security.Claims;
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Services.Core;

namespace Zenlatro.Interchange.Services
{
    public abstract partial class BaseService : ContextHelper, IBaseService, IInterchangeConnection
    {
        /// <summary>
        /// Returns the client context without any configuration information. Be very careful executing this request.
        /// </summary>
        /// <returns></returns>
        protected ClientContext GetClientContextNoConfig(string siteUrl = "")
        {

            // The token is logged only as "***" or an empty string, so the log shows whether one
            // is present but never its value.
            TraceEvents.Log.Debug($"GetClientContextNoConfig siteURL=>{siteUrl}; SpAccessToken=>{(string.IsNullOrEmpty(SpAccessToken) ? "" : "***")}");


            ClientContext context = null;

            // This block is entered when a token is already held or the service account pool has
            // at least one credential. An empty siteUrl falls back first to SpCurrentSiteUrl and
            // then to the SharePoint host URL.
            if (!string.IsNullOrEmpty(SpAccessToken) || AppSettings.ServiceAccountPool.Credential.Count > 0)
            {

                if (string.IsNullOrEmpty(siteUrl))
                {
                    siteUrl = SpCurrentSiteUrl;

                    siteUrl = string.IsNullOrEmpty(siteUrl) ? ContextUtility.GetSpHostUrl(false) : siteUrl;
                }

                //Return service account context if sp token holds credentials
                if (SpAccessToken.StartsWith("Credential "))
                {
                    // A token prefixed with "Credential " holds a serialized service account, so
                    // it is handed to GetCredentialContext rather than sent as a bearer token.
                    return GetCredentialContext(siteUrl);
                }
                
                if (AppSettings.GetAuthMode() == "S2S"
                    && AppSettings.ServiceAccountPool.Credential.Any() && string.IsNullOrEmpty(SpAccessToken))
                {
                    // In S2S mode with no token yet, one random pool account is serialized into
                    // SpAccessToken behind the "Credential " prefix. Later calls on this instance
                    // then take the branch above and keep using that same account.
                    SpAccessToken = "Credential " + Common.Utilities.Serializer.JsonSerialize(Common.Utilities.CommonUtility.GetRandomCredentialFromServiceAccountPool());
                    return GetCredentialContext(siteUrl);
                }

                // Any other held token is attached as a bearer token on each request.
                return GetOAuthClientContext(siteUrl, SpAccessToken);
            }

            // A SharePoint URL stored in session under BackgroundSharePointUrl selects the
            // background context, and that URL also serves as the default site.
            if (!string.IsNullOrEmpty(AppManager.SessionState.Get<string>(InterChangeKeys.BackgroundSharePointUrl)))
            {
                if (string.IsNullOrEmpty(siteUrl))
                {
                    siteUrl = AppManager.SessionState.Get<string>(InterChangeKeys.BackgroundSharePointUrl);
                }
                return GetBackgroundClientContext(siteUrl);
            }

            if (string.IsNullOrEmpty(siteUrl))
            {
                siteUrl = SpCurrentSiteUrl;
            }

            var authMode = AppSettings.GetAuthMode();
            try
            {
                // Only an empty siteUrl is passed to ResolveSiteAddress, with the flag set to
                // true. A non-empty value is kept unchanged.
                siteUrl = !string.IsNullOrEmpty(siteUrl) ? siteUrl : CoreUtility.ResolveSiteAddress(siteUrl, true);

                switch (authMode)
                {
                    case "S2S":
                        string spHostUrl = ContextUtility.GetSpHostUrl(false);
                        // The Windows identity path is used only when a host URL is known and the
                        // session is not yet marked as high-trust logged in. Otherwise context
                        // stays null and the fallback below decides.
                        if (!string.IsNullOrEmpty(spHostUrl) && !AppManager.SessionState.Get<bool>(InterChangeKeys.AuthHighTrustLoggedIn))
                        {
                            TraceEvents.Log.Debug(string.Format("GetClientContextUsingHighTrust GetSpHostUrl={0}, HttpContext.Current.Request >>>LogonUserIdentity.Name={1}, .IsAuthenticated={2},.User.Identity.Name={3}, System.Environment.UserName={4}, System.Security.Principal.WindowsIdentity.GetCurrent().Name={5}",
                                                                        spHostUrl,
                                                                        HttpContext.Current.Request.LogonUserIdentity.Name,
                                                                        HttpContext.Current.Request.IsAuthenticated,
                                                                        HttpContext.Current.User.Identity.Name,
                                                                        System.Environment.UserName,
                                                                        System.Security.Principal.WindowsIdentity.GetCurrent().Name));

                            context = TokenHelper.GetS2SClientContextWithWindowsIdentity(new Uri(spHostUrl),
                                                                                            HttpContext.Current.Request.LogonUserIdentity);
                        }

                        // If the session is marked logged in, a new S2S token is issued for
                        // siteUrl with a null identity. If not, a null context is treated as an
                        // expired or invalid login and throws SharePointException.
                        if (context == null)
                        {
                            if (AppManager.SessionState.Get<bool>(InterChangeKeys.AuthHighTrustLoggedIn))
                            {
                                string newAccessToken = TokenHelper.GetS2SAccessTokenWithWindowsIdentity(new Uri(siteUrl), null);
                                context = TokenHelper.GetClientContextWithAccessToken(siteUrl, newAccessToken);
                            }
                            else
                            {
                                throw new SharePointException("GetClientContextUsingHighTrust: context is null or invalid login context, this most likely means your token expired.");
                            }
                        }

                        if (AppSettings.CustomCertificateValidation)
                        {
                            // ServicePointManager is static, so this callback replaces the one for
                            // every HTTPS call in the process, not just this context. It accepts a
                            // certificate only when SslPolicyErrors is None.
                            ServicePointManager.ServerCertificateValidationCallback = (a, b, c, d) => { return d == SslPolicyErrors.None; };
                        }
                        break;
                    // A context token from the request is exchanged through TokenHelper, using the
                    // request's authority. Without a context token, the claims helper's
                    // clientContext_ExecutingWebRequest handler is attached, and it runs before
                    // every request the context sends.
                    case "PING":
                        spHostUrl = ContextUtility.GetSpHostUrl(false);
                        string contextToken = ContextUtility.GetContextToken(false);
                        if (!string.IsNullOrEmpty(contextToken))
                        {
                            try
                            {
                                context = TokenHelper.GetClientContextWithContextToken(spHostUrl, contextToken, HttpContext.Current.Request.Url.Authority);
                            }
                            catch (Exception ex)
                            {
                                // The failure is wrapped in a SharePointException that keeps the
                                // original as the inner exception.
                                throw new SharePointException("GetClientContextUsingClaim: " + ex.Message, ex);
                            }
                        }
                        else
                        {
                            var pingClaimGenerator = new PINGClaimsHelper(siteUrl);
                            context = new ClientContext(siteUrl);
                            context.ExecutingWebRequest += pingClaimGenerator.clientContext_ExecutingWebRequest;
                        }
                        break;
                    // This follows the same two paths as PING, but the claims are generated by
                    // ADFSClaimsHelper.
                    case "ADFS":
                        spHostUrl = ContextUtility.GetSpHostUrl(false);
                        contextToken = ContextUtility.GetContextToken(false);
                        if (!string.IsNullOrEmpty(contextToken))
                        {
                            try
                            {
                                context = TokenHelper.GetClientContextWithContextToken(spHostUrl, contextToken, HttpContext.Current.Request.Url.Authority);
                            }
                            catch (Exception ex)
                            {
                                throw new SharePointException("GetClientContextUsingClaim: " + ex.Message, ex);
                            }
                        }
                        else
                        {
                            var adfsClaimGenerator = new ADFSClaimsHelper(siteUrl);
                            context = new ClientContext(siteUrl);
                            context.ExecutingWebRequest += adfsClaimGenerator.clientContext_ExecutingWebRequest;
                        }
                        break;
                    // This differs from PING and ADFS in two ways. The token exchange prefers
                    // siteUrl over the host URL. The no-token path builds SpOnlineClaimsHelper
                    // with the tenant's SharePointAppId.
                    case "AAD":
                        TraceEvents.Log.Debug("GetClientContextNoConfig (AAD) (1)");
                        spHostUrl = ContextUtility.GetSpHostUrl(false);
                        contextToken = ContextUtility.GetContextToken(false);
                        TraceEvents.Log.Debug("GetClientContextNoConfig (AAD) (2) spHostUrl = " + spHostUrl + ", contextToken = " + (string.IsNullOrEmpty(contextToken) ? "" : "***") + " ");
                        if (!string.IsNullOrEmpty(contextToken))
                        {
                            try
                            {
                                var url = !string.IsNullOrEmpty(siteUrl) ? siteUrl : spHostUrl;
                                TraceEvents.Log.Debug("GetClientContextNoConfig (AAD) (3) siteUrl = " + siteUrl + ", url = " + url + " ");
                                context = TokenHelper.GetClientContextWithContextToken(url, contextToken, HttpContext.Current.Request.Url.Authority);
                                TraceEvents.Log.Debug("GetClientContextNoConfig (AAD) (4) GetClientContextWithContextToken success");
                            }
                            catch (Exception ex)
                            {
                                throw new SharePointException("GetClientContextNoConfig (5) : " + ex.Message, ex);
                            }
                        }
                        else
                        {
                            TraceEvents.Log.Debug("GetClientContextNoConfig (AAD) (6) SpOnlineClaimsHelper siteUrl = " + siteUrl);
                            var spService = new SpOnlineClaimsHelper(siteUrl, AppSettings.GetTenantConfig().SharePointAppId);
                            TraceEvents.Log.Debug("GetClientContextNoConfig (AAD) (7) SpOnlineClaimsHelper created");
                            context = new ClientContext(siteUrl);
                            context.ExecutingWebRequest += spService.clientContext_ExecutingWebRequest;
                            TraceEvents.Log.Debug("GetClientContextNoConfig (AAD) (8) SpOnlineClaimsHelper success");
                        }
                        break;
                    case "OAuth":
                        // When GetOAuthClientContext is called without a token, it fetches one
                        // itself through GetSpToken.
                        context = GetOAuthClientContext(siteUrl);
                        break;
                    case "Credentials":
                        // Passing null credentials makes GetCredentialClientContext read the user
                        // name, password and possibly the site from the current principal's
                        // claims.
                        context = GetCredentialClientContext(null, siteUrl);
                        break;
                    default:
                        TraceEvents.Log.Error("Invalid AuthMode detected:" + authMode);
                        // Any other auth mode string is logged and rejected. The catch below then
                        // logs it a second time together with the exception.
                        throw new Exception("Invalid AuthMode");
                }

                // Only this switch path stores the site collection id in session. The early
                // returns above never reach it.
                SetSiteCollectionIdToSession(context);
                return context;
            }
            catch (Exception ex)
            {
                if (context == null)
                {
                    TraceEvents.Log.Error("context is null or unable to create context.");
                }
                TraceEvents.Log.Error("Current AuthMode is " + authMode);
                TraceEvents.Log.Error(ex);
                // A bare throw rethrows the original exception with its stack trace intact, after
                // the mode and exception have been logged.
                throw;
            }
        }

        /// <summary>
        /// With forceSiteUrl true and a non-empty siteUrl, the token exchange targets siteUrl.
        /// Otherwise it targets the SharePoint host URL. An empty siteUrl is first resolved through
        /// ResolveSiteAddress(siteUrl, true). Without a context token, the context uses
        /// SpOnlineClaimsHelper for the resolved site.
        /// </summary>
        private static ClientContext GetClientContextUsingClaim(string siteUrl = "", bool forceSiteUrl = true)
        {
            TraceEvents.Log.Debug(string.Format("GetClientContextUsingClaim siteURL=> {0} forceSiteUrl => {1}", siteUrl, forceSiteUrl));

            ClientContext context;

            var contextToken = ContextUtility.GetContextToken(false);

            TraceEvents.Log.Debug("GetClientContextUsingClaim contextToken=>" + (string.IsNullOrEmpty(contextToken) ? "" : "***"));

            siteUrl = !string.IsNullOrEmpty(siteUrl) ? siteUrl : CoreUtility.ResolveSiteAddress(siteUrl, true);

            if (!string.IsNullOrEmpty(contextToken))
            {
                try
                {
                    var url = (forceSiteUrl && !string.IsNullOrEmpty(siteUrl)) ? siteUrl : ContextUtility.GetSpHostUrl(false);
                    TraceEvents.Log.Debug("GetClientContextUsingClaim url=>" + url);
                    context = TokenHelper.GetClientContextWithContextToken(url, contextToken, HttpContext.Current.Request.Url.Authority);
                }
                catch (Exception ex)
                {
                    throw new SharePointException("GetClientContextUsingClaim: " + ex.Message, ex);
                }
            }
            else
            {
                TraceEvents.Log.Debug("GetClientContextUsingClaim siteAddress=>" + siteUrl);

                var spService = new SpOnlineClaimsHelper(siteUrl, AppSettings.GetTenantConfig().SharePointAppId);
                context = new ClientContext(siteUrl);
                context.ExecutingWebRequest += spService.clientContext_ExecutingWebRequest;
            }
            return context;
        }

        /// <summary>
        /// The token is read once here and captured by the lambda, so every request sent by this
        /// context carries that same bearer value. GetTenantAdminClientContext instead calls
        /// GetSpToken inside its lambda, once per request.
        /// </summary>
        private ClientContext GetOAuthClientContext(string siteUrl = "", string spToken = "")
        {
            TraceEvents.Log.Debug("GetOAuthClientContext siteURL=>" + siteUrl);

            // Unlike the no-config path, the site address is always passed through
            // ResolveSiteAddress, with the flag set to false.
            string siteAddress = CoreUtility.ResolveSiteAddress(siteUrl, false);
            TraceEvents.Log.Debug("GetOAuthClientContext siteAddress=>" + siteAddress);

            if (string.IsNullOrEmpty(spToken))
            {
                spToken = GetSpToken("", "", "", false);
            }

            ClientContext context = new ClientContext(siteAddress);
            context.ExecutingWebRequest += (s, e) => e.WebRequestExecutor.WebRequest.Headers.Add("Authorization", "Bearer " + spToken);
            return context;
        }

        /// <summary>
        /// When no credentials are given, they are built as SharePointOnlineCredentials from the
        /// current principal's claims. That identity must be a ClaimsIdentity, or the cast throws.
        /// Missing userName or password claims leave empty strings.
        /// </summary>
        public ClientContext GetCredentialClientContext(ICredentials credentials, string siteUrl = "")
        {
            if (credentials == null)
            {
                string userName = "";
                string password = "";
                ClaimsIdentity userIdentity = (ClaimsIdentity)Thread.CurrentPrincipal.Identity;

                // Repeated userName or password claims overwrite each other, so the last one wins.
                // A siteUrl claim is used only while siteUrl is still empty. For example, an
                // argument "" with claims "/a" then "/b" yields "/a".
                foreach (Claim items in userIdentity.Claims)
                {

                    switch (items.Type)
                    {

                        case "userName":
                            userName = items.Value;
                            break;
                        case "password":
                            password = items.Value;
                            break;
                        case "siteUrl":
                            if (string.IsNullOrEmpty(siteUrl))
                            {
                                siteUrl = items.Value;
                            }
                            break;
                    }
                }

                credentials = new SharePointOnlineCredentials(userName, GetSecureString(password));
            }

            TraceEvents.Log.Debug("GetCredentialClientContext siteURL=>" + siteUrl);

            string siteAddress = CoreUtility.ResolveSiteAddress(siteUrl, false);
            TraceEvents.Log.Debug("GetCredentialClientContext siteAddress=>" + siteAddress);
            ClientContext context = new ClientContext(siteAddress);
            // The credentials are only attached here, and no request is sent. They are first
            // checked when the context executes a query.
            context.Credentials = credentials;

            return context;
        }

        /// <summary>
        /// The plain password is copied into a SecureString one character at a time. An empty
        /// password gives an empty SecureString.
        /// </summary>
        private static SecureString GetSecureString(string pwd)
        {
            SecureString secureString = new SecureString();
            string unsecureString = pwd;

            foreach (char c in unsecureString)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }

        /// <summary>
        /// OAuth, and AAD only when userId is exactly "OAuth:Background", fetch a token through
        /// GetSpToken with the flag true on every request. Credentials mode reads the principal's
        /// claims. Every other case, including AAD with any other userId, uses a configured
        /// app-only token.
        /// </summary>
        public ClientContext GetTenantAdminClientContext(string tenantAdminUrl, string userId = "")
        {
            TraceEvents.Log.Debug($"BaseService.GetTenantAdminClientContext tenantAdminUrl => {tenantAdminUrl}, userId = {userId}, mode = {AppSettings.GetAuthMode()}");

            ClientContext context;

            switch (AppSettings.GetAuthMode())
            {
                case "OAuth":
                    context = new ClientContext(tenantAdminUrl);
                    context.ExecutingWebRequest += (s, e) => e.WebRequestExecutor.WebRequest.Headers.Add("Authorization",
                        "Bearer " + GetSpToken("", userId, "", true));
                    break;
                case "Credentials":
                    context = GetCredentialClientContext(null, tenantAdminUrl);
                    break;
                case "AAD" when userId == "OAuth:Background":
                    context = new ClientContext(tenantAdminUrl);
                    context.ExecutingWebRequest += (s, e) => e.WebRequestExecutor.WebRequest.Headers.Add("Authorization",
                        "Bearer " + GetSpToken("", userId, "", true));
                    break;
                default:
                    // An invalid tenantAdminUrl throws UriFormatException here, before any token
                    // is requested.
                    context = TokenHelper.GetClientContextWithAccessToken(new Uri(tenantAdminUrl).ToString(),
                        GetConfiguredAppOnlyAccessToken(tenantAdminUrl));
                    break;
            }

            return context;
        }

        /// <summary>
        /// This repeats the S2S branch of GetClientContextNoConfig. The difference is that the
        /// fallback resolves its own site address through ResolveSiteAddress("", true) instead of
        /// taking a URL argument. It does not record the site collection id.
        /// </summary>
        private static ClientContext GetClientContextUsingHighTrust()
        {
            ClientContext context = null;
            string spHostUrl = ContextUtility.GetSpHostUrl(false);
            if (!string.IsNullOrEmpty(spHostUrl) && !AppManager.SessionState.Get<bool>(InterChangeKeys.AuthHighTrustLoggedIn))
            {
                TraceEvents.Log.Debug(string.Format("GetClientContextUsingHighTrust GetSpHostUrl={0}, HttpContext.Current.Request >>>LogonUserIdentity.Name={1}, .IsAuthenticated={2},.User.Identity.Name={3}, System.Environment.UserName={4}, System.Security.Principal.WindowsIdentity.GetCurrent().Name={5}",
                                                            spHostUrl,
                                                            HttpContext.Current.Request.LogonUserIdentity.Name,
                                                            HttpContext.Current.Request.IsAuthenticated,
                                                            HttpContext.Current.User.Identity.Name,
                                                            System.Environment.UserName,
                                                            System.Security.Principal.WindowsIdentity.GetCurrent().Name));

                context = TokenHelper.GetS2SClientContextWithWindowsIdentity(new Uri(spHostUrl),
                                                                                HttpContext.Current.Request.LogonUserIdentity);
            }

            if (context == null)
            {
                if (AppManager.SessionState.Get<bool>(InterChangeKeys.AuthHighTrustLoggedIn))
                {
                    string siteAddress = CoreUtility.ResolveSiteAddress("", true);
                    string newAccessToken = TokenHelper.GetS2SAccessTokenWithWindowsIdentity(new Uri(siteAddress), null);

                    context = TokenHelper.GetClientContextWithAccessToken(siteAddress, newAccessToken);
                }
                else
                {
                    throw new SharePointException("GetClientContextUsingHighTrust: context is null or invalid login context, this most likely means your token expired.");
                }
            }

            if (AppSettings.CustomCertificateValidation)
            {
                ServicePointManager.ServerCertificateValidationCallback = (a, b, c, d) => { return d == SslPolicyErrors.None; };
            }

            return context;
        }

        /// <summary>
        /// Each item's Fields list is extended in place, and nothing is returned.
        /// </summary>
        protected void AddAppsToItems(List<Item> result)
        {
            foreach (Item item in result)
            {
                List<ItemField> appFields = GetAppForItem(item);
                item.Fields.AddRange(appFields);
            }
        }

        protected List<ItemField> GetAppForItem(Item item)
        {
            List<ItemField> appFields = new List<ItemField>();
            // An item without fields gets no app fields, even when ParentApp is set.
            if (item.Fields.Count == 0)
            {
                return appFields;
            }

            ItemField appField = item.Fields.FirstOrDefault(f => f.Name == ServiceConstants.AppFieldCaption);
            // The app location field is lowercased and wrapped in slashes. For example, "News" and
            // "/News" both become "/news/". A missing or empty value stays "".
            string loc = (appField?.Value?.ToString() ?? "").ToLower();
            if (loc != "" && !loc.StartsWith("/"))
            {
                loc = "/" + loc;
            }
            if (loc != "" && !loc.EndsWith("/"))
            {
                loc += "/";
            }

            // Without a ParentApp, every content app whose first location matches is used,
            // compared case-insensitively. Several matches append several sets of fields with the
            // same names. No match appends nothing. Each app must have at least one entry in
            // Locations.
            if (item.ParentApp == null)
            {
                //If no app has been provided try and find a the app based on the location of apps
                foreach (AppConfiguration app in AppServiceInstance.GetList("content"))
                {
                    if (loc.Equals(app.Locations[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        appFields.AddRange(GetAppFieldsForItem(app, item));
                    }
                }
            }
            else
            {
                // With a ParentApp, its configuration is looked up directly and the location is
                // ignored.
                AppConfiguration app = AppServiceInstance.GetItemConfiguration(item.ParentApp);
                appFields.AddRange(GetAppFieldsForItem(app, item));
            }

            return appFields;
        }

        protected List<ItemField> GetAppFieldsForItem(AppConfiguration app, Item item)
        {
            List<ItemField> appFields = new List<ItemField>();
            // For content apps, both AppId and Id carry the instance id. Other apps use their own
            // Id.
            appFields.Add(new ItemField("AppId", app.IsContentApp() ? app.InstanceId : app.Id));
            appFields.Add(new ItemField("InstanceId", app.InstanceId));
            appFields.Add(new ItemField("Id", app.IsContentApp() ? app.InstanceId : app.Id));
            appFields.Add(new ItemField("AppName", app.Name));
            appFields.Add(new ItemField("AppImage", app.Image));
            appFields.Add(new ItemField("AppType", app.Type));
            appFields.Add(new ItemField("RedirectUrl", app.RedirectUrl ?? ""));

            string EditUrl, DeleteUrl, ViewUrl, CommentsUrl;

            // Slider links do not depend on the item. Type "Slider" with instance 7 gives
            // "/Slider/7/" for edit, delete and view, and "/Collab/7/" for comments.
            if (app.Type.Equals("Slider", StringComparison.InvariantCultureIgnoreCase))
            {
                string urlTemplate = "/{0}/{1}/";
                string commentsUrlTemplate = "/Collab/{0}/";
                EditUrl = string.Format(urlTemplate, app.Type, app.InstanceId);
                DeleteUrl = string.Format(urlTemplate, app.Type, app.InstanceId);
                ViewUrl = string.Format(urlTemplate, app.Type, app.InstanceId);
                CommentsUrl = string.Format(commentsUrlTemplate, app.InstanceId);              
            }
            else
            {
                // For other app types, the links are per item. For example, type "News", instance
                // 12 and item 5 give "/News/12/Save/5", "/News/12/Delete/5", "/News/12/View/5" and
                // "/Collab/12/Comments/5".
                EditUrl = string.Format("/{0}/{1}/Save/{2}", app.Type, app.InstanceId, item.Id);
                DeleteUrl = string.Format("/{0}/{1}/Delete/{2}", app.Type, app.InstanceId, item.Id);
                ViewUrl = string.Format("/{0}/{1}/View/{2}", app.Type, app.InstanceId, item.Id);
                CommentsUrl = string.Format("/Collab/{0}/Comments/{1}", app.InstanceId, item.Id);
            }

            appFields.Add(new ItemField("AppEditLink", EditUrl));
            appFields.Add(new ItemField("AppDeleteLink", DeleteUrl));
            appFields.Add(new ItemField("AppViewLink", ViewUrl));

            appFields.Add(new ItemField("AppCommentsLink", item != null && item.Id > 0 ? string.Format(CommentsUrl, item.Id) : CommentsUrl));

            var mappingPermission = new List<MappingPermissionKind> { MappingPermissionKind.CreateAndEdit, MappingPermissionKind.UseAndEdit };
            // The two mapping kinds CreateAndEdit and UseAndEdit are passed to
            // DoesUserHavePermissionToApp together with the app. The result is stored as a boolean
            // field.
            bool hasEditPermission = ContentTypeServiceInstance.DoesUserHavePermissionToApp(mappingPermission, app, false);
            appFields.Add(new ItemField("AppHasEditPermission", hasEditPermission));

            return appFields;
        }

        /// <summary>
        /// Form items use app.Id rather than the instance id, and app.Title rather than Name. They
        /// always report AppHasEditPermission as false.
        /// </summary>
        protected List<ItemField> GetAppFieldsForFormItem(AppConfiguration app, Item item)
        {
            List<ItemField> appFields = new List<ItemField>()
            {
                new ItemField("AppId", app.Id),
                new ItemField("AppName", app.Title),
                new ItemField("AppImage", app.Image),
                new ItemField("AppType", app.Type)
            };

            // The app's first location serves as formReferenceListName. The values are inserted
            // into the query string as given.
            string viewFormUrl = string.Format("/FormsReporting/FormData/SubmittedForm?formReferenceListId={0}&formReferenceListName={1}&formName={2}&formItemName={3}&formItemId={4}", app.Id, app.Locations[0], app.Title, item.Title, item.Id);
            string commentsUrl = string.Format("/Collab/{0}/Comments/{1}", app.Id, item.Id);
            appFields.Add(new ItemField("AppViewLink", viewFormUrl));
            appFields.Add(new ItemField("AppCommentsLink", commentsUrl));
            appFields.Add(new ItemField("AppHasEditPermission", false));

            return appFields;
        }

        protected string GetFilterValue(Criteria criteria, string filterName)
        {
            string filterValue = "";
            // A null criteria yields "". Otherwise the first filter whose PropertyName equals
            // filterName exactly, including case, supplies its value as a string. If none matches,
            // the result is "".
            CriteriaFilter retriveOnlyFirstResultFilter = criteria?.Filters.Find(x => x.PropertyName == filterName);
            if (retriveOnlyFirstResultFilter != null)
            {
                filterValue = retriveOnlyFirstResultFilter.PropertyValue.ToString();
            }
            return filterValue;
        }
    }
}
