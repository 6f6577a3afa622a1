/*
 * Loads the configuration of one headless site and keeps tenant JSON files in blob storage up to
 * date for subscription requests. The constructor reads the primary domain and environment rows
 * from the "Subscriptions" table, validates them, pulls the key vault secret and builds
 * EnvironmentConfiguration. It also collects the enabled secondary domains. Each later method
 * opens a BlobManager on that configuration's storage connection string and root container.
 * GetConnectionPropsAsync turns a request into HeadlessConnectionProps, whose domain and tenant
 * file name decide which blobs are read and written. The persona and people-sync calls return
 * faulted tasks.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SubscriptionRequest = Zenlatro.Portal.Common.Entities.SubscriptionRequest;

namespace Zenlatro.Portal.AzureFunctions.Core.Implementation
{
    public class HeadlessConfigManager : IConfigManager
    {
        /// <summary>
        /// Filled by the constructor with the non-primary headless domains whose environment row is
        /// not disabled.
        /// </summary>
        public List<DnsConfig> SecondaryDns { get; set; } = new List<DnsConfig>();

        public DnsConfig PrimaryDns { get; set; }

        public EnvironmentConfiguration EnvironmentConfiguration { get; set; }

        private readonly TableManager _config;
        /// <summary>
        /// The ConnectionConfig object parsed from the key vault settings; AddConnectionPropsAsync
        /// reads RootDirectoryName from it after construction.
        /// </summary>
        private readonly JToken _connectionConfig;
        private readonly string _dnsName;
        private readonly string _environment;
        private readonly ILogger _log;
        #region Constructors

        public HeadlessConfigManager(string ConnectionString, string DnsName, string Environment,  ILogger log)
        {
            _log = log;
            _dnsName = DnsName;
            _environment = Environment;
            _config = new TableManager(ConnectionString, "Subscriptions");
            // Filter values pass through EscapeFilterValue so that a single quote in a name is
            // doubled, which keeps the table query string well-formed.
            PrimaryDns = _config.RetrieveEntity<DnsConfig>($"Type eq '{DomainType.DC}' and PartitionKey eq '{EscapeFilterValue(_dnsName)}' and Environment eq '{EscapeFilterValue(Environment)}'");
            // The environment row key is the domain name and the environment joined by a hyphen.
            EnvironmentConfig environment = _config.RetrieveEntity<EnvironmentConfig>($"Type eq '{DomainType.EC}' and PartitionKey eq '{EscapeFilterValue(_dnsName)}' and RowKey eq '{EscapeFilterValue(_dnsName)}-{EscapeFilterValue(_environment)}'");
            if (PrimaryDns == null)
            {
                throw new Exception($"Domain Configuration for {_dnsName} - {_environment} does not exists or deleted.");
            }
            if (environment == null)
            {
                throw new Exception($"Environment Configuration for {_dnsName} - {_environment} does not exists or deleted.");
            }

            // A disabled primary environment stops construction, so no instance exists for it.
            if (environment.Disabled)
            {
                throw new Exception($"Primary Environment is Disabled for {_dnsName} - {_environment}.");
            }
            // Takes every headless domain row linked to this primary through PrimaryDomainKey; the
            // loop below skips the ones marked primary.
            var allDns = _config.RetrieveEntities<DnsConfig>($"Type eq '{DomainType.DC}' and PartitionKey eq '{EscapeFilterValue(_dnsName)}' and PrimaryDomainKey eq '{EscapeFilterValue(PrimaryDns.RowKey)}'").Where(d=>d.AppType==AppType.Headless.ToString()).ToList();
            // Keeps only environments that belong to this primary and that some domain in allDns
            // uses, so the loop below can look each domain's environment up.
            var allEnviromnents = _config.RetrieveEntities<EnvironmentConfig>($"Type eq '{DomainType.EC}' and PartitionKey eq '{EscapeFilterValue(_dnsName)}' and PrimaryEnvironment eq '{EscapeFilterValue(_environment)}'").Where(e => allDns.Select(d => d.Environment).ToList().Contains(e.Environment)).ToList();
            var keyVaultResponse = Utility.GetSecretFromKeyVault(environment.HeadlessKeyVault);
            if (keyVaultResponse == null)
            {
                throw new Exception("Invalid KeyVault or Access Denied for the Keyvault \"" + environment.HeadlessKeyVault + "\"");
            }

            // The secret's AkAppSettings value is itself a JSON string, so it is parsed again, and
            // its ConnectionConfig value is a further nested JSON string.
            var akAppSettings = Utility.GetValueFromJToken(keyVaultResponse, "AkAppSettings", string.Empty);
            if (string.IsNullOrEmpty(akAppSettings))
            {
                throw new Exception("Invalid KeyVault or Access Denied for the Keyvault \"" + environment.HeadlessKeyVault + "\"");
            }
            var akAppSettingsNode = JObject.Parse(akAppSettings);
            _connectionConfig = JObject.Parse(Utility.GetValueFromJToken(akAppSettingsNode, "ConnectionConfig", string.Empty));
            EnvironmentConfiguration = new EnvironmentConfiguration()
            {
                Name = Environment,
                TenantsDirectoryName = GetTenantsDirectoryName(_connectionConfig),
                StorageConfiguration = new StorageConfiguration
                {
                    AzureStorageConnectionString = Utility.GetValueFromJToken(_connectionConfig, "RemoteStorageConnection", string.Empty),
                    RootBlobContainer = environment.ContainerName,
                    UsingSaaS = true,
                }
            };
            // A missing RemoteStorageConnection value means no later blob call could work, so
            // construction fails here.
            if (string.IsNullOrEmpty(EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString))
            {
                throw new Exception($"Key Vault Setup is not completed or Access denied for {_dnsName} - {_environment}.");
            }
            // add only enabled secondary tenants
            foreach (var dns in allDns.Where(d=>d.IsPrimary==false).ToList())
            {
                // First throws InvalidOperationException if no environment row matches the
                // domain's environment.
                var environmentConfig = allEnviromnents.Where(e => e.Environment == dns.Environment).First();
                if (environmentConfig.Disabled) continue;
                SecondaryDns.Add(dns);
            }
        }

        #endregion Constructors

        /// <summary>
        /// Reads the request's tenant file, sets its tenant id, SharePoint URL and both DataHub
        /// URIs, then writes the whole object back as indented JSON to the same path.
        /// </summary>
        public async Task UpdateAppInsightDetails(SubscriptionRequest request, AppInsight? appInsight = null)
        {
            dynamic connection = GetConnectionPropsAsync(request);
            string tenantFilePath = string.Format("{0}.json", connection.TenantFileName);
            // If the file deserializes to null, a new default config is filled in and written
            // instead.
            var headlessTenantConfig = JsonConvert.DeserializeObject<HeadlessTenantAuthConfig>(this.ReadText(tenantFilePath)) ?? new HeadlessTenantAuthConfig();
            headlessTenantConfig.TenantId = (string)connection.TenantId;
            headlessTenantConfig.SpUrl = request.SharepointUri;
            headlessTenantConfig.DataHubUri = headlessTenantConfig.DataHubLoginUri = $"https://{request.AppManagerSiteName}";

            BlobManager bm = new BlobManager(EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, EnvironmentConfiguration.StorageConfiguration.RootBlobContainer, false);
            await bm.WriteFileAsync(string.Format("{0}.json", connection.TenantFileName), JsonConvert.SerializeObject(headlessTenantConfig, Formatting.Indented));

        }

        /// <summary>
        /// Inserts or replaces this request's entry in connections.json under the optional root
        /// directory, then rewrites the whole file.
        /// </summary>
        public async Task AddConnectionPropsAsync(SubscriptionRequest request)
        {
            dynamic connection = GetConnectionPropsAsync(request);
            var rootDirectoryName = _connectionConfig["RootDirectoryName"] != null ? (string)_connectionConfig["RootDirectoryName"] : string.Empty;
            if (!string.IsNullOrEmpty(rootDirectoryName))
            {
                // Ensures exactly one trailing slash, so "root" and "root//" both become "root/".
                rootDirectoryName = rootDirectoryName.TrimEnd('/') + "/";
            }
            List<HeadlessConnectionProps> connections = JsonConvert.DeserializeObject<List<HeadlessConnectionProps>>(this.ReadText(rootDirectoryName + "connections.json")) ?? new List<HeadlessConnectionProps>();
            // Domains match without regard to case; only the first match is removed, so the new
            // entry replaces it.
            var connectionExist = connections.Find(p => p.Domain.ToLower() == connection.Domain.ToLower());
            if (connectionExist != null)
            {
                connections.Remove(connectionExist);
            }
            // With a custom domain, the entry of the previous domain (the old custom domain if
            // set, otherwise the site name) passes its Mam value to the new entry. That old entry
            // stays in the list.
            if (!string.IsNullOrEmpty(request.HeadlessCustomDomain))
            {
                var siteName = string.IsNullOrEmpty(request.ObsoleteHeadlessCustomDomain) ? request.SiteName : request.ObsoleteHeadlessCustomDomain;
                var customDomainExist = connections.Find(p => p.Domain.ToLower() == siteName.ToLower());
                if (customDomainExist != null)
                {
                    connection.Mam = customDomainExist.Mam;
                }
            }
            connections.Add(connection);
            BlobManager bm = new BlobManager(EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, EnvironmentConfiguration.StorageConfiguration.RootBlobContainer, false);
            await bm.WriteFileAsync(rootDirectoryName + "connections.json", JsonConvert.SerializeObject(connections, Formatting.Indented));
        }

        /// <summary>
        /// Builds the tenant file for a new custom domain from the file of the previous domain,
        /// pointing its app manager references at the new app manager custom domain.
        /// </summary>
        public async Task CloneTenantConfigForCustomDomain(SubscriptionRequest request)
        {
            BlobManager bm = new BlobManager(connectionString: EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, container: EnvironmentConfiguration.StorageConfiguration.RootBlobContainer, isFolder: false);

            dynamic connectionProps = this.GetConnectionPropsAsync(request);
            var siteName = string.IsNullOrEmpty(request.ObsoleteHeadlessCustomDomain) ? request.SiteName : request.ObsoleteHeadlessCustomDomain;
            var appManagerSiteName = string.IsNullOrEmpty(request.ObsoleteAppManagerCustomDomain) ? request.AppManagerSiteName : request.ObsoleteAppManagerCustomDomain;

            string tenantConfigFilePath = string.Format("{0}.json", connectionProps.TenantFileName);
            // Swaps the new custom domain in the path for the previous domain; for example
            // "t/new-site.json" with domains "new-site" and "old-site" becomes "t/old-site.json".
            var tenantConfigCustomDomainFilePath = tenantConfigFilePath.Replace(request.HeadlessCustomDomain, siteName);

            var tenantConfigForCustomDomain = bm.GetContent(tenantConfigCustomDomainFilePath);
            // Plain text replacement, so every occurrence of the old app manager name in the file
            // changes, wherever it appears.
            tenantConfigForCustomDomain = tenantConfigForCustomDomain.Replace(appManagerSiteName, request.AppManagerCustomDomain);

            // The result is written under the new domain's path; the previous domain's file is
            // left as it was.
            await bm.WriteFileAsync(tenantConfigFilePath, tenantConfigForCustomDomain);
        }

        // A headless site has no persona file and no people-sync tenant configuration; only intranet sites get these calls.
        public Task ClonePersonaFileForCustomDomain(SubscriptionRequest request)
        {
            return Task.FromException(new NotSupportedException());
        }

        public Task<bool> AddCustomDomainInTenantConfig(SubscriptionRequest request)
        {
            // Task.FromException gives a faulted task instead of throwing at the call, so the
            // caller sees the exception when it awaits.
            return Task.FromException<bool>(new NotSupportedException());
        }

        #region Private Methods

        /// <summary>
        /// Applies the same trailing-slash rule as the root directory; a missing or empty value
        /// gives an empty prefix.
        /// </summary>
        private string GetTenantsDirectoryName(JToken obj)
        {
            var tenantsDirectoryName = obj["TenantsDirectoryName"] != null ? (string)obj["TenantsDirectoryName"] : string.Empty;
            if (!string.IsNullOrEmpty(tenantsDirectoryName))
            {
                tenantsDirectoryName = tenantsDirectoryName.TrimEnd('/') + "/";
            }
            return tenantsDirectoryName;
        }
        /// <summary>
        /// Reads a blob from the root container by path; each call opens its own BlobManager.
        /// </summary>
        private string ReadText(string filePath)
        {
            BlobManager bm = new BlobManager(EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, EnvironmentConfiguration.StorageConfiguration.RootBlobContainer, false);
            return bm.GetContent(filePath);
        }
        /// <summary>
        /// Doubles single quotes for use inside a quoted table filter value; null comes back as
        /// null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value?.Replace("'", "''");
        }
        #endregion

        /// <summary>
        /// Runs synchronously and returns HeadlessConnectionProps typed as object; callers hold it
        /// as dynamic to reach Domain, TenantId, TenantFileName and Mam.
        /// </summary>
        public object GetConnectionPropsAsync(SubscriptionRequest request)
        {
            // With a custom domain, Domain is the custom domain and ApiDomain is the app manager
            // custom domain; otherwise they are the site name and the app manager site name.
            var connectionProps = new HeadlessConnectionProps(
                EnvironmentConfiguration.TenantsDirectoryName)
            {
                Domain = !string.IsNullOrEmpty(request.HeadlessCustomDomain) ? request.HeadlessCustomDomain : request.SiteName,
                TenantId = request.TenantId,
                ApiDomain = !string.IsNullOrEmpty(request.HeadlessCustomDomain) ? request.AppManagerCustomDomain : request.AppManagerSiteName
            };

            return connectionProps;
        }
    }
}
