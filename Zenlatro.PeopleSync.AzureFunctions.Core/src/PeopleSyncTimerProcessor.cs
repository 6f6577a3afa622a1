/*
 * Runs the timer-driven PeopleSync jobs for one hosting environment, with every setting read once
 * from environment variables in the static constructor. Each public job gets a cached
 * PeopleSyncConfigManager, reads tenant rows from its tenant table, then updates tenant flags and
 * either posts messages to the sync queue or mails a summary to NotifyTo. GenerateDeltaSyncs picks
 * tenants by RequestStatus and passes each to InvokeDeltaSyncs, which chooses an initial reset, a
 * stop/reset/delete request or a delta sync, and moves RequestStatus on so later runs skip the
 * tenant. The monitor, client-expiry report and forced full sync share the same config cache and
 * mail manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Environment = System.Environment;


namespace Zenlatro.PeopleSync.AzureFunctions.Core
{
    /// <summary>
    /// All state is static; the only member changed after type initialisation is the config
    /// dictionary, which is guarded by Lock.
    /// </summary>
    public static class PeopleSyncTimerProcessor
    {
        #region Constructors

        /// <summary>
        /// Runs once before first use. A non-numeric value in MaxSearchIndexCount,
        /// DeltaSyncSleepTime or MaxPeopleSyncIdealTime makes Int32.Parse throw, and the type then
        /// fails to initialise.
        /// </summary>
        static PeopleSyncTimerProcessor()
        {
            PortalConnectionString = Environment.GetEnvironmentVariable("PortalConnectionString") ?? string.Empty;
            ZenlatroConnection = Environment.GetEnvironmentVariable("ZenlatroConnection") ?? string.Empty;
            // Hosting mode comes only from whether PortalConnectionString is set; when it is empty
            // the code runs as self-hosted and reads ZenlatroConnection.
            IsCloudHosted = !string.IsNullOrEmpty(PortalConnectionString);
            MaxSearchIndexCount = Int32.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");

            Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
            // Minutes; GenerateDeltaSyncs skips a tenant whose row changed within this many
            // minutes (default 30).
            DeltaSyncSleepTime = Int32.Parse(Environment.GetEnvironmentVariable("DeltaSyncSleepTime") ?? "30");
            // Hours (default 6); used both to spot stalled user syncs and to restart idle
            // self-hosted tenants.
            MaxPeopleSyncIdealTime = Int32.Parse(Environment.GetEnvironmentVariable("MaxPeopleSyncIdealTime") ?? "6");
            EnvironmentName = Environment.GetEnvironmentVariable("EnvironmentName") ?? string.Empty;
            DnsName = Environment.GetEnvironmentVariable("DNSName") ?? "local";

            NotifyTo = Environment.GetEnvironmentVariable("NotifyTo") ?? string.Empty;
            EmailSetting = JsonConvert.DeserializeObject<EmailSettings>(Environment.GetEnvironmentVariable("EmailSettings"));

            // Only SyncQueueName from this object is used in this class.
            _queues = new QueueNames(Region, null, null);
            _mail = new EmailManager(EmailSetting);
        }

        #endregion

        #region Private methods - PeopleSync Configuration Handling

        /// <summary>
        /// Get the configuration based on DNSName 
        /// </summary>
        private static PeopleSyncConfigManager GetEnvironmentConfig(ILogger log)
        {
            // DnsName and EnvironmentName are fixed after start-up, so every call here uses the
            // same key, e.g. DnsName "local" with EnvironmentName "dev" gives "local-dev".
            var key = $"{DnsName}-{EnvironmentName}";

            // Check if the config already exists in the dictionary
            if (!_envConfigs.ContainsKey(key))
            {
                // Checks the key once without the lock and again inside it, so only one thread
                // builds the manager and later calls skip the lock.
                lock (Lock)  // Ensure no other thread is modifying the dictionary
                {
                    // Check again after acquiring the lock to avoid race conditions
                    if (!_envConfigs.ContainsKey(key))
                    {
                        // Cloud hosting reads the portal connection string, and self-hosting reads
                        // ZenlatroConnection.
                        var envConfig = new PeopleSyncConfigManager(new ConfigGenerator(IsCloudHosted, IsCloudHosted ? PortalConnectionString : ZenlatroConnection, MaxSearchIndexCount, DnsName, EnvironmentName).Configuration, DnsName, EnvironmentName, MaxSearchIndexCount, log);
                        _envConfigs.Add(key, envConfig);  // Add the config to the dictionary
                    }
                }
            }
            // Returns the same cached instance to every job until RemoveEnvironmentConfig drops
            // it.
            return _envConfigs[key];  // Return the configuration from the dictionary
        }

        /// <summary>
        /// Remove the environment configuration
        /// </summary>
        public static void RemoveEnvironmentConfig(string dnsName, string environment)
        {
            // Removing the entry makes the next GetEnvironmentConfig call build a fresh manager
            // from the database settings. The key is built the same way as in
            // GetEnvironmentConfig, so callers must pass the same DNS name and environment to
            // match it.
            if (_envConfigs.ContainsKey($"{dnsName}-{environment}"))
            {
                lock (Lock)
                {
                    if (_envConfigs.ContainsKey($"{dnsName}-{environment}"))
                        _envConfigs.Remove($"{dnsName}-{environment}");
                }
            }
        }

        #endregion

        #region Delta Sync Methods

        /// <summary>
        /// Trigger Delta Syncs
        /// </summary>
        public static void GenerateDeltaSyncs(ILogger log)
        {
            // Initialize the environment config (if not already initialized)
            log.LogInformation("Generate delta sync triggered for environment " + EnvironmentName);
            // A fresh tenant list is read on each run; only the manager itself is cached.
            var envConfig = GetEnvironmentConfig(log);

            // Both branches assign the list, so the count and loop below always see a list.
            List<TenantConfig> tenantConfigurations = null;

            // Cloud hosting selects only tenants whose RequestStatus is 100 or 50. Any other
            // status, such as the 55 and 5 set by InvokeDeltaSyncs, keeps a tenant out until
            // something resets it.
            if (IsCloudHosted)
                tenantConfigurations = envConfig.Config.TenantTable.RetrieveEntities<TenantConfig>("PartitionKey eq '" + TenantConfig.BuildPartitionKey() + "' and RunAzurePeopleSync eq true and (RequestStatus eq 100 or RequestStatus eq 50)");
            else
            {
                // Self-hosted mode also reads every enabled tenant, so it can find ones stuck in a
                // status the main query leaves out.
                var tenants = envConfig.Config.TenantTable.RetrieveEntities<TenantConfig>($"PartitionKey eq '{TenantConfig.BuildPartitionKey()}' and RunAzurePeopleSync eq true");
                // Self-hosted mode adds status 0, which InvokeDeltaSyncs treats as a request for
                // the initial full sync.
                tenantConfigurations = envConfig.Config.TenantTable.RetrieveEntities<TenantConfig>("PartitionKey eq '" + TenantConfig.BuildPartitionKey() + "' and RunAzurePeopleSync eq true and (RequestStatus eq 100 or RequestStatus eq 50 or RequestStatus eq 0)");

                // Only tenants outside the main list are checked here, so none is invoked twice in
                // one run.
                foreach (var t in tenants.Where(t => !tenantConfigurations.Any(tc => tc.TenantId == t.TenantId)))
                {
                    var userLastSyncedOn = t.SyncBookmarks.UserLastSyncedOn;
                    // A tenant is restarted only when its last user sync and its last row change
                    // are both older than MaxPeopleSyncIdealTime hours. With the default 6, a
                    // tenant last synced and changed 7 hours ago qualifies, but one changed 2
                    // hours ago does not. Both app credentials must also be set.
                    if (userLastSyncedOn <= DateTime.UtcNow.AddHours(-MaxPeopleSyncIdealTime) && t.Timestamp <= DateTime.UtcNow.AddHours(-MaxPeopleSyncIdealTime) &&
                        !string.IsNullOrEmpty(t.ApplicationId) &&
                        !string.IsNullOrEmpty(t.ApplicationSecret))
                    {
                        log.LogInformation("Invoke delta sync initiated for tenant ID " + t.TenantId);
                        // Setting 100 before the call sends the tenant down the delta-sync branch
                        // of InvokeDeltaSyncs, unless StopSyncProcess is set.
                        t.RequestStatus = 100;
                        envConfig.UpdateTenantConfiguration(t);
                        InvokeDeltaSyncs(t, log);
                    }
                }

            }

            log.LogInformation($"Total Delta Sync tenant count is {tenantConfigurations.Count} for environment {EnvironmentName}");

            // With the default 30 minutes, a tenant whose Timestamp is 10 minutes old is skipped
            // on this run and picked up on a later one.
            foreach (var tenant in tenantConfigurations)
                if (tenant.Timestamp > DateTime.UtcNow.AddMinutes(-DeltaSyncSleepTime))
                    log.LogInformation($"Delta sync not triggered due to sleeping time ({DeltaSyncSleepTime}) of tenant ID {tenant.TenantId} is not complete.");
                else
                {
                    log.LogInformation($"Invoke delta sync initiated for tenant ID " + tenant.TenantId);
                    InvokeDeltaSyncs(tenant, log);
                }
        }

        /// <summary>
        /// Mails an alert listing tenants whose user sync is older than MaxPeopleSyncIdealTime
        /// hours. If there are none, it sends an all-clear mail only when it runs during the 23:00
        /// UTC hour.
        /// </summary>
        public static void TriggerPeopleSyncMonitorStatus(ILogger log)
        {
            log.LogInformation($"Trigger PeopleSync Monitor for environment " + EnvironmentName);
            var strTenant = string.Empty;
            // Initialize the environment config (if not already initialized)
            var envConfig = GetEnvironmentConfig(log);

            // Checks every tenant with PeopleSync enabled, whatever its RequestStatus, so stalled
            // tenants in any state are reported.
            var tenantConfigurations = envConfig.Config.TenantTable.RetrieveEntities<TenantConfig>($"PartitionKey eq '{TenantConfig.BuildPartitionKey()}' and RunAzurePeopleSync eq true"); ;

            log.LogInformation($"Total tenant count is {tenantConfigurations.Count} for environment {EnvironmentName} whose PeopleSync process at present.");

            foreach (var tcnfg in tenantConfigurations)
                if (tcnfg.SyncBookmarks.UserLastSyncedOn <= DateTime.UtcNow.AddHours(-MaxPeopleSyncIdealTime))
                {
                    // Builds an HTML fragment; tenant IDs are added without HTML encoding.
                    strTenant += " <br> " + tcnfg.TenantId + " </br>";
                    log.LogInformation($"User Delta sync is not triggered for last {MaxPeopleSyncIdealTime} hours for tenant ID {tcnfg.TenantId}");
                }

            if (!string.IsNullOrEmpty(strTenant))
            {
                strTenant = $"<br>Last User Sync ran for below tenants, {MaxPeopleSyncIdealTime} hours back on {EnvironmentName} environment. " +
                    $"Please review PeopleSync process running status for these tenants on priority.</br> {strTenant}";

                // NotifyTo is passed through as read from the environment variable; its format is
                // handled by the email manager.
                _mail.Send(NotifyTo, $"Alert - PeopleSync Monitoring mail for environment {EnvironmentName}", strTenant);
            }
            else if (DateTime.UtcNow.Hour >= 23)
            {
                _mail.Send(NotifyTo, $"PeopleSync Monitoring mail for environment {EnvironmentName}", $"All the tenant PeopleSync processes are running fine for the day.");
            }

        }

        /// <summary>
        /// Invoke all types of sync.
        /// </summary>
        private static void InvokeDeltaSyncs(TenantConfig tConfig, ILogger log)
        {
            log.LogInformation("Invoking Delta Sync Process for Tenant " + tConfig.TenantId);
            try
            {
                // Initialize the environment config (if not already initialized)
                var envConfig = GetEnvironmentConfig(log);
                // The tenant is already dereferenced above for the log message.
                if (tConfig != null)
                {
                    // A status-0 tenant in self-hosted mode only ever reaches this branch. If any
                    // bookmark is already set or the credentials are missing, nothing happens, and
                    // the stop and delta branches are not tried.
                    if (!IsCloudHosted && tConfig.RequestStatus == 0)
                    {
                        // All four bookmarks must be empty, meaning the tenant has never synced,
                        // before a full reset is queued.
                        if (string.IsNullOrEmpty(tConfig.SyncBookmarks.GroupBookmark) && string.IsNullOrEmpty(tConfig.SyncBookmarks.UserBookmark) && string.IsNullOrEmpty(tConfig.SyncBookmarks.GroupDeltaBookmark) && string.IsNullOrEmpty(tConfig.SyncBookmarks.UserDeltaBookmark) && !string.IsNullOrEmpty(tConfig.ApplicationId) &&
                            !string.IsNullOrEmpty(tConfig.ApplicationSecret))
                        {
                            log.LogInformation("Invoking Self hosted environment initial sync.");
                            tConfig.IsSyncProcesStopped = true;
                            tConfig.IsResetTenantInprogress = true;
                            tConfig.IsResetTenantRequire = false;
                            // Status 5 is outside the 0/50/100 values GenerateDeltaSyncs selects,
                            // so later timer runs leave the tenant alone while the reset is
                            // queued. The row is saved before the message is posted.
                            tConfig.RequestStatus = 5;
                            envConfig.UpdateTenantConfiguration(tConfig);
                            Enqueue(envConfig.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, tConfig.TenantId, QueueType.ResetTenant, string.Empty, "Reset Tenant", false, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                        }
                    }
                    else if (tConfig.StopSyncProcess)
                    {
                        log.LogInformation("Sync Process stopped for tenant " + tConfig.TenantId);
                        // In this branch the flag changes are saved at the end, after any message
                        // is posted.
                        tConfig.IsSyncProcesStopped = true;

                        // A reset request outranks a delete-data request; only one of them is
                        // handled per run.
                        if (tConfig.IsResetTenantRequire)
                        {
                            log.LogInformation("Initiating Reset tenant Process.");
                            tConfig.IsResetTenantInprogress = true;
                            tConfig.IsResetTenantRequire = false;
                            // Moves the status out of the 0/50/100 range so GenerateDeltaSyncs
                            // stops selecting this tenant.
                            tConfig.RequestStatus = 5;

                            Enqueue(envConfig.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, tConfig.TenantId, QueueType.ResetTenant, string.Empty, "Reset Tenant", false, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                        }
                        else if (tConfig.IsDeleteTenantDataRequire)
                        {
                            log.LogInformation("Initiating Delete tenant data Process.");
                            tConfig.IsDeleteTenantDataInprogress = true;
                            // Clearing the request flag keeps the next run from queuing the same
                            // request again while StopSyncProcess is still set.
                            tConfig.IsDeleteTenantDataRequire = false;

                            // Posts the same ResetTenant message and payload as the reset branch
                            // above.
                            Enqueue(envConfig.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, tConfig.TenantId, QueueType.ResetTenant, string.Empty, "Reset Tenant", false, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                        }
                        else
                            log.LogInformation("Sync Process stopped for tenant " + tConfig.TenantId);

                        envConfig.UpdateTenantConfiguration(tConfig);
                    }
                    else if (tConfig.RequestStatus == 50 || tConfig.RequestStatus == 100)
                    {
                        log.LogInformation("Invoking Delta Syncs.");
                        // Status 55 is outside the values GenerateDeltaSyncs queries, so the
                        // tenant is not queued again while this delta sync is pending. It is saved
                        // before the message is posted.
                        tConfig.RequestStatus = 55;
                        envConfig.UpdateTenantConfiguration(tConfig);
                        log.LogInformation("Initiating Group / User Delta Sync Process.");
                        // One DeltaSync message carries the current bookmarks and request ID for
                        // the queue worker.
                        Enqueue(envConfig.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString,
                            new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, tConfig.TenantId, QueueType.DeltaSync, string.Empty, "Group Delta Sync", false, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                    }
                }
                else
                    log.LogWarning("Tenant Configuration for tenant " + tConfig.TenantId + " is not generated due to pending setup, it will automatically try after some time.");
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }
        }

        #endregion

        #region Client Expiry Report Methods

        /// <summary>
        /// Lists every tenant, enabled or not, whose client secret expires within 30 days or has
        /// already expired, and mails them as an HTML table. Expiry dates missing from a tenant row
        /// are first looked up in Microsoft Graph and saved.
        /// </summary>
        public static void GenerateClientExpiryReport(ILogger log)
        {
            // Initialize the environment config (if not already initialized)
            log.LogInformation("Generate Client Expiry Report triggered for environment " + EnvironmentName);
            var envConfig = GetEnvironmentConfig(log);


            var tenantConfigurations = envConfig.Config.TenantTable.RetrieveEntities<TenantConfig>($"PartitionKey eq '{TenantConfig.BuildPartitionKey()}'")
                .ToList();

            log.LogInformation($"Total Client Expiry tenant count is {tenantConfigurations.Count} for environment {EnvironmentName}");

            var reports = new List<TenantExpiryReport>();


            foreach (var tenant in tenantConfigurations)
            {
                // Only tenants with no stored expiry are looked up, so a date saved once is reused
                // on later runs.
                if (tenant.ApplicationSecretExpiry == null)
                {
                    try
                    {
                        // Blocks on the async Graph call; tenants are processed one after another.
                        var expiry = GetAadAppSecretExpiry(tenant, log).GetAwaiter().GetResult();
                        // A failed lookup returns null and leaves the field empty, so the next
                        // report run tries again.
                        if (expiry.HasValue)
                        {
                            tenant.ApplicationSecretExpiry = expiry.Value;
                            envConfig.UpdateTenantConfiguration(tenant);
                            log.LogInformation($"Client Expiry Date ({expiry.Value}) of tenant ID {tenant.TenantId} is updated successfully complete.");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.LogError($"Error fetching app secret expiry for tenant {tenant.TenantId}: {ex}");
                    }
                }

                // The days-left value is computed by TenantExpiryReport from the tenant row.
                var report = new TenantExpiryReport(tenant);
                // Expired secrets have zero or negative days, so they are included along with
                // those expiring within 30 days.
                if (report.ClientSecretExpiryDays <= 30)
                {
                    reports.Add(report);
                }
            }

            // After collecting all reports, render a simple HTML table
            if (reports.Count == 0)
            {
                log.LogInformation("No tenant expiry reports generated.");
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.Append($"<div>Client Expiry Report for environment <strong>{System.Net.WebUtility.HtmlEncode(EnvironmentName)}</strong> - Generated on {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC</div>");
            sb.Append("<br/>");
            sb.Append("<table border='1' cellpadding='5' cellspacing='0' style='border-collapse:collapse;'>");
            sb.Append("<thead><tr>");
            sb.Append("<th>Tenant Id</th>");
            sb.Append("<th>Client Id</th>");
            sb.Append("<th>Client Secret</th>");
            sb.Append("<th>Expiry</th>");
            sb.Append("<th>Days Left</th>");
            sb.Append("<th>Domains</th>");
            sb.Append("</tr></thead>");
            sb.Append("<tbody>");
            // Sorted by days left in ascending order, so the most overdue secrets are listed
            // first.
            foreach (var r in reports.OrderBy(c => c.ClientSecretExpiryDays))
            {
                sb.Append("<tr>");
                sb.Append($"<td>{System.Net.WebUtility.HtmlEncode(r.TenantId)}</td>");
                sb.Append($"<td>{System.Net.WebUtility.HtmlEncode(r.ClientId)}</td>");
                sb.Append($"<td>{System.Net.WebUtility.HtmlEncode(r.ClientSecret)}</td>");
                sb.Append($"<td>{System.Net.WebUtility.HtmlEncode(r.ClientSecretExpiry)}</td>");
                // Zero, negative and positive day counts get different wording, e.g. 12 gives
                // "Expiring in 12 day(s).".
                if (r.ClientSecretExpiryDays == 0)
                {
                    sb.Append($"<td style='text-align:right'>Expiring Today.</td>");
                }
                else if (r.ClientSecretExpiryDays < 0)
                {
                    sb.Append($"<td style='text-align:right'>Expired {r.ClientSecretExpiryDays} day(s) ago.</td>");
                }
                else
                {
                    sb.Append($"<td style='text-align:right'>Expiring in {r.ClientSecretExpiryDays} day(s).</td>");
                }
                sb.Append($"<td>{System.Net.WebUtility.HtmlEncode(r.Domains)}</td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");

            // Use the environment notify address directly (NotifyTo) and send mail when there is at least one report
            var subject = "Client Expiry Report - " + EnvironmentName;
            // A mail failure is logged and not rethrown, so the timer run still ends normally.
            try
            {
                _mail.Send(NotifyTo, subject, sb.ToString());
                log.LogInformation($"Client expiry report email sent to {NotifyTo} for environment {EnvironmentName}");
            }
            catch (Exception ex)
            {
                log.LogError($"Failed to send client expiry report email: {ex}");
            }
        }
        #endregion

        #region Force Full Sync Methods

        /// <summary>
        /// Marks every tenant that has ForceDailyFullSync set as needing a reset, and saves it. In
        /// this class the reset flag is acted on only inside the StopSyncProcess branch of
        /// InvokeDeltaSyncs.
        /// </summary>
        public static void ForceFullSync(ILogger log)
        {
            // Initialize the environment config (if not already initialized)
            log.LogInformation("Force Full Sync triggered for environment " + EnvironmentName);
            var envConfig = GetEnvironmentConfig(log);


            // Reads every tenant row and filters by ForceDailyFullSync in memory, not in the table
            // query.
            var tenantConfigurations = envConfig.Config.TenantTable.RetrieveEntities<TenantConfig>($"PartitionKey eq '{TenantConfig.BuildPartitionKey()}'")
                .Where(t => t.ForceDailyFullSync)
                .ToList();

            // Force Full Sync for tenants defined
            foreach (var tenant in tenantConfigurations)
            {
                // Only the flag is set here; the "completed" message below means it was saved, not
                // that a sync ran.
                tenant.IsResetTenantRequire = true;
                envConfig.UpdateTenantConfiguration(tenant);
                log.LogInformation("Forced Full Sync for Tenant ID " + tenant.TenantId + " is completed.");
            }
        }
        #endregion

        #region PeopleSync Queue Handling
        /// <summary>
        /// Enqueue the request
        /// </summary>
        private static void Enqueue(string azureConnectionString, Object request, string queueName, int visibilityDelay = 0)
        {
            // A new QueueManager is built for each message.
            var queueManager = new QueueManager(azureConnectionString, queueName);
            // The cast to dynamic lets InsertEntity be chosen at runtime from the request's actual
            // type. Every caller in this class leaves visibilityDelay at 0.
            queueManager.InsertEntity((dynamic)request, visibilityDelay);
        }
        #endregion

        #region Application Expiry related methods

        /// <summary>
        /// Gets a client-credentials token for Microsoft Graph using the tenant's app ID and
        /// secret. It then reads the app's password credentials and returns the UTC end date of the
        /// one matching the stored secret. Missing input, a failed HTTP call, no match, an
        /// unparseable date or any exception all give null.
        /// </summary>
        private static async Task<DateTime?> GetAadAppSecretExpiry(TenantConfig config, ILogger log)
        {
            DateTime? expiryDate = null;
            try
            {
                if (config == null)
                {
                    log.LogWarning("GetAadAppSecretExpiry called with null config");
                    return null;
                }

                if (string.IsNullOrEmpty(config.ApplicationId) || string.IsNullOrEmpty(config.ApplicationSecret) || string.IsNullOrEmpty(config.TenantId))
                {
                    log.LogWarning("Insufficient AAD app information for tenant " + config.TenantId);
                    return null;
                }

                var cca = ConfidentialClientApplicationBuilder
                    .Create(config.ApplicationId)
                    .WithClientSecret(config.ApplicationSecret)
                    .WithAuthority(string.Format(MicrosoftManager.AUTHORITY_URI, config.TenantId), false)
                    .Build();

                // The ".default" scope requests all application permissions already granted to the
                // app for Graph.
                var scopes = new[] { MicrosoftManager.MICROSOFT_GRAPH_RESOURCE_URI + "/.default" };
                var authResult = await cca.AcquireTokenForClient(scopes).ExecuteAsync();
                var accessToken = authResult.AccessToken;

                // Single quotes in the app ID are doubled, as OData string literals require, so
                // the filter value stays quoted.
                var url = $"{MicrosoftManager.MICROSOFT_GRAPH_RESOURCE_URI}/v1.0/applications?$filter=appId eq '{config.ApplicationId.Replace("'", "''")}'&$select=passwordCredentials";

                using var httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                var response = await httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    log.LogError($"Failed querying Graph for application details. Status: {response.StatusCode}");
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                var json = JToken.Parse(content);

                // The credential is matched by comparing its hint with the first three characters
                // of the stored secret; a shorter secret is compared whole.
                var secretHint = config.ApplicationSecret.Length >= 3? config.ApplicationSecret.Substring(0, 3): config.ApplicationSecret;

                // Only the first application in the result is checked. If no credential hint
                // matches, cred is null and the method returns null.
                var cred = json.SelectTokens("$.value[0].passwordCredentials[*]")
                    .FirstOrDefault(pc => string.Equals((string)pc["hint"], secretHint, StringComparison.OrdinalIgnoreCase));

                if (cred != null && DateTime.TryParse((string)cred["endDateTime"], out var dt))
                {
                    // The parsed time is converted to UTC before it is stored on the tenant row.
                    expiryDate = dt.ToUniversalTime();
                }

            }
            catch (Exception ex)
            {
                // The null-conditional keeps this log line from throwing when config is null.
                log.LogError($"Error while fetching AD App Secret Expiry Date for tenant {config?.TenantId}: {ex}");
            }

            return expiryDate;
        }
        #endregion

        #region Environment Configuration for Settings lookup

        private static readonly string PortalConnectionString;
        private static readonly string ZenlatroConnection;
        private static readonly bool IsCloudHosted;
        private static readonly int MaxSearchIndexCount;

        private static readonly string Region;
        private static readonly int DeltaSyncSleepTime;
        private static readonly int MaxPeopleSyncIdealTime;
        private static readonly string EnvironmentName;
        private static readonly string DnsName;

        private static readonly string NotifyTo;
        private static readonly EmailSettings EmailSetting;

        #region Lock related global variables

        /// <summary>
        /// Guards all changes to _envConfigs.
        /// </summary>
        private static readonly object Lock = new object();                                    //Lock for accessing dictionary
        /// <summary>
        /// Cache of config managers keyed by "DNS name-environment"; entries stay until
        /// RemoveEnvironmentConfig removes them.
        /// </summary>
        private static readonly Dictionary<string, PeopleSyncConfigManager> _envConfigs = new();
        private static readonly IQueueNames _queues;
        /// <summary>
        /// Shared by the monitor and the expiry report for all outgoing mail.
        /// </summary>
        private static readonly IEmailManager _mail;
        #endregion

        #endregion
    }
}
