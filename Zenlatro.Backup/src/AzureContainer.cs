/*
 * Backs up blob storage across an Azure tenant by copying every selected container into one backup
 * container. Run first authenticates with an app registration, then walks the management API from
 * subscriptions to resource groups to storage accounts, reading each account's keys. Include and
 * exclude settings filter that walk per subscription and account, and later per container. A
 * second pass copies each collected account's containers server-side into a path under the backup
 * container named by subscription, date and account. REST reads return an empty map on error where
 * they catch it, so a failing branch is logged and skipped rather than stopping the run.
 */
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.DataMovement;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Zenlatro.Backup
{
    /// <summary>
    /// Filters storage accounts and containers using the include and exclude subscription lists
    /// from BackupSettings, and copies the selected ones into the configured backup container.
    /// </summary>
    public class AzureContainer : ISyncBackup
    {
        /// <summary>
        /// Read-only after construction, and shared by every method that builds URLs, tokens or
        /// connection strings.
        /// </summary>
        private readonly BackupSettings _settings;

        /// <summary>
        /// Fails fast when any of the five settings needed to log in and reach the backup account
        /// is empty. Each check throws the same generic message, so the console line just before it
        /// is what names the missing setting.
        /// </summary>
        public AzureContainer(BackupSettings settings)
        {
            this._settings = settings;

            if (string.IsNullOrEmpty(_settings.AzureStorageConnectionString))
            {
                ConsoleLogger.ShowInfo("Check Azure Storage Connection Configuration of Backup Settings");
                throw new Exception("Missing Configurations for Backup Settings");
            }

            if (string.IsNullOrEmpty(_settings.BackupContainerName))
            {
                ConsoleLogger.ShowInfo("Check Backup Container name Configuration of Backup Settings");
                throw new Exception("Missing Configurations for Backup Settings");
            }

            if (string.IsNullOrEmpty(_settings.ApplicationId))
            {
                ConsoleLogger.ShowInfo("Check ApplicationId Configuration of Backup Settings");
                throw new Exception("Missing Configurations for Backup Settings");
            }

            if (string.IsNullOrEmpty(_settings.ApplicationSecret))
            {
                ConsoleLogger.ShowInfo("Check ApplicationSecret Configuration of Backup Settings");
                throw new Exception("Missing Configurations for Backup Settings");
            }

            if (string.IsNullOrEmpty(_settings.TenantId))
            {
                ConsoleLogger.ShowInfo("Check TenantId Configuration of Backup Settings");
                throw new Exception("Missing Configurations for Backup Settings");
            }

        }

        /// <summary>
        /// Works in two phases: it first collects the account name and keys for every storage
        /// account that passes the filters, and only then starts copying. A failure while copying
        /// one account is logged, and the loop moves on to the next account.
        /// </summary>
        public void Run()
        {
            var stopWatch = Stopwatch.StartNew();

            var backupStorages = new List<Dictionary<string, string>>();

            // Blocks on the async token call, and the single management token is reused for every
            // REST call in both phases.
            var mgmtToken = GetAccessToken(_settings.ApplicationId, _settings.ApplicationSecret, _settings.TenantId).Result;

            var subscriptions = GetSubscriptions(mgmtToken);

            // Both maps have the shape subscription id to storage account name to container names.
            // An empty container list for an account means the whole account.
            var includeContainers = GetContainerList(_settings.IncludeSubscription);
            var excludeContainers = GetContainerList(_settings.ExcludeSubscription);

            if (subscriptions.Count > 0)
            {
                ConsoleLogger.ShowInfo("Collecting StorageAccount details, which requires backup.");

                foreach (var subs in subscriptions)
                {
                    // Test mode is checked only between subscriptions, so every matching account
                    // in the first subscription that yields any is still collected before the loop
                    // stops.
                    if (_settings.TestMode && backupStorages.Count > 0)
                    {
                        ConsoleLogger.ShowWarning("Skipping Other Storage Backup Collection as Test Mode enabled.");
                        break;
                    }

                    var excludeSub = _settings.ExcludeSubscription.Find(e => e.SubscriptionId == subs.Key);
                    var includeSub = _settings.IncludeSubscription.Find(e => e.SubscriptionId == subs.Key);

                    // A whole subscription is skipped only when its exclude entry names no
                    // accounts and it has no include entry. If the exclude entry lists accounts,
                    // the subscription is walked, and the account filter below does the skipping.
                    if (excludeSub != null && string.IsNullOrEmpty(excludeSub.StorageAccountAndContainer) && includeSub == null)
                    {
                        ConsoleLogger.ShowWarning($"Skipping subscription \"{subs.Value}({subs.Key})\"");
                        continue;
                    }

                    ConsoleLogger.ShowInfo($"Processing Subscription of \"{subs.Value}\"");

                    // When the subscription has no include entry, the empty map here disables the
                    // include test below, so every account in it is a candidate.
                    var isStorageIncluded = includeContainers.TryGetValue(subs.Key, out var value);
                    var storageAndContainer = isStorageIncluded ? value : new Dictionary<string, List<string>>();

                    var resourceGroups = GetResourceGroups(subs.Key, mgmtToken);

                    if (resourceGroups.Count > 0)
                    {
                        foreach (var resourceGrp in resourceGroups)
                        {
                            ConsoleLogger.ShowInfo($"Processing ResourceGroup of \"{resourceGrp.Value}\"");

                            // The resource group name, not its id key, is passed, because the
                            // storage account URL is built from the name.
                            var storageAccounts = GetStorageAccounts(subs.Key, resourceGrp.Value, mgmtToken);

                            if (storageAccounts.Count > 0)
                            {
                                foreach (var storageAccount in storageAccounts)
                                {

                                    // When the include map has entries, only the accounts it names
                                    // are collected. Name matching is case-sensitive here. An
                                    // account that the exclude list names with no containers, and
                                    // one whose name equals the backup container name, ignoring
                                    // case, are always skipped.
                                    if ((storageAndContainer.Count > 0 && !storageAndContainer.ContainsKey(storageAccount.Value)) ||
                                        (excludeContainers.TryGetValue(subs.Key, out var excludeAccounts) && excludeAccounts.TryGetValue(storageAccount.Value, out var excludeList) && excludeList.Count == 0) ||
                                        storageAccount.Value.ToLower() == _settings.BackupContainerName.ToLower())
                                    {
                                        ConsoleLogger.ShowWarning($"Storage Account \"{storageAccount.Value}\" Skipped based on configuration.");
                                        continue;
                                    }

                                    ConsoleLogger.ShowInfo($"Processing collection of StorageAccount \"{storageAccount.Value}\"");

                                    var storageKeys = GetStorageAccountKeys(subs.Key, resourceGrp.Value, storageAccount.Value, mgmtToken);

                                    // An empty key map means the key call failed or returned
                                    // nothing. The account is then left out of the backup phase
                                    // instead of being stored without keys.
                                    if (storageKeys.Count > 0)
                                    {
                                        // Both key names are read here, so GetStorageAccountKeys
                                        // must have mapped key1 and key2 for this account.
                                        var backupStorage = new Dictionary<string, string>
                                        {
                                            { "SubscriptionId",subs.Key}, { "StorageAccount",storageAccount.Value}, { "PrimaryKey",storageKeys["PrimaryKey"] }, { "SecondaryKey",storageKeys["SecondaryKey"]}
                                        };
                                        backupStorages.Add(backupStorage);

                                        ConsoleLogger.ShowSuccess($"Completed collection of StorageAccount \"{storageAccount.Value}\"");
                                    }
                                    else
                                    {
                                        ConsoleLogger.ShowWarning($"Storage Account details not retrieved in {storageAccount.Value}");
                                    }

                                }
                            }
                            else
                            {
                                ConsoleLogger.ShowWarning($"No Storage Account available in {resourceGrp.Value}");
                            }

                            ConsoleLogger.ShowSuccess($"Completed processing of ResourceGroup \"{resourceGrp.Value}\"");
                        }
                    }
                    else
                    {
                        ConsoleLogger.ShowWarning($"No ResourceGroup available in {subs.Key}");
                    }

                    ConsoleLogger.ShowSuccess($"Completed processing of Subscription \"{subs.Key}\"");
                }
            }
            else
            {
                ConsoleLogger.ShowWarning($"No Subscription available in {_settings.TenantId}");
            }

            ConsoleLogger.ShowNormal("*************************************************************************************************");
            ConsoleLogger.ShowInfo("Starting Process of Backup..");

            var count = 0;
            foreach (var backupStorage in backupStorages)
            {
                var subscriptionId = backupStorage["SubscriptionId"];
                var storageAccount = backupStorage["StorageAccount"];
                var primaryKey = backupStorage["PrimaryKey"];

                // The pre-increment makes the counter 1-based, so with three accounts the messages
                // read 1 of 3, 2 of 3 and 3 of 3.
                ConsoleLogger.ShowNormal($"Starting Backup of \"{storageAccount}\" ({subscriptionId}) // {++count} of {backupStorages.Count}");
                try
                {
                    // The container lists are looked up again per account. When a subscription or
                    // account has no entry, an empty list is passed, and BackupStorage treats that
                    // as no filter for that side.
                    BackupStorage(
                        subscriptionId, storageAccount,
                        primaryKey,
                    _settings.AzureStorageConnectionString,
                    _settings.BackupContainerName,
                    includeContainers.ContainsKey(subscriptionId) && includeContainers[subscriptionId].ContainsKey(storageAccount) ? includeContainers[subscriptionId][storageAccount] : new List<string>(),
                    excludeContainers.ContainsKey(subscriptionId) && excludeContainers[subscriptionId].ContainsKey(storageAccount) ? excludeContainers[subscriptionId][storageAccount] : new List<string>());


                    ConsoleLogger.ShowInfo($"Completed Backup of \"{storageAccount}\" ({subscriptionId})");
                }
                catch (Exception ex)
                {
                    ConsoleLogger.ShowInfo($"Exception while Backing up Storage Account for {subscriptionId} - {storageAccount}");
                    ConsoleLogger.ShowInfo(ex.StackTrace);
                }

                ConsoleLogger.ShowNormal("");
            }

            stopWatch.Stop();

            // The time parts are printed without zero padding. For example, 3 minutes, 7 seconds
            // and 45 milliseconds shows as 0:3:7:45.
            ConsoleLogger.ShowInfo(new[] { $"Total Duration:{stopWatch.Elapsed.Hours}:{stopWatch.Elapsed.Minutes}:{stopWatch.Elapsed.Seconds}:{stopWatch.Elapsed.Milliseconds}", "Completed Process of Backup." });
            ConsoleLogger.ShowNormal("*************************************************************************************************");
        }

        #region Transfer from one to another

        /// <summary>
        /// Build the configured storage account and container lists per subscription
        /// </summary>
        private static Dictionary<string, Dictionary<string, List<string>>> GetContainerList(List<Subscription> subscriptions)
        {
            // Subscriptions whose StorageAccountAndContainer is empty add no entry here, which
            // leaves Run's lookups for them empty.
            var output = new Dictionary<string, Dictionary<string, List<string>>>();
            foreach (var subscription in subscriptions)
            {
                if (!string.IsNullOrEmpty(subscription.StorageAccountAndContainer))
                {
                    var accountContainers = new Dictionary<string, List<string>>();
                    // Each item has the form account~container1,container2. For "acct~logs,data"
                    // the result is acct mapped to [logs, data], while "acct" or "acct~" maps acct
                    // to an empty list.
                    foreach (var accountAndContainers in subscription.StorageAccountAndContainerList.Select(sc => sc.Split('~')))
                    {
                        if (accountAndContainers.Length > 1 && !string.IsNullOrEmpty(accountAndContainers[1].Trim()))
                        {
                            // Dictionary.Add throws on a repeated key, so the same account named
                            // twice in one subscription entry, or the same subscription id listed
                            // twice with accounts, ends the build with an exception.
                            accountContainers.Add(accountAndContainers[0], accountAndContainers[1].Split(',').ToList());
                        }
                        else
                        {
                            accountContainers.Add(accountAndContainers[0], new List<string>());
                        }
                    }
                    output.Add(subscription.SubscriptionId, accountContainers);
                }
            }
            return output;
        }

        /// <summary>
        /// Uses MSAL's client-credentials flow. LoginUri is a format string whose {0} receives the
        /// tenant id, and the scope is the management resource with /.default, which asks for the
        /// app's granted permissions.
        /// </summary>
        async Task<string> GetAccessToken(string clientId, string clientSecret, string tenantId)
        {
            var authorityUrl = string.Format(_settings.LoginUri, tenantId);
            var scopes = new string[] { $"{_settings.AzureManagementUri}/.default" };

            var app = ConfidentialClientApplicationBuilder.Create(clientId)
                        .WithClientSecret(clientSecret)
                        .WithAuthority(authorityUrl, true)
                        .Build();

            var result = await app.AcquireTokenForClient(scopes)
                              .ExecuteAsync().ConfigureAwait(false);

            if (result == null)
                throw new InvalidOperationException("Failed to obtain the JWT token");

            return result.AccessToken;
        }

        /// <summary>
        /// Sends one synchronous request with the token in the Authorization header and returns the
        /// response body as a string. On any exception, including an error status that makes
        /// GetResponse throw, it writes the message to the console and returns null instead of
        /// throwing.
        /// </summary>
        static string GetResult(string endPoint, string token, string authString = "Bearer ", string method = "GET", bool additionalHeader = false)
        {
            var uri = new Uri(string.Format(endPoint));

            var httpRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpRequest.Headers.Add(HttpRequestHeader.Authorization, authString + token);
            if (additionalHeader)
            {
                // These storage-service headers are added only when the caller asks for them.
                httpRequest.Headers.Add("x-ms-version", "2019-07-07");
                httpRequest.Headers.Add("x-ms-date", DateTime.UtcNow.ToLongTimeString());
            }
            httpRequest.ContentType = "application/json";
            httpRequest.Method = method;

            HttpWebResponse httpResponse;
            try
            {
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (Exception ex)
            {

                Console.WriteLine("Error from : " + uri + ": " + ex.Message, "HttpWebResponse exception");
                return null;
            }
            using var streamReader = new StreamReader(httpResponse.GetResponseStream());
            return streamReader.ReadToEnd();
        }

        Dictionary<string, string> GetSubscriptions(string token)
        {
            var subscriptions = new Dictionary<string, string>();

            // The path is appended directly after AzureManagementUri, so that setting has to end
            // with its own separator. The result maps subscription id to display name, which Run
            // shows in its log lines.
            var url = $"{_settings.AzureManagementUri}subscriptions?api-version=2020-01-01";
            var result = GetResult(url, token);
            var json = JObject.Parse(result);

            foreach (var val in JArray.Parse(json["value"].ToString()))
            {
                subscriptions.Add(val["subscriptionId"].ToString(), val["displayName"].ToString());
            }

            return subscriptions;
        }


        Dictionary<string, string> GetResourceGroups(string subscriptionId, string token)
        {
            var resourceGroups = new Dictionary<string, string>();

            // Errors are logged and an empty or partly filled map is returned, so the caller
            // treats the subscription as having no resource groups.
            try
            {
                // Keys are full resource ids and values are group names, so two groups with the
                // same name in different subscriptions never collide here.
                var url = $"{_settings.AzureManagementUri}subscriptions/{subscriptionId}/resourcegroups?api-version=2019-10-01";
                var result = GetResult(url, token);
                var json = JObject.Parse(result);

                foreach (var val in JArray.Parse(json["value"].ToString()))
                {
                    resourceGroups.Add(val["id"].ToString(), val["name"].ToString());
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowInfo("Exception while getting Resource Groups for " + subscriptionId);
                ConsoleLogger.ShowInfo(ex.StackTrace);
            }

            return resourceGroups;
        }

        Dictionary<string, string> GetStorageAccounts(string subscriptionId, string resourceGroupName, string token)
        {
            var storageAccounts = new Dictionary<string, string>();

            try
            {
                // Lists the storage accounts of one resource group, keyed by full resource id with
                // the account name as value. A failure is caught below and returns whatever was
                // gathered.
                string url = _settings.AzureManagementUri +
                                  $"subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/" +
                                  $"Microsoft.Storage/storageAccounts" +
                                  $"?api-version=2019-06-01"; ;
                var result = GetResult(url, token);
                var json = JObject.Parse(result);

                foreach (var val in JArray.Parse(json["value"].ToString()))
                {
                    storageAccounts.Add(val["id"].ToString(), val["name"].ToString());
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowInfo("Exception while getting Storage Accounts for " + subscriptionId + " - " + resourceGroupName);
                ConsoleLogger.ShowInfo(ex.StackTrace);
            }

            return storageAccounts;
        }

        Dictionary<string, string> GetStorageAccountKeys(string subscriptionId, string resourceGroupName, string accountName, string token)
        {
            var storageKeys = new Dictionary<string, string>();
            try
            {
                string url = _settings.AzureManagementUri +
                                  $"subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/" +
                                  $"Microsoft.Storage/storageAccounts/{accountName}/listKeys" +
                                  $"?api-version=2019-06-01";
                // listKeys is an action endpoint, so it needs POST rather than the default GET.
                var result = GetResult(url, token, method: "POST");
                var json = JObject.Parse(result);

                foreach (var val in JArray.Parse(json["keys"].ToString()))
                {
                    // Key names are compared ignoring case, so key1 and key2 become PrimaryKey and
                    // SecondaryKey, which Run reads. Any other key is stored under its own name.
                    if (val["keyName"].ToString().ToLower() == "key1")
                    {
                        storageKeys.Add("PrimaryKey", val["value"].ToString());
                    }
                    else if (val["keyName"].ToString().ToLower() == "key2")
                    {
                        storageKeys.Add("SecondaryKey", val["value"].ToString());
                    }
                    else
                    {
                        storageKeys.Add(val["keyName"].ToString(), val["value"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowInfo($"Exception while getting Storage Account Keys for {subscriptionId} - {resourceGroupName} - {accountName}");
                ConsoleLogger.ShowInfo(ex.StackTrace);
            }

            return storageKeys;
        }

        /// <summary>
        /// Create connection string
        /// </summary>
        private string CreateConnectionString(string accountName, string accountKey)
        {
            // StorageAccountConnectionString is a format string, with {0} taking the account name
            // and {1} the account key.
            return string.Format(_settings.StorageAccountConnectionString, accountName, accountKey);
        }

        /// <summary>
        /// Get cloud blob client
        /// </summary>
        private static CloudBlobClient GetBlobClient(string connection)
        {
            var storageAccount = Microsoft.Azure.Storage.CloudStorageAccount.Parse(connection);
            return storageAccount.CreateCloudBlobClient();
        }

        /// <summary>
        /// Builds one client for the source account from its fetched key and one for the backup
        /// account. It then copies each container that passes the filters into its own path under
        /// the destination container.
        /// </summary>
        private void BackupStorage(string subscriptionId, string fromAccount, string fromAccountKey, string toConnectionString, string toAccountContainer, ICollection<string> includeContainerList, ICollection<string> excludeContainerList)
        {
            var clientFrom = GetBlobClient(CreateConnectionString(fromAccount, fromAccountKey));
            var clientTo = GetBlobClient(toConnectionString);

            // Uses the local date. For example, subscription s1, a run on 2024-05-03 and account
            // acct give s1/2024-05-03/acct, and container logs then lands under
            // s1/2024-05-03/acct/logs. A second run on the same day writes into the same path.
            var backupBlobPath = subscriptionId + "/" + DateTime.Now.ToString("yyyy-MM-dd") + "/" + fromAccount;

            foreach (var container in GetBlobContainers(clientFrom))
            {
                // Exclusion is tested first, so a container named in both lists is skipped as
                // excluded. Container names are matched with the list's own comparison, which is
                // case-sensitive for these string lists.
                if (excludeContainerList.Count > 0 && excludeContainerList.Contains(container))
                {
                    ConsoleLogger.ShowWarning("Container \"" + container + "\" Skipped based on Excluded configuration.");
                    continue;
                }

                if (includeContainerList.Count > 0 && !includeContainerList.Contains(container))
                {
                    ConsoleLogger.ShowWarning("Container \"" + container + "\" Skipped based on Include configuration.");
                    continue;
                }
                // Waiting on each transfer means containers are copied one at a time, and a
                // transfer failure reaches Run's catch for the whole account.
                TransferAzureBlobToAzureBlob(clientFrom, clientTo, container, toAccountContainer, backupBlobPath + "/" + container).Wait();
            }
        }

        /// <summary>
        /// Get Transfer Context
        /// </summary>
        private static DirectoryTransferContext GetDirectoryTransferContext(TransferCheckpoint checkpoint)
        {
            // Passing a null checkpoint starts a new transfer with no resume state. The progress
            // handler rewrites a single console line by returning the cursor with \r.
            return new DirectoryTransferContext(checkpoint)
            {
                ProgressHandler = new Progress<TransferStatus>((progress) =>
                {
                    Console.Write("\rBytes transferred: {0}", progress.BytesTransferred);
                })
            };
        }


        /// <summary>
        /// Copies every blob in one source container, with their relative paths, beneath blobPrefix
        /// in the destination container.
        /// </summary>
        static async Task TransferAzureBlobToAzureBlob(CloudBlobClient source, CloudBlobClient destination, string sourceContainer, string destContainer, string blobPrefix)
        {
            var sourceBlobContainer = source.GetContainerReference(sourceContainer);
            // Both calls are waited synchronously before the copy starts, so the destination
            // container exists when blobs are written under the prefix.
            sourceBlobContainer.CreateIfNotExistsAsync().Wait();

            var destinationBlobContainer = destination.GetContainerReference(destContainer);
            destinationBlobContainer.CreateIfNotExistsAsync().Wait();

            ConsoleLogger.ShowInfo($"Transfer operation of Container \"{sourceContainer}\" started");

            var stopWatch = Stopwatch.StartNew();

            // The setting is static on TransferManager, so it applies to every transfer in the
            // process and is set again before each container.
            Microsoft.Azure.Storage.DataMovement.TransferManager.Configurations.ParallelOperations = 5;

            // An empty directory reference stands for the root of the source container, so the
            // recursive copy covers all of its blobs.
            var sourceDirectory = sourceBlobContainer.GetDirectoryReference(string.Empty);
            var destDirectory = destinationBlobContainer.GetDirectoryReference(blobPrefix);
            var context = GetDirectoryTransferContext(null);
            var options = new CopyDirectoryOptions()
            {
                Recursive = true
            };

            // Copy directory recursively.
            await TransferManager.CopyDirectoryAsync(sourceDirectory, destDirectory, CopyMethod.ServiceSideSyncCopy, options, context);
            stopWatch.Stop();

            // The leading newline moves past the progress line that the handler keeps rewriting.
            ConsoleLogger.ShowInfo("\nTransfer operation completed in " + stopWatch.Elapsed.TotalSeconds.ToString() + " seconds.");
        }


        /// <summary>
        /// Get blob container list using blob client
        /// </summary>
        private static List<string> GetBlobContainers(CloudBlobClient blobClient)
        {
            var containers = new List<string>();

            // ListContainers pages through every container in the account, so the list is complete
            // before any filtering or copying starts.
            foreach (var item in blobClient.ListContainers())
            {
                containers.Add(item.Name);
            }

            return containers;
        }
        #endregion
    }
}
