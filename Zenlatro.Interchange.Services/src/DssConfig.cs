using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// The site settings (DSS): one XML document per site (piped site|web id), with the chosen
    /// root sites and subsites beside them, kept through the file service in the upload folder's
    /// "dss" folder.
    /// </summary>
    public class DssConfig : IDssConfig
    {
        public string SpAccessToken { get; set; }
        public string SpCurrentSiteUrl { get; set; }

        private static string PathOf(string name) =>
            CommonUtility.CombinePathWithTempUploadPath(Path.Combine("dss", string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_'))));

        private static string SiteFile(string siteId) => PathOf(siteId) + ".xml";

        private const string RootSitesFile = "rootsites.json";
        private const string SubsitesFile = "subsites.json";

        public Task Save(XmlDocument document, string siteId)
        {
            AppManager.FileService.WriteAllText(document.OuterXml, SiteFile(siteId));
            return Task.FromResult(0);
        }

        /// <summary>The site's settings document, read into memory (callers load it and save over the file); an empty stream when it has none.</summary>
        public Stream Get(string siteId)
        {
            var path = SiteFile(siteId);
            return AppManager.FileService.Exists(path) ? new MemoryStream(Encoding.UTF8.GetBytes(AppManager.FileService.ReadAllText(path))) : new MemoryStream();
        }

        /// <summary>
        /// Brings settings documents kept as files in the upload folder ("&lt;site&gt;.xml", the
        /// "file" source) into the store; existing ones are replaced only with force.
        /// </summary>
        public Task Migrate(bool force = false, string source = "file")
        {
            if (source == "file" && System.IO.Directory.Exists(AppSettings.TempUploadPath))
            {
                foreach (var file in System.IO.Directory.GetFiles(AppSettings.TempUploadPath, "*.xml").Where(f => Path.GetFileNameWithoutExtension(f).Contains("|")))
                {
                    var target = SiteFile(Path.GetFileNameWithoutExtension(file));
                    if (force || !AppManager.FileService.Exists(target))
                    {
                        AppManager.FileService.WriteAllText(File.ReadAllText(file), target);
                    }
                }
            }
            return Task.FromResult(0);
        }

        private static T ReadJson<T>(string name) where T : new()
        {
            var path = PathOf(name);
            var text = AppManager.FileService.Exists(path) ? AppManager.FileService.ReadAllText(path) : null;
            return string.IsNullOrEmpty(text) ? new T() : JsonConvert.DeserializeObject<T>(text);
        }

        private static void WriteJson(string name, object value) => AppManager.FileService.WriteAllText(JsonConvert.SerializeObject(value), PathOf(name));

        public Task UpdateSelectedRootsites(List<string> sites)
        {
            WriteJson(RootSitesFile, sites ?? new List<string>());
            return Task.FromResult(0);
        }

        public Task<List<string>> GetSelectedRootsites() => Task.FromResult(ReadJson<List<string>>(RootSitesFile));

        /// <summary>Replaces the chosen subsites of each root site the given ones belong to.</summary>
        public Task UpdateSelectedSubsites(List<SiteConfiguration> sites)
        {
            var all = ReadJson<List<SiteConfiguration>>(SubsitesFile);
            var roots = new HashSet<string>(sites.Select(s => CoreUtility.GetSiteIdFromPipedFormat(s.SiteId)));
            all.RemoveAll(s => roots.Contains(CoreUtility.GetSiteIdFromPipedFormat(s.SiteId)));
            all.AddRange(sites);
            WriteJson(SubsitesFile, all);
            return Task.FromResult(0);
        }

        /// <summary>The chosen subsites of the site collection (all when no site is given).</summary>
        public Task<List<SiteConfiguration>> GetSelectedSubsites(string siteId = "")
        {
            var all = ReadJson<List<SiteConfiguration>>(SubsitesFile);
            var root = string.IsNullOrEmpty(siteId) ? null : CoreUtility.GetSiteIdFromPipedFormat(siteId);
            return Task.FromResult(root == null ? all : all.Where(s => CoreUtility.GetSiteIdFromPipedFormat(s.SiteId) == root).ToList());
        }

        /// <summary>The chosen subsites as "id,url" pairs, comma-separated.</summary>
        public Task<string> GetSelectedSubsitesRawValue() =>
            Task.FromResult(string.Join(",", ReadJson<List<SiteConfiguration>>(SubsitesFile).Select(s => s.SiteId + "," + s.SiteUrl)));

        public Task<bool> NeedsUpgrade(string pipedSiteIdWebId = null) => Task.FromResult(DssConfigService.NeedsUpgrade(pipedSiteIdWebId));

        public Task<DSSUpgradeType> CheckUpgradeType(string pipedSiteIdWebId = null) =>
            Task.FromResult(DssConfigService.NeedsUpgrade(pipedSiteIdWebId) ? DSSUpgradeType.Required : DSSUpgradeType.NotRequired);

        public bool Upgrade(string pipedSiteIdWebId = null)
        {
            DssConfigService.Upgrade(pipedSiteIdWebId);
            return !DssConfigService.NeedsUpgrade(pipedSiteIdWebId);
        }

        public Task<object> Upgrade(string pipedSiteIdWebId, string siteUrl)
        {
            SpCurrentSiteUrl = siteUrl;
            return Task.FromResult((object)Upgrade(pipedSiteIdWebId));
        }

        public Task<bool> UpgradeSubsite(string pipedId) => Task.FromResult(Upgrade(pipedId));

        /// <summary>The tenant's settings as name and value.</summary>
        public Dictionary<string, string> GetTenantConfigs() =>
            JObject.FromObject(AppSettings.GetTenantConfig()).Properties().ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Null ? null : p.Value.ToString());

        public Task<bool> DoesDssExistForSite(string pipedSiteIdWebId) => Task.FromResult(AppManager.FileService.Exists(SiteFile(pipedSiteIdWebId)));
    }
}
