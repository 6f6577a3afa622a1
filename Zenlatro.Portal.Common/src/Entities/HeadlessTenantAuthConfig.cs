/*
 * Settings of one headless tenant: data hub and login endpoints, query key and mode, auth mode,
 * site and template prefixes, CDN, framework and implementation versions, SharePoint options,
 * group limit, cache expirations and admin access. Under Newtonsoft.Json serialization RequestId
 * is left out.
 */
using Newtonsoft.Json;
namespace Zenlatro.Portal.Common.Entities
{
    public class HeadlessTenantAuthConfig
    {
        [JsonIgnore]
        public string RequestId { get; set; } = string.Empty;
        public string DataHubUri { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string QueryKey { get; set; } = string.Empty;
        /// <summary>
        /// QueryAs, GraphGroupLimit and the two dictionaries start null, unlike the string
        /// defaults.
        /// </summary>
        public string QueryAs { get; set; }
        public string AuthMode { get; set; } = string.Empty;
        public string SitePrefix { get; set; } = string.Empty;
        public string CdnVersion { get; set; } = string.Empty;
        public string FrameworkVersion { get; set; } = string.Empty;
        public string ImplementationVersion { get; set; } = string.Empty;
        public string TemplateURLPrefix { get; set; } = string.Empty;
        public string SpUrl { get; set; } = string.Empty;
        public string PeopleSyncProperties { get; set; } = string.Empty;
        public string DataHubLoginUri { get; set; } = string.Empty;
        public string SiteType { get; set; } = string.Empty;
        /// <summary>
        /// ModernSite and SyncSPOFilestoBlob default to true; the other flags default to false.
        /// </summary>
        public bool ModernSite { get; set; } = true;
        public bool SyncSPOFilestoBlob { get; set; } = true;
        public bool UseDefaultCredentials { get; set; }
        public bool FetchUserPropertiesFromSharePoint { get; set; }
        public bool SkipSharePointUserProperties { get; set; }
        public int? GraphGroupLimit { get; set; }
        public Dictionary<string, string> CacheExpiration { get; set; }
        public Dictionary<string, string> AdminAccess { get; set; }
    }
}
