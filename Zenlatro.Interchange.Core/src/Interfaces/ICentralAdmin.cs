/*
 * Declares site-administration operations: looking up a site, listing and creating site
 * collections, checking root-site access and obtaining access tokens for a site URL.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ICentralAdmin
    {
        (string siteId, string webId, string title) GetSite(string siteAddress = "");

        List<(string title, string description)> GetAllSiteCollectionsFromTenant(string tenantUrl);

        string CreateSiteCollection(string tenantUrl, string url, string template, string title);

        void SetSelectedSpUrlState(string siteAddress);

        bool CanAccessRootSite(string siteUrl);

        string GetAppOnlyAccessToken(string siteUrl);
        string GetAccessTokenForAzureAdFalse(string token, string siteUrl);
    }
}
