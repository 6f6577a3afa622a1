using Azure.Storage.Blobs;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Utilities;

namespace PeopleSyncFunctions;

/// <summary>
/// What a deployment leaves for the app: the environment's row in the portal's Subscriptions table,
/// its connections in the settings container, its Cosmos DB containers, and one tenant to sync.
/// </summary>
public static class Seed
{
    public const string TenantId = "11111111-2222-3333-4444-555555555555";
    public const string Database = "zenlatro";
    public const string Prefix = "akad";
    public static readonly string CosmosConnection = "AccountEndpoint=https://127.0.0.1:3000/;AccountKey=C2y6yDjf5/R+ob0N8A7Cgv30VRDJIWEHLM+4QDU5DE2nQ9nDuVTqobD4b8mGGyPMbIZnqyMsEcaGQy67XIw/Jw==;DisableServerCertificateValidation=True";

    public static void Environment()
    {
        var storage = System.Environment.GetEnvironmentVariable("ZenlatroConnection");
        var dns = System.Environment.GetEnvironmentVariable("DNSName");
        var environment = System.Environment.GetEnvironmentVariable("EnvironmentName");
        var envConfig = new EnvironmentConfig { DnsName = dns, Environment = environment, ConfigurePeopleSync = true, PeopleDataEntityPrefix = Prefix };
        envConfig.AssignPartitionKey();
        envConfig.AssignRowKey();
        new TableManager(storage, "Subscriptions").InsertOrReplaceEntity(envConfig);

        var connection = new EnvironmentConnection
        {
            RemoteStorageConnection = storage,
            AiStorageConnection = storage,
            ContainerName = "peoplesync",
            TenantsDirectoryName = "tenants",
            ExternalConnection = new ExternalConnection { EndpointUrl = CosmosConnection, Database = Database },
        };
        var settings = new BlobContainerClient(storage, envConfig.ContainerName);
        settings.CreateIfNotExists();
        settings.GetBlobClient($"{envConfig.RowKey}.json").Upload(BinaryData.FromString(JsonConvert.SerializeObject(connection)), overwrite: true);

        using var cosmos = new CosmosClient(CosmosConnection, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway });
        var database = cosmos.CreateDatabaseIfNotExistsAsync(Database).Result.Database;
        foreach (var container in new PeopleDataEntity(Prefix) is var names ? new[] { names.Users, names.Groups, names.NestedGroups, names.UserGroups, names.Persona, names.Bookmark } : null)
        {
            database.CreateContainerIfNotExistsAsync(container, "/PartitionKey").Wait();
        }

        var tenant = new TenantConfig
        {
            TenantId = TenantId,
            // The application of the sign-in / Graph stand-in's sample data (stubs/EntraGraph).
            ApplicationId = "00000000-0000-0000-0000-000000000001",
            ApplicationSecret = "entra-standin-secret",
            RunAzurePeopleSync = true,
            RequestStatus = 100,
            ZenlatroUrls = [new ZenlatroUrl { AppManagerUrl = "https://127.0.0.1/appmanager" }],
        };
        tenant.AssignRowKey();
        new TableManager(storage, connection.TenantsDirectoryName).InsertOrReplaceEntity(tenant);
    }
}
