/*
 * Builds an IConfiguration for the tenant named in the current HTTP request. The constructor takes
 * the tenant from HttpContext.Items["Tenant"] and wraps it in a source whose provider loads the
 * tenant's settings once per process into a static cache. Loading starts from an app-wide base
 * (environment variables, plus JSON from a Key Vault secret when AiKeyVaultUri is set). For any
 * tenant but the "appsettings.json" fallback, it then overlays the AiConfiguration document read
 * from Cosmos DB. The base builder is created once, in TenantConfigurationBuilder's static
 * constructor, and is shared by every load.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Text;

namespace Zenlatro.Ai.Common.Configuration
{
    public class TenantConfiguration : ITenantConfiguration
    {
        public TenantConfiguration( IHttpContextAccessor httpContextAccessor , ILogger< TenantConfiguration> logger)
        {
            // Paths that may be served without a tenant. Contains compares whole strings,
            // case-sensitively, so "/info" matches but "/info/" and "/Info" do not.
            var endpointList = new[] { "/authConfig", "/maintenanceStatus", "/info" };
            logger.LogInformation($"TenantConfiguration.ctor httpContextAccessor.HttpContext is null: { httpContextAccessor.HttpContext is null}");
            var tenant = httpContextAccessor.HttpContext?.Items["Tenant"] as string;
            logger.LogInformation("TenantConfiguration.ctor tenant(0): " + tenant);
            // The fallback applies only when no tenant is set and either there is no HttpContext,
            // as when resolved outside a request, or the path is listed. Any other request without
            // a tenant reaches the throw below.
            if (string.IsNullOrEmpty(tenant) && (httpContextAccessor.HttpContext == null || endpointList.Contains(httpContextAccessor.HttpContext?.Request.Path.Value)))
            {
                // This name serves as the cache key and as the marker that LoadConfiguration
                // checks to skip the Cosmos DB read.
                tenant = "appsettings.json";
            }
            logger.LogInformation("TenantConfiguration.ctor tenant(1): " + tenant);
            if (string.IsNullOrEmpty(tenant))
            {
                throw new InvalidOperationException("Tenant is not specified in the request.");
            }

            var builder = new ConfigurationBuilder()
                .Add(new TenantConfigurationSource(tenant));

            // Build runs the source's Build and then the provider's Load, so tenant data is loaded
            // or taken from cache here, and a load failure propagates out of this constructor.
            Configuration = builder.Build();
        }

        public IConfiguration Configuration { get; }
    }

    public class TenantConfigurationSource : IConfigurationSource
    {
        private string _tenant;

        public TenantConfigurationSource(string tenant)
        {
            _tenant = tenant;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new TenantConfigurationProvider(_tenant);
        }
    }

    public class TenantConfigurationProvider : ConfigurationProvider
    {
        private static readonly ConcurrentDictionary<string, Lazy<Dictionary<string, string>>> TenantConfigurations =
         new ConcurrentDictionary<string, Lazy<Dictionary<string, string>>>();

        private string _tenant;
        public TenantConfigurationProvider(string tenant)
        {
            _tenant = tenant;
        }

        public override void Load()
        {
            // The cache is static and keyed by tenant name, so each tenant is loaded once per
            // process. Lazy makes sure the factory runs once even when GetOrAdd races. A failed
            // load is removed from the cache, so a later call for the tenant loads it again.
            var lazy = TenantConfigurations.GetOrAdd(_tenant, tenant =>
            {
                return new Lazy<Dictionary<string, string>>(() => LoadConfiguration(tenant));
            });
            try
            {
                // Data is set to the cached dictionary itself, so every provider for the same
                // tenant shares one instance.
                Data = lazy.Value;
            }
            catch
            {
                // Removing by key and value only evicts the entry if it still holds this same
                // Lazy, so one that another caller has since inserted is left in place.
                TenantConfigurations.TryRemove(new KeyValuePair<string, Lazy<Dictionary<string, string>>>(_tenant, lazy));
                throw;
            }
        }

        /// <summary>
        /// Returns a fresh in-memory configuration copied from Data, separate from this provider.
        /// </summary>
        public IConfiguration GetTenantConfiguration()
        {
            Load(); // Load configuration data   

            // Create an in-memory configuration builder and add the tenant-specific configurations
            var builder = new ConfigurationBuilder();
            builder.AddInMemoryCollection(Data);
            return builder.Build();
        }

        private static Dictionary<string, string> LoadConfiguration(string tenant)
        {
            // Building the shared builder again re-reads its sources on each call; AsEnumerable
            // flattens keys to the "Section:Key" form and includes section keys with null values.
            var config = TenantConfigurationBuilder.AppConfigurationBuilder.Build();
            var result = config.AsEnumerable().ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            if (tenant != "appsettings.json")
            {
                // The builder starts with only the base values, so the Cosmos DB settings used by
                // ReadConfigFromDbAsync come from the base configuration, not the tenant's own.
                var tenantDbConfigBuilder = new ConfigurationBuilder().AddInMemoryCollection(result);
                var tenantConfig = ReadConfigFromDbAsync(tenant, tenantDbConfigBuilder).Result;
                // The dynamic result is turned back into JSON so that AddJsonStream flattens
                // nested objects into colon keys, e.g. {"Search":{"Index":"x"}} becomes
                // "Search:Index".
                var tenantConfigJson = JsonConvert.SerializeObject(tenantConfig);
                var stream = new MemoryStream(Encoding.UTF8.GetBytes(tenantConfigJson));
                // Sources added later win, so a tenant key overrides the base key of the same
                // name, and keys missing from the tenant document keep their base values.
                tenantDbConfigBuilder.AddJsonStream(stream);
                var tenantConfigBuilder = tenantDbConfigBuilder.Build();
                return tenantConfigBuilder.AsEnumerable().ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
            return result;
        }

        private static CosmosClient CreateCosmosClient(IConfigurationRoot config)
        {
            var connectionString = config.GetSection("CosmosDb").GetSection("ConnectionString").Value;
            // CosmosDb:ConnectionMode, "Direct" or "Gateway"; left out, the SDK's default (Direct).
            var connectionMode = config.GetSection("CosmosDb").GetSection("ConnectionMode").Value ?? nameof(ConnectionMode.Direct);
            // Parsing ignores case, so "gateway" is accepted; a value naming no ConnectionMode
            // member makes Enum.Parse throw.
            return new CosmosClient(connectionString, new CosmosClientOptions { ConnectionMode = Enum.Parse<ConnectionMode>(connectionMode, true) });
        }

        private static async Task<object> ReadConfigFromDbAsync(string tenant, IConfigurationBuilder configBuilder)
        {
            // Build the configuration
            IConfigurationRoot config = configBuilder.Build();
            // Recursively map all parameters

            var cosmosDb = config.GetSection("CosmosDb").Get<CosmosDb>() ?? throw new InvalidOperationException("Cosmos DB configuration not found.");
            var databaseName = cosmosDb.DatabaseName;
            var collectionName = cosmosDb.TenantsContainerName;
            var settingsEntityType = cosmosDb.SettingsEntityType;
            var client = CreateCosmosClient(config);
            var container = client.GetContainer(databaseName, collectionName); // get container and perform query
            // The partition key is the entity type joined directly to the tenant, e.g.
            // "TenantSettings" and "t1" give "TenantSettingst1".
            var partitionKey = settingsEntityType + tenant;
            var query = new QueryDefinition("SELECT c.AiConfiguration FROM c WHERE c.PartitionKey = @partitionKey and c.TenantId = @tenant")
                .WithParameter("@partitionKey", partitionKey).WithParameter("@tenant", tenant);

            using var resultSet = container.GetItemQueryIterator<dynamic>(query);

            // Only the first page is read and only its first item used; with no pages, control
            // goes straight to the not-found exception.
            if (resultSet.HasMoreResults)
            {
                var response = await resultSet.ReadNextAsync();
                var firstItem = response.Resource.FirstOrDefault();
                // AiConfiguration holds JSON whose ToString gives the text parsed here; a null
                // result also ends at the not-found exception.
                var aiTenantSetting = JsonConvert.DeserializeObject<dynamic>(firstItem?.AiConfiguration?.ToString());
                if (aiTenantSetting != null)
                {
                    return aiTenantSetting;
                }
            }
            throw new InvalidOperationException("Tenant configuration not found.");
        }
    }

    public class TenantConfigurationBuilder
    {
        public static readonly IConfigurationBuilder AppConfigurationBuilder;
        /// <summary>
        /// Runs once, before the first use of the class; if the Key Vault read throws, each later
        /// access fails with a TypeInitializationException.
        /// </summary>
        static TenantConfigurationBuilder()
        {
            AppConfigurationBuilder = ConfigurationFromFile();
        }

        private static IConfigurationBuilder ConfigurationFromFile()
        {
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddEnvironmentVariables();
            // This first build only serves to read AiKeyVaultUri from the environment variables.
            var envConfig = configuration.Build();
            if (envConfig != null)
            {

                if (envConfig["AiKeyVaultUri"] != null)
                {
                    string keyVaultUrl = envConfig["AiKeyVaultUri"];

                    if (!string.IsNullOrEmpty(keyVaultUrl))
                    {
                        // Value 1 key vault url, value 2 is the secret name
                        var credentialOptions = new Azure.Identity.DefaultAzureCredentialOptions();
                        var credential = new Azure.Identity.DefaultAzureCredential(credentialOptions);
                        var (vaultUri, keyName, keyVersion) = SliceIdentifier(keyVaultUrl);
                        var client = new Azure.Security.KeyVault.Secrets.SecretClient(
                            new Uri(vaultUri),
                            credential);
                        var secret = client.GetSecret(keyName, keyVersion);
                        MemoryStream stream = new(Encoding.UTF8
                        .GetBytes(secret.Value.Value));
                        // The secret's value is parsed as JSON. Its inner configuration adds
                        // environment variables after the JSON, so an environment variable still
                        // overrides a key of the same name in the secret.
                        configuration.AddConfiguration(ConfigurationFromStream(stream));
                    }
                }
            }
            return configuration;
        }

        private static IConfiguration ConfigurationFromStream(Stream stream)
        {
            var configuration = new ConfigurationBuilder()
            .AddJsonStream(stream)
            .AddEnvironmentVariables();

            return configuration.Build();
        }
        private static (string KeyVaultUrl, string KeyName, string? KeyVersion)
            SliceIdentifier(string identifier)
        {
            var splittedUrlParts = identifier
                .TrimEnd('/')
                .Replace("/secrets/", "/")
                .Replace("https://", "")
                .Split('/');

            return (
                $"https://{splittedUrlParts[0]}/",
                splittedUrlParts[1],
                splittedUrlParts.Length > 2 ? splittedUrlParts[2] : null);
        }

        private static Azure.Core.TokenCredential Credential(string tenantId, string clientId, string clientSecret)
        {
            Azure.Core.TokenCredential credential;
            if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
            {
                credential = new Azure.Identity.ClientSecretCredential(tenantId, clientId, clientSecret);
            }
            else
            {
                credential = new Azure.Identity.DefaultAzureCredential(includeInteractiveCredentials: false);
            }
            return credential;
        }
    }
}
