/*
 * Checks that each configured tenant and environment can reach its dependent Azure services, and
 * reports every outcome only through the logger. ValidateServiceConnectivity pairs each
 * comma-separated DNS name with each environment name and loads that pair's enabled environment
 * row from the Subscriptions table. It then reads the Key Vault secrets and runs the storage,
 * Cosmos DB, search and Redis checks, first for the primary row and then for each enabled
 * secondary row that names it as primary. The checks share only the static settings and the table
 * client, which are set once when the class is first used. Each check logs its own failure, so one
 * unreachable service does not stop the ones after it.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Portal.Common;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Utilities;
using Azure;
using Azure.Search.Documents.Indexes;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;

namespace Zenlatro.Portal.AzureFunctions.Core
{
    public static class ServiceConnectivityValidator
    {
        #region Variables
        /// <summary>
        /// An unset variable becomes empty rather than null, so the Split calls below still return
        /// one element. If both DNSName and EnvironmentName are unset, the loops run once with ""
        /// and "", and the row key looked up is "-".
        /// </summary>
        private static readonly string AzureConnectionString = Environment.GetEnvironmentVariable(nameof(AzureConnectionString)) ?? string.Empty;
        private static readonly string EnvironmentName = Environment.GetEnvironmentVariable(nameof(EnvironmentName)) ?? string.Empty;
        private static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? string.Empty;
        /// <summary>
        /// Set only in the static constructor. It is shared by every call, both for the primary row
        /// lookup and for the secondary row query.
        /// </summary>
        private static readonly TableManager _table;
        /// <summary>
        /// These fixed names are the resources the queue, blob and Cosmos checks open, whichever
        /// tenant is being checked.
        /// </summary>
        private static readonly string QueueName = "validatorqueue";
        private static readonly string ContainerName = "validator";
        private static readonly string CosmosContainerName = "users";
        #endregion


        #region Initialize
        //Initializes all the required static fields
        static ServiceConnectivityValidator()
        {
            
            // Static field initializers run before this body, so AzureConnectionString has already
            // been read from the environment when the table client is built.
            _table = new TableManager(AzureConnectionString, "Subscriptions");
        }
        #endregion

        /// <summary>
        /// Validate the environment configuration for all the environments provided in the "EnvironmentName" application setting.
        /// <para>Call the CosmosDB validation when "externalConnection" is passed</para>
        /// </summary>
        public static void ValidateServiceConnectivity(ILogger log)
        {
            // Exceptions that the helpers do not catch, such as a failing table query, land in the
            // catch at the end. That ends the whole run and skips every tenant and environment
            // pair not yet checked.
            try
            {
                // Validates the service connectivity for multiple environments and tenants. 
                // It retrieves the list of environments and tenants from the application settings, and for each 
                // combination of environment and tenant, it checks the connectivity to the Key Vault, Remote Storage, Secondary Remote Storage, 
                // Cosmos DB, Search Service, and Redis Cache. 
                // It logs the results of the validation process using the provided logger.
                string[] tenantYears = DnsName.Split(',');
                // Entries are not trimmed. "prod, qa" yields " qa", and the leading space is
                // carried into the row key filter.
                string[] environments = EnvironmentName.Split(",");
                // Every DNS name is paired with every environment. For example, "a.com,b.com" and
                // "prod,qa" give four pairs: a.com-prod, a.com-qa, b.com-prod and b.com-qa.
                foreach (var tenantYear in tenantYears)
                {
                    foreach (var environment in environments)
                    {
                        log.LogInformation("Get primary environment configuration for " + tenantYear + "-" + environment);
                        // The row key is "{tenantYear}-{environment}", and rows marked Disabled
                        // are excluded. The whole filter is built from the two setting values.
                        var primaryEnvConfig = _table
                                               .RetrieveEntity<EnvironmentConfig>("Type eq 'EC' " +
                                                   $"and RowKey eq '{tenantYear}-{environment}'" + $" and Disabled eq false");
                        // When no enabled row matches, this pair gets no service checks and no
                        // secondary lookup, because the secondary query is nested inside this
                        // block.
                        if (primaryEnvConfig != null)
                        {
                            // Only the main vault's token is kept as the source of connection
                            // values. The headless and restore vaults are checked for
                            // reachability, and their results are discarded.
                            var kvEnv = ValidateKeyVaultConnectivity(log, primaryEnvConfig.KeyVault);
                            _ = ValidateKeyVaultConnectivity(log, primaryEnvConfig.HeadlessKeyVault);
                            _ = ValidateKeyVaultConnectivity(log, primaryEnvConfig.RestoreKeyVault);
                            // If the main vault yields null, the service checks are skipped. The
                            // completion message is still logged and the secondary rows are still
                            // processed.
                            if (kvEnv != null)
                            {
                                log.LogInformation("Validate Remotestorageconnection for " + tenantYear + "-" + environment);
                                // A missing key falls back to string.Empty, so each storage
                                // account is optional and is checked only when configured.
                                var storageConn = Utility.GetValueFromJToken(kvEnv, "RemoteStorageConnection", string.Empty);
                                if (!string.IsNullOrEmpty(storageConn))
                                {

                                    log.LogInformation("Validate Remotestorageconnection queue connection for " + tenantYear + "-" + environment);
                                    // The queue and blob checks use the same connection string.
                                    // The label only tells the log lines apart.
                                    ValidateStorageQueueConnectivity(log, storageConn, "RemoteStorageConnection");
                                    log.LogInformation("Validate Remotestorageconnection blob connection for " + tenantYear + "-" + environment);
                                    ValidateStorageBlobConnectivity(log, storageConn, "RemoteStorageConnection");
                                }
                                log.LogInformation("Validate SecondaryRemoteStorageConnection for " + tenantYear + "-" + environment);
                                var secStorageConn = Utility.GetValueFromJToken(kvEnv, "SecondaryRemoteStorageConnection", string.Empty);
                                if (!string.IsNullOrEmpty(secStorageConn))
                                {

                                    log.LogInformation("Validate SecondaryRemoteStorageConnection queue connection for " + tenantYear + "-" + environment);
                                    ValidateStorageQueueConnectivity(log, secStorageConn, "SecondaryRemoteStorageConnection");
                                    log.LogInformation("Validate SecondaryRemoteStorageConnection blob connection for " + tenantYear + "-" + environment);
                                    ValidateStorageBlobConnectivity(log, secStorageConn, "SecondaryRemoteStorageConnection");
                                }
                                log.LogInformation("Validate AiRemoteStorageConnection for " + tenantYear + "-" + environment);
                                var aiStorageConn = Utility.GetValueFromJToken(kvEnv, "AiRemoteStorageConnection", string.Empty);
                                if (!string.IsNullOrEmpty(aiStorageConn))
                                {

                                    log.LogInformation("Validate AiRemoteStorageConnection queue connection for " + tenantYear + "-" + environment);
                                    ValidateStorageQueueConnectivity(log, aiStorageConn, "AiRemoteStorageConnection");
                                    log.LogInformation("Validate AiRemoteStorageConnection blob connection for " + tenantYear + "-" + environment);
                                    ValidateStorageBlobConnectivity(log, aiStorageConn, "AiRemoteStorageConnection");
                                }
                                log.LogInformation("Validate ExternalConnection for " + tenantYear + "-" + environment);
                                var cosmosDbConn = Utility.GetValueFromJToken(kvEnv, "ExternalConnection", string.Empty);
                                // Unlike storage and Redis, a missing ExternalConnection is logged
                                // as an error, so Cosmos DB is treated as required.
                                if (string.IsNullOrEmpty(cosmosDbConn))
                                    log.LogError($"Invalid External Connection in KeyVault \"" + primaryEnvConfig.KeyVault + "\"");
                                else
                                    ValidateCosmosDBServiceAsync(cosmosDbConn, log);

                                //Validate Search
                                log.LogInformation("Validate Search Service for environment " + tenantYear + "-" + environment);
                                // These reads go to the vault by name, separately from kvEnv, and
                                // they run outside the search helper's try. An exception here
                                // therefore reaches the outer catch.
                                var searchName = Utility.GetPropertyFromKeyVault(primaryEnvConfig.KeyVault, "AzureSearchServiceName");
                                var searchApi = Utility.GetPropertyFromKeyVault(primaryEnvConfig.KeyVault, "AzureSearchServiceApiKey");
                                // An empty name or key is passed through unchecked, and the
                                // helper's own catch reports the result.
                                ValidateSearchServiceAsync(searchName, searchApi, log);

                                //Validate Redis Cache
                                log.LogInformation("Validate Redis Cache for environment " + tenantYear + "-" + environment);
                                // Both Redis connections are optional and are checked
                                // independently of each other.
                                var configuredConnection = Utility.GetValueFromJToken(kvEnv, "PrimaryRedisConnection", string.Empty);
                                if (!string.IsNullOrEmpty(configuredConnection))
                                {
                                    log.LogInformation("Validate PrimaryRedisConnection for " + tenantYear + "-" + environment);
                                    ValidateRedisCacheConnectivity(log, configuredConnection);
                                }

                                var configuredSecondConnection = Utility.GetValueFromJToken(kvEnv, "SecondaryRedisConnection", string.Empty);
                                if (!string.IsNullOrEmpty(configuredSecondConnection))
                                {
                                    log.LogInformation("Validate SecondaryRedisConnection for " + tenantYear + "-" + environment);
                                    ValidateRedisCacheConnectivity(log, configuredSecondConnection);
                                }
                            }
                            log.LogInformation("Primary environment configuration validation completed for environment " + tenantYear + "-" + environment);

                            log.LogInformation("Get secondary environment configuration for " + tenantYear + "-" + environment);
                            // Secondaries are rows in the same partition (the DNS name) whose
                            // PrimaryEnvironment equals the current environment. For example, the
                            // primary "a.com-prod" pulls in every enabled row in partition a.com
                            // with PrimaryEnvironment 'prod'.
                            var secondaryEnvConfigList = _table.RetrieveEntities<EnvironmentConfig>("Type eq 'EC' " +
                                                   $"and PartitionKey eq '{tenantYear}' " +
                                                   $"and PrimaryEnvironment eq '{environment}'" + $" and Disabled eq false");
                            // For each secondary, only its main Key Vault is checked, not headless
                            // or restore. The log text uses the primary's tenant and environment,
                            // so lines from several secondaries look the same.
                            foreach (var secondaryEnvConfig in secondaryEnvConfigList)
                            {
                                //Validate All External Storage
                                //Validate Remotestorageconnection
                                var kvSec = ValidateKeyVaultConnectivity(log, secondaryEnvConfig.KeyVault);
                                // A null token skips this secondary's service checks, but the
                                // completion line below is still logged.
                                if (kvSec != null)
                                {
                                    log.LogInformation("Validate Remotestorageconnection for " + tenantYear + "-" + environment);
                                    var storageConn = Utility.GetValueFromJToken(kvSec, "RemoteStorageConnection", string.Empty);
                                    if (!string.IsNullOrEmpty(storageConn))
                                    {

                                        log.LogInformation("Validate Remotestorageconnection queue connection for " + tenantYear + "-" + environment);
                                        ValidateStorageQueueConnectivity(log, storageConn, "RemoteStorageConnection");
                                        log.LogInformation("Validate Remotestorageconnection blob connection for " + tenantYear + "-" + environment);
                                        ValidateStorageBlobConnectivity(log, storageConn, "RemoteStorageConnection");
                                    }
                                    log.LogInformation("Validate SecondaryRemoteStorageConnection for " + tenantYear + "-" + environment);
                                    var secStorageConn = Utility.GetValueFromJToken(kvSec, "SecondaryRemoteStorageConnection", string.Empty);
                                    if (!string.IsNullOrEmpty(secStorageConn))
                                    {

                                        log.LogInformation("Validate SecondaryRemoteStorageConnection queue connection for " + tenantYear + "-" + environment);
                                        ValidateStorageQueueConnectivity(log, secStorageConn, "SecondaryRemoteStorageConnection");
                                        log.LogInformation("Validate SecondaryRemoteStorageConnection blob connection for " + tenantYear + "-" + environment);
                                        ValidateStorageBlobConnectivity(log, secStorageConn, "SecondaryRemoteStorageConnection");
                                    }
                                    log.LogInformation("Validate AiRemoteStorageConnection for " + tenantYear + "-" + environment);
                                    var aiStorageConn = Utility.GetValueFromJToken(kvSec, "AiRemoteStorageConnection", string.Empty);
                                    if (!string.IsNullOrEmpty(aiStorageConn))
                                    {

                                        log.LogInformation("Validate AiRemoteStorageConnection queue connection for " + tenantYear + "-" + environment);
                                        ValidateStorageQueueConnectivity(log, aiStorageConn, "AiRemoteStorageConnection");
                                        log.LogInformation("Validate AiRemoteStorageConnection blob connection for " + tenantYear + "-" + environment);
                                        ValidateStorageBlobConnectivity(log, aiStorageConn, "AiRemoteStorageConnection");
                                    }
                                    log.LogInformation("Validate ExternalConnection for " + tenantYear + "-" + environment);
                                    var cosmosDbConn = Utility.GetValueFromJToken(kvSec, "ExternalConnection", string.Empty);
                                    // As for the primary, a missing Cosmos connection is an error,
                                    // and the message names this secondary's vault.
                                    if (string.IsNullOrEmpty(cosmosDbConn))
                                        log.LogError($"Invalid External Connection in KeyVault \"" + secondaryEnvConfig.KeyVault + "\"");
                                    else
                                        ValidateCosmosDBServiceAsync(cosmosDbConn, log);

                                    //Validate Search
                                    log.LogInformation("Validate Search Service for environment " + tenantYear + "-" + environment);
                                    var searchName = Utility.GetPropertyFromKeyVault(secondaryEnvConfig.KeyVault, "AzureSearchServiceName");
                                    var searchApi = Utility.GetPropertyFromKeyVault(secondaryEnvConfig.KeyVault, "AzureSearchServiceApiKey");
                                    ValidateSearchServiceAsync(searchName, searchApi, log);

                                    //Validate Redis Cache
                                    log.LogInformation("Validate Redis Cache for environment " + tenantYear + "-" + environment);
                                    var configuredConnection = Utility.GetValueFromJToken(kvSec, "PrimaryRedisConnection", string.Empty);
                                    if (!string.IsNullOrEmpty(configuredConnection))
                                    {
                                        log.LogInformation("Validate PrimaryRedisConnection for " + tenantYear + "-" + environment);
                                        ValidateRedisCacheConnectivity(log, configuredConnection);
                                    }

                                    var configuredSecondConnection = Utility.GetValueFromJToken(kvSec, "SecondaryRedisConnection", string.Empty);
                                    if (!string.IsNullOrEmpty(configuredSecondConnection))
                                    {
                                        log.LogInformation("Validate SecondaryRedisConnection for " + tenantYear + "-" + environment);
                                        ValidateRedisCacheConnectivity(log, configuredSecondConnection);
                                    }
                                }
                                log.LogInformation("Secondary environment configuration validation completed for environment " + tenantYear + "-" + environment);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the stack trace, and no further pairs are
                // checked after this point.
                log.LogError("Service Connectivity Validation Failed: " + ex.Message);
            }
        }

        #region Private Methods
        /// <summary>
        /// Validate the connectivity of given Key Vault returns the Key Vault
        /// </summary>
        /// <param name="keyVault">Name of the Key Vault</param>
        /// <returns>JToken</returns>
        private static JToken ValidateKeyVaultConnectivity(ILogger log, string keyVault)
        {
            // Returns null both when the vault helper returns null and when it throws. Callers
            // treat null as a signal to skip every check that depends on the vault's values.
            try
            {
                JToken kv;
                log.LogInformation("Validating connectivity of Key Vault " + keyVault);
                // Callers read the storage, Cosmos and Redis connection strings from the returned
                // token by key name.
                kv = Utility.GetSecretFromKeyVault(keyVault);
                if (kv == null)
                {
                    log.LogError("Invalid KeyVault or Access Denied for the Keyvault \"" + keyVault + "\"");
                }
                log.LogInformation("Successfully Validated connectivity of Key Vault " + keyVault);
                return kv;
            }
            catch (Exception e)
            {
                // Interpolating e writes the full exception text, including the stack trace,
                // unlike the outer catch.
                log.LogError($"Azure Key Vault Validation Failed With Exception:Type-{e.GetType()} - {e}");
                return null;
            }
        }

        /// <summary>
        /// Validate that the storage queue connection is able to connect successfully.
        /// </summary>
        /// <param name="connection">Storage Connection String</param>
        private static void ValidateStorageQueueConnectivity(ILogger log, string connection, string storage)
        {
            // The account name is read before the try so that both the success and failure
            // messages can show it. It is null when the string has no AccountName entry.
            var account = GetAccountNameFromConnectionString(connection);
            try
            {
                // Success means only that QueueManager could be constructed for "validatorqueue"
                // without throwing. The instance is never used afterwards.
                var _queueManager = new QueueManager(connection, QueueName);
                log.LogInformation($"Successfully validated Queue connection for {storage} ({account})");
            }
            catch (Exception e)
            {
                log.LogError($"Storage Queue Validation failed for {storage} ({account}) with Exception: {e.GetType()} - {e}");
            }
        }

        /// <summary>
        /// Validate that the storage blob connection is able to connect successfully.
        /// </summary>
        /// <param name="connection">Storage Connection String</param>
        private static void ValidateStorageBlobConnectivity(ILogger log, string connection, string storage)
        {
            var account = GetAccountNameFromConnectionString(connection);
            try
            {
                // As with the queue check, reaching the next line without an exception is what
                // counts as a valid blob connection.
                var _storageManager = new BlobManager(connection, ContainerName, true);
                log.LogInformation($"Successfully validated Blob connection for {storage} ({account})");
            }
            catch (Exception e)
            {
                log.LogError($"Storage Blob Validation failed for {storage} ({account}) with Exception: {e.GetType()} - {e}");
            }
        }

        /// <summary>
        /// Validate that the cosmos db connection is able to connect successfully.
        /// </summary>
        /// <param name="externalConnection">CosmosDb Connection String</param>
        private static void ValidateCosmosDBServiceAsync(string externalConnection, ILogger log)
        {
            try
            {
                // Malformed JSON in the ExternalConnection secret makes the deserializer throw,
                // and the catch below logs it. GetAwaiter().GetResult() blocks until the check
                // finishes and rethrows its exception without wrapping it.
                var cosmosManager = new CosmosManager(JsonConvert.DeserializeObject<ExternalConnection>(externalConnection), CosmosContainerName);
                var cosmosResult = cosmosManager.ValidateCosmosDbConnectionAsync().GetAwaiter().GetResult();
                // Whatever the Cosmos check returns is logged at information level. Only thrown
                // exceptions are reported as errors.
                log.LogInformation($"{cosmosResult}");
            }
            catch (Exception e)
            {
                log.LogError($"Cosmos DB Validation failed with Exception: {e.GetType()} - {e}");
            }
        }

        /// <summary>
        /// Validate that the search service connection is able to connect successfully.
        /// </summary>
        /// <param name="searchServiceName">Azure Search Service Scope</param>
        /// <param name="apiKey">Api Key</param>
        private static void ValidateSearchServiceAsync(string searchServiceName, string apiKey, ILogger log)
        {
            try
            {
                Uri _serviceEndpoint = new Uri("https://" + searchServiceName + ".search.windows.net");
                // AzureKeyCredential throws on a null or empty key, so a missing API key shows up
                // as an error in the catch below.
                AzureKeyCredential credential = new AzureKeyCredential(apiKey);
                var _serviceClient = new SearchIndexClient(_serviceEndpoint, credential);
                // The index list is fetched lazily, page by page, while the foreach runs.
                // Authentication or network failures therefore surface during enumeration, still
                // inside the try.
                var indexes = _serviceClient.GetIndexNames();
                foreach (var index in indexes)
                {
                    log.LogInformation($"Search Service {searchServiceName} connected successfully. Found index: {index}");
                }
                log.LogInformation($"Search Service {searchServiceName} connected successfully.");
            }
            catch (Exception e)
            {
                // Unlike the other checks, only the message is logged here, without the exception
                // type or stack trace.
                log.LogError($"Search Service connectivity failed for {searchServiceName}: {e.Message}");
            }
        }

        /// <summary>
        /// Validate that the Redis cache connection is able to connect successfully.
        /// </summary>
        /// <param name="connection">Redis connection string</param>
        private static void ValidateRedisCacheConnectivity(ILogger log, string connection)
        {
            try
            {
                // The result's string form is logged at information level. Only an exception from
                // getting the manager or from the check counts as a failure.
                var redisResult = RedisManager.GetCurrentFor(connection).ValidateConnectivity();
                log.LogInformation($"{redisResult}");
            }
            catch (Exception e)
            {
                log.LogError($"Redis Cache Validation failed with Exception: {e.GetType()} - {e}");
            }
        }

        /// <summary>
        /// get account from connection string
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        private static string GetAccountNameFromConnectionString(string connectionString) => ParseConnectionString(connectionString)["AccountName"];
        /// <summary>
        /// Keys are matched case-insensitively, because the default NameValueCollection constructor
        /// uses a case-insensitive comparer. "accountname=x" therefore still answers the
        /// AccountName lookup.
        /// </summary>
        private static NameValueCollection ParseConnectionString(string connectionString)
        {
            var dictionary = new NameValueCollection();
            // Empty segments, such as the one after a trailing ';', are dropped before parsing.
            foreach (var part in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The split happens only at the first '=', so values ending in "==" stay intact.
                // For example, "AccountName=acct;AccountKey=abc==" gives AccountName "acct" and
                // AccountKey "abc==".
                var item = part.Split(new[] { '=' }, 2);
                // A segment with no '=' has no value and is ignored.
                if (item.Length == 2)
                {
                    // Assigning through the indexer replaces any earlier value, so if a key
                    // appears twice, the last occurrence wins.
                    dictionary[item[0]] = item[1];
                }
            }

            return dictionary;
        }
        #endregion
    }
}
