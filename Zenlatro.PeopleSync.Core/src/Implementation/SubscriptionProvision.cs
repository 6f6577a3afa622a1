/*
 * Moves subscription requests through a staged provisioning workflow driven by a storage queue.
 * Run pulls messages until the queue is empty, deserializes each into a SubscriptionRequest and
 * dispatches on RequestStatus. A handler returning true gets its message deleted; false leaves it
 * queued for a later attempt. Handlers advance a request by setting a new RequestStatus,
 * persisting it with SaveRequestStatus and enqueuing a fresh copy, so the main chain 0, 25, 50,
 * 75, 90, 100 is walked one message at a time, with side paths for 140, reset (110, 115, back to
 * 25), removal (101) and 120. Settings come from 'DC' and 'EC' rows in the Subscriptions table,
 * Key Vault secrets and a per-DNS config file chosen through ConfigMapping.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    /// <summary>
    /// Holds one queue, one table store and one provisioning source for its lifetime; the handlers
    /// share them and the base _syncRequest, which they clone or shadow rather than modify when
    /// they need tenant-specific storage.
    /// </summary>
    public class SubscriptionProvision
    {
        /// <summary>
        /// Shared service configuration. ProvisionSite and the other email senders write
        /// EmailSettings.NotifyTo on it before each send, so the value seen by any later reader is
        /// that of the last request emailed.
        /// </summary>
        private readonly Configuration _configuration;
        /// <summary>
        /// Queue of serialized SubscriptionRequest messages. It is both the input read by Run and
        /// the output that handlers write their next-stage requests to.
        /// </summary>
        private readonly IPeopleSyncQueue _siteRequests;
        /// <summary>
        /// Performs the cloud-side work (DNS record sets, web apps, Front Door, App Insights,
        /// connection lookup) invoked by the provisioning and removal handlers.
        /// </summary>
        private readonly ISubscriptionProvisioning _subscriptionProvision;
        /// <summary>
        /// Base sync request built from the service configuration. ProvisionSite,
        /// RemoveTenantConfiguration and AddUpdateAppInsight clone it before pointing it at a
        /// tenant's remote storage, so this instance keeps its own storage settings.
        /// </summary>
        private readonly SyncRequest _syncRequest;
        /// <summary>
        /// Table store holding the 'DC' and 'EC' configuration rows and the per-request status
        /// written by SaveRequestStatus.
        /// </summary>
        private readonly IPeopleSyncStorage _syncStorage;

        public SubscriptionProvision(Configuration config)
        {
            _configuration = config;
            // Must be built first: the storage and provisioning sources below read their
            // SyncConfiguration from it.
            _syncRequest = Utility.GetSyncRequest(config);
            // The queue name is "subscriptions" followed by the Region, so each region reads its
            // own queue; a null Region gives plain "subscriptions". The visibility timeout set
            // here governs how soon an undeleted message can be received again.
            _siteRequests = Utility.GetQueueSource(config.SyncConfiguration, Utility.GetQueueProperties(config.StorageConnection, config.SyncConfiguration.QueueItemVisibilityTimeoutInMin, "subscriptions" + (config.Region ?? string.Empty)));
            _syncStorage = Utility.GetStorageSource(_syncRequest.SyncConfiguration, _syncRequest, "Subscriptions");
            _subscriptionProvision = Utility.GetSubscriptionProvisioningSource(_syncRequest.SyncConfiguration, _syncRequest);
        }

        public void Run()
        {
            // Processes messages one at a time on the calling thread and returns only when
            // GetMessage yields null, i.e. the queue has nothing visible left.
            ConsoleLogger.ShowInfo("SubscriptionProvision.Run()");
            while (true)
            {
                // A received message is not removed here; it is deleted below only after its
                // handler succeeds.
                var message = _siteRequests.GetMessage();
                if (message == null)
                {
                    break;
                }

                var messageType = message.GetType();
                // The source can hand back either an Azure QueueMessage or the payload itself. The
                // runtime type name is compared in lower case, so a QueueMessage contributes its
                // MessageText and any other object is passed on unchanged to the deserializer.
                var queueMessage = messageType.Name.ToLower() == "queuemessage" ? ((Azure.Storage.Queues.Models.QueueMessage)message).MessageText : message;
                var request = Serializer.JsonDeserialize<SubscriptionRequest>(queueMessage);
                var success = false;

                // A status with no case here leaves success false, so such a message is never
                // deleted by this loop. A handler that enqueues a follow-up message and returns
                // true causes the original to be deleted, leaving only the new status in the
                // queue.
                switch (request.RequestStatus)
                {
                    case 0:
                        success = ProvisionSite(request);
                        break;

                    // 25 is the normal step after provisioning and after a completed reset; 140
                    // comes from outside this class and ends the workflow inside
                    // GenerateTenantConfiguration.
                    case 25:
                    case 140:
                        success = GenerateTenantConfiguration(request);
                        break;

                    case 50:
                        success = CheckUserGroupSyncProcess(request);
                        break;

                    case 75:
                        success = AddSearchIndex(request);
                        break;

                    case 90:
                        success = ProcessPersonaFields(request);
                        break;

                    case 101:
                        success = RemoveTenantConfiguration(request);
                        break;

                    case 110:
                        success = ResetTenant(request);
                        break;

                    case 115:
                        success = ResetTenantCheckStatus(request);
                        break;

                    case 120:
                        success = AddUpdateAppInsight(request);
                        break;
                }

                // On false the message stays in the queue and becomes receivable again after the
                // visibility timeout, which is how the polling stages (50, 75, 90, 115) wait for
                // background work to finish.
                if (success)
                {
                    // Delete message from the queue
                    _siteRequests.DeleteMessage(message);
                }
            }
        }

        /// <summary>
        /// Stage 0. Validates the domain and environment rows, reads storage settings from Key
        /// Vault, provisions DNS, web apps, optional Front Door and App Insights for every domain
        /// row of the request's environment, upserts the connection into connections.json, records
        /// App Insights keys in the tenant auth file, then queues stage 25 or finishes at 100 and
        /// emails the requester.
        /// </summary>
        private bool ProvisionSite(SubscriptionRequest subscriptionRequest)
        {
            ConsoleLogger.ShowInfo("Provisioning for " + subscriptionRequest.SiteName);
            try
            {
                // Get Domain Configuration
                var domainConfigurations = _syncStorage.GetMatchedObjects($@"Type eq 'DC' and PartitionKey eq '{EscapeFilterValue(subscriptionRequest.DnsName)}'").Result;

                // Get Environment Configuration
                var envConfigurations = _syncStorage.GetMatchedObjects($@"Type eq 'EC' and PartitionKey eq '{EscapeFilterValue(subscriptionRequest.DnsName)}' and RowKey eq '{EscapeFilterValue(subscriptionRequest.DnsName)}-{EscapeFilterValue(subscriptionRequest.Environment)}'").Result;

                // Either row missing aborts the whole stage; the catch below emails the failure
                // and returns false, so the message is retried.
                if (domainConfigurations == null || domainConfigurations.Count == 0)
                {
                    throw new Exception($@"Domain Configuration {subscriptionRequest.DnsName} - {subscriptionRequest.Environment} does not exists or deleted.");
                }

                if (envConfigurations == null || envConfigurations.Count == 0)
                {
                    throw new Exception($@"Environment Configuration {subscriptionRequest.DnsName} - {subscriptionRequest.Environment} does not exists or deleted.");
                }

                string keyVault = envConfigurations[0]["KeyVault"].ToString();
                var containerName = envConfigurations[0]["ContainerName"].ToString();
                var configurePeopleSync = false;
                // TryParse leaves the flag false when the column is missing or not "true"/"false",
                // so People Sync setup is skipped unless the environment row opts in.
                bool.TryParse(envConfigurations[0]["ConfigurePeopleSync"]?.ToString(), out configurePeopleSync);
                var remoteStorageConnection = GetPropertyFromKeyVault(keyVault, "RemoteStorageConnection");
                string tenantsDirectoryName = GetPropertyFromKeyVault(keyVault, "TenantsDirectoryName");

                if (!string.IsNullOrEmpty(tenantsDirectoryName))
                {
                    // Normalizes the prefix to exactly one trailing slash: "tenants", "tenants/"
                    // and "tenants//" all become "tenants/". An empty value stays empty, so tenant
                    // files then sit at the container root.
                    tenantsDirectoryName = tenantsDirectoryName.TrimEnd('/') + "/";
                }

                // Only the connection string is mandatory; an empty TenantsDirectoryName is
                // accepted.
                if (string.IsNullOrEmpty(remoteStorageConnection))
                {
                    throw new Exception($@"Key Vault Setup is not completed or Access denied for {subscriptionRequest.DnsName} - {subscriptionRequest.Environment}.");
                }

                // Get Tenant Id
                var connection = _subscriptionProvision.GetConnectionPropsAsync(subscriptionRequest, tenantsDirectoryName).Result;

                // Configure DNS, WebApps and AppInsights
                var result = new Dictionary<string, string>();
                // Only rows whose Environment matches the request are provisioned; rows for other
                // environments under the same DNS name are skipped. Each awaited call finishes
                // before the next starts, so DNS exists before the web apps are configured.
                foreach (var domain in domainConfigurations)
                {

                    if (domain["Environment"].ToString() == subscriptionRequest.Environment)
                    {

                        _subscriptionProvision.AddDnsRecordSetAsync(subscriptionRequest, domain).Wait();
                        _subscriptionProvision.ConfigureWebAppsAsync(subscriptionRequest, domain).Wait();

                        if (domain.ContainsKey("FrontDoorName") && !string.IsNullOrEmpty(domain["FrontDoorName"].ToString()))
                        {
                            // FrontDoor Configuration comes here
                            _subscriptionProvision.ConfigureFrontDoorAsync(subscriptionRequest, domain).Wait();
                        }

                        // Configure AppInsights
                        if (result.Count == 0 && domain.ContainsKey("Location") && !string.IsNullOrEmpty(domain["Location"].ToString()) && domain.ContainsKey("AppInsightResourceGroup") && !string.IsNullOrEmpty(domain["AppInsightResourceGroup"].ToString()))
                        {
                            result = _subscriptionProvision.ConfigureAppInsightAsync(connection, subscriptionRequest, domain).Result;
                        }
                    }
                }

                // The clone is redirected at the tenant's remote storage and container from Key
                // Vault and the 'EC' row, leaving the shared _syncRequest untouched.
                var cloneSyncRequest = _syncRequest.Clone();
                cloneSyncRequest.StorageConfiguration.AzureStorageConnectionString = remoteStorageConnection;
                cloneSyncRequest.StorageConfiguration.RootBlobContainer = containerName;
                var storageSource = Utility.GetPersonaSource(cloneSyncRequest.SyncConfiguration, cloneSyncRequest.StorageConfiguration);
                var connectionProps = Serializer.JsonDeserialize<List<ConnectionProps>>(storageSource.ReadText(connection.TenantId, "connections.json").Result) ?? new List<ConnectionProps>();
                // Upsert by domain, compared in lower case: an entry for "Site.Example" is
                // replaced by one for "site.example", so the list keeps one entry per domain.
                var existingConnection = connectionProps.Find(p => p.Domain.ToLower() == connection.Domain.ToLower());
                if (existingConnection != null)
                {
                    connectionProps.Remove(existingConnection);
                }

                connectionProps.Add(connection);
                storageSource.WriteText(connection.TenantId, "connections.json", JsonConvert.SerializeObject(connectionProps, Formatting.Indented)).Wait();

                if (result.Count > 0)
                {
                    // An existing auth file keeps its BackgroundProcessorKey; only when the file
                    // yields null is a new object created with a fresh GUID key. The App Insights
                    // fields are then overwritten either way.
                    var tenantAuthConfig = JsonConvert.DeserializeObject<TenantAuthConfig>(storageSource.ReadText(connection.TenantId, connection.TenantFileName + ".json").Result) ?? new TenantAuthConfig() { BackgroundProcessorKey = Guid.NewGuid().ToString() };

                    tenantAuthConfig.TenantId = connection.TenantId;
                    tenantAuthConfig.SharePointUri = connection.SharepointURI;
                    tenantAuthConfig.AppInsightName = result["AppInsightName"];
                    tenantAuthConfig.TrackingAppId = result["AppId"];
                    tenantAuthConfig.TrackingInstrumentationKey = result["InstrumentationKey"];
                    storageSource.WriteText(connection.TenantId, connection.TenantFileName + ".json", JsonConvert.SerializeObject(tenantAuthConfig, Formatting.Indented)).Wait();
                    
                }

                // Requeue for Generate TenantConfiguration
                if (configurePeopleSync && subscriptionRequest.ConfigurePeopleSync != "false")
                {
                    subscriptionRequest.RequestStatus = 25;
                    _siteRequests.AddMessage(JsonConvert.SerializeObject(subscriptionRequest));
                }
                else
                {
                    subscriptionRequest.RequestStatus = 100;
                }

                // The status is saved after any requeue, so storage and the queued message both
                // carry the new status when this returns.
                SaveRequestStatus(subscriptionRequest);

                // This overwrites NotifyTo on the shared configuration. Later sends go to this
                // address until it is set again.
                _configuration.EmailSettings.NotifyTo = subscriptionRequest.Email;
                // The token is URI-escaped because it is placed in the query string of the setup
                // link.
                EmailManager.Send(_configuration, "New Site Request Completed - " + connection.Domain, "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>Your site request has been completed successfully! Please visit your site " +
                  $"https://{connection.Domain}/Tenant/Config?token={Uri.EscapeDataString(CommonUtility.GenerateToken(connection.Domain, 1440))} " +
                  "to complete the application setup.<br /><i>(Please note, this configuration setup link will expire in 24 hrs)</i><br /><br />P.S: You need to add Azure Active Directory application and set redirect URI to https://" + connection.Domain + "/oauth2/acs <br /><br /></div>");

                return true;
            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                // Runs on every failed attempt; since the message is retained, each retry that
                // fails again sends another failure email.
                _configuration.EmailSettings.NotifyTo = subscriptionRequest.Email;
                EmailManager.Send(_configuration, "New Site Request Failed - " + subscriptionRequest.SiteName, $@"Your Request to create new site for '{subscriptionRequest.SiteName}' is failed. {" <br />Error Details: " + err + ". <br />Contact your Administrator."}");
                return false;
            }
        }

        /// <summary>
        /// Stages 25 and 140 (and a call from ResetTenant). Adds the request's environment to the
        /// mapped config file when absent, regenerates tenant configurations, and proceeds only
        /// once a tenant with this TenantId and an ApplicationId lists this site's persona field
        /// file, or unconditionally for 140. Stage 25 then moves to 50; 140 finishes at 100 with an
        /// email.
        /// </summary>
        private bool GenerateTenantConfiguration(SubscriptionRequest request)
        {
            ConsoleLogger.ShowInfo($"Generating Tenant Configuration for {request.SiteName} ({request.RowKey})");

            // Check if People Sync is needed
            if(request.ConfigurePeopleSync == "false")
            {
                ConsoleLogger.ShowWarning("PeopleSync Configuration Not enabled for this request.");
                // Returning true deletes the message without changing RequestStatus, so a request
                // opted out of People Sync stops here.
                return true;
            }

            try
            {
                // configPath receives the resolved file path for the write-backs below. A null
                // config from GetConfig surfaces as an exception in the catch below, which logs
                // and returns false so the message is retried.
                var config = GetConfig(request, out string configPath);
                config.Environments ??= new List<EnvironmentConfiguration>();
                // Only the first time this environment is seen in the file is it built from the
                // 'EC' row; an existing entry is reused unchanged.
                if (config.Environments.All(e => e.Name != request.Environment))
                {
                    var envConfiguration = _syncStorage.GetMatchedObjects($@"Type eq 'EC' and PartitionKey eq '{EscapeFilterValue(request.DnsName)}' and RowKey eq '{EscapeFilterValue(request.DnsName)}-{EscapeFilterValue(request.Environment)}'").Result;
                    var environmentConfiguration = new EnvironmentConfiguration
                    {
                        Name = request.Environment,
                        StorageConfiguration = new StorageConfiguration
                        {
                            AzureStorageConnectionString = envConfiguration[0]["KeyVault"].ToString(),
                            PeopleDataEntityPrefix = envConfiguration[0]["PeopleDataEntityPrefix"].ToString(),
                            SearchIndexPrefix = envConfiguration[0]["SearchIndexPrefix"].ToString(),
                            RootBlobContainer = envConfiguration[0]["ContainerName"].ToString(),
                            UsingSaaS = true,
                            StoreInSingleContainer = true
                        }
                    };

                    // Get Key Vault and update configuration
                    ProvisionSchema.UpdateEnvironmentConfig(environmentConfiguration, configPath);
                    config.Environments.Add(environmentConfiguration);
                }

                var environment = config.Environments.FirstOrDefault(e => e.Name == request.Environment);
                var tenantConfigurations = ProvisionSchema.GetTenantConfigurations(environment, config, request);

                // Readiness test: count tenants matching TenantId with a non-empty ApplicationId
                // whose PersonaFieldFiles contains this site's path, e.g.
                // "tenants/site1-t1-personaqueryfields.json". Unlike the later stages,
                // GetTenantConfigurations receives the request here. Status 140 bypasses the test.
                if (tenantConfigurations.Where(t => t.TenantId == request.TenantId && !string.IsNullOrEmpty(t.ApplicationId)).Select(t => t.PersonaFieldFiles).Count(p => p.Contains(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName))) > 0 || request.RequestStatus == 140)
                {
                    // The file is written for every status that reaches here; for a call from
                    // ResetTenant (status 110) neither branch below runs, so no status change or
                    // requeue happens in this method.
                    ProvisionSchema.UpdateTenantConfig(environment.Name, tenantConfigurations, configPath);
                    if (request.RequestStatus == 25)
                    {
                        request.RequestStatus = 50;
                        SaveRequestStatus(request);
                        _siteRequests.AddMessage(JsonConvert.SerializeObject(request));
                    }
                    else if (request.RequestStatus == 140)
                    {
                        request.RequestStatus = 100; 
                        SaveRequestStatus(request);
                        _configuration.EmailSettings.NotifyTo = request.Email;
                        EmailManager.Send(_configuration, "Add Custom Domain Request is Completed.", "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>" +
                                     " Please review and update tenant configuration for custom domain to complete the application setup." +
                                     "<br /><br /><br /></div>");
                    }

                    ConsoleLogger.ShowSuccess("Generating Tenant Configuration for " + request.SiteName + " is successfully completed.");
                    return true;
                }

                ConsoleLogger.ShowWarning("Tenant Configuration for " + request.SiteName + " is not generated due to pending setup, it will automatically try after some time.");
                // False keeps the message, so the readiness test is repeated after the visibility
                // timeout until the tenant configuration appears.
                return false;
            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                return false;
            }
        }

        /// <summary>
        /// Picks the config mapping in order of preference: an exact DnsName and Environment match,
        /// then a DnsName match whose Environment is empty, then the first mapping regardless of
        /// DNS. Returns null only when no mappings are configured at all.
        /// </summary>
        private ConfigMapping GetConfigurationPath(string dnsName, string environment)
        {
            if(_configuration.ConfigMapping == null || _configuration.ConfigMapping.Count == 0)
            {
                return null;
            }

            return _configuration.ConfigMapping.Any(c => c.DnsName == dnsName && c.Environment == environment) ? _configuration.ConfigMapping.FirstOrDefault(c => c.DnsName == dnsName && c.Environment == environment) :
                _configuration.ConfigMapping.Any(c => c.DnsName == dnsName && string.IsNullOrEmpty(c.Environment)) ? _configuration.ConfigMapping.FirstOrDefault(c => c.DnsName == dnsName && string.IsNullOrEmpty(c.Environment)) :
                _configuration.ConfigMapping.FirstOrDefault();
        }

        /// <summary>
        /// Reads one property from a Key Vault secret stored as a JSON object. A secret whose
        /// trimmed text is not wrapped in braces, a parse failure (logged) or a missing property
        /// all yield an empty string, which callers treat as not configured.
        /// </summary>
        private string GetPropertyFromKeyVault(string keyVault, string property)
        {
            string value = string.Empty;
            string keyvaultContent = KeyVault.GetSecret(keyVault);
            if (keyvaultContent.Trim().StartsWith("{") && keyvaultContent.Trim().EndsWith("}"))
            {
                //we have a content which is an object, so get the token stored
                try
                {
                    JToken keyVaultSecretToken = JToken.Parse(keyvaultContent);
                    value = GetValueFromJToken(keyVaultSecretToken, property, string.Empty);
                }
                catch(Exception ex) {
                    ConsoleLogger.ShowError($"Exception:Type-{ex.GetType()} - {ex}");
                }
            }

            return value;
        }

        private string GetValueFromJToken(JToken token, string key, string defaultValue)
        {
            // An indexer on a JObject gives null for an absent key; a key present with a JSON null
            // value gives a token whose text is empty, so both end up as an empty or default
            // string.
            return token[key] != null ? token[key].ToString() : defaultValue;
        }

        private static string EscapeFilterValue(string value)
        {
            // Doubles single quotes so the value is a valid quoted filter literal, e.g. "o'neil"
            // becomes "o''neil". A null input returns null, which interpolates as an empty string.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Writes only the two key columns (named by the storage configuration) and RequestStatus
        /// for this request under the request's TenantId. The dictionary ignores key case, so a
        /// configured key column named "requeststatus" in any case would collide with the status
        /// entry.
        /// </summary>
        private void SaveRequestStatus(SubscriptionRequest request)
        {
            var data = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
            {
                {_syncRequest.StorageConfiguration.Fields.PartitionKey, request.PartitionKey},
                {_syncRequest.StorageConfiguration.Fields.RowKey, request.RowKey},
                {"RequestStatus", request.RequestStatus }
            };
            _syncStorage.MergeData(request.TenantId, data, _syncRequest);
        }

        /// <summary>
        /// Stage 50. Polls sync bookmarks until both group sync and user fetch-and-process have
        /// finished, then queues stage 75. Intermediate progress (60 or 70) is saved to storage,
        /// but the retained queue message still carries 50, so each retry comes back here.
        /// </summary>
        private bool CheckUserGroupSyncProcess(SubscriptionRequest request)
        {
            ConsoleLogger.ShowInfo($"Check User Group Sync Status {request.SiteName} ({request.RowKey})");
            try
            {
                var config = GetConfig(request, out _);
                if (config?.Environments == null)
                {
                    ConsoleLogger.ShowWarning("Error on the Configuration for " + request.SiteName + ". Please verify with administrator.");
                    return false;
                }
                // Config and environment lookup repeat in stages 75, 90, 110 and 115; none of them
                // passes the request to GetTenantConfigurations.
                config = Utility.ValidateConfiguration(config);
                var environment = config.Environments.FirstOrDefault(e => e.Name == request.Environment);
                var tenantConfigurations = ProvisionSchema.GetTenantConfigurations(environment, config);
                if (tenantConfigurations.Where(t => t.TenantId == request.TenantId && !string.IsNullOrEmpty(t.ApplicationId)).Select(t => t.PersonaFieldFiles).Count(p => p.Contains(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName))) > 0)
                {
                    // This local shadows the field: it is a tenant-specific sync request built
                    // from the mapped config file, used only for the bookmark reads below.
                    var _syncRequest = Utility.GetSyncRequest(config, request.Environment, request.TenantId, false);
                    var bookmarkAdmin = new BookmarkAdmin(_syncRequest);
                    //check for sync status
                    var isUserSyncComplete = !string.IsNullOrEmpty(bookmarkAdmin.GetBookmark(_syncRequest.TenantConfiguration.TenantId, _syncRequest.TenantConfiguration.ApplicationId, "user")) || !_syncRequest.TenantConfiguration.FetchOptions.SyncUsers;
                    // Precedence makes this (user bookmark && queueprocess bookmark) ||
                    // !SyncUsers, so with SyncUsers on both bookmarks must be non-empty.
                    var isFetchAndProcessComplete = !string.IsNullOrEmpty(bookmarkAdmin.GetBookmark(_syncRequest.TenantConfiguration.TenantId, _syncRequest.TenantConfiguration.ApplicationId, "user")) 
                        && !string.IsNullOrEmpty(bookmarkAdmin.GetBookmark(_syncRequest.TenantConfiguration.TenantId, _syncRequest.TenantConfiguration.ApplicationId, "queueprocess")) || !_syncRequest.TenantConfiguration.FetchOptions.SyncUsers;
                    var isGroupSyncComplete = !string.IsNullOrEmpty(bookmarkAdmin.GetBookmark(_syncRequest.TenantConfiguration.TenantId, _syncRequest.TenantConfiguration.ApplicationId, "group")) || !_syncRequest.TenantConfiguration.FetchOptions.SyncGroups;

                    // Later assignments override earlier ones. Example: group done and user
                    // bookmark set but queueprocess empty gives 60 then 70; with queueprocess also
                    // set it ends at 75. If nothing is done the status stays 50 and is still
                    // saved.
                    if (isGroupSyncComplete) {
                        request.RequestStatus = 60;
                    }
                    if (isUserSyncComplete)
                    {
                        request.RequestStatus = 70;
                    }

                    if (isGroupSyncComplete && isFetchAndProcessComplete)
                    {
                        request.RequestStatus = 75;
                    }

                    SaveRequestStatus(request);
                    // Only 75 is requeued and acknowledged; any other value returns false so the
                    // poll repeats.
                    if (request.RequestStatus == 75)
                    {
                        _siteRequests.AddMessage(JsonConvert.SerializeObject(request));
                        ConsoleLogger.ShowSuccess("User / Group Sync Process check for " + request.SiteName + " is successfully completed.");
                        return true;
                    } else
                    {
                        ConsoleLogger.ShowInfo($"User Sync Status ({isFetchAndProcessComplete}) or Group Sync Status ({isGroupSyncComplete}) is pending.");
                    }
                }
                else
                {
                    ConsoleLogger.ShowWarning("Tenant Configuration for " + request.SiteName + " is not generated. Please verify with administrator.");
                }
                return false;
            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                return false;
            }
        }

        /// <summary>
        /// Stage 75. Advances to 90 once the users, groups, usergroups and persona search indexes
        /// all exist; otherwise it requests their creation and returns false, so the next retry
        /// re-checks existence.
        /// </summary>
        private bool AddSearchIndex(SubscriptionRequest request)
        {
            ConsoleLogger.ShowInfo($"Add or Check Search Index {request.SiteName} ({request.RowKey})");
            try
            {
                var config = GetConfig(request, out _);
                if (config?.Environments == null)
                {
                    ConsoleLogger.ShowWarning("Error on the Configuration for " + request.SiteName + ". Please verify with administrator.");
                    return false;
                }
                config = Utility.ValidateConfiguration(config);
                var environment = config.Environments.FirstOrDefault(e => e.Name == request.Environment);
                var tenantConfigurations = ProvisionSchema.GetTenantConfigurations(environment, config);
                if (tenantConfigurations.Where(t => t.TenantId == request.TenantId && !string.IsNullOrEmpty(t.ApplicationId)).Select(t => t.PersonaFieldFiles).Count(p => p.Contains(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName))) > 0)
                {
                    var _syncRequest = Utility.GetSyncRequest(config, request.Environment, request.TenantId, false);
                    //check for index exists
                    if (IsIndexExists(_syncRequest))
                    {
                        request.RequestStatus = 90;
                        SaveRequestStatus(request);
                        _siteRequests.AddMessage(JsonConvert.SerializeObject(request));
                        ConsoleLogger.ShowSuccess("Search Index Creation / Process check for " + request.SiteName + " is successfully completed.");
                        return true;
                    }

                    ConsoleLogger.ShowInfo("Search Index Initiated and creation in-progress.");
                    var searchAdmin = new SearchAdmin(_syncRequest, request.Environment);
                    // Runs on every attempt that finds any index missing, so creation is requested
                    // again on each retry until all four exist.
                    searchAdmin.CreateIndex("users,groups,usergroups,persona", request.TenantId);
                }
                else
                {
                    ConsoleLogger.ShowWarning("Tenant Configuration for " + request.SiteName + " is not generated. Please verify with administrator.");
                }

                return false;
            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                return false;
            }
        }

        /// <summary>
        /// True only when every one of the four configured indexes exists; all four helpers are
        /// constructed before the result is combined.
        /// </summary>
        private static bool IsIndexExists(SyncRequest syncRequest)
        {
            var usersIndexHelper = new IndexHelper(syncRequest, syncRequest.StorageConfiguration.SearchIndex.Users);
            var groupsIndexHelper = new IndexHelper(syncRequest, syncRequest.StorageConfiguration.SearchIndex.Groups);
            var userGroupsIndexHelper = new IndexHelper(syncRequest, syncRequest.StorageConfiguration.SearchIndex.UserGroups);
            var personaIndexHelper = new IndexHelper(syncRequest, syncRequest.StorageConfiguration.SearchIndex.Persona);
            return usersIndexHelper.Exists && groupsIndexHelper.Exists && userGroupsIndexHelper.Exists && personaIndexHelper.Exists;
        }

        /// <summary>
        /// Stage 90. Finishes the request at 100 once the persona query field file exists for this
        /// site; otherwise exports the fields and returns false, so completion is recorded on a
        /// later pass even when the export succeeds.
        /// </summary>
        private bool ProcessPersonaFields(SubscriptionRequest request)
        {
            ConsoleLogger.ShowInfo($"Generate Persona Query fields for {request.SiteName} ({request.RowKey})");
            try
            {
                var config = GetConfig(request, out _);
                if (config?.Environments == null)
                {
                    ConsoleLogger.ShowWarning("Error on the Configuration for " + request.SiteName + ". Please verify with administrator.");
                    return false;
                }
                config = Utility.ValidateConfiguration(config);
                var environment = config.Environments.FirstOrDefault(e => e.Name == request.Environment);
                var tenantConfigurations = ProvisionSchema.GetTenantConfigurations(environment, config);
                if (tenantConfigurations.Where(t => t.TenantId == request.TenantId && !string.IsNullOrEmpty(t.ApplicationId)).Select(t => t.PersonaFieldFiles).Count(p => p.Contains(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName))) > 0)
                {
                    var persona = new PersonaAdmin(Utility.GetSyncRequest(config, request.Environment, request.TenantId, false), request.Environment, request.TenantId);
                    //check for schema exists

                    if (persona.IsPersonaFieldFileExists(request.TenantId, GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName)))
                    {
                        // Final status of the main chain; nothing is queued afterwards, and Run
                        // deletes the message.
                        request.RequestStatus = 100;
                        SaveRequestStatus(request);
                        ConsoleLogger.ShowSuccess("Persona Schema file Creation / Process check for " + request.SiteName + " is successfully completed.");
                        return true;
                    }
                    ConsoleLogger.ShowInfo("Persona Schema Creation Initiated and is in-progress.");
                    persona.ExportFields().Wait();
                }
                else
                {
                    ConsoleLogger.ShowWarning("Tenant Configuration for " + request.SiteName + " is not generated. Please verify with administrator.");
                }

                return false;
            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                return false;
            }
        }

        /// <summary>
        /// Stage 101. The order is: remove the web apps and DNS, drop the site from
        /// connections.json, then strip the site's URL and persona field file from every matching
        /// tenant configuration. A tenant left with no Zenlatro URLs is marked Deleted instead of
        /// being removed. If the tenant check fails, earlier steps have already run, and the retry
        /// runs them again.
        /// </summary>
        private bool RemoveTenantConfiguration(SubscriptionRequest request)
        {
            ConsoleLogger.ShowInfo($"Remove Tenant Configuration for {request.SiteName} ({request.RowKey})");
            try
            {
                // Get Domain Configuration
                var domainConfigurations = _syncStorage.GetMatchedObjects($@"Type eq 'DC' and PartitionKey eq '{EscapeFilterValue(request.DnsName)}'").Result;

                // Get Environment Configuration
                var envConfigurations = _syncStorage.GetMatchedObjects($@"Type eq 'EC' and PartitionKey eq '{EscapeFilterValue(request.DnsName)}' and RowKey eq '{EscapeFilterValue(request.DnsName)}-{EscapeFilterValue(request.Environment)}'").Result;

                if (domainConfigurations == null || domainConfigurations.Count == 0)
                {
                    throw new Exception($@"Domain Configuration {request.DnsName} - {request.Environment} does not exists or deleted.");
                }

                if (envConfigurations == null || envConfigurations.Count == 0)
                {
                    throw new Exception($@"Environment Configuration {request.DnsName} - {request.Environment} does not exists or deleted.");
                }

                string keyVault = envConfigurations[0]["KeyVault"].ToString();
                var containerName = envConfigurations[0]["ContainerName"].ToString();
                var remoteStorageConnection = GetPropertyFromKeyVault(keyVault, "RemoteStorageConnection");
                string tenantsDirectoryName = GetPropertyFromKeyVault(keyVault, "TenantsDirectoryName");

                if (!string.IsNullOrEmpty(tenantsDirectoryName))
                {
                    tenantsDirectoryName = tenantsDirectoryName.TrimEnd('/') + "/";
                }

                if (string.IsNullOrEmpty(remoteStorageConnection))
                {
                    throw new Exception($@"Key Vault Setup is not completed or Access denied for {request.DnsName} - {request.Environment}.");
                }

                // Remove WebApps and DNS
                foreach (var domain in domainConfigurations)
                {

                    if (domain["Environment"].ToString() == request.Environment)
                    {

                        _subscriptionProvision.RemoveWebAppsAsync(request, domain).Wait();
                        _subscriptionProvision.DeleteDnsRecordSetAsync(request, domain).Wait();
                    }
                }

                ConsoleLogger.ShowSuccess($"Tenant Removed from DNS and WebApp for {request.SiteName} ({request.RowKey})");

                // As in ProvisionSite, the clone is redirected at the tenant's remote storage so
                // the shared _syncRequest keeps its settings.
                var cloneSyncRequest = _syncRequest.Clone();
                cloneSyncRequest.StorageConfiguration.AzureStorageConnectionString = remoteStorageConnection;
                cloneSyncRequest.StorageConfiguration.RootBlobContainer = containerName;
                var storageSource = Utility.GetPersonaSource(cloneSyncRequest.SyncConfiguration, cloneSyncRequest.StorageConfiguration);
                // Here connections.json is read and written under request.TenantId, whereas
                // ProvisionSite uses the TenantId returned by GetConnectionPropsAsync.
                var connectionProps = Serializer.JsonDeserialize<List<ConnectionProps>>(storageSource.ReadText(request.TenantId, "connections.json").Result) ?? new List<ConnectionProps>();

                // Get Tenant Id
                var connection = _subscriptionProvision.GetConnectionPropsAsync(request, tenantsDirectoryName).Result;
                var existingConnection = connectionProps.Find(p => p.Domain.ToLower() == connection.Domain.ToLower());
                if (existingConnection != null)
                {
                    connectionProps.Remove(existingConnection);
                }

                // The list is written back even when no entry matched, so a missing file is
                // created as an empty list.
                storageSource.WriteText(request.TenantId, "connections.json", JsonConvert.SerializeObject(connectionProps, Formatting.Indented)).Wait();
                ConsoleLogger.ShowSuccess($"Tenant Removed from connections.json for {request.SiteName} ({request.RowKey})");
                // Remove from TenantConfigurations

                var config = GetConfig(request, out string configPath);
                config.Environments ??= new List<EnvironmentConfiguration>();
                var environment = config.Environments.FirstOrDefault(e => e.Name == request.Environment);
                var tenantConfigurations = ProvisionSchema.GetTenantConfigurations(environment, config, request);
                // Same readiness test as stage 25; without a matching tenant the removal of the
                // configuration waits and the DNS, web app and connections.json steps above run
                // again on retry.
                if (tenantConfigurations.Where(t => t.TenantId == request.TenantId && !string.IsNullOrEmpty(t.ApplicationId)).Select(t => t.PersonaFieldFiles).Count(p => p.Contains(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName))) > 0)
                {
                    for (int i = 0; i < tenantConfigurations.Count; i++)
                    {
                        var tenant = tenantConfigurations[i];
                        if (tenant.TenantId == request.TenantId && !string.IsNullOrEmpty(tenant.ApplicationId) && tenant.PersonaFieldFiles.Contains(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName)))
                        {
                            var _updatedZenlatroUrls = new List<Dictionary<string, string>>();
                            foreach (var url in tenant.ZenlatroUrls)
                            {
                                if (url["AppManagerUrl"] != ("https://" +request.SiteName))
                                {
                                    _updatedZenlatroUrls.Add(url);
                                }
                            }

                            // The site's persona field file is removed from the tenant even when
                            // other URLs remain.
                            tenantConfigurations[i].PersonaFieldFiles.Remove(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName));
                            tenantConfigurations[i].ZenlatroUrls = _updatedZenlatroUrls;

                            // Mark for Delete
                            if (_updatedZenlatroUrls.Count == 0)
                            {
                                tenantConfigurations[i].Deleted = true;
                            }
                        }
                    }

                    ProvisionSchema.UpdateTenantConfig(environment.Name, tenantConfigurations, configPath);
                    ConsoleLogger.ShowSuccess($"Tenant Removed from PeopleSync configuration for {request.SiteName} ({request.RowKey})");
                    ConsoleLogger.ShowSuccess("Removing Tenant Configuration for " + request.SiteName + " is successfully completed.");
                    return true;
                }

                ConsoleLogger.ShowWarning("Tenant Configuration for " + request.SiteName + " is not generated due to pending setup, it will automatically try after some time.");
                return false;

            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                return false;
            }
        }

        /// <summary>
        /// Resolves the mapped config file and deserializes it into a Configuration. ConfigFileName
        /// is tried as given first, then under ConfigPath joined with a backslash. Returns null
        /// with path left empty when no mapping exists or neither location has the file.
        /// </summary>
        private Configuration GetConfig(SubscriptionRequest request, out string path)
        {
            path = string.Empty;
            var configMapping = GetConfigurationPath(request.DnsName, request.Environment);
            if (configMapping == null)
            {
                ConsoleLogger.ShowError("Config file mentioned in Config Mapping to update Tenant Configuration for " + request.SiteName + " is not available.");
                return null;
            }
            else
            {
                var configFile = configMapping.ConfigFileName;
                if (!File.Exists(configFile))
                {
                    configFile = _configuration.ConfigPath + "\\" + configMapping.ConfigFileName;
                    if (!File.Exists(configFile))
                    {
                        ConsoleLogger.ShowError("Config file to update Tenant Configuration for " + request.SiteName + " is not available.");
                        return null;
                    }
                }
                path = configFile;
                return JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(configFile));
            }
        }

        /// <summary>
        /// Stage 110. When no reset is marked in progress, it runs the bulk reset, regenerates the
        /// tenant configuration, sets the "resettenant" bookmark and queues stage 115. If the
        /// bookmark is already set it only logs and returns false.
        /// </summary>
        private bool ResetTenant(SubscriptionRequest request)
        {
            ConsoleLogger.ShowInfo($"Invoking Reset Tenant Request for {request.SiteName} ({request.RowKey})");
            try
            {
                var config = GetConfig(request, out _);
                config = Utility.ValidateConfiguration(config);
                var environment = config.Environments.FirstOrDefault(e => e.Name == request.Environment);
                var tenantConfigurations = ProvisionSchema.GetTenantConfigurations(environment, config);
                if (tenantConfigurations.Where(t => t.TenantId == request.TenantId && !string.IsNullOrEmpty(t.ApplicationId)).Select(t => t.PersonaFieldFiles).Count(p => p.Contains(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName))) > 0)
                {
                    var _syncRequest = Utility.GetSyncRequest(config, request.Environment, request.TenantId, false);
                    var bookmarkAdmin = new BookmarkAdmin(_syncRequest);
                    //check for reset tenant marking
                    var isResetEnabled = !string.IsNullOrEmpty(bookmarkAdmin.GetBookmark(_syncRequest.TenantConfiguration.TenantId, _syncRequest.TenantConfiguration.ApplicationId, "resettenant"));
                    if (!isResetEnabled)
                    {
                        // Order matters: the reset and the regeneration run before the bookmark is
                        // set, so an exception in either leaves no bookmark and the 110 message is
                        // retried from the start.
                        ProvisionSchema.ProcessTenantRequest(config, request.TenantId, request.Environment, TenantBulkProcess.ResetTenant, false);
                        // Called with status 110, so GenerateTenantConfiguration only rewrites the
                        // tenant configuration without changing the status or queueing; its return
                        // value is not checked.
                        GenerateTenantConfiguration(request);
                        bookmarkAdmin.SetBookmark(_syncRequest.TenantConfiguration.TenantId, _syncRequest.TenantConfiguration.ApplicationId, "resettenant", "reset tenant is in-progress");
                        //check for status
                        request.RequestStatus = 115;
                        SaveRequestStatus(request);
                        _siteRequests.AddMessage(JsonConvert.SerializeObject(request));
                        ConsoleLogger.ShowSuccess("Reset Tenant process for " + request.SiteName + " is successfully kick started.");
                        return true;
                    } else {
                        ConsoleLogger.ShowInfo("Reset Tenant process already in-progress.");
                    }
                }
                else
                {
                    ConsoleLogger.ShowWarning("Tenant Configuration for " + request.SiteName + " is not generated. Please verify with administrator.");
                }

                return false;
            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                return false;
            }
        }

        /// <summary>
        /// Stage 115. Polls the "resettenant" bookmark; once it reads empty the request goes back
        /// to 25, which regenerates the tenant configuration and repeats stages 50 to 100. While it
        /// is set, false keeps the message for another check.
        /// </summary>
        private bool ResetTenantCheckStatus(SubscriptionRequest request)
        {
            ConsoleLogger.ShowInfo($"Checking Reset Tenant Request Status for {request.SiteName} ({request.RowKey})");
            try
            {
                var config = GetConfig(request, out _);
                config = Utility.ValidateConfiguration(config);
                var environment = config.Environments.FirstOrDefault(e => e.Name == request.Environment);
                var tenantConfigurations = ProvisionSchema.GetTenantConfigurations(environment, config);
                if (tenantConfigurations.Where(t => t.TenantId == request.TenantId && !string.IsNullOrEmpty(t.ApplicationId)).Select(t => t.PersonaFieldFiles).Count(p => p.Contains(GetPersonaQueryFieldPath(request, environment.StorageConfiguration.TenantsDirectoryName))) > 0)
                {
                    var _syncRequest = Utility.GetSyncRequest(config, request.Environment, request.TenantId, false);
                    var bookmarkAdmin = new BookmarkAdmin(_syncRequest);
                    //check for reset tenant marking
                    var isResetEnabled = !string.IsNullOrEmpty(bookmarkAdmin.GetBookmark(_syncRequest.TenantConfiguration.TenantId, _syncRequest.TenantConfiguration.ApplicationId, "resettenant"));
                    if (!isResetEnabled)
                    {
                        request.RequestStatus = 25;
                        SaveRequestStatus(request);
                        _siteRequests.AddMessage(JsonConvert.SerializeObject(request));
                        ConsoleLogger.ShowSuccess("Reset Tenant process for " + request.SiteName + " is successfully completed.");
                        return true;
                    }
                    else
                    {
                        ConsoleLogger.ShowInfo("Reset Tenant process in-progress.");
                    }
                    
                }
                else
                {
                    ConsoleLogger.ShowWarning("Tenant Configuration for " + request.SiteName + " is not generated. Please verify with administrator.");
                }

                return false;
            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                return false;
            }
        }
        /// <summary>
        /// Stage 120. Repeats only the App Insights part of ProvisionSite and writes the resulting
        /// keys into the tenant auth file; DNS, web apps, connections.json, RequestStatus and
        /// emails are untouched.
        /// </summary>
        private bool AddUpdateAppInsight(SubscriptionRequest subscriptionRequest)
        {
            ConsoleLogger.ShowInfo("Provisioning AppInsight for " + subscriptionRequest.SiteName);
            try
            {
                // Get Domain Configuration
                var domainConfigurations = _syncStorage.GetMatchedObjects($@"Type eq 'DC' and PartitionKey eq '{EscapeFilterValue(subscriptionRequest.DnsName)}'").Result;

                // Get Environment Configuration
                var envConfigurations = _syncStorage.GetMatchedObjects($@"Type eq 'EC' and PartitionKey eq '{EscapeFilterValue(subscriptionRequest.DnsName)}' and RowKey eq '{EscapeFilterValue(subscriptionRequest.DnsName)}-{EscapeFilterValue(subscriptionRequest.Environment)}'").Result;

                if (domainConfigurations == null || domainConfigurations.Count == 0)
                {
                    throw new Exception($@"Domain Configuration {subscriptionRequest.DnsName} - {subscriptionRequest.Environment} does not exists or deleted.");
                }

                if (envConfigurations == null || envConfigurations.Count == 0)
                {
                    throw new Exception($@"Environment Configuration {subscriptionRequest.DnsName} - {subscriptionRequest.Environment} does not exists or deleted.");
                }

                string keyVault = envConfigurations[0]["KeyVault"].ToString();
                var containerName = envConfigurations[0]["ContainerName"].ToString();
                var remoteStorageConnection = GetPropertyFromKeyVault(keyVault, "RemoteStorageConnection");
                string tenantsDirectoryName = GetPropertyFromKeyVault(keyVault, "TenantsDirectoryName");

                if (!string.IsNullOrEmpty(tenantsDirectoryName))
                {
                    tenantsDirectoryName = tenantsDirectoryName.TrimEnd('/') + "/";
                }

                if (string.IsNullOrEmpty(remoteStorageConnection))
                {
                    throw new Exception($@"Key Vault Setup is not completed or Access denied for {subscriptionRequest.DnsName} - {subscriptionRequest.Environment}.");
                }

                // Get Tenant Id
                var connection = _subscriptionProvision.GetConnectionPropsAsync(subscriptionRequest, tenantsDirectoryName).Result;

                // As in ProvisionSite, only the first matching row with Location and
                // AppInsightResourceGroup whose call returns entries is used.
                var result = new Dictionary<string, string>();
                foreach (var domain in domainConfigurations)
                {

                    if (domain["Environment"].ToString() == subscriptionRequest.Environment)
                    {

                        // Configure AppInsights
                        if (result.Count == 0 && domain.ContainsKey("Location") && !string.IsNullOrEmpty(domain["Location"].ToString()) && domain.ContainsKey("AppInsightResourceGroup") && !string.IsNullOrEmpty(domain["AppInsightResourceGroup"].ToString()))
                        {
                            result = _subscriptionProvision.ConfigureAppInsightAsync(connection, subscriptionRequest, domain).Result;
                        }
                    }

                }

                // When no row qualifies the result stays empty, nothing is written, and the method
                // still returns true, so the message is deleted.
                if (result.Count > 0)
                {
                    var cloneSyncRequest = _syncRequest.Clone();
                    cloneSyncRequest.StorageConfiguration.AzureStorageConnectionString = remoteStorageConnection;
                    cloneSyncRequest.StorageConfiguration.RootBlobContainer = containerName;
                    var storageSource = Utility.GetPersonaSource(cloneSyncRequest.SyncConfiguration, cloneSyncRequest.StorageConfiguration);
                    var tenantAuthConfig = JsonConvert.DeserializeObject<TenantAuthConfig>(storageSource.ReadText(connection.TenantId, connection.TenantFileName + ".json").Result) ?? new TenantAuthConfig() { BackgroundProcessorKey = Guid.NewGuid().ToString() };

                    tenantAuthConfig.TenantId = connection.TenantId;
                    tenantAuthConfig.SharePointUri = connection.SharepointURI;
                    tenantAuthConfig.AppInsightName = result["AppInsightName"];
                    tenantAuthConfig.TrackingAppId = result["AppId"];
                    tenantAuthConfig.TrackingInstrumentationKey = result["InstrumentationKey"];
                    storageSource.WriteText(connection.TenantId, connection.TenantFileName + ".json", JsonConvert.SerializeObject(tenantAuthConfig, Formatting.Indented)).Wait();
                    
                }

                return true;
            }
            catch (Exception err)
            {
                ConsoleLogger.ShowError($"Exception:Type-{err.GetType()} - {err}");
                return false;
            }
        }

        /// <summary>
        /// Builds the tenant-relative persona file path; the prefix is expected to end with "/" or
        /// be empty. Example: prefix "tenants/", SiteName "site1", TenantId "t1" gives
        /// "tenants/site1-t1-personaqueryfields.json".
        /// </summary>
        private string GetPersonaQueryFieldPath(SubscriptionRequest request, string tenantsDirectoryName)
        {
            return $"{tenantsDirectoryName}{request.SiteName}-{request.TenantId}-personaqueryfields.json";
        }
    }
}
