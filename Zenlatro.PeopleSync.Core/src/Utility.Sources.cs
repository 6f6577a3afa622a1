using System.Reflection;
using System.Runtime.Loader;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Implementation;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core;

public static partial class Utility
{
    private const string AzureStorageAssembly = "Zenlatro.PeopleSync.Storage.AzureStorage";

    /// <summary>
    /// Creates a plug-in from its "Assembly, Namespace.Type" name (the "Type, Assembly" order is
    /// read too), passing args to its constructor. The assembly is loaded by name, or from the
    /// program's folder.
    /// </summary>
    public static T CreateInstance<T>(string assemblyType, params object[] args)
    {
        var parts = assemblyType.Split(',', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
            throw new ArgumentException($"\"{assemblyType}\" is not of the form \"Assembly, Type\".", nameof(assemblyType));

        Type type = FindType(parts[0], parts[1]) ?? FindType(parts[1], parts[0])
                    ?? throw new TypeLoadException($"Type \"{assemblyType}\" could not be loaded.");
        return (T)Activator.CreateInstance(type, args);
    }

    private static Type FindType(string assemblyName, string typeName)
    {
        Assembly assembly;
        try
        {
            assembly = Assembly.Load(new AssemblyName(assemblyName));
        }
        catch (Exception ex) when (ex is FileNotFoundException || ex is FileLoadException || ex is ArgumentException)
        {
            var path = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
            if (!File.Exists(path))
                return null;
            assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
        }
        return assembly.GetType(typeName, false);
    }

    public static ISyncSource GetSyncSource(SyncRequest request)
    {
        var assemblyType = !string.IsNullOrEmpty(request.TenantConfiguration?.CustomSourceAssemblyType)
                                ? request.TenantConfiguration.CustomSourceAssemblyType
                                : request.SyncConfiguration.SyncSourceAssemblyType;
        return CreateInstance<ISyncSource>(assemblyType, request);
    }

    public static QueueProperties GetQueueProperties(string connectionString, int visibilityTimeoutInMin, string queueName)
    {
        return new QueueProperties
        {
            ConnectionString = connectionString,
            VisibilityTimeout = visibilityTimeoutInMin,
            QueueName = queueName
        };
    }

    /// <summary>
    /// The queue named by QueueAssemblyType, the Azure Storage queue when none is set.
    /// </summary>
    public static IPeopleSyncQueue GetQueueSource(SyncConfiguration configuration, QueueProperties properties)
    {
        var assemblyType = !string.IsNullOrEmpty(configuration.QueueAssemblyType)
                                ? configuration.QueueAssemblyType
                                : $"{AzureStorageAssembly}, {AzureStorageAssembly}.CloudQueueAction";
        return CreateInstance<IPeopleSyncQueue>(assemblyType, properties);
    }

    /// <summary>
    /// The store of one entity (tableName, with the key prefix tableIdentity), or the store's
    /// general form when no table is named.
    /// </summary>
    public static IPeopleSyncStorage GetStorageSource(SyncConfiguration configuration, SyncRequest request, string tableName = null, string tableIdentity = null)
    {
        return tableName == null
            ? CreateInstance<IPeopleSyncStorage>(configuration.StorageAssemblyType, request)
            : CreateInstance<IPeopleSyncStorage>(configuration.StorageAssemblyType, request, tableName, tableIdentity ?? string.Empty);
    }

    public static IPeopleSyncUserPreference GetUserPreferenceSource(SyncConfiguration configuration, SyncRequest request, string tableName)
    {
        return CreateInstance<IPeopleSyncUserPreference>(configuration.SyncUserPreferenceAssemblyType, request, tableName);
    }

    public static IPeopleSyncPersona GetPersonaSource(SyncConfiguration configuration, StorageConfiguration storageConfiguration)
    {
        return CreateInstance<IPeopleSyncPersona>(configuration.PersonaAssemblyType, storageConfiguration);
    }

    public static IPeopleSyncProfilePictureStorage GetProfilePictureStorageSource(SyncConfiguration configuration, string connectionString, string containerName)
    {
        return CreateInstance<IPeopleSyncProfilePictureStorage>(configuration.ProfilePictureStorageAssemblyType, connectionString, containerName);
    }

    /// <summary>
    /// Null when no metrics store is configured.
    /// </summary>
    public static IPeopleSyncMetrics GetMetricsSource(SyncConfiguration configuration, SyncRequest request, string tableName)
    {
        return string.IsNullOrEmpty(configuration.MetricsAssemblyType)
            ? null
            : CreateInstance<IPeopleSyncMetrics>(configuration.MetricsAssemblyType, request, tableName);
    }

    public static ISearchAdmin GetSearchSource(SyncConfiguration configuration, SyncRequest request, string indexerName)
    {
        return CreateInstance<ISearchAdmin>(configuration.SearchAssemblyType, request, indexerName);
    }

    public static ISubscriptionProvisioning GetSubscriptionProvisioningSource(SyncConfiguration configuration, SyncRequest request)
    {
        return CreateInstance<ISubscriptionProvisioning>(configuration.SubscriptionProvisioningAssemblyType, request);
    }

    public static ISyncBackup GetBackupSource(BackupSettings settings)
    {
        return CreateInstance<ISyncBackup>(settings.SyncBackupAssemblyType, settings);
    }

    public static IExternalSyncSource GetExternalSourceAssembly(SyncRequest request, string assemblyType, string environment)
    {
        return CreateInstance<IExternalSyncSource>(assemblyType, request);
    }

    /// <summary>
    /// Null when the tenant names no background worker.
    /// </summary>
    public static IBackgroundWorker GetBackgroundWorkerAssembly(string assemblyType, string environment)
    {
        return string.IsNullOrEmpty(assemblyType) ? null : CreateInstance<IBackgroundWorker>(assemblyType);
    }

    /// <summary>
    /// The request of the configuration as a whole, with no tenant: the subscription requests
    /// and the root storage.
    /// </summary>
    public static SyncRequest GetSyncRequest(Configuration configuration)
    {
        var storage = configuration.StorageConfiguration.Clone();
        storage.Fields = new PeopleDataKeyFields(storage.FieldNameCasing);
        return new SyncRequest
        {
            SyncConfiguration = configuration.SyncConfiguration,
            FetchOptions = configuration.FetchOptions,
            EmailSettings = configuration.EmailSettings,
            SyncSourceConfiguration = configuration.SyncSourceConfiguration ?? new SyncSourceConfiguration(),
            StorageConfiguration = storage,
            SyncFields = GetSyncFields(null)
        };
    }

    /// <summary>
    /// One tenant's request: the root settings, the environment's storage (else the root's), the
    /// tenant with its fetch settings (else the root's) and the field mapping of its mapping file.
    /// With loadCustomFilter the tenant's custom filter plug-in is loaded; otherwise, and when none
    /// is named, users and groups pass unfiltered. Null when the environment has no such tenant.
    /// </summary>
    public static SyncRequest GetSyncRequest(Configuration configuration, string environment, string tenantId, bool loadCustomFilter)
    {
        var environmentConfiguration = configuration.Environments.First(e => e.Name == environment);
        var tenant = environmentConfiguration.TenantConfigurations?.FirstOrDefault(t => t.TenantId == tenantId);
        if (tenant == null)
            return null;

        var request = new SyncRequest
        {
            SyncConfiguration = configuration.SyncConfiguration.Clone(),
            EmailSettings = configuration.EmailSettings,
            // The Graph address comes with the tenant's own request in the environment's SyncRequests, where the file has one.
            SyncSourceConfiguration = environmentConfiguration.SyncRequests?.FirstOrDefault(r => r.TenantConfiguration?.TenantId == tenantId)?.SyncSourceConfiguration
                                      ?? configuration.SyncSourceConfiguration ?? new SyncSourceConfiguration(),
            StorageConfiguration = environmentConfiguration.StorageConfiguration ?? configuration.StorageConfiguration,
            TenantConfiguration = tenant
        };
        CompleteSyncRequest(request, configuration, environment);

        var filter = !string.IsNullOrEmpty(tenant.CustomFilterAssemblyType) ? tenant.CustomFilterAssemblyType : request.SyncConfiguration.CustomFilterAssemblyType;
        request.SyncConfiguration.CustomFilter = loadCustomFilter && !string.IsNullOrEmpty(filter)
                                                    ? CreateInstance<ICustomFilter>(filter)
                                                    : new NullableFilter();
        return request;
    }

    /// <summary>
    /// Fills what the configuration file leaves to be derived: each environment's storage, each
    /// tenant's fetch settings and property lists, the upload path relative to ConfigPath, and the
    /// user preference requests (of the environments and of GraphPreferencesSettings) completed
    /// like a tenant's request.
    /// </summary>
    public static Configuration ValidateConfiguration(Configuration configuration)
    {
        if (configuration.SyncConfiguration == null || configuration.Environments == null)
            throw new InvalidDataException("The configuration needs SyncConfiguration and Environments.");

        configuration.FetchOptions ??= new FetchOptions();
        ResolveUploadPath(configuration.StorageConfiguration, configuration.ConfigPath);
        foreach (var environment in configuration.Environments)
        {
            environment.StorageConfiguration ??= configuration.StorageConfiguration;
            ResolveUploadPath(environment.StorageConfiguration, configuration.ConfigPath);
            foreach (var tenant in environment.TenantConfigurations ?? new List<TenantConfiguration>())
                CompleteTenant(tenant, configuration);

            foreach (var request in environment.SyncRequests ?? new List<SyncRequest>())
            {
                request.StorageConfiguration ??= environment.StorageConfiguration;
                CompleteSyncRequest(request, configuration, environment.Name);
            }
        }

        foreach (var request in configuration.GraphPreferencesSettings?.SyncRequests ?? new List<SyncRequest>())
            CompleteSyncRequest(request, configuration, request.Environment);

        return configuration;
    }

    /// <summary>
    /// A relative upload path (the flat file source's file) is taken from the configuration's folder.
    /// </summary>
    private static void ResolveUploadPath(StorageConfiguration storage, string configPath)
    {
        var upload = storage?.ExternalConnection;
        if (upload != null && !string.IsNullOrEmpty(upload.UploadPath) && !string.IsNullOrEmpty(configPath) && !Path.IsPathRooted(upload.UploadPath))
            upload.UploadPath = Path.Combine(configPath, upload.UploadPath);
    }

    private static void CompleteTenant(TenantConfiguration tenant, Configuration configuration)
    {
        tenant.FetchProperties ??= configuration.FetchProperties;
        tenant.FetchOptions ??= configuration.FetchOptions;
        tenant.FetchPropertyList = new FetchPropertyList(tenant.FetchProperties);
    }

    private static void CompleteSyncRequest(SyncRequest request, Configuration configuration, string environment)
    {
        request.SyncConfiguration ??= configuration.SyncConfiguration.Clone();
        request.StorageConfiguration = (request.StorageConfiguration ?? configuration.StorageConfiguration).Clone();
        request.StorageConfiguration.Fields = new PeopleDataKeyFields(request.StorageConfiguration.FieldNameCasing);
        request.EmailSettings ??= configuration.EmailSettings;
        request.SyncSourceConfiguration ??= configuration.SyncSourceConfiguration ?? new SyncSourceConfiguration();
        if (request.TenantConfiguration != null)
        {
            CompleteTenant(request.TenantConfiguration, configuration);
            request.FetchOptions = request.TenantConfiguration.FetchOptions;
        }
        request.SyncFields ??= GetSyncFields(request.TenantConfiguration?.FieldsMappingSource);
        request.Environment = environment;
    }

    /// <summary>
    /// The field mapping of a mapping file beside the program; the built-in mapping when there is
    /// no file.
    /// </summary>
    private static SyncFields GetSyncFields(string fieldsMappingSource)
    {
        var mappings = string.IsNullOrEmpty(fieldsMappingSource) ? new Zenlatro.Common.Entities.PeopleSync.FieldMappings() : new Zenlatro.Common.Entities.PeopleSync.FieldMappings(fieldsMappingSource);
        return new SyncFields
        {
            SyncFieldPrefix = mappings.SyncFieldPrefix,
            SyncFieldPrefixExcludes = mappings.SyncFieldPrefixExcludes,
            UserSyncFields = mappings.UserSyncFields,
            GroupSyncFields = mappings.GroupSyncFields,
            UserGroupSyncFields = mappings.UserGroupSyncFields,
            PersonaSyncFields = mappings.PersonaSyncFields,
            UserPreferenceSyncFields = mappings.UserPreferenceSyncFields
        };
    }

    /// <summary>
    /// Storage settings with the values of the key vault secret (a JSON object) laid over a copy.
    /// </summary>
    public static StorageConfiguration GetKeyVaultValues(StorageConfiguration storageConfiguration, string secretIdentifier)
    {
        var result = storageConfiguration.Clone();
        JsonConvert.PopulateObject(KeyVault.GetSecret(secretIdentifier), result);
        return result;
    }

    public static MappingMetaData GetMappingMetadata(Dictionary<string, Dictionary<string, string>> mapping, ObjectAttributes attributes, int fetchType)
    {
        return new MappingMetaData
        {
            Fields = mapping != null && mapping.TryGetValue(attributes.MappingName.ToString(), out var fields) ? fields : new Dictionary<string, string>(),
            Attributes = attributes,
            FetchType = fetchType
        };
    }

    public static MapperManager CreateMapper(Dictionary<string, Dictionary<string, string>> mapping, ObjectMappingNames name)
    {
        ObjectAttributes attributes = name == ObjectMappingNames.Group ? new GroupAttributes() : new UserAttributes();
        return new MapperManager(GetMappingMetadata(mapping, attributes, (int)UserFetchTypes.FullFetch));
    }

    /// <summary>
    /// The checks of a mapped entity: AttributeExceedResponseSize fails an entity with a field
    /// longer than the limit (a limit of 0 or less lets every entity pass).
    /// </summary>
    public static IAttributeConstrain GetAttributeCollection()
    {
        return new AttributeConstrain
        {
            [FetchMetaData.AttributeExceedResponseSize] = (entity, maxSize) =>
                maxSize > 0 && entity.ToFlattenDictionary().Values.Any(v => v != null && v.ToString().Length > maxSize)
        };
    }
}
