/*
 * Manages per-tenant people-sync configuration held in table storage and blob files. It caches one
 * PeopleSyncManager per environment, tenant and sync mode in a process-wide dictionary. It builds
 * and merges TenantConfig and PersonaSettings rows, keeps each tenant's connections.json and
 * persona field files in line with subscription requests, and hands search index work to a search
 * admin. Tenant configs are loaded in the constructor and reused by later lookups unless a caller
 * asks for a fresh read from the table. Filter values that come from callers are passed through
 * EscapeFilterValue before they go into table queries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Entities.Query;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureStorage;
using Newtonsoft.Json;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using SubscriptionRequest = Zenlatro.Portal.Common.Entities.SubscriptionRequest;
namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public class PeopleSyncConfigManager : IConfigManager
    {

        /// <summary>
        /// Static, so a single one-slot gate is shared by every instance in the process. It
        /// serializes creation of cached sync managers.
        /// </summary>
        private static readonly SemaphoreSlim Lock = new(1, 1);
        private readonly string _connectionString;
        private readonly string _dnsName;
        private readonly string _environment;
        private readonly ILogger _log;
        /// <summary>
        /// Number of search index suffixes that can be handed out. It must be positive, because
        /// SetSearchIndexSuffix takes a modulo by it and SearchIndexSuffixList builds one suffix
        /// per unit.
        /// </summary>
        private readonly int _maxSearchIndexCount;
        private readonly ISearchAdmin _searchAdmin;
        /// <summary>
        /// PeopleSyncManager instances
        /// </summary>
        private static readonly ConcurrentDictionary<string, IPeopleSyncManager> PsManagers = new();
        /// <summary>
        /// A property whose name occurs, ignoring case, inside any of these names gets Visible =
        /// false in persona field files. For example, "text" occurs inside "peopletext", so it is
        /// hidden.
        /// </summary>
        private static readonly List<string> NonVisibleFields = new List<string>
        {
            "PartitionKey",
            "RowKey",
            "akkey",
            "AllProperties",
            "peopletext",
            "peoplevector"
        };

        /// <summary>
        /// Properties and fields with these exact names are removed before persona field files are
        /// written. The comparison is case-sensitive, so "isdeleted" would not be filtered.
        /// </summary>
        private static readonly List<string> DummyProperties = new List<string> { "searchsuffix", "IsDeleted", "SoftDeleted", "IsDeletedOn", "DeletedOn", "akkey", "RowKey", "id", "peopletext", "peoplevector" };

        public PersonaManager Blob { get; set; }
        public bool IsMicrosoftGraphServiceAvailable { get; set; } = true;
        public DateTime MicrosoftGraphRetryAfter { get; set; }
        public ConfigurationSettings Config { get; set; }
        public List<TenantConfig> TenantConfigurations { get; set; }

        public PeopleSyncConfigManager(ConfigurationSettings config, string dnsName, string environment, int maxSearchIndexCount, ILogger log)
        {
            _log = log;
            _dnsName = dnsName;
            _environment = environment;
            _maxSearchIndexCount = maxSearchIndexCount;
            Config = config;
            // Construction fails fast when no storage connection string is configured, before any
            // blob or table client is built.
            if (string.IsNullOrEmpty(Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString))
                throw new Exception($"Key Vault Setup is not completed or Access denied for {_dnsName} - {_environment}.");

            Blob = new PersonaManager(Config.EnvironmentConfiguration, _log);
            // Loads every tenant config row in the shared partition once. GetTenantConfig and
            // AddUpdateTenantConfiguration read this cached list.
            TenantConfigurations = Config.TenantTable.RetrieveEntities<TenantConfig>($"PartitionKey eq '{TenantConfig.BuildPartitionKey()}'");
            _searchAdmin = new SearchAdmin(Config.EnvironmentConfiguration, log);
        }
        /// <summary>
        /// Get PeopleSyncManager instance or create if not exist
        /// </summary>
        /// <param name="request"></param>
        /// <param name="region"></param>
        /// <param name="environment"></param>
        /// <returns></returns>
        public async Task<IPeopleSyncManager> GetPeopleSyncManager(QueueData request, string region, string environment)
        {
            // The cache key separates initial and delta runs of one tenant. For example,
            // environment "prod", tenant "t1" and InitialSync true give "prod-t1-Initial".
            var key = $"{environment}-{request.TenantId}-{(request.InitialSync ? "Initial" : "Delta")}";
            // The first check runs without the lock so that later calls for a cached key skip
            // waiting on the semaphore.
            if (!PsManagers.ContainsKey(key))
            {
                await Lock.WaitAsync();
                try
                {
                    // The key is checked again inside the lock because another caller may have
                    // added it while this one waited; the manager is then built only once.
                    if (!PsManagers.ContainsKey(key))
                    {
                        // Forces a fresh read of tenant configs from the table, so a new manager
                        // sees the latest stored settings. The result is not null-checked here.
                        var tenantConfig = GetTenantConfig(request.TenantId, true);
                        // Parses the stored raw FieldMapping for this environment into the
                        // structured form that the manager uses.
                        tenantConfig.FieldMappings = new FieldMappings(tenantConfig.FieldMapping, environment);
                        var personaSettings = GetPersonaSettings(request.TenantId);
                        // A missing persona settings list becomes an empty one, so the manager
                        // always receives a list.
                        var manager = new PeopleSyncManager(Config.EnvironmentConfiguration, tenantConfig, personaSettings ?? new List<PersonaSettings>(), request.InitialSync, region, _log, request);
                        // Initialize runs inside the lock and the manager is added only once it
                        // has finished, so no caller receives a manager that is not initialized.
                        await manager.Initialize(environment);
                        PsManagers.TryAdd(key, manager);
                    }
                }
                finally
                {
                    // Released in finally, so a failing Initialize cannot leave the semaphore
                    // held. In that case the exception propagates and nothing is cached for the
                    // key.
                    Lock.Release();
                }
            }
            // The key is present by this point, either from an earlier call or from the block
            // above. A cached manager is returned as is, even if the tenant config changed after
            // it was built.
            return PsManagers[key];

        }
        /// <summary>
        /// Get Tenant Configuration
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="readFromSource"></param>
        /// <returns></returns>
        public TenantConfig GetTenantConfig(string tenantId, bool readFromSource = false)
        {
            // With readFromSource the cached list is replaced for every later caller, not only for
            // this lookup.
            if (readFromSource)
            {
                TenantConfigurations = Config.TenantTable.RetrieveEntities<TenantConfig>($"PartitionKey eq '{TenantConfig.BuildPartitionKey()}'");
            }
            // Returns null when no config has this tenant id.
            return TenantConfigurations.Find(e => e.TenantId == tenantId);
        }

        /// <summary>
        /// Get SubscriptionRequests
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public SubscriptionRequest? GetSubscriptionRequest(string tenantId)
        {
            var tableManager = Config.PortalTable;
            // Matches subscription-type requests for this DNS name, tenant and environment. Quotes
            // in values are doubled by EscapeFilterValue so they stay inside the OData string
            // literals.
            var requests = tableManager.RetrieveEntities<SubscriptionRequest>($"Type eq '{ProvisionRequestType.Subscription.ToString()}' and PartitionKey eq '{EscapeFilterValue(_dnsName)}' and TenantId eq '{EscapeFilterValue(tenantId)}' and Environment eq '{EscapeFilterValue(_environment)}'");
            // Returns the first request that is not marked deleted, or null when there is none.
            return requests.Find(e => !e.Deleted);
        }

        /// <summary>
        /// Add / Update Tenat Configuration
        /// </summary>
        /// <param name="request"></param>
        /// <param name="fetchProperties"></param>
        /// <returns></returns>
        public async Task<TenantConfig> AddUpdateTenantConfiguration(SubscriptionRequest request, FetchProperties? fetchProperties)
        {
            var tenantAuthConfig = await GetTenantAuthConfig(request);
            // Without a tenant auth file that holds both a client id and a secret, nothing is
            // written and null is returned.
            if (tenantAuthConfig == null || string.IsNullOrEmpty(tenantAuthConfig?.ClientId) || string.IsNullOrEmpty(tenantAuthConfig?.ClientSecret))
                return null;

            // A custom domain takes precedence over the site name. This same rule is used when
            // matching entries in connections.json.
            var siteName = string.IsNullOrEmpty(request.AppManagerCustomDomain) ? request.SiteName : request.AppManagerCustomDomain;

            var connStr = await Blob.Storage.ReadText(request.TenantId, "connections.json");
            // A file that deserializes to null is treated as an empty connection list.
            var connections = JsonConvert.DeserializeObject<List<ConnectionProps>>(connStr) ?? [];
            // Domains are matched case-insensitively against the chosen site name. The result is
            // used below without a null check.
            var connection = connections.Find(p => p.Domain.ToLower() == siteName.ToLower());

            // A suffix is only assigned when the connection has none. An existing suffix is never
            // changed here.
            if (string.IsNullOrEmpty(connection.SearchIndexSuffix))
            {
                // With RunAzurePeopleSync off, the empty suffix is kept as it is.
                connection.SearchIndexSuffix = request.RunAzurePeopleSync
                    ? SetSearchIndexSuffix(connections, request.TenantId)
                    : connection.SearchIndexSuffix;

                // Removing and re-adding the same object moves it to the end of the list before
                // the whole file is rewritten.
                connections.Remove(connection);
                connections.Add(connection);
                await Blob.Storage.WriteText(request.TenantId, "connections.json", JsonConvert.SerializeObject(connections, Formatting.Indented));
            }

            // Starts from the cached config when one exists. Otherwise a new row is built, and
            // fields that are not set below keep their defaults.
            var tenantConfig = TenantConfigurations.Find(e => e.TenantId == request.TenantId) ?? new TenantConfig();
            tenantConfig.TenantId = request.TenantId;
            tenantConfig.ApplicationId = tenantAuthConfig.ClientId;
            tenantConfig.ApplicationSecret = tenantAuthConfig.ClientSecret;
            // A blank CustomFilterAssembly on the request keeps the stored value instead of
            // clearing it.
            tenantConfig.CustomFilterAssembly = string.IsNullOrEmpty(request.CustomFilterAssembly) ?
            tenantConfig.CustomFilterAssembly : request.CustomFilterAssembly;
            tenantConfig.FieldMapping = request.FieldsMappingSource;
            tenantConfig.SearchIndexSuffix = connection.SearchIndexSuffix;
            // Queue names are only defaulted when blank, to the tenant id and to the tenant id
            // plus "-persona". Names that were already set are kept.
            tenantConfig.PeopleSyncQueue = string.IsNullOrEmpty(tenantConfig.PeopleSyncQueue)
                ? request.TenantId
                : tenantConfig.PeopleSyncQueue;
            tenantConfig.PeopleSyncPersonaQueue = string.IsNullOrEmpty(tenantConfig.PeopleSyncPersonaQueue)
                ? request.TenantId + "-persona"
                : tenantConfig.PeopleSyncPersonaQueue;
            tenantConfig.RunAzurePeopleSync = true;

            // Adds the connection's persona field file only once, so repeated calls do not
            // duplicate entries.
            if (!tenantConfig.PersonaFieldFiles.Contains(connection.PersonaFieldsFileName))
                tenantConfig.PersonaFieldFiles.Add(connection.PersonaFieldsFileName);

            var isAppGatewayInList = false;
            // An existing gateway entry is recognized by its query key, not by its URL, so a
            // matching key prevents a second entry even under a different domain.
            foreach (var item in tenantConfig.ZenlatroUrls)
            {
                if (item.AppManagerQueryKey == tenantAuthConfig.BackgroundProcessorKey)
                    isAppGatewayInList = true;
            }

            if (!isAppGatewayInList)
                tenantConfig.ZenlatroUrls.Add(new ZenlatroUrl { AppManagerUrl = $"https://{connection.Domain}", AppManagerQueryKey = tenantAuthConfig.BackgroundProcessorKey });

            // Fetch properties from the request apply only when the tenant has none stored, so
            // values set earlier are not overwritten.
            if (tenantConfig.FetchProperties == null) tenantConfig.FetchProperties = fetchProperties;
            tenantConfig.FrontEndStorageConnection = GetFrontEndStorageConnection(tenantAuthConfig);
            // Partition and row keys are set right before InsertOrMergeEntity, so a newly built
            // config gets its keys too.
            tenantConfig.AssignPartitionKey();
            tenantConfig.AssignRowKey();
            Config.TenantTable.InsertOrMergeEntity(tenantConfig);
            return tenantConfig;
        }
        /// <summary>
        /// Resolves the front-end storage connection string. Returns null when the setting is
        /// empty, and logs and returns null on any error.
        /// </summary>
        private string GetFrontEndStorageConnection(TenantAuthConfig config)
        {
            string connection = null;
            try
            {
                if (!string.IsNullOrEmpty(config.FrontEndStorageConnectionOrKeyVaultUri))
                {
                    // The flag decides whether the value is a Key Vault URI or already a
                    // connection string.
                    if (config.IsFrontEndKeyVaultUriAvailable)
                    {
                        // The secret holds JSON whose connection string property is read after
                        // deserializing it into FrontEndSettings.
                        var frontendSettings = Utility.GetSecretFromKeyVault(config.FrontEndStorageConnectionOrKeyVaultUri);
                        connection = JsonConvert.DeserializeObject<Common.Entities.FrontEndSettings>(frontendSettings.ToString()).FrontEndStorgeConnectionString;
                    }
                    else
                    {
                        connection = config.FrontEndStorageConnectionOrKeyVaultUri;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"Error while processing FrontEndStorageConnectionOrKeyVaultUri for TenantId \"{config.TenantId}\". \r\n {ex.Message} - {ex.StackTrace}");
                connection = null;
            }

            return connection;
        }
        /// <summary>
        /// Method used to Update AppInsight Details in TenantConfig Table
        /// </summary>
        /// <param name="request"></param>
        /// <param name="appInsight"></param>
        /// <returns></returns>
        public async Task UpdateAppInsightDetails(SubscriptionRequest request, AppInsight appInsight = null)
        {
            // Without app insight details nothing is read or written.
            if (appInsight != null)
            {
                var connection = GetConnectionPropsAsync(request);
                // Reads the tenant auth file named from the connection's TenantFileName.
                var config = JsonConvert.DeserializeObject<TenantAuthConfig>(await Blob.Storage.ReadText(connection.TenantId, $"{connection.TenantFileName}.json"));
                // When the file deserializes to null, a new config is started with a freshly
                // generated BackgroundProcessorKey.
                config ??= new TenantAuthConfig() { BackgroundProcessorKey = Guid.NewGuid().ToString() };
                // Tracking details are only written when none exist yet, so an existing
                // TrackingAppId and its related values are never overwritten.
                if (string.IsNullOrEmpty(config.TrackingAppId))
                {
                    config.TenantId = connection.TenantId;
                    config.SharePointUri = connection.SharepointURI;
                    config.AppInsightName = appInsight.Name;
                    config.TrackingAppId = appInsight.AppId;
                    config.TrackingInstrumentationKey = appInsight.InstrumentationKey;
                    await Blob.Storage.WriteText(connection.TenantId, $"{connection.TenantFileName}.json", JsonConvert.SerializeObject(config, Formatting.Indented));
                }
            }
        }

        /// <summary>
        /// Method used to Get Connection Properties
        /// </summary>
        /// <param name="request"></param>
        public dynamic GetConnectionPropsAsync(SubscriptionRequest request)
        {
            // Built synchronously despite the name. The domain rule matches GetTenantAuthConfig:
            // the custom domain if set, otherwise the site name.
            return new ConnectionProps(Config.EnvironmentConfiguration.TenantsDirectoryName)
            {
                Domain = string.IsNullOrEmpty(request.AppManagerCustomDomain) ? request.SiteName : request.AppManagerCustomDomain,
                TenantId = request.TenantId,
                SharepointURI = request.SharepointUri,
                AuthMode = request.Mode
            };
        }

        /// <summary>
        ///  method used to check PersonaFieldFile exist or not 
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns></returns>
        public async Task<bool> IsPersonaFieldFileGeneratedAsync(TenantConfig tenant)
        {
            // Every file is read, even after one has been found empty.
            var isAnyPersonaFileNotGenerated = false;
            foreach (var personaFile in tenant.PersonaFieldFiles)
            {
                var fileStr = await Blob.Storage.ReadText(tenant.TenantId, personaFile);
                isAnyPersonaFileNotGenerated = isAnyPersonaFileNotGenerated || string.IsNullOrEmpty(fileStr);
            }

            // True only when every listed file has content. A tenant with no persona field files
            // yields true.
            return !isAnyPersonaFileNotGenerated;
        }

        /// <summary>
        /// Method used to Add/Update Persona Details Files in 
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="fileDetailsBookmark"></param>
        /// <returns></returns>
        public async Task AddUpdatePersonaFilesAsync(string tenantId, IBookmarkAdmin fileDetailsBookmark)
        {
            // Two listings are taken: blobs under the prefix GetBlobPrefix returns for true, held
            // as deletedItems, and the current persona blobs under the prefix for false.
            var deletedItems = await Blob.Storage.ListPersonas(tenantId, Blob.GetBlobPrefix(tenantId, true));
            var personaBlobs = await Blob.Storage.ListPersonas(tenantId, Blob.GetBlobPrefix(tenantId, false));

            // Keyed by RowKey. Dictionary.Add throws on a duplicate key, so current blobs must map
            // to distinct row keys.
            var personaFiles = new Dictionary<string, PersonaSettings>();
            foreach (var item in personaBlobs)
            {
                // Blobs with empty content are skipped, so they produce no settings row.
                if (!string.IsNullOrEmpty(await Blob.Storage.ReadText(tenantId, item.Key)))
                {
                    var persona = await GetPersonaSettings(tenantId, item);
                    personaFiles.Add(persona.RowKey, persona);
                }
            }

            // Each blob in this set is compared with the current personas and then deleted,
            // whether or not it had content.
            foreach (var item in deletedItems)
            {
                if (!string.IsNullOrEmpty(await Blob.Storage.ReadText(tenantId, item.Key)))
                {
                    var persona = await GetPersonaSettings(tenantId, item);
                    // When a current persona has the same row key, it is kept and flagged as
                    // updated according to Blob.IsPersonaUpdated. Otherwise the entry only exists
                    // in this set and is flagged as removed.
                    if (personaFiles.ContainsKey(persona.RowKey))
                    {
                        var updatedPersona = personaFiles[persona.RowKey];
                        updatedPersona.IsPersonaUpdated = Blob.IsPersonaUpdated(updatedPersona, persona);
                        // Removed first so that the Add below does not throw on the same key.
                        personaFiles.Remove(persona.RowKey);
                        persona = updatedPersona;
                    }
                    else
                    {
                        persona.IsPersonaRemoved = true;
                    }
                    personaFiles.Add(persona.RowKey, persona);
                }

                await Blob.Storage.DeleteFile(tenantId, item.Key);
            }

            // Loads the stored settings once and matches them to file personas by RowKey.
            var personaSettings = GetPersonaSettings(tenantId);
            foreach (var item in personaFiles)
            {
                var persona = item.Value;
                var setting = personaSettings.FirstOrDefault(p => p.RowKey == persona.RowKey);
                // Bookmark name combines site id and persona name as "siteId:name".
                var model = new Portal.Common.Entities.PeopleSync.PersonaFileDetails
                {
                    PersonaName = $"{(persona.SiteId)}:{persona.PersonaName}",
                    PersonaCriteria = persona.PersonaCriteria,
                    PersonaDataGenerated = persona.PersonaDataGenerated.DateTime,
                    PersonaLastModified = persona.PersonaLastModified.DateTime
                };
                if (setting != null)
                {
                    setting.BookmarkType = $"{(persona.SiteId)}:{persona.PersonaName}";
                    setting.IsPersonaRemoved = persona.IsPersonaRemoved;
                    setting.PersonaFileLastModified = persona.PersonaFileLastModified;
                    setting.PersonaContent = persona.PersonaContent;
                    setting.PersonaCriteria = persona.PersonaCriteria;
                    setting.IsPersonaUpdated = persona.IsPersonaUpdated;
                    // The last-modified time moves forward only when the persona content changed.
                    // A change also marks the setting for reprocessing.
                    setting.PersonaLastModified = persona.IsPersonaUpdated ? persona.PersonaLastModified : setting.PersonaLastModified;
                    setting.IsReProcessRequire = persona.IsPersonaUpdated;
                    // A persona found in the files is marked not deleted and not new, even if an
                    // earlier run had deleted it.
                    setting.IsDeleted = false;
                    setting.IsPersonaNew = false;
                }
                else
                {
                    // With no stored setting, the persona built from the blob becomes the new row
                    // and is flagged as new.
                    setting = persona;
                    setting.IsPersonaNew = true;
                }
                // The bookmark is updated before the row is written, so a bookmark failure stops
                // this persona from being saved.
                await fileDetailsBookmark.SetPersonaSettings(model);
                setting.AssignPartitionKey();
                setting.AssignRowKey();
                Config.TenantTable.InsertOrMergeEntity(setting);
            }
        }

        /// <summary>
        ///  method used to Get Persona Settings from TenantConfigTable
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public List<PersonaSettings> GetPersonaSettings(string tenantId)
        {
            // Returns every persona setting row for the tenant from the shared persona partition.
            return Config.TenantTable.RetrieveEntities<PersonaSettings>($"PartitionKey eq '{PersonaSettings.BuildPartitionKey()}' and TenantId eq '{EscapeFilterValue(tenantId)}'");
        }
        public async Task<bool> AddUpdatePropertiesAsync(TenantConfig tenant, List<TenantSchema> properties)
        {
            // Dummy properties are filtered once, before the loop, and the filtered list is reused
            // for every persona file.
            properties = properties.Where(p => !DummyProperties.Contains(p.Property)).Select(p => p).ToList();
            foreach (var personaFile in tenant.PersonaFieldFiles)
            {
                var fields = new List<QueryField>();

                // A missing or empty file starts from an empty field list.
                var personaFieldsStr = await Blob.Storage.ReadText(tenant.TenantId, personaFile);
                if (!string.IsNullOrEmpty(personaFieldsStr))
                    fields = Common.Utilities.Serializer.JsonDeserialize<List<QueryField>>(personaFieldsStr);

                // Dummy names are also removed from fields that already exist in the file.
                fields = fields.Where(f => !DummyProperties.Contains(f.Name)).Select(f => f).ToList();

                var interimFields = new List<QueryField>();
                foreach (var prop in properties)
                {
                    interimFields.Add(new QueryField
                    {
                        Name = prop.Property,
                        DataType = "string",
                        Visible = NonVisibleFields.All(p => p.IndexOf(prop.Property, StringComparison.OrdinalIgnoreCase) < 0)
                    });
                }

                foreach (var field in interimFields)
                {
                    // Names are compared ignoring case, so existing fields keep their settings and
                    // only unknown properties are appended.
                    if (!fields.Exists(p =>
                            string.Equals(p.Name, field.Name, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        fields.Add(field);
                    }
                }

                // The whole field list is rewritten, including any existing fields that were
                // reordered or filtered.
                await Blob.Storage.WriteText(tenant.TenantId, personaFile, Common.Utilities.Serializer.JsonSerialize(fields));
            }

            // Always returns true. Read and write errors surface as exceptions.
            return true;
        }
        /// <summary>
        /// Unlike AddUpdatePropertiesAsync, this ignores what each file holds and replaces it with
        /// fields built only from the given properties.
        /// </summary>
        public async Task<bool> AddPropertiesAsync(TenantConfig tenant, List<TenantSchema> properties)
        {
            properties = properties.Where(p => !DummyProperties.Contains(p.Property)).Select(p => p).ToList();
            foreach (var personaFile in tenant.PersonaFieldFiles)
            {
                var fields = new List<QueryField>();
                foreach (var prop in properties)
                {
                    fields.Add(new QueryField
                    {
                        Name = prop.Property,
                        DataType = "string",
                        Visible = NonVisibleFields.All(p => p.IndexOf(prop.Property, StringComparison.OrdinalIgnoreCase) < 0)
                    });
                }

                // Every persona file receives the same field list.
                await Blob.Storage.WriteText(tenant.TenantId, personaFile, Common.Utilities.Serializer.JsonSerialize(fields));
            }
            return true;
        }
        /// <summary>
        /// Method used to Add/Update Search Index
        /// </summary>
        /// <param name="tenant"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        public bool AddUpdateSearchIndex(TenantConfig tenant, List<TenantSchema> properties)
        {
            // Index creation or update is left to the search admin. This method always returns
            // true when that call returns.
            _searchAdmin.CreateUpdateIndex(properties, tenant);
            return true;
        }

        /// <summary>
        /// Returns the search admin's details per index, keyed by index name and then by an inner
        /// key.
        /// </summary>
        public Dictionary<string, Dictionary<string, SearchIndexOptions>> GetSearchIndexDetails(TenantConfig tenant, string indexName = null)
        {
            return _searchAdmin.GetSearchIndexDetails(tenant, indexName);
        }
        /// <summary>
        ///  method used to Update TenantConfig to Persona Details Tabel
        /// </summary>
        /// <param name="tenant"></param>

        public void UpdateTenantConfiguration(TenantConfig tenant)
        {
            // Keys are set before the merge, so a config built elsewhere can be saved without
            // having its keys set first.
            tenant.AssignPartitionKey();
            tenant.AssignRowKey();
            Config.TenantTable.InsertOrMergeEntity(tenant);
        }

        /// <summary>
        ///  method used to Update PersonaSettings to Persona Details Tabel
        /// </summary>
        /// <param name="persona"></param>
        /// <returns></returns>
        public void UpdatePersonaSettings(PersonaSettings persona)
        {
            persona.AssignPartitionKey();
            persona.AssignRowKey();
            Config.TenantTable.InsertOrMergeEntity(persona);
        }
        public List<TenantSchema> GetTenenatSchemaList(TenantConfig tenant, string type = null)
        {
            var searchURL = $"PartitionKey eq '{TenantSchema.BuildPartitionKey()}' and TenantId eq '{EscapeFilterValue(tenant.TenantId)}'";
            // A non-empty type narrows the results to rows whose Type is 'users'.
            if (!string.IsNullOrEmpty(type)) searchURL += " and Type eq 'users'";
            return Config.TenantTable.RetrieveEntities<TenantSchema>(searchURL);
        }
        /// <summary>
        ///  method used to TenantSchemas from Persona Details Tabel
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns></returns>
        public async Task DeleteTenentSchemas(TenantConfig tenant)
        {
            // Every schema row for the tenant is listed first and then deleted entity by entity. A
            // failure partway leaves the remaining rows in place.
            var getTenantSchemas = Config.TenantTable.RetrieveEntities<TenantSchema>($"PartitionKey eq '{TenantSchema.BuildPartitionKey()}' and TenantId eq '{EscapeFilterValue(tenant.TenantId)}'");
            foreach (var tenantSchema in getTenantSchemas)
            {
                Config.TenantTable.DeleteEntity(tenantSchema);
            }
        }
        /// <summary>
        /// method used to delete PersonaSettings from Persona Details Tabel
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns></returns>
        public async Task DeletePersonaSettings(TenantConfig tenant)
        {
            var personaSettings = Config.TenantTable.RetrieveEntities<PersonaSettings>($"PartitionKey eq '{PersonaSettings.BuildPartitionKey()}' and TenantId eq '{EscapeFilterValue(tenant.TenantId)}'");
            foreach (var persona in personaSettings)
            {
                Config.TenantTable.DeleteEntity(persona);
            }
        }

        /// <summary>
        /// Method used to Get Persona Setting from TenantConfig by RowKey
        /// </summary>
        /// <param name="rowKey"></param>
        /// <returns></returns>
        public PersonaSettings GetPersonaSettingByRowKey(string rowKey)
        {
            // Looks up the row by row key within the shared persona partition, without a tenant
            // filter.
            return Config.TenantTable.RetrieveEntity<PersonaSettings>($"PartitionKey eq '{PersonaSettings.BuildPartitionKey()}' and RowKey eq '{EscapeFilterValue(rowKey)}'");
        }

        public async Task AddConnectionPropsAsync(SubscriptionRequest request)
        {
            // A suffix is assigned only when the new connection has none and Azure people sync is
            // enabled for the request.
            var connection = GetConnectionPropsAsync(request);
            var connStr = await Blob.Storage.ReadText(request.TenantId, "connections.json");
            var connections = JsonConvert.DeserializeObject<List<ConnectionProps>>(connStr) ?? [];
            if (string.IsNullOrEmpty(connection.SearchIndexSuffix) && request.RunAzurePeopleSync)
                connection.SearchIndexSuffix = SetSearchIndexSuffix(connections, request.TenantId);

            // Any entry for the same domain, compared ignoring case, is replaced rather than
            // duplicated.
            var conn = connections.Find(p => p.Domain.ToLower() == connection.Domain.ToLower());
            if (conn != null) connections.Remove(conn);
            // When moving to a custom domain, the entry for the previous domain (the obsolete
            // custom domain if set, otherwise the site name) supplies the prefix, SharePoint URI
            // and auth mode. That old entry stays in the list.
            if (!string.IsNullOrEmpty(request.AppManagerCustomDomain))
            {
                var siteName = string.IsNullOrEmpty(request.ObsoleteAppManagerCustomDomain) ? request.SiteName : request.ObsoleteAppManagerCustomDomain;
                var oldConn = connections.Find(p => p.Domain.ToLower() == siteName.ToLower());
                if (oldConn != null)
                {
                    connection.PeopleDataEntityPrefix = oldConn.PeopleDataEntityPrefix;
                    connection.SharepointURI = oldConn.SharepointURI;
                    connection.AuthMode = oldConn.AuthMode;
                }
            }
            connections.Add(connection);
            // The whole list is serialized back, so the written file always includes the new or
            // replaced entry.
            await Blob.Storage.WriteText(request.TenantId, "connections.json", JsonConvert.SerializeObject(connections, Formatting.Indented));
        }

        public async Task CloneTenantConfigForCustomDomain(SubscriptionRequest request)
        {
            // Works on the root container directly rather than through the tenant-scoped storage
            // used by other methods.
            var blob = new BlobManager(Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, Config.EnvironmentConfiguration.StorageConfiguration.RootBlobContainer, false);
            var connection = GetConnectionPropsAsync(request);
            var siteName = string.IsNullOrEmpty(request.ObsoleteAppManagerCustomDomain) ? request.SiteName : request.ObsoleteAppManagerCustomDomain;
            var fileName = $"{connection.TenantFileName}.json";
            // The source file name is found by swapping the custom domain in the new name for the
            // old site name. For example, with domain D and old site S, a name containing D
            // becomes the same name with S in its place.
            var obsfilename = fileName.Replace(request.AppManagerCustomDomain, siteName);
            var xString = blob.GetContent(obsfilename);
            // Every occurrence of the old site name in the content is replaced, not only in
            // specific properties.
            xString = xString.Replace(siteName, request.AppManagerCustomDomain);
            await blob.WriteFileAsync(fileName, xString);
        }

        /// <summary>
        /// Same copy-and-rename steps as CloneTenantConfigForCustomDomain, applied to the persona
        /// fields file.
        /// </summary>
        public async Task ClonePersonaFileForCustomDomain(SubscriptionRequest request)
        {
            var blob = new BlobManager(Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, Config.EnvironmentConfiguration.StorageConfiguration.RootBlobContainer);
            var connection = GetConnectionPropsAsync(request);
            var siteName = string.IsNullOrEmpty(request.ObsoleteAppManagerCustomDomain) ? request.SiteName : request.ObsoleteAppManagerCustomDomain;
            var fileName = $"{connection.PersonaFieldsFileName}";
            var obsfilename = fileName.Replace(request.AppManagerCustomDomain, siteName);
            var xString = blob.GetContent(obsfilename);
            xString = xString.Replace(siteName, request.AppManagerCustomDomain);
            await blob.WriteFileAsync(fileName,xString);
        }

        public async Task<bool> AddCustomDomainInTenantConfig(SubscriptionRequest request)
        {
            var connection = GetConnectionPropsAsync(request);
            // Reads tenant configs fresh from the table, so changes written by other instances are
            // seen.
            var tConfig = GetTenantConfig(request.TenantId, true);
            var tenantAuthConfig = await GetTenantAuthConfig(request);
            // Returns false without changes when the tenant auth file is missing or when no tenant
            // config exists.
            if (tenantAuthConfig == null)
                return false;
            if (tConfig != null)
            {
                var siteName = $"https://{connection.Domain}";
                var isAppGatewayInList = false;
                if (!tConfig.PersonaFieldFiles.Contains(connection.PersonaFieldsFileName))
                    tConfig.PersonaFieldFiles.Add(connection.PersonaFieldsFileName);
                // Here gateway entries are matched by URL, ignoring case.
                // AddUpdateTenantConfiguration matches by query key instead.
                foreach (var item in tConfig.ZenlatroUrls)
                {
                    if (item.AppManagerUrl.ToLower() == siteName.ToLower())
                        isAppGatewayInList = true;
                }
                if (!isAppGatewayInList)
                    tConfig.ZenlatroUrls.Add(new ZenlatroUrl { AppManagerUrl = siteName, AppManagerQueryKey = tenantAuthConfig.BackgroundProcessorKey });
                UpdateTenantConfiguration(tConfig);
            }
            else
            {
                return false;
            }
            return true;
        }

        public DateTimeOffset GetIndexerLastRun(string tenantId, string indexName)
        {
            var info = _searchAdmin.GetSearchIndexDetails(GetTenantConfig(tenantId, false), indexName);
            // Starts at the current time and keeps the earliest end time found. If no indexer
            // reports an earlier end time, the current time is returned.
            var lastRun = DateTimeOffset.Now;
            foreach (var item in info)
            {
                foreach (var val in item.Value)
                    lastRun = lastRun > val.Value.IndexerLastRunEndTime ? val.Value.IndexerLastRunEndTime.Value : lastRun;
            }
            return lastRun;
        }

        /// <summary>
        /// A tenant reuses any suffix it already has on another connection, so all of its
        /// connections share one index suffix.
        /// </summary>
        private string SetSearchIndexSuffix(IReadOnlyCollection<ConnectionProps> connections, string tenantId)
        {
            var connection = connections.FirstOrDefault(c => c.TenantId == tenantId && !string.IsNullOrEmpty(c.SearchIndexSuffix));
            if (connection != null) return connection.SearchIndexSuffix;
            // Otherwise the suffix is picked by the number of distinct tenants in the list, modulo
            // the suffix count. For example, 4 tenants and a maximum of 3 give index 1, which is
            // "02".
            return SearchIndexSuffixList()[connections.GroupBy(c => c.TenantId).Count() % _maxSearchIndexCount];
        }

        /// <summary>
        /// Builds a settings row from a blob path and its modified time. The same time is used for
        /// the file, the persona and the data-generated stamps.
        /// </summary>
        private async Task<PersonaSettings> GetPersonaSettings(string tenantId, KeyValuePair<string, DateTime> item)
        {
            var persona = new PersonaSettings
            {
                TenantId = tenantId,
                PersonaFilePath = item.Key,
                PersonaFileLastModified = item.Value,
                PersonaLastModified = item.Value,
                PersonaDataGenerated = item.Value,
                PersonaName = Blob.GetPersonaName(item.Key),
                SiteId = Blob.GetSiteId(item.Key, tenantId),
                PersonaContent = await Blob.Storage.ReadText(tenantId, item.Key),
                PersonaCriteria = JsonConvert.SerializeObject(await Blob.Storage.GetPersona(tenantId, item.Key))
            };
            persona.AssignPartitionKey();
            persona.AssignRowKey();
            return persona;
        }

        /// <summary>
        /// Builds two-digit suffixes from 1 upward. For example, a maximum of 3 gives "01", "02"
        /// and "03".
        /// </summary>
        private List<string> SearchIndexSuffixList()
        {
            var suffixes = new List<string>();
            for (var i = 1; i <= _maxSearchIndexCount; i++)
            {
                suffixes.Add(i.ToString("D2"));
            }
            return suffixes;
        }

        private async Task<TenantAuthConfig?> GetTenantAuthConfig(SubscriptionRequest request)
        {
            var siteName = string.IsNullOrEmpty(request.AppManagerCustomDomain) ? request.SiteName : request.AppManagerCustomDomain;
            // The file path is the tenants directory name, the site name or custom domain, and the
            // tenant id, as in "dir" + "site-t1.json".
            var configStr = await Blob.Storage.ReadText(request.TenantId, $"{Config.EnvironmentConfiguration.TenantsDirectoryName}{siteName}-{request.TenantId}.json");
            // Returns null when the file is empty rather than trying to deserialize it.
            return string.IsNullOrEmpty(configStr) ? null : JsonConvert.DeserializeObject<TenantAuthConfig>(configStr);
        }

        private static string EscapeFilterValue(string value)
        {
            // Doubles single quotes for OData string literals. For example, O'Brien becomes
            // O''Brien. A null value is returned as null.
            return value?.Replace("'", "''");
        }
    }
}
