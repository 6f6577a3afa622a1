/*
 * Performs SharePoint Online administration over CSOM on top of the client-context and token
 * helpers inherited from BaseService. It reads a site's ids and title, lists and creates site
 * collections through the tenant admin site, records a selected site collection in cookies, and
 * checks whether the caller can open items on a root site. Tenant-level operations derive the
 * admin URL from the tenant URL by string slicing. They then use a tenant admin context whose mode
 * depends on AppSettings.OAuthMode().
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Zenlatro.Interchange.Core.Interfaces;
using OfficeDevPnP.Core.Entities;
using Zenlatro.Common;
using Zenlatro.Logging;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Zenlatro.Interchange.Core;

namespace Zenlatro.Interchange.Services
{
    public class CentralAdmin : BaseService, ICentralAdmin
    {
        public (string siteId, string webId, string title) GetSite(string siteAddress = "")
        {
            // An empty address uses the base class's default context, and any other address gets a
            // context for that site. Either way the context is disposed when the method returns.
            using (ClientContext clientContext = string.IsNullOrEmpty(siteAddress) ? GetClientContext() : CreateClientContext(siteAddress))
            {
                var web = GetWeb(clientContext);
                clientContext.Load(clientContext.Site);
                // Site must be loaded and executed before its Id is read. The site id, web id and
                // web title are all returned as strings.
                clientContext.ExecuteQuery("CentralAdmin.GetSite");
                return (clientContext.Site.Id.ToString(), web.Id.ToString(), web.Title);
            }
        }
        public List<(string title, string description)> GetAllSiteCollectionsFromTenant(string tenantUrl)
        {
            try
            {
                var webs = new List<(string title, string description)>();
                var tenantName = tenantUrl.ToLower().Substring(8);
                tenantName = tenantName.Substring(0, tenantName.IndexOf(".", StringComparison.Ordinal));
                var tenantAdminUrl = "https://" + tenantName + "-admin.sharepoint.com";

                TraceEvents.Log.Debug("CentralAdmin.GetAllSiteCollectionsFromTenant tenantUrl => " + tenantUrl + ", tenantName = " + tenantName + ", tenantAdminUrl = " + tenantAdminUrl);

                // Passes an empty string when OAuthMode is on and "OAuth:Background" otherwise.
                var context = GetTenantAdminClientContext(tenantAdminUrl, AppSettings.OAuthMode() ? "" : "OAuth:Background");

                var tenant = new Tenant(context);
                var properties = tenant.GetSiteCollections();
                foreach (SiteEntity site in properties)
                {
                    // Sites without a title are skipped. The tuple's second element holds the site
                    // URL, not a description.
                    if (!String.IsNullOrEmpty(site.Title))
                    {
                        webs.Add((site.Title, site.Url));
                    }
                }

                return webs;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }

        public string CreateSiteCollection(string tenantUrl, string url, string template, string title)
        {
            try
            {
                // Parse the url for the name
                var tenantName = tenantUrl.ToLower().Substring(8);
                tenantName = tenantName.Substring(0, tenantName.IndexOf(".", StringComparison.Ordinal));

                // Get Current User for Owner
                var user = GetCurrentUser();
                var newSiteUrl = "https://" + tenantName + ".sharepoint.com/" + url;

                // Create the tenant admin url 
                var tenantAdminUrl = "https://" + tenantName + "-admin.sharepoint.com";

                using (var clientContext = GetTenantAdminClientContext(tenantAdminUrl, AppSettings.OAuthMode() ? "" : "OAuth:Background"))
                {
                    var tenant = new Tenant(clientContext);

                    var properties = new SiteCreationProperties
                    {
                        Url = newSiteUrl,
                        Owner = user.Email,
                        Title = title,
                        Template = template,
                        StorageMaximumLevel = 100,
                        UserCodeMaximumLevel = 1,
                    };
                    var op = tenant.CreateSite(properties);
                    clientContext.Load(tenant);
                    clientContext.Load(op, i => i.IsComplete);
                    clientContext.ExecuteQuery("CentralAdmin.CreateSitecollection");
                    clientContext.RequestTimeout = -1;
                    // Polls every 60 seconds, blocking the calling thread, until the creation
                    // operation reports complete. There is no upper limit on the wait.
                    while (!op.IsComplete)
                    {
                        System.Threading.Thread.Sleep(60000);
                        op.RefreshLoad();
                        clientContext.ExecuteQuery("CentralAdmin.CreateSitecollection(2)");
                    }
                }

                return newSiteUrl;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }

        public void SetSelectedSpUrlState(string siteAddress)
        {
            try
            {
                var siteId = string.Empty;
                using (var cc = CreateClientContext(siteAddress))
                {
                    siteId = GetSiteIdWebId(cc);

                }

                TraceEvents.Log.Debug($"Setting Cookie[InterChangeKeys.SiteCollectionId] CentralAdmin.SetSelectedSpUrlState({siteAddress}) => {siteId}");

                // Stores the chosen site collection's id and address, and clears the subsite id,
                // so any earlier subsite selection does not carry over.
                var values = new Dictionary<string, string>
                {
                    {InterChangeKeys.SiteCollectionId, siteId},
                    {InterChangeKeys.SubSiteId, ""},
                    {"selectedSiteCollection", siteAddress}
                };
                AppManager.Cookie.SetValue(values);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Checks if a user has access to the root site. This is used to identify which users should see certain site collections.
        /// </summary>
        public bool CanAccessRootSite(string siteUrl)
        {
            try
            {
                using (var cc = CreateClientContext(siteUrl))
                {
                    var web = GetRootWeb(cc);
                    cc.Load(web, p => p.EffectiveBasePermissions);
                    cc.ExecuteQuery("CentralAdmin.CanAccessRootSite");
                    var permissions = web.EffectiveBasePermissions;
                    // True only when the effective permissions include OpenItems. Any exception,
                    // including a denied or unreachable site, is logged and yields false.
                    return permissions.Has(PermissionKind.OpenItems);
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                return false;
            }

        }

        public string GetAppOnlyAccessToken(string siteUrl)
        {
            // Thin pass-through to the base class's configured app-only token for the given site.
            return GetConfiguredAppOnlyAccessToken(siteUrl);
        }

        public string GetAccessTokenForAzureAdFalse(string token, string siteUrl)
        {
            // Thin pass-through that hands the supplied token and site URL to the base class
            // helper.
            return GetAccessTokenForAdFalse(token, siteUrl);
        }
    }
}
