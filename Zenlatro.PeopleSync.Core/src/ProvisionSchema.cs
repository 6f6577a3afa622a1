/*
 * Provisions and maintains storage for the tenants in the sync configuration. It creates storage,
 * clears objects by prefix, runs backups, queues per-tenant bulk actions and writes changes back
 * to the JSON config file. GetTenantConfigurations merges tenants registered in SaaS persona
 * storage into an environment's tenant list. It fills in credentials, app manager URLs and
 * assembly settings from the stored files and from any existing entry. The per-tenant operations
 * resolve a sync request through Utility.GetSyncRequest and act on the storage or queue source
 * built from it.
 */
using Zenlatro.Common.Entities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Implementation;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.PeopleSync.Core
{
    public class ProvisionSchema
    {
        /// <summary>
        /// Visits every tenant of every environment, so every environment must have a non-null
        /// TenantConfigurations list.
        /// </summary>
        public static void CreateIfNotExists(Configuration syncRequest)
        {
            foreach (var environmentConfiguration in syncRequest.Environments)
            {
                foreach (var tenantConfiguration in environmentConfiguration.TenantConfigurations)
                {
                    var sourceRequest = Utility.GetSyncRequest(syncRequest, environmentConfiguration.Name, tenantConfiguration.TenantId, false);
                    var storageSource = Utility.GetStorageSource(syncRequest.SyncConfiguration, sourceRequest);
                    storageSource.CreateIfNotExists();
                }
            }
        }

        /// <summary>
        /// Sends a success email after the backup runs. On any failure it sends a failure email
        /// with the full exception text and rethrows. An exception thrown by the success email also
        /// lands in the catch, so a failure email is then attempted.
        /// </summary>
        public static void RunBackup(Configuration syncRequest)
        {
            try
            {
                Utility.GetBackupSource(syncRequest.BackupSettings).Run();
                EmailManager.Send(syncRequest, $"Backup Completed succesfully - {DateTime.Now.ToShortDateString()}", $"<div style='width:100%;padding:20px 10px; border:1px solid #eee'>Your backup successfully completed for {DateTime.Now.ToShortDateString()}.</div>");
            }
            catch (Exception ex)
            {
                EmailManager.Send(syncRequest, $"Backup Failed - {DateTime.Now.ToShortDateString()}", $"<div style='width:100%;padding:20px 10px; border:1px solid #eee'>Your backup failed for {DateTime.Now.ToShortDateString()}.<br /><br />Exception Details: <br />{ex}</div>");
                throw;
            }
        }

        /// <summary>
        /// For each tenant of each environment, removes matching objects from storage first and
        /// then from the tenant's queue, both by the same prefix.
        /// </summary>
        public static void RemoveObjects(Configuration syncRequest, string startsWith)
        {
            foreach (var environmentConfiguration in syncRequest.Environments)
            {
                foreach (var tenantConfiguration in environmentConfiguration.TenantConfigurations)
                {
                    var sourceRequest = Utility.GetSyncRequest(syncRequest, environmentConfiguration.Name, tenantConfiguration.TenantId, false);
                    var storageSource = Utility.GetStorageSource(syncRequest.SyncConfiguration, sourceRequest);
                    storageSource.RemoveObjects(startsWith);
                    // The queue is built from the tenant's storage connection string, its queue
                    // visibility timeout and its queue name.
                    var queueSource = Utility.GetQueueSource(syncRequest.SyncConfiguration, Utility.GetQueueProperties(sourceRequest.StorageConfiguration.AzureStorageConnectionString, sourceRequest.SyncConfiguration.QueueItemVisibilityTimeoutInMin, sourceRequest.StorageConfiguration.QueueName));
                    queueSource.RemoveObjects(startsWith);
                }
            }
        }

        /// <summary>
        /// Returns null when the setting is empty, and also on any error, which is logged rather
        /// than thrown. With the key vault flag set, the setting is a secret URI; its JSON value is
        /// read as FrontEndSettings and the connection string is taken from it. Otherwise the
        /// setting itself is the connection string.
        /// </summary>
        private static string GetFrontEndStorageConnection(TenantAuthConfig config)
        {
            string frontEndStorage = null;
            try
            {
                if (!String.IsNullOrEmpty(config.FrontEndStorageConnectionOrKeyVaultUri))
                {
                    if (config.IsFrontEndKeyVaultUriAvailable)
                        frontEndStorage = JsonConvert.DeserializeObject<FrontEndSettings>(KeyVault.GetSecret(config.FrontEndStorageConnectionOrKeyVaultUri)).FrontEndStorgeConnectionString;
                    else
                        frontEndStorage = config.FrontEndStorageConnectionOrKeyVaultUri;
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError($"Error while processing FrontEndStorageConnectionOrKeyVaultUri for TenantId \"{config.TenantId}\". \r\n {ex.Message} - {ex.StackTrace}"); 
                frontEndStorage = null;
            }

            return frontEndStorage;
        }
        /// <summary>
        /// Returns the environment's tenant list with SaaS-registered tenants merged in. It changes
        /// the environment as it goes: the environment inherits the root storage configuration when
        /// it has none, and that configuration may be replaced by key vault values. Without SaaS,
        /// the existing list, or a new empty one, comes back unchanged.
        /// </summary>
        public static List<TenantConfiguration> GetTenantConfigurations(EnvironmentConfiguration environment, Configuration rootConfig, SubscriptionRequest request = null)
        {

            environment.StorageConfiguration ??= rootConfig.StorageConfiguration;
            var tenantConfigurations = environment.TenantConfigurations ?? new List<TenantConfiguration>();
            if (!environment.StorageConfiguration.UsingSaaS)
                return tenantConfigurations;

            // A connection string starting with http is treated as a key vault reference. The
            // resolved values replace the environment's storage configuration before the persona
            // source is built from it.
            if (environment.StorageConfiguration.AzureStorageConnectionString.StartsWith("http"))
            {
                var storageConfig = Utility.GetKeyVaultValues(environment.StorageConfiguration, environment.StorageConfiguration.AzureStorageConnectionString);
                environment.StorageConfiguration = storageConfig;
            }
            var personaSource = Utility.GetPersonaSource(rootConfig.SyncConfiguration, environment.StorageConfiguration);

            // connections.json lists the registered tenants. Each ReadText here blocks on its
            // task's Result.
            var connections = JsonConvert.DeserializeObject<List<ConnectionProps>>(personaSource.ReadText("0", "connections.json").Result);
            foreach (var prop in connections)
            {
                // A tenant already in the list is kept as it is and skipped, unless it is the
                // tenant named in the request, which gets rebuilt. Tenants not yet in the list go
                // on to be built.
                if (tenantConfigurations.Exists(p => p.TenantId == prop.TenantId))
                {
                    if (prop.TenantId != request?.TenantId)
                        continue;
                }
                var config = JsonConvert.DeserializeObject<TenantAuthConfig>(personaSource.ReadText(prop.TenantId, prop.TenantFileName + ".json").Result);
                // A tenant whose auth file is missing or lacks a client id or secret is skipped,
                // and any existing entry for it stays in place.
                if (config == null || String.IsNullOrEmpty(config.ClientId) || String.IsNullOrEmpty(config.ClientSecret))
                    continue;
                var zenlatroConfig = new List<Dictionary<string, string>>();
                var sourceFiles = new List<string>();
                var deleted = false;
                // From an existing entry the rebuild carries over the URL list and persona field
                // files, both as the same list objects that are then added to in place, plus the
                // Deleted flag. The old entry is removed and the rebuilt one is appended, so
                // rebuilt tenants move to the end of the list.
                var foundTenantconfig = tenantConfigurations.FirstOrDefault(p => p.TenantId == config.TenantId);
                if (foundTenantconfig != null)
                {
                    zenlatroConfig = foundTenantconfig.ZenlatroUrls;
                    sourceFiles = foundTenantconfig.PersonaFieldFiles;
                    deleted = foundTenantconfig.Deleted ?? false;
                    tenantConfigurations.Remove(foundTenantconfig);
                }
                var tenantConfiguration = new TenantConfiguration()
                {
                    TenantId = config.TenantId,
                    ApplicationId = config.ClientId,
                    ApplicationSecret = config.ClientSecret,
                };
                // Each connection's persona fields file is added once and never duplicated.
                if (!sourceFiles.Contains(prop.PersonaFieldsFileName))
                    sourceFiles.Add(prop.PersonaFieldsFileName);

                var containsDomain = false;
                var consolidatedDomain = "https://" + prop.Domain;
                foreach (var item in zenlatroConfig)
                {
                    if (item["AppManagerUrl"].ToLower() == consolidatedDomain.ToLower())
                        containsDomain = true;
                }
                if (!containsDomain)
                {
                    zenlatroConfig.Add(new Dictionary<string, string>
                    {
                        { "AppManagerUrl", consolidatedDomain },
                        { "AppManagerQueryKey", config.BackgroundProcessorKey },
                    });
                }
                tenantConfiguration.ZenlatroUrls = zenlatroConfig;
                tenantConfiguration.PersonaFieldFiles = sourceFiles;
                // Deleted is set only when true, so a tenant that is not deleted leaves it unset.
                if (deleted)
                    tenantConfiguration.Deleted = deleted;

                // For the requested tenant, request values take priority. The custom filter
                // assembly comes only from the request, or is empty. The fields mapping source
                // falls back from the request to the existing entry to fieldsmapping.aad.json.
                // Other tenants keep their existing values, with the same mapping default.
                if (tenantConfiguration.TenantId == request?.TenantId)
                {
                    tenantConfiguration.CustomFilterAssemblyType = !String.IsNullOrEmpty(request?.CustomFilterAssembly) ? request.CustomFilterAssembly : string.Empty;
                    tenantConfiguration.FieldsMappingSource = !String.IsNullOrEmpty(request?.FieldsMappingSource) ? request.FieldsMappingSource : (!String.IsNullOrEmpty(foundTenantconfig?.FieldsMappingSource) ? foundTenantconfig.FieldsMappingSource : "fieldsmapping.aad.json");
                }
                else
                {
                    tenantConfiguration.CustomFilterAssemblyType = foundTenantconfig?.CustomFilterAssemblyType ?? string.Empty;
                    tenantConfiguration.FieldsMappingSource = !String.IsNullOrEmpty(foundTenantconfig?.FieldsMappingSource) ? foundTenantconfig.FieldsMappingSource : "fieldsmapping.aad.json";
                }
                // Assembly types, fetch properties and fetch options are copied only when the
                // existing entry has them.
                if (!String.IsNullOrEmpty(foundTenantconfig?.CustomSourceAssemblyType))
                {
                    tenantConfiguration.CustomSourceAssemblyType = foundTenantconfig?.CustomSourceAssemblyType ?? string.Empty;
                }
                if (!String.IsNullOrEmpty(foundTenantconfig?.ExternalSourceAssemblyType))
                {
                    tenantConfiguration.ExternalSourceAssemblyType = foundTenantconfig?.ExternalSourceAssemblyType ?? string.Empty;
                }
                if (!String.IsNullOrEmpty(foundTenantconfig?.BackgroundWorkerAssemblyType))
                {
                    tenantConfiguration.BackgroundWorkerAssemblyType = foundTenantconfig?.BackgroundWorkerAssemblyType ?? string.Empty;
                }
                if (foundTenantconfig?.FetchProperties != null)
                {
                    tenantConfiguration.FetchProperties = foundTenantconfig.FetchProperties; 
                }
                if (foundTenantconfig?.FetchOptions != null)
                {
                    tenantConfiguration.FetchOptions = foundTenantconfig.FetchOptions;
                }
                // Resolved on every rebuild, so a key vault secret is read each time. A failure
                // leaves the connection null.
                tenantConfiguration.FrontEndStorageConnection = GetFrontEndStorageConnection(config);
                tenantConfigurations.Add(tenantConfiguration);
            }
            return tenantConfigurations;
        }

        /// <summary>
        /// Rewrites the whole config file as indented JSON. It replaces the tenant list of every
        /// environment whose name matches exactly, case included. When none matches, no tenant list
        /// changes but the file is still rewritten.
        /// </summary>
        public static void UpdateTenantConfig(string environmentName, List<TenantConfiguration> tenantConfigurations, string path)
        {
            var configStr = System.IO.File.ReadAllText(path);
            var configs = JsonConvert.DeserializeObject<Configuration>(configStr);
            foreach (var environment in configs.Environments.Where(environment => environment.Name.Equals(environmentName)))
                environment.TenantConfigurations = tenantConfigurations;
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(configs, Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Replaces every environment with the same name, or appends the environment when none
        /// matches, then rewrites the file as indented JSON. A null environment list is created
        /// first.
        /// </summary>
        public static void UpdateEnvironmentConfig(EnvironmentConfiguration environment, string path)
        {
            var configStr = System.IO.File.ReadAllText(path);
            var configs = JsonConvert.DeserializeObject<Configuration>(configStr);
            if (configs.Environments == null || configs.Environments.Count == 0)
                configs.Environments = new List<EnvironmentConfiguration>();
            if (configs.Environments.Any(e => e.Name == environment.Name))
            {
                for (int i = 0; i < configs.Environments.Count; i++)
                {
                    if (configs.Environments[i].Name.Equals(environment.Name))
                        configs.Environments[i] = environment;
                }
            }
            else
                configs.Environments.Add(environment);
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(configs, Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Queues a reset or remove-stale action for the tenant in the named environment, or in
        /// every environment when the name is empty, so a tenant in two environments gets two
        /// messages. Returns true when at least one message was queued. If a sync request cannot be
        /// built, it returns false at once, shows no error message and skips any remaining
        /// environments.
        /// </summary>
        public static bool ProcessTenantRequest(Configuration syncRequest, string tenantId, string environment, TenantBulkProcess process, bool forceReSync)
        {
            var foundTenant = false;
            foreach (var environmentConfiguration in syncRequest.Environments)
            {
                if (!String.IsNullOrEmpty(environment) && environmentConfiguration.Name != environment)
                    continue;
                foreach (var tenantConfiguration in environmentConfiguration.TenantConfigurations)
                {
                    if (tenantConfiguration.TenantId != tenantId)
                        continue;
                    var sourceRequest = Utility.GetSyncRequest(syncRequest, environmentConfiguration.Name, tenantId, false);
                    if (sourceRequest == null)
                        return false;
                    var queueSource = Utility.GetQueueSource(sourceRequest.SyncConfiguration, Utility.GetQueueProperties(sourceRequest.StorageConfiguration.AzureStorageConnectionString, sourceRequest.SyncConfiguration.QueueItemVisibilityTimeoutInMin, sourceRequest.StorageConfiguration.QueueName));

                    // The message holds the tenant id, the application id, the action, a key of
                    // tenant id and action joined by a colon, and either forceresync or an empty
                    // string. The action is resettenant for ResetTenant and removestale for any
                    // other process. For example, ResetTenant with forceReSync gives action
                    // resettenant, key tenantId:resettenant and flag forceresync.
                    queueSource.AddMessage((JsonConvert.SerializeObject(new ActionData(sourceRequest.TenantConfiguration.TenantId, sourceRequest.TenantConfiguration.ApplicationId, process == TenantBulkProcess.ResetTenant ? "resettenant" : "removestale", sourceRequest.TenantConfiguration.TenantId + ":" + (process == TenantBulkProcess.ResetTenant ? "resettenant" : "removestale"), forceReSync ? "forceresync" : string.Empty))));
                    ConsoleLogger.ShowSuccess($"Invoked Tenant request ({process}) for the Tenant \"{tenantId}\"({environmentConfiguration.Name}).");
                    foundTenant = true;
                }
            }
            if (!foundTenant)
                ConsoleLogger.ShowError($"Invalid TenantId \"{tenantId}\" mentioned for Tenant request {process}. Please validate with Tenant Configurations.");
            return foundTenant;
        }
    }
}
