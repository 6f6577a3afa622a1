/*
 * Checks connectivity to the backing services of each enabled environment and reports the outcome
 * only through the logger. Every DNS name is paired with every environment name from the process
 * settings; each pair's enabled configuration row is read from the shared "Subscriptions" table,
 * then the primary and each of its enabled secondary environments go through the same sequence:
 * Key Vault secret, storage queue and blob for up to three storage connections, Cosmos DB, search
 * service and Redis. Each check catches and logs its own exceptions, so one unreachable service
 * does not stop the rest. All checks run one after another on the calling thread, blocking on
 * async work.
 */
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Utilities;
using Azure;
using Azure.Identity;
using Azure.Search.Documents;
using Azure.Search.Documents.Indexes;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Zenlatro.PeopleSync.AzureFunctions.Core
{
    public static class ServiceConnectivityValidator
    {
        /// <summary>
        /// Read once when the type is first used; later changes to the process environment are not
        /// seen.
        /// </summary>
        private static readonly string PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
        private static readonly string EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
        /// <summary>
        /// Defaults to "local"; a comma-separated list yields one pass per name.
        /// </summary>
        private static readonly string DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";

		/// <summary>
		/// One table client shared by every call, created over the portal connection string at type
		/// initialization.
		/// </summary>
		private static readonly TableManager _table = new(PortalConnectionString, "Subscriptions");
		/// <summary>
		/// Fixed queue, blob container and Cosmos container names used as the targets of the
		/// connectivity checks.
		/// </summary>
		private static readonly string QueueName = "validatorqueue";
		private static readonly string ContainerName = "validator";
		private static readonly string CosmosContainerName = "users";

		/// <summary>
		/// Returns nothing; every outcome, including failure, is only written to the log.
		/// </summary>
		public static void ValidateServiceConnectivity(ILogger log)
		{
			try
			{
				// Split without trimming, so "a, b" yields "a" and " b"; an unset EnvironmentName
				// gives one empty entry, so the loop still runs once per DNS name. DNSName "a,b"
				// with EnvironmentName "x,y" gives four pairs: a-x, a-y, b-x, b-y.
				string[] dnsNames = DnsName.Split(',');
				string[] environmentNames = EnvironmentName.Split(",");

				foreach (var dnsName in dnsNames)
				{
					foreach (var envName in environmentNames)
					{
						log.LogInformation($"Get primary environment configuration for {dnsName}-{envName}");
						// Both parts are quote-escaped before being placed in the filter; for DNS
						// "dev" and environment "west" the row key searched is "dev-west".
						var envConfig = _table.RetrieveEntity<EnvironmentConfig>($"Type eq 'EC' and RowKey eq '{EscapeFilterValue(dnsName)}-{EscapeFilterValue(envName)}'" +
							$" and Disabled eq false");

						// With no enabled primary row, the pair is skipped entirely, including its
						// secondary environments, because their lookup is inside this block.
						if (envConfig != null)
						{
							// Validate Key Vault Connectivity
							var privateConfig = ValidateKeyVaultConnectivity(log, envConfig.KeyVault);
							ValidateKeyVaultConnectivity(log, envConfig.HeadlessKeyVault);
							ValidateKeyVaultConnectivity(log, envConfig.RestoreKeyVault);

							// Without the main secret, storage, Cosmos, search and Redis checks
							// are skipped, but the completion line is still logged and secondaries
							// are still checked.
							if (privateConfig != null)
							{
								// Validate Remote Storage Connectivity 
								log.LogInformation($"Validate Remotestorageconnection for {dnsName}-{envName}");
								// A missing key yields the empty default, so that storage's queue
								// and blob checks are skipped without an error line.
								string remoteStorageConnection = Utility.GetValueFromJToken(privateConfig, "RemoteStorageConnection", string.Empty);
								if (!string.IsNullOrEmpty(remoteStorageConnection))
								{
									// Validate Queue Connectivity
									log.LogInformation($"Validate Remotestorageconnection queue connection for {dnsName}-{envName}");
									ValidateStorageQueueConnectivity(log, remoteStorageConnection, "RemoteStorageConnection");

									// Validate Blob Connectivity
									log.LogInformation($"Validate Remotestorageconnection blob connection for {dnsName}-{envName}");
									ValidateStorageBlobConnectivity(log, remoteStorageConnection, "RemoteStorageConnection");
								}

								// Validate Secondary Storage Connectivity
								log.LogInformation($"Validate SecondaryRemoteStorageConnection for {dnsName}-{envName}");
								string secondaryRemoteStorageConnection = Utility.GetValueFromJToken(privateConfig, "SecondaryRemoteStorageConnection", string.Empty);
								if (!string.IsNullOrEmpty(secondaryRemoteStorageConnection))
								{
									// Validate Queue Connectivity
									log.LogInformation($"Validate SecondaryRemoteStorageConnection queue connection for {dnsName}-{envName}");
									ValidateStorageQueueConnectivity(log, secondaryRemoteStorageConnection, "SecondaryRemoteStorageConnection");

									// Validate Blob Connectivity
									log.LogInformation($"Validate SecondaryRemoteStorageConnection blob connection for {dnsName}-{envName}");
									ValidateStorageBlobConnectivity(log, secondaryRemoteStorageConnection, "SecondaryRemoteStorageConnection");
								}

								// Validate Ai Storage Connectivity
								log.LogInformation($"Validate AiRemoteStorageConnection for {dnsName}-{envName}");
								string aiRemoteStorageConnection = Utility.GetValueFromJToken(privateConfig, "AiRemoteStorageConnection", string.Empty);
								if (!string.IsNullOrEmpty(aiRemoteStorageConnection))
								{
									// Validate Queue Connectivity
									log.LogInformation($"Validate AiRemoteStorageConnection queue connection for {dnsName}-{envName}");
									ValidateStorageQueueConnectivity(log, aiRemoteStorageConnection, "AiRemoteStorageConnection");

									// Validate Blob Connectivity
									log.LogInformation($"Validate AiRemoteStorageConnection blob connection for {dnsName}-{envName}");
									ValidateStorageBlobConnectivity(log, aiRemoteStorageConnection, "AiRemoteStorageConnection");
								}

								// Validate External Storage Connectivity
								log.LogInformation($"Validate ExternalConnection for {dnsName}-{envName}");
								string externalConnection = Utility.GetValueFromJToken(privateConfig, "ExternalConnection", string.Empty);
								// Unlike the storage keys, a missing external connection is logged
								// as an error.
								if (string.IsNullOrEmpty(externalConnection))
								{
									log.LogError($"Invalid External Connection in KeyVault \"{envConfig.KeyVault}\"");
								}
								else
								{
									// This call finishes, and logs its result or failure, before
									// the next check starts.
									ValidateCosmosDBServiceAsync(externalConnection, log);
								}

								// Validate Search Service Connectivity
								log.LogInformation($"Validate Search Service for environment {dnsName}-{envName}");
								// Name and key are read from the vault by separate lookups, not
								// from the secret already loaded; these lookups run before the
								// method's own try, so an exception here reaches the outer catch
								// and ends all remaining pairs.
								ValidateSearchServiceAsync(Utility.GetPropertyFromKeyVault(envConfig.KeyVault, "AzureSearchServiceName"), Utility.GetPropertyFromKeyVault(envConfig.KeyVault, "AzureSearchServiceApiKey"), log);


								// Validate Redis Cache Connectivity
								log.LogInformation($"Validate Redis Cache for environment {dnsName}-{envName}");
								// Both Redis connections are optional; each is checked only when
								// present.
								string primaryRedisConnection = Utility.GetValueFromJToken(privateConfig, "PrimaryRedisConnection", string.Empty);
								if (!string.IsNullOrEmpty(primaryRedisConnection))
								{
									log.LogInformation($"Validate PrimaryRedisConnection for {dnsName}-{envName}");
									ValidateRedisCacheConnectivity(log, primaryRedisConnection);
								}
								string secondaryRedisConnection = Utility.GetValueFromJToken(privateConfig, "SecondaryRedisConnection", string.Empty);
								if (!string.IsNullOrEmpty(secondaryRedisConnection))
								{
									log.LogInformation($"Validate SecondaryRedisConnection for {dnsName}-{envName}");
									ValidateRedisCacheConnectivity(log, secondaryRedisConnection);
								}
							}
							log.LogInformation($"Primary environment configuration validation completed for environment {dnsName}-{envName}");

							// Validate the secondary env configuration 
							log.LogInformation($"Get secondary environment configuration for {dnsName}-{envName}");
							// Secondaries share the DNS name as partition key and name this
							// environment as PrimaryEnvironment; each goes through the same checks
							// as the primary except the headless and restore vaults.
							var secondaryEnvConfigs = _table.RetrieveEntities<EnvironmentConfig>($"Type eq 'EC' and PartitionKey eq '{EscapeFilterValue(dnsName)}' and PrimaryEnvironment eq '{EscapeFilterValue(envName)}'" +
								$" and Disabled eq false");
							foreach (var secondaryEnvConfig in secondaryEnvConfigs)
							{
								// Validate Key Vault Connectivity
								var secondaryPrivateConfig = ValidateKeyVaultConnectivity(log, secondaryEnvConfig.KeyVault);

								if (secondaryPrivateConfig != null)
								{
									// Validate Remote Storage Connectivity 
									log.LogInformation($"Validate Remotestorageconnection for {dnsName}-{envName}");
									string remoteStorageConnection = Utility.GetValueFromJToken(secondaryPrivateConfig, "RemoteStorageConnection", string.Empty);
									if (!string.IsNullOrEmpty(remoteStorageConnection))
									{
										// Validate Queue Connectivity
										log.LogInformation($"Validate Remotestorageconnection queue connection for {dnsName}-{envName}");
										ValidateStorageQueueConnectivity(log, remoteStorageConnection, "RemoteStorageConnection");

										// Validate Blob Connectivity
										log.LogInformation($"Validate Remotestorageconnection blob connection for {dnsName}-{envName}");
										ValidateStorageBlobConnectivity(log, remoteStorageConnection, "RemoteStorageConnection");
									}

									// Validate Secondary Storage Connectivity
									log.LogInformation($"Validate SecondaryRemoteStorageConnection for {dnsName}-{envName}");
									string secondaryRemoteStorageConnection = Utility.GetValueFromJToken(secondaryPrivateConfig, "SecondaryRemoteStorageConnection", string.Empty);
									if (!string.IsNullOrEmpty(secondaryRemoteStorageConnection))
									{
										// Validate Queue Connectivity
										log.LogInformation($"Validate SecondaryRemoteStorageConnection queue connection for {dnsName}-{envName}");
										ValidateStorageQueueConnectivity(log, secondaryRemoteStorageConnection, "SecondaryRemoteStorageConnection");

										// Validate Blob Connectivity
										log.LogInformation($"Validate SecondaryRemoteStorageConnection blob connection for {dnsName}-{envName}");
										ValidateStorageBlobConnectivity(log, secondaryRemoteStorageConnection, "SecondaryRemoteStorageConnection");
									}

									// Validate Ai Storage Connectivity
									log.LogInformation($"Validate AiRemoteStorageConnection for {dnsName}-{envName}");
									string aiRemoteStorageConnection = Utility.GetValueFromJToken(secondaryPrivateConfig, "AiRemoteStorageConnection", string.Empty);
									if (!string.IsNullOrEmpty(aiRemoteStorageConnection))
									{
										// Validate Queue Connectivity
										log.LogInformation($"Validate AiRemoteStorageConnection queue connection for {dnsName}-{envName}");
										ValidateStorageQueueConnectivity(log, aiRemoteStorageConnection, "AiRemoteStorageConnection");

										// Validate Blob Connectivity
										log.LogInformation($"Validate AiRemoteStorageConnection blob connection for {dnsName}-{envName}");
										ValidateStorageBlobConnectivity(log, aiRemoteStorageConnection, "AiRemoteStorageConnection");
									}

									// Validate External Storage Connectivity
									log.LogInformation($"Validate ExternalConnection for {dnsName}-{envName}");
									string externalConnection = Utility.GetValueFromJToken(secondaryPrivateConfig, "ExternalConnection", string.Empty);
									if (string.IsNullOrEmpty(externalConnection))
									{
										log.LogError($"Invalid External Connection in KeyVault \"{secondaryEnvConfig.KeyVault}\"");
									}
									else
									{
										ValidateCosmosDBServiceAsync(externalConnection, log);
									}

									// Validate Search Service Connectivity
									log.LogInformation($"Validate Search Service for environment {dnsName}-{envName}");
									ValidateSearchServiceAsync(Utility.GetPropertyFromKeyVault(secondaryEnvConfig.KeyVault, "AzureSearchServiceName"), Utility.GetPropertyFromKeyVault(secondaryEnvConfig.KeyVault, "AzureSearchServiceApiKey"), log);

									// Validate Redis Cache Connectivity
									log.LogInformation($"Validate Redis Cache for environment {dnsName}-{envName}");
									string primaryRedisConnection = Utility.GetValueFromJToken(secondaryPrivateConfig, "PrimaryRedisConnection", string.Empty);
									if (!string.IsNullOrEmpty(primaryRedisConnection))
									{
										log.LogInformation($"Validate PrimaryRedisConnection for {dnsName}-{envName}");
										ValidateRedisCacheConnectivity(log, primaryRedisConnection);
									}
									string secondaryRedisConnection = Utility.GetValueFromJToken(secondaryPrivateConfig, "SecondaryRedisConnection", string.Empty);
									if (!string.IsNullOrEmpty(secondaryRedisConnection))
									{
										log.LogInformation($"Validate SecondaryRedisConnection for {dnsName}-{envName}");
										ValidateRedisCacheConnectivity(log, secondaryRedisConnection);
									}
								}
								log.LogInformation($"Secondary environment configuration validation completed for environment {dnsName}-{envName}");
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Reached only by exceptions thrown outside the per-service checks, such as the
				// table lookups; validation of every remaining pair stops and only the message
				// text is logged.
				log.LogError($"Service Connectivity Validation Failed: {ex.Message}");
			}
		}

		/// <summary>
		/// Doubles each single quote so a value ends up inside the quoted filter literal: "o'x"
		/// becomes "o''x".
		/// </summary>
		private static string EscapeFilterValue(string value)
		{
			return value.Replace("'", "''");
		}

		/// <summary>
		/// Returns the vault's secret as a JToken, or null when the lookup throws; callers treat
		/// null as "skip the dependent checks".
		/// </summary>
		private static Newtonsoft.Json.Linq.JToken? ValidateKeyVaultConnectivity(ILogger log, string keyVault)
		{
			try
			{
				log.LogInformation($"Validating connectivity of Key Vault {keyVault}");
				var secretJToken = Utility.GetSecretFromKeyVault(keyVault);

				if (secretJToken == null)
				{
					log.LogError($"Invalid KeyVault or Access Denied for the Keyvault \"{keyVault}\"");
				}

				log.LogInformation($"Successfully Validated connectivity of Key Vault {keyVault}");
				return secretJToken;
			}
			catch (Exception e)
			{
				log.LogError($"Azure Key Vault Validation Failed With Exception:Type-{e.GetType()} - {e}");
			}
			return null;
		}

		/// <summary>
		/// The check consists of constructing a QueueManager over the validator queue; an exception
		/// from that constructor is logged as an error.
		/// </summary>
		private static void ValidateStorageQueueConnectivity(ILogger log, string connection, string storage)
		{
			// Taken before the try and used only for the log text; it is null when the connection
			// string has no AccountName part.
			var accountName = GetAccountNameFromConnectionString(connection);
			try
			{
				var queueManager = new QueueManager(connection, QueueName);
				if (queueManager != null)
				{
					log.LogInformation($"Successfully validated Queue connection for {storage} ({accountName})");
				}
				else
				{
					log.LogInformation($"Failed Queue connection Validation for {storage} ({accountName})");
				}
			}
			catch (Exception e)
			{
				log.LogError($"Storage Queue Validation failed for {storage} ({accountName}) with Exception: {e.GetType()} - {e}");
			}
		}

		/// <summary>
		/// Same pattern as the queue check, constructing a BlobManager over the validator
		/// container.
		/// </summary>
		private static void ValidateStorageBlobConnectivity(ILogger log, string connection, string storage)
		{
			var accountName = GetAccountNameFromConnectionString(connection);
			try
			{
				var blobManager = new BlobManager(connection, ContainerName, true);
				if (blobManager != null)
				{
					log.LogInformation($"Successfully validated Blob connection for {storage} ({accountName})");
				}
				else
				{
					log.LogInformation($"Failed Blob connection Validation for {storage} ({accountName})");
				}
			}
			catch (Exception e)
			{
				log.LogError($"Storage Blob Validation failed for {storage} ({accountName}) with Exception: {e.GetType()} - {e}");
			}
		}

		/// <summary>
		/// Despite the name, this runs synchronously: it blocks on the async validation and logs
		/// the returned text.
		/// </summary>
		private static void ValidateCosmosDBServiceAsync(string externalConnection, ILogger log)
		{
			try
			{
				// Malformed JSON in the external connection throws here and is logged by the catch
				// below.
				var cosmosManager = new CosmosManager(Newtonsoft.Json.JsonConvert.DeserializeObject<Zenlatro.Common.Entities.ExternalConnection>(externalConnection), CosmosContainerName);
				var result = cosmosManager.ValidateCosmosDbConnectionAsync().GetAwaiter().GetResult();
				log.LogInformation(result);
			}
			catch (Exception e)
			{
				log.LogError($"Cosmos DB Validation failed with Exception: {e.GetType()} - {e}");
			}
		}
		/// <summary>
		/// Listing index names makes the client call the service, so reachability and the API key
		/// are exercised; each index found is logged before the final success line.
		/// </summary>
		private static void ValidateSearchServiceAsync(string searchServiceName, string apiKey, ILogger log)
		{
			try
			{
				// A full address (starting with "http") passes through; a service name is formatted into the service's address.
				var _uri = new Uri(searchServiceName.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? searchServiceName : "https://" + searchServiceName + ".search.windows.net");
				var _credential = new AzureKeyCredential(apiKey);

				var indexClient = new SearchIndexClient(_uri, _credential);

				var indexNames = indexClient.GetIndexNames();

				foreach (string name in indexNames)
				{
					log.LogInformation("Search Service " + searchServiceName + " connected successfully. Found index: " + name);
				}
				log.LogInformation("Search Service " + searchServiceName + " connected successfully.");
			}
			catch (Exception ex)
			{
				log.LogError("Search Service connectivity failed for " + searchServiceName + ": " + ex.Message);
			}
		}

		/// <summary>
		/// Logs whatever text ValidateConnectivity returns; any exception from obtaining the
		/// manager or validating is logged with its type.
		/// </summary>
		private static void ValidateRedisCacheConnectivity(ILogger log, string connection)
		{
			try
			{
				RedisManager redisManager = RedisManager.GetCurrentFor(connection);
				var result = redisManager.ValidateConnectivity();
				log.LogInformation(result);
			}
			catch (Exception e)
			{
				log.LogError($"Redis Cache Validation failed with Exception: {e.GetType()} - {e}");
			}
		}

	
		/// <summary>
		/// NameValueCollection keys are case-insensitive by default, so "accountname=x" also
		/// matches; returns null when the part is absent.
		/// </summary>
		private static string? GetAccountNameFromConnectionString(string connectionString)
		{
			var parsedConnection = ParseConnectionString(connectionString);
			return parsedConnection["AccountName"];
		}

		/// <summary>
		/// Splits on ';' and then on the first '=' only, so "AccountName=acct;AccountKey=abc=="
		/// gives AccountName "acct" and AccountKey "abc=="; parts without '=' are dropped and a
		/// repeated key keeps the later value.
		/// </summary>
		private static NameValueCollection ParseConnectionString(string connectionString)
		{
			var nameValueCollection = new NameValueCollection();
			var segments = connectionString.Split([';'], StringSplitOptions.RemoveEmptyEntries);
			foreach (var segment in segments)
			{
				var keyValue = segment.Split(['='], 2);
				if (keyValue.Length == 2)
				{
					nameValueCollection[keyValue[0]] = keyValue[1];
				}
			}
			return nameValueCollection;
		}
	}
}
