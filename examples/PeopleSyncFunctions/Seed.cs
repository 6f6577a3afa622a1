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
/// its connections in the settings container, its Cosmos DB containers, one tenant to sync and its AI settings.
/// </summary>
public static class Seed
{
    public const string TenantId = "11111111-2222-3333-4444-555555555555";
    public const string Database = "zenlatro";
    public const string Prefix = "akad";
    /// <summary>The search service: the Azure AI Search stand-in (stubs/AzureSearch), by its address.</summary>
    public const string SearchService = "https://127.0.0.1:5444";
    public static readonly string CosmosConnection = "AccountEndpoint=https://127.0.0.1:3000/;AccountKey=C2y6yDjf5/R+ob0N8A7Cgv30VRDJIWEHLM+4QDU5DE2nQ9nDuVTqobD4b8mGGyPMbIZnqyMsEcaGQy67XIw/Jw==;";

    public static void Environment()
    {
        var storage = System.Environment.GetEnvironmentVariable("ZenlatroConnection");
        var dns = System.Environment.GetEnvironmentVariable("DNSName");
        var environment = System.Environment.GetEnvironmentVariable("EnvironmentName");
        // The row names the Key Vault secret that holds the same connections as the blob below (the sign-in / Key Vault stand-in's
        // sample data): a cloud-hosted app (PortalConnectionString set) reads them there.
        var envConfig = new EnvironmentConfig { DnsName = dns, Environment = environment, ConfigurePeopleSync = true, PeopleDataEntityPrefix = Prefix,
            KeyVault = "https://127.0.0.1:5443/secrets/portal-dev", HeadlessKeyVault = "https://127.0.0.1:5443/secrets/portal-dev-headless" };
        envConfig.AssignPartitionKey();
        envConfig.AssignRowKey();
        new TableManager(storage, "Subscriptions").InsertOrReplaceEntity(envConfig);

        var connection = new EnvironmentConnection
        {
            RemoteStorageConnection = storage,
            AiStorageConnection = storage,
            ContainerName = "peoplesync",
            TenantsDirectoryName = "tenants",
            ExternalConnection = new ExternalConnection { EndpointUrl = CosmosConnection, Database = Database, ConnectionMode = "Gateway" },
        };
        var settings = new BlobContainerClient(storage, envConfig.ContainerName);
        settings.CreateIfNotExists();
        // The search service sits beside the connections in the same JSON.
        var connectionJson = Newtonsoft.Json.Linq.JObject.FromObject(connection);
        connectionJson["AzureSearchServiceName"] = SearchService;
        connectionJson["AzureSearchServiceApiKey"] = "zenlatro";
        settings.GetBlobClient($"{envConfig.RowKey}.json").Upload(BinaryData.FromString(connectionJson.ToString()), overwrite: true);

        using var cosmos = new CosmosClient(CosmosConnection, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway });
        var database = cosmos.CreateDatabaseIfNotExistsAsync(Database).Result.Database;
        foreach (var container in new PeopleDataEntity(Prefix) is var names ? new[] { names.Users, names.Groups, names.NestedGroups, names.UserGroups, names.Persona, names.Bookmark } : null)
        {
            database.CreateContainerIfNotExistsAsync(container, "/PartitionKey").Wait();
        }
        // The AI assets (vectors), and the tenants' AI settings that 001 reads (CosmosDb__* settings), on the embeddings
        // stand-in (stubs/AiServices).
        database.CreateContainerIfNotExistsAsync("aiassets", "/PartitionKey").Wait();
        AiSettings(TenantId, "http://127.0.0.1:5080");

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

    public static void AiSettings(string tenantId, string endpoint)
    {
        using var cosmos = new CosmosClient(CosmosConnection, new CosmosClientOptions { ConnectionMode = ConnectionMode.Gateway });
        var settings = System.Environment.GetEnvironmentVariable("CosmosDb__SettingsEntityType");
        var container = cosmos.GetDatabase(Database).CreateContainerIfNotExistsAsync(System.Environment.GetEnvironmentVariable("CosmosDb__TenantsContainerName"), "/PartitionKey").Result.Container;
        var service = new { Endpoint = endpoint, ApiKey = "local" };
        container.UpsertItemAsync(new
        {
            id = settings + tenantId,
            PartitionKey = settings + tenantId,
            TenantId = tenantId,
            AiConfiguration = new
            {
                EmbeddingConfiguration = new
                {
                    TextEmbeddingType = "EmbeddingConfiguration:AzureOpenAiEmbedding",
                    AzureOpenAiEmbedding = new { service.Endpoint, service.ApiKey, EmbeddingDeploymentName = "text-embedding-ada-002" },
                    // The file types 002 would hand to the document service (off: the local readers chunk them), the chunk sizes.
                    AzureDocumentIntelligence = new { Enabled = false, Extensions = new[] { "pdf", "docx", "pptx" }, service.Endpoint, service.ApiKey },
                    ChunkSize = new { ParagraphsPerPage = 2, LinesPerPage = 2 },
                },
            },
        }).Wait();
    }
}
