using Azure.Storage.Blobs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using Zenlatro.Portal.Common;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;

/// <summary>
/// Builds one environment's settings: its "EC" row in the portal's Subscriptions table, then its
/// connections (an EnvironmentConnection JSON) from the Key Vault secret the row names, or, when
/// not hosted in the cloud, from the blob "{dns}-{environment}.json" of the row's settings
/// container on the same storage. Its search service (AzureSearchServiceName, AzureSearchServiceApiKey)
/// gets the index suffixes "01" up to the count given. Its domains are the primary "DC" row of the DNS name and
/// environment and the secondary rows under it whose environment is enabled.
/// </summary>
public class ConfigGenerator
{
    public ConfigurationSettings Configuration { get; } = new();

    public ConfigGenerator(bool useOldHost, string azureConnString, int dbVersion, string dnsName, string environment)
    {
        Configuration.PortalTable = new TableManager(azureConnString, "Subscriptions");
        var dns = dnsName?.Replace("'", "''");
        var env = environment?.Replace("'", "''");
        var envConfig = Configuration.PortalTable.RetrieveEntity<EnvironmentConfig>($"Type eq 'EC' and RowKey eq '{dns}-{env}' and Disabled eq false");
        if (envConfig == null)
        {
            return;
        }

        Configuration.PrimaryDns = Configuration.PortalTable.RetrieveEntity<DnsConfig>($"Type eq 'DC' and PartitionKey eq '{dns}' and Environment eq '{env}'");
        if (Configuration.PrimaryDns != null)
        {
            var environments = Configuration.PortalTable.RetrieveEntities<EnvironmentConfig>($"Type eq 'EC' and PartitionKey eq '{dns}' and PrimaryEnvironment eq '{env}'");
            Configuration.SecondaryDns = Configuration.PortalTable.RetrieveEntities<DnsConfig>(
                    $"Type eq 'DC' and PartitionKey eq '{dns}' and PrimaryDomainKey eq '{Configuration.PrimaryDns.RowKey.Replace("'", "''")}' and IsPrimary eq false")
                .Where(d => environments.Any(e => e.Environment == d.Environment && !e.Disabled)).ToList();
        }

        var connectionJson = useOldHost
            ? KeyVault.GetSecret(envConfig.KeyVault)
            : new BlobContainerClient(azureConnString, envConfig.ContainerName).GetBlobClient($"{envConfig.RowKey}.json").DownloadContent().Value.Content.ToString();
        var connection = JsonConvert.DeserializeObject<EnvironmentConnection>(connectionJson);
        var search = JObject.Parse(connectionJson);
        var casing = Enum.TryParse(envConfig.FieldNameCasing, true, out FieldNameCase fieldNameCase) ? fieldNameCase : FieldNameCase.Mixed;

        Configuration.EnvironmentConfiguration = new EnvironmentConfiguration
        {
            Name = environment,
            SupportsPeopleSync = envConfig.ConfigurePeopleSync,
            // The blob-path prefix of tenant files ends in one "/" (the tenant table keeps the bare name).
            TenantsDirectoryName = string.IsNullOrEmpty(connection.TenantsDirectoryName) ? string.Empty : connection.TenantsDirectoryName.TrimEnd('/') + "/",
            ByocContainerConfig = connection.ByocContainerConfig,
            StorageConfiguration = new StorageConfiguration
            {
                AzureStorageConnectionString = connection.RemoteStorageConnection,
                AiAssetsStorageConnectionString = connection.AiStorageConnection,
                ExternalConnection = connection.ExternalConnection,
                RootBlobContainer = connection.ContainerName,
                PeopleDataEntityPrefix = envConfig.PeopleDataEntityPrefix,
                FieldNameCasing = casing,
                Fields = new PeopleDataKeyFields(casing),
            },
            SearchConfigurations = string.IsNullOrEmpty((string)search["AzureSearchServiceName"]) ? [] :
            [
                new SearchConfiguration
                {
                    AzureSearchServiceName = (string)search["AzureSearchServiceName"],
                    AzureSearchServiceApiKey = (string)search["AzureSearchServiceApiKey"],
                    SearchIndexPrefix = envConfig.SearchIndexPrefix,
                    SearchIndexSuffixList = Enumerable.Range(1, dbVersion).Select(i => i.ToString("D2")).ToList(),
                    StandardV2Tokenizer = envConfig.StandardV2Tokenizer,
                },
            ],
        };
        Configuration.TenantTable = new TableManager(connection.RemoteStorageConnection, connection.TenantsDirectoryName);
    }
}
