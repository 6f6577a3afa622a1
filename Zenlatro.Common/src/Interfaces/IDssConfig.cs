using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Xml;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// DSS Config
    /// </summary>
    public interface IDssConfig
    {
        /// <summary>
        /// SharePoint access token used by the DSS calls.
        /// </summary>
        string SpAccessToken { get; set; }

        /// <summary>
        /// Current Site Context
        /// </summary>
        string SpCurrentSiteUrl { get; set; }

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="document"></param>
        /// <param name="siteId"></param>
        /// <returns></returns>
        Task Save(XmlDocument document, string siteId);

        /// <summary>
        /// Get
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        Stream Get(string siteId);

        /// <summary>
        /// Migrate Data
        /// </summary>
        /// <param name="force"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        Task Migrate(bool force = false, string source = "file");

        /// <summary>
        /// Update Selected Root Sites
        /// </summary>
        /// <param name="sites"></param>
        /// <returns></returns>
        Task UpdateSelectedRootsites(List<string> sites);

        /// <summary>
        /// Get Selected Root Sites
        /// </summary>
        /// <returns></returns>
        Task<List<string>> GetSelectedRootsites();

        /// <summary>
        /// Update Selected Sub Sites
        /// </summary>
        /// <param name="sites"></param>
        /// <returns></returns>
        Task UpdateSelectedSubsites(List<SiteConfiguration> sites);

        /// <summary>
        /// Get Selected Sub Sites
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        Task<List<SiteConfiguration>> GetSelectedSubsites(string siteId = "");

        /// <summary>
        /// Get Raw Selected Sub Sites
        /// </summary>
        /// <returns></returns>
        Task<string> GetSelectedSubsitesRawValue();

        /// <summary>
        /// Needs to upgrade or not
        /// </summary>
        /// <param name="pipedSiteIdWebId"></param>
        /// <returns></returns>
        Task<bool> NeedsUpgrade(string pipedSiteIdWebId = null);

        /// <summary>
        /// Check Upgrade Type
        /// </summary>
        /// <param name="pipedSiteIdWebId"></param>
        /// <returns></returns>
        Task<DSSUpgradeType> CheckUpgradeType(string pipedSiteIdWebId = null);

        /// <summary>
        /// Upgrade DSS
        /// </summary>
        /// <param name="pipedSiteIdWebId"></param>
        /// <returns></returns>
        bool Upgrade(string pipedSiteIdWebId = null);

        /// <summary>
        /// Async upgrade that takes the site URL as well as the piped site and web id.
        /// </summary>
        Task<object> Upgrade(string pipedSiteIdWebId, string siteUrl);

        /// <summary>
        /// Upgrades one subsite, identified by its piped id.
        /// </summary>
        Task<bool> UpgradeSubsite(string pipedId);

        /// <summary>
        /// Returns tenant configuration as key and value pairs.
        /// </summary>
        Dictionary<string, string> GetTenantConfigs();

        /// <summary>
        /// Reports whether a DSS exists for the given piped site and web id.
        /// </summary>
        Task<bool> DoesDssExistForSite(string pipedSiteIdWebId);
    }
}
