/*
 * Drives a site subscription request through a multi-step provisioning workflow, one step per
 * queue message. Run takes the request id from the message, reloads the stored request from the
 * Subscriptions table and picks a step method by its RequestStatus. Each step does its work,
 * writes the new status back to the table, and returns either the request or null. A returned
 * request is queued again on the provision queue with a visibility value chosen per branch; null
 * ends the loop. Some steps also queue people-sync work on a separate sync queue, then wait on the
 * tenant configuration's own status on later passes. Configuration, table, mail and queue-name
 * objects are static and built once from environment variables, so every invocation shares them.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Portal.AzureFunctions.Core
{
    /// <summary>
    /// Static holder for the queue-triggered state machine. It keeps no per-request state in
    /// fields; everything about a request lives in the table row and in the message that is queued
    /// again.
    /// </summary>
    public static class SubscriptionProcessor
    {
        /// <summary>
        /// Falls back to 6 when the variable is absent. A value that is present but not an integer
        /// makes int.Parse throw during type initialization, and every later use of the class then
        /// fails. The count is passed unchanged to every ConfigGenerator and
        /// PeopleSyncConfigManager built below.
        /// </summary>
        private static readonly int MaxSearchIndexCount = int.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");
        /// <summary>
        /// Uses the explicit connection string when set. Otherwise it builds a keyless one from the
        /// account name and endpoint suffix, and it ends as an empty string only if that helper
        /// also yields null. Both the Subscriptions table and both queues of Run use this value.
        /// </summary>
        private static readonly string AzureConnectionString = Environment.GetEnvironmentVariable("AzureConnectionString") ?? Utility.FormKeylessConnectionString(Environment.GetEnvironmentVariable("AzureConnectionString__accountName"), Environment.GetEnvironmentVariable("EndpointSuffix")) ?? string.Empty;
        /// <summary>
        /// Assigned in the static constructor. It gates every people-sync branch in Run and
        /// GenerateConfigFilesForCustomDomain.
        /// </summary>
        private static readonly bool SupportPeopleSync;
        /// <summary>
        /// Base of the status-page link placed in confirmation emails, followed by
        /// /Subscription/Status/ and the RequestId.
        /// </summary>
        private static readonly string PortalUrl = Environment.GetEnvironmentVariable("PortalUrl") ?? "https://portal.example";
        /// <summary>
        /// Used both to derive queue names and to build the PeopleSyncManager and
        /// IPeopleSyncManager instances.
        /// </summary>
        private static readonly string Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
        /// <summary>
        /// Joined with the requester's address as a second, comma-separated recipient in the
        /// ProvisionSite completion emails.
        /// </summary>
        private static readonly string NotifyTo = Environment.GetEnvironmentVariable("NotifyTo") ?? string.Empty;
        /// <summary>
        /// Unlike the other settings it has no fallback. It is parsed as JSON from the variable as
        /// it stands and handed to EmailManager.
        /// </summary>
        private static readonly EmailSettings EmailSetting = JsonConvert.DeserializeObject<EmailSettings>(Environment.GetEnvironmentVariable("EmailSettings"));
        /// <summary>
        /// Set in the static constructor and passed to AddUpdateTenantConfiguration when a tenant
        /// configuration is first generated.
        /// </summary>
        private static readonly FetchProperties DefaultFetchProperties;

        /// <summary>
        /// Bound to the "Subscriptions" table. Every status change a step makes is persisted
        /// through InsertOrMergeEntity on it, and Run reads the request back through it.
        /// </summary>
        private static readonly ITableManager _table;
        private static readonly IEmailManager _mail;
        /// <summary>
        /// Supplies the provision, subscription and sync queue names, all derived from Region.
        /// </summary>
        private static readonly IQueueNames _queues;

        /// <summary>
        /// Static field initializers run before this body, so AzureConnectionString, Region and
        /// EmailSetting already hold their values when the managers below are built from them.
        /// </summary>
        static SubscriptionProcessor()
        {
            // Enabled only when the variable is present and equals "true" ignoring case. A missing
            // variable or any other text leaves people sync off.
            SupportPeopleSync = Environment.GetEnvironmentVariable("SupportPeopleSync") != null && Environment.GetEnvironmentVariable("SupportPeopleSync").ToLower() == "true";
            // An absent variable yields a default FetchProperties instance rather than null.
            DefaultFetchProperties = Environment.GetEnvironmentVariable("DefaultFetchProperties") != null ? JsonConvert.DeserializeObject<FetchProperties>(Environment.GetEnvironmentVariable("DefaultFetchProperties")) : new FetchProperties();
            _queues = new QueueNames(Region);
            _table = new TableManager(AzureConnectionString, "Subscriptions");
            _mail = new EmailManager(EmailSetting);
        }

        /// <summary>
        /// Entry point for one provision-queue message. It produces no value; its effects are the
        /// table writes, emails and queue inserts made by the chosen step and by the routing at the
        /// end.
        /// </summary>
        public static async Task Run(string myQueueItem, ILogger log)
        {
            // Only RequestId is taken from the message. All other state comes from the table, so
            // the step always acts on the latest stored status even when the message carries an
            // older copy.
            var initialRequest = JsonConvert.DeserializeObject<SubscriptionRequest>(myQueueItem);

            // Single quotes in the id are doubled before they go into the filter string, so an id
            // like O'Neil becomes O''Neil inside the quoted literal.
            var subscriptionRequest = _table.RetrieveEntity<SubscriptionRequest>($"{nameof(SubscriptionRequest.RequestId)} eq '{initialRequest.RequestId?.Replace("'", "''")}'");

            // The using declaration keeps this logging scope open to the end of Run, so every log
            // line from the step methods carries the queue, tenant, site and request id.
            using var _ = log.BeginScope(new Dictionary<string, object>
            {
                { "QueueTrigger", _queues.ProvisionQueueName },
                { nameof(SubscriptionRequest.TenantId), subscriptionRequest.TenantId },
                { nameof(SubscriptionRequest.SiteName), subscriptionRequest.SiteName },
                { nameof(SubscriptionRequest.RequestId), subscriptionRequest.RequestId },
            });

            // Default visibility for branches that do not set their own, including the default
            // branch and the single-step handlers further down.
            int visibility = 15;
            // Check Request Status
            switch (subscriptionRequest.RequestStatus)
            {
                // The three provisioning states share one handler, which advances exactly one
                // state per call. Visibility 5 is used whether that call succeeds, fails or is
                // still waiting for domain approval.
                case SubscriptionRequestStatus.NewRequest:
                case SubscriptionRequestStatus.FrontDoorConfigured:
                case SubscriptionRequestStatus.DNSRecordAdded:
                    subscriptionRequest = await ProvisionSite(subscriptionRequest, log);
                    visibility = 5;
                    break;
                // Handled here only when people sync is on for both the host and the request.
                // Otherwise nothing runs and the routing block after the switch moves the request
                // to the subscription queue.
                case SubscriptionRequestStatus.TenantConfigurationGenerated:
                    if (SupportPeopleSync && subscriptionRequest.RunAzurePeopleSync)
                    {
                        subscriptionRequest = await GenerateTenantConfiguration(subscriptionRequest, log);
                        // An unchanged status means the configuration is still pending, so the
                        // next try waits 30. Any change, such as to
                        // WaitingForConfigurationConfirmation or PropertyListGenerated, is queued
                        // again with 0 so the next step runs at once.
                        visibility = subscriptionRequest.RequestStatus == SubscriptionRequestStatus.TenantConfigurationGenerated ? 30 : 0;
                    }
                    break;
                // Clearing the request stops the loop; nothing is queued again until the status is
                // changed and a new message arrives.
                case SubscriptionRequestStatus.WaitingForConfigurationConfirmation:
                    subscriptionRequest = null;
                    break;
                case SubscriptionRequestStatus.PeopleSyncEnabled:
                case SubscriptionRequestStatus.GroupSyncCompleted:
                case SubscriptionRequestStatus.UserSyncCompleted:
                    // CheckUserGroupSyncProcess always returns the request it was given, so no
                    // null check is needed before the status comparison.
                    subscriptionRequest = await CheckUserGroupSyncProcess(subscriptionRequest, log);
                    // Reaching PropertyListGenerated moves straight on with 0; the in-progress
                    // states poll every 15.
                    visibility = subscriptionRequest.RequestStatus == SubscriptionRequestStatus.PropertyListGenerated ? 0 : 15;
                    break;
                case SubscriptionRequestStatus.PropertyListGenerated:
                case SubscriptionRequestStatus.PropertiesConfirmed:
                    subscriptionRequest = await ProcessPersonaFields(subscriptionRequest, log);
                    // The conditional access is needed because ProcessPersonaFields returns null
                    // after emailing for confirmation or on full completion, and Run then queues
                    // nothing.
                    visibility = subscriptionRequest?.RequestStatus == SubscriptionRequestStatus.PropertiesCreated ? 0 : 15;
                    break;
                case SubscriptionRequestStatus.PropertiesCreated:
                    subscriptionRequest = UpdateSearchIndex(subscriptionRequest, log);
                    break;
                case SubscriptionRequestStatus.SearchIndexCreated:
                    subscriptionRequest = InvokeDeltaSyncs(subscriptionRequest, log);
                    break;
                case SubscriptionRequestStatus.AppInsightAdded:
                    subscriptionRequest = await AddUpdateAppInsight(subscriptionRequest, log);
                    break;
                case SubscriptionRequestStatus.CustomDomainConfirmed:
                    subscriptionRequest = await GenerateConfigFilesForCustomDomain(subscriptionRequest, log);
                    break;
                case SubscriptionRequestStatus.SchemaDeleteRequested:
                    subscriptionRequest = await DeleteTenantSchemaProperties(subscriptionRequest, log);
                    break;
                case SubscriptionRequestStatus.RegeneratePropertyListRequested:
                    subscriptionRequest = await AddUpdateTableProperties(subscriptionRequest, log);
                    break;
                case SubscriptionRequestStatus.RegeneratePropertyListStarted:
                    subscriptionRequest = await GeneratePersonaQueryFieldAsync(subscriptionRequest, log);
                    break;
                case SubscriptionRequestStatus.PersonaSettingDeleteRequested:
                    subscriptionRequest = await DeletePersonaSettings(subscriptionRequest, log);
                    break;
                // Statuses not listed, for example RequestCompleted, are only logged. Because the
                // request is still non-null, it is queued again below with the default visibility
                // of 15.
                default:
                    log.LogInformation("No action to perform.");
                    break;
            }

            // Without people sync, a request that stands at TenantConfigurationGenerated after the
            // switch is handed to the subscription queue instead of the provision queue. This
            // happens, for example, when ProvisionSite sets that status and SupportPeopleSync is
            // false. Setting null then keeps the final block from queuing it a second time.
            if (subscriptionRequest != null)
            {
                if (!SupportPeopleSync || !subscriptionRequest.RunAzurePeopleSync)
                {
                    if (subscriptionRequest.RequestStatus == SubscriptionRequestStatus.TenantConfigurationGenerated)
                    {
                        Enqueue(AzureConnectionString, subscriptionRequest, _queues.SubscriptionQueueName);
                        log.LogInformation("Request is moved to subscription processing.");
                        subscriptionRequest = null;
                    }
                }
            }

            // Same hand-off for SchemaDeleteCompleted. Here Run returns at once, so nothing after
            // this block runs.
            if (subscriptionRequest != null)
            {
                if (!SupportPeopleSync || !subscriptionRequest.RunAzurePeopleSync)
                {
                    if (subscriptionRequest.RequestStatus == SubscriptionRequestStatus.SchemaDeleteCompleted)
                    {
                        Enqueue(AzureConnectionString, subscriptionRequest, _queues.SubscriptionQueueName);
                        log.LogInformation("Request is moved to subscription processing.");
                        subscriptionRequest = null;
                        return;
                    }
                }
            }

            // Any request still present goes back onto the provision queue, so the function polls
            // itself until a step returns null or the request is handed off.
            if (subscriptionRequest != null)
            {
                Enqueue(AzureConnectionString, subscriptionRequest, _queues.ProvisionQueueName, visibility);
            }
        }

        /// <summary>
        /// A new QueueManager is created on every call, so the connection string and queue name can
        /// differ per call. Sync work goes to the environment's own storage account, while
        /// provision and subscription messages use AzureConnectionString.
        /// </summary>
        private static void Enqueue(string azureConnectionString, object request, string queueName, int visibilityDelay = 0)
        {
            QueueManager Qmanager = new(azureConnectionString, queueName);
            // The dynamic cast makes the InsertEntity overload resolve at run time from the real
            // type of the object, either SubscriptionRequest or PeopleSyncQueueData.
            Qmanager.InsertEntity((dynamic)request, visibilityDelay);
        }

        /// <summary>
        /// Performs one provisioning step per call, chosen by the current status: front door, then
        /// DNS and web apps, then the domain-dependent setup once the custom domain is approved. It
        /// saves the request after a step and returns null only when the request reaches
        /// RequestCompleted. Any exception is logged and emailed, and the request is returned
        /// unchanged so Run retries the same step.
        /// </summary>
        private static async Task<SubscriptionRequest> ProvisionSite(SubscriptionRequest subscriptionRequest, ILogger log)
        {
            log.LogInformation($"Provisioning Site : {subscriptionRequest.SiteName}");
            try
            {
                var configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, subscriptionRequest.DnsName, subscriptionRequest.Environment).Configuration;
                // Intranet requests use the people-sync configuration manager; every other type
                // uses the headless one. Both are used through the same IConfigManager calls
                // below.
                IConfigManager config = subscriptionRequest.Type == ProvisionRequestType.Intranet.ToString() ? new PeopleSyncConfigManager(configSetting, subscriptionRequest.DnsName, subscriptionRequest.Environment, MaxSearchIndexCount, log) : new HeadlessConfigManager(AzureConnectionString, subscriptionRequest.DnsName, subscriptionRequest.Environment, log);
                // The returned props supply the domain for the completion emails and the input to
                // ConfigureAppInsightAsync.
                var props = config.GetConnectionPropsAsync(subscriptionRequest);

                // Stays null for non-Intranet requests and is still passed to
                // UpdateAppInsightDetails in that case.
                AppInsight aInsight = null;

                // The front door for the primary DNS is initialized before any step, because every
                // branch below drives it through SubscriptionManager.
                PremiumFrontDoor frontdoor = new(subscriptionRequest, configSetting.PrimaryDns, log);
                await frontdoor.Initialize();
                var sManager = new SubscriptionManager(frontdoor);
                switch (subscriptionRequest.RequestStatus)
                {
                    // Headless sites also get a web storage account in this first step.
                    case SubscriptionRequestStatus.NewRequest:
                        await sManager.ConfigureFrontDoorAsync();
                        if (subscriptionRequest.Type == ProvisionRequestType.Headless.ToString())
                        {
                            await sManager.CreateWebStorageAccount();
                        }

                        subscriptionRequest.RequestStatus = SubscriptionRequestStatus.FrontDoorConfigured;
                        break;
                    case SubscriptionRequestStatus.FrontDoorConfigured:
                        await sManager.AddDnsRecordSetAsync(subscriptionRequest.DnsPrefix);
                        await sManager.ConfigureWebAppsAsync();
                        subscriptionRequest.RequestStatus = SubscriptionRequestStatus.DNSRecordAdded;
                        break;
                    case SubscriptionRequestStatus.DNSRecordAdded:
                        // Until the custom domain is approved, the request is returned without
                        // saving, and Run queues it again with visibility 5 to check once more.
                        if (await sManager.IsCustomDomainApproved())
                        {
                            await sManager.ConfigureEndPointAssociation();
                            await sManager.ConfigureSecurityPolicyAssociation();

                            if (subscriptionRequest.Type == ProvisionRequestType.Intranet.ToString())
                            {
                                aInsight = await sManager.ConfigureAppInsightAsync(props);
                            }

                            // Configure Additional DNS
                            foreach (var dns in configSetting.SecondaryDns)
                            {
                                frontdoor = new PremiumFrontDoor(subscriptionRequest, configSetting.PrimaryDns, log, dns);
                                await frontdoor.Initialize();
                                sManager = new SubscriptionManager(frontdoor);
                                await sManager.ConfigureWebAppsAsync();
                            }

                            // Connection properties and App Insight details are stored only after
                            // all front door work has succeeded, so a failure above leaves them
                            // unwritten and the step is retried.
                            await config.AddConnectionPropsAsync(subscriptionRequest);

                            await config.UpdateAppInsightDetails(subscriptionRequest, aInsight);

                            // The comparison is with the exact string "false". Null or any other
                            // value lets an environment that supports people sync continue to
                            // TenantConfigurationGenerated.
                            if (configSetting.EnvironmentConfiguration.SupportsPeopleSync && subscriptionRequest.ConfigurePeopleSync != "false")
                            {
                                subscriptionRequest.RequestStatus = SubscriptionRequestStatus.TenantConfigurationGenerated;
                            }
                            else
                            {
                                subscriptionRequest.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                            }

                            // The email text tells the requester the configuration link expires in
                            // 24 hours, and the token is generated for props.Domain with 1440. The
                            // two Intranet and Headless branches differ only in the subject line
                            // and the extra redirect-URI note.
                            var configuratioUrl = string.Empty;
                            if (subscriptionRequest.Type == ProvisionRequestType.Intranet.ToString())
                            {
                                var msg = "Your site request has been completed successfully! Please visit your site ";
                                var tokenUrl = "https://{0}/Tenant/Config?token={1} ";
                                // Uri.EscapeDataString keeps any reserved characters in the token
                                // from breaking the query string.
                                configuratioUrl = msg + string.Format(tokenUrl, props.Domain, Uri.EscapeDataString(Utility.GenerateToken(props.Domain, 1440)));
                                _mail.Send($"{subscriptionRequest.Email},{NotifyTo}", string.Format("New Site Request Completed - {0}", props.Domain), "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>" + configuratioUrl + "to complete the application setup.<br /><i>(Please note, this configuration setup link will expire in 24 hrs)</i><br /><br />" + string.Format("P.S: You need to add Azure Active Directory application and set redirect URI to https://{0}/oauth2/acs <br /><br />", props.Domain) + "</div>");
                            }
                            else
                            {
                                var msg = "Your Headless site request has been completed successfully! Please visit your site ";
                                var tokenUrl = "https://{0}/Tenant/Config?token={1} ";
                                configuratioUrl = msg + string.Format(tokenUrl, props.Domain, Uri.EscapeDataString(Utility.GenerateToken(props.Domain, 1440)));
                                _mail.Send($"{subscriptionRequest.Email},{NotifyTo}", string.Format("New Headless Site Request Completed - {0}", props.Domain), "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>" + configuratioUrl + "to complete the application setup.<br /><i>(Please note, this configuration setup link will expire in 24 hrs)</i><br /><br /></div>");
                            }

                            log.LogInformation("Site provision completed : " + subscriptionRequest.SiteName);
                        }
                        else
                        {
                            return subscriptionRequest;
                        }
                        break;
                }

                // Persists the status set by whichever step ran, so the next message resumes from
                // the following state.
                _table.InsertOrMergeEntity(subscriptionRequest);

                // Returning null on completion tells Run not to queue the request again; any other
                // status keeps the loop going.
                return subscriptionRequest.RequestStatus == SubscriptionRequestStatus.RequestCompleted ? null : subscriptionRequest;
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                // This failure email uses the two-argument Send with a subject and body, unlike
                // the three-argument form with recipients used on success.
                _mail.Send($"New Site Request Failed - {subscriptionRequest.SiteName}", $"Your Request to create new site for '{subscriptionRequest.SiteName}' is failed.  <br />Error Details: {ex}. <br />Contact your Administrator.");
                return subscriptionRequest;
            }
        }

        /// <summary>
        /// Single-step handler for AppInsightAdded. It configures App Insight on the primary front
        /// door, stores the details, marks the request completed and returns null. On failure it
        /// logs, emails and returns the request, which Run queues again with visibility 15 to retry
        /// the whole step.
        /// </summary>
        private static async Task<SubscriptionRequest> AddUpdateAppInsight(SubscriptionRequest subscriptionRequest, ILogger log)
        {
            log.LogInformation("Provisioning AppInsight for " + subscriptionRequest.SiteName);
            try
            {
                var configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, subscriptionRequest.DnsName, subscriptionRequest.Environment).Configuration;
                IConfigManager config = subscriptionRequest.Type == ProvisionRequestType.Intranet.ToString() ? new PeopleSyncConfigManager(configSetting, subscriptionRequest.DnsName, subscriptionRequest.Environment, MaxSearchIndexCount, log) : new HeadlessConfigManager(AzureConnectionString, subscriptionRequest.DnsName, subscriptionRequest.Environment, log);
                var props = config.GetConnectionPropsAsync(subscriptionRequest);

                PremiumFrontDoor frontdoor = new(subscriptionRequest, configSetting.PrimaryDns, log);
                await frontdoor.Initialize();

                var sManager = new SubscriptionManager(frontdoor);
                AppInsight appInsightDetails = await sManager.ConfigureAppInsightAsync(props);
                await config.UpdateAppInsightDetails(subscriptionRequest, appInsightDetails);
                subscriptionRequest.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                _table.InsertOrMergeEntity(subscriptionRequest);
                return null;
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                _mail.Send($"Add/Update of App Insight Failed - {subscriptionRequest.SiteName}", $"Your Request to Add/Update on App Insight for '{subscriptionRequest.SiteName}' is failed.  <br />Error Details: {ex}. <br />Contact your Administrator.");
                return subscriptionRequest;
            }
        }

        /// <summary>
        /// Creates or maps the people-sync tenant configuration for a request. A null result from
        /// AddUpdateTenantConfiguration means setup is pending; the status then stays unchanged and
        /// Run retries after 30. Other exceptions inside the try are only logged, and the same
        /// unchanged request is returned.
        /// </summary>
        private static async Task<SubscriptionRequest> GenerateTenantConfiguration(SubscriptionRequest request, ILogger log)
        {
            log.LogInformation($"Generating Tenant Configuration for {request.SiteName} ({request.RowKey})");
            // This check sits before the try, so its exception is not caught here and propagates
            // out of Run.
            if (request.ConfigurePeopleSync == "false")
            {
                throw new Exception("PeopleSync Configuration Not enabled for this request.");
            }

            try
            {
                var config = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
                PeopleSyncConfigManager manager = new(config, request.DnsName, request.Environment, MaxSearchIndexCount, log);
                TenantConfig tConfig = await manager.AddUpdateTenantConfiguration(request, DefaultFetchProperties);
                if (tConfig != null)
                {
                    log.LogInformation("Tenant Configuration for " + request.SiteName + " is successfully generated.");
                    // A newly created configuration still in Intializing needs confirmation
                    // through the portal. Any other status means an existing configuration was
                    // mapped, so the sync steps are skipped and the request goes straight to
                    // PropertyListGenerated.
                    if (tConfig.RequestStatus == (int)PeopleSyncTenantConfigStatus.Intializing)
                    {
                        request.RequestStatus = SubscriptionRequestStatus.WaitingForConfigurationConfirmation;
                        _mail.Send("PeopleSync Configuration is generated successfully for " + request.SiteName, "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>" + "PeopleSync Configuration is generated successfully for your new site request! Please visit " + PortalUrl + "/Subscription/Status/" + request.RequestId + " to confirm the configuration to proceed further." + "</div>");
                    }
                    else
                    {
                        request.RequestStatus = SubscriptionRequestStatus.PropertyListGenerated;
                        _mail.Send("Existing PeopleSync Configuration is mapped successfully for " + request.SiteName, "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>" + "Existing PeopleSync Configuration is mapped successfully for your new site request!" + "</div>");
                    }

                    // Saved only when a configuration came back; the pending and failure paths
                    // leave the stored status as it was.
                    _table.InsertOrMergeEntity(request);
                }
                else
                {
                    log.LogWarning("Tenant Configuration for " + request.SiteName + " is not generated due to pending setup, it will automatically try after some time.");
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Moves the initial group and user sync forward by reading the tenant configuration's
        /// status and acting on it. Intializing queues the group sync, InitialGroupCompleted queues
        /// the user sync, and InitialUserCompleted moves the request to PropertyListGenerated. The
        /// in-progress states and any other status change nothing, so Run polls again after 15. It
        /// always returns the request it was given.
        /// </summary>
        private static async Task<SubscriptionRequest> CheckUserGroupSyncProcess(SubscriptionRequest request, ILogger log)
        {
            log.LogInformation($"Check User/Group Sync Status {request.SiteName} ({request.RowKey})");

            try
            {
                ConfigurationSettings configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
                PeopleSyncConfigManager config = new(configSetting, request.DnsName, request.Environment, MaxSearchIndexCount, log);
                TenantConfig tConfig = config.GetTenantConfig(request.TenantId, true);

                if (tConfig != null)
                {
                    switch (tConfig.RequestStatus)
                    {
                        case (int)PeopleSyncTenantConfigStatus.Intializing:
                            log.LogInformation("Generating Initial Bookmarks.");
                            // The empty collection expression is passed as the manager's list
                            // argument; the manager is used here only to compute the initial
                            // bookmarks.
                            PeopleSyncManager peopleSyncManager = new(configSetting.EnvironmentConfiguration, tConfig, [], true, Region, log);
                            await peopleSyncManager.Initialize(request.Environment);
                            // The bookmarks are stored on the tenant configuration and also sent
                            // in the queue message, so the sync worker starts from the same point.
                            tConfig.SyncBookmarks = await peopleSyncManager.GetInitialBookmarks();
                            log.LogInformation("Initial Bookmark : " + JsonConvert.SerializeObject(tConfig.SyncBookmarks));

                            // The tenant configuration and the request row are both saved before
                            // the group sync message is queued. The request is marked
                            // GroupSyncCompleted at the moment the group sync is started.
                            tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.InitialGroupInprogress;
                            config.UpdateTenantConfiguration(tConfig);
                            log.LogInformation("Initiating Group / User Sync Process.");
                            request.RequestStatus = SubscriptionRequestStatus.GroupSyncCompleted;
                            _table.InsertOrMergeEntity(request);
                            Enqueue(configSetting.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, request.TenantId, QueueType.InitialGroupAgent, string.Empty, "Group Sync", true, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                            break;
                        case (int)PeopleSyncTenantConfigStatus.InitialGroupInprogress:
                            log.LogInformation("Initial Group Sync In-Progress.");
                            break;
                        case (int)PeopleSyncTenantConfigStatus.InitialGroupCompleted:
                            log.LogInformation("Initial Group Sync Completed & Started User Sync Process.");
                            // Same order as the group step: the tenant goes to
                            // InitialUserInprogress and the request to UserSyncCompleted before
                            // the user sync message is queued with the current bookmarks.
                            tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.InitialUserInprogress;
                            config.UpdateTenantConfiguration(tConfig);
                            request.RequestStatus = SubscriptionRequestStatus.UserSyncCompleted;
                            _table.InsertOrMergeEntity(request);
                            Enqueue(configSetting.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, request.TenantId, QueueType.InitialUserAgent, string.Empty, "User Sync", true, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                            break;
                        case (int)PeopleSyncTenantConfigStatus.InitialUserInprogress:
                            log.LogInformation("Initial User Sync In-Progress.");
                            break;
                        case (int)PeopleSyncTenantConfigStatus.InitialUserCompleted:
                            log.LogInformation("Initial Group & User Sync Completed");
                            // Once both initial syncs are done, the request moves to
                            // PropertyListGenerated, which makes Run queue it again with
                            // visibility 0.
                            request.RequestStatus = SubscriptionRequestStatus.PropertyListGenerated;
                            _table.InsertOrMergeEntity(request);
                            break;
                    }

                    if (request.RequestStatus == SubscriptionRequestStatus.PropertyListGenerated)
                    {
                        log.LogInformation("User / Group Sync Process check for " + request.SiteName + " is successfully completed.");
                    }
                    else
                    {
                        log.LogInformation("Waiting for Initial Sync to complete.");
                    }
                }
                else
                {
                    log.LogWarning("Tenant Configuration for " + request.SiteName + " is not generated due to pending setup, it will automatically try after some time.");
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Builds and applies persona schema properties, driven by the tenant configuration's
        /// status. For a new tenant the path is InitialUserCompleted, BuildingPersonaPropertyList,
        /// PersonaPropertyListGenerated, user confirmation, UserPropertyInProgress, and then
        /// PropertiesCreated on the request. Any other tenant status takes the default branch,
        /// applies the properties directly and completes the request. It returns null after sending
        /// the confirmation email or on completion, and otherwise the request, which Run polls
        /// again after 15.
        /// </summary>
        private static async Task<SubscriptionRequest> ProcessPersonaFields(SubscriptionRequest request, ILogger log)
        {
            log.LogInformation($"Generate Persona Query fields for {request.SiteName} ({request.RowKey})");
            try
            {
                ConfigurationSettings configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
                PeopleSyncConfigManager config = new(configSetting, request.DnsName, request.Environment, MaxSearchIndexCount, log);
                TenantConfig tConfig = config.GetTenantConfig(request.TenantId, true);
                if (tConfig != null)
                {
                    switch (tConfig.RequestStatus)
                    {
                        case (int)PeopleSyncTenantConfigStatus.InitialUserCompleted:
                            log.LogInformation("Invoking Property list generation/update for " + request.SiteName + ".");
                            // The tenant status changes to building before the persona-field-file
                            // message is queued, so the next pass lands in the waiting branch
                            // below.
                            tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.BuildingPersonaPropertyList;
                            config.UpdateTenantConfiguration(tConfig);
                            Enqueue(configSetting.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, request.TenantId, QueueType.GeneratePersonaFieldFile, string.Empty, "Generating Storage Properties", true, tConfig.CurrentRequestId), _queues.SyncQueueName);
                            break;
                        case (int)PeopleSyncTenantConfigStatus.BuildingPersonaPropertyList:
                            log.LogInformation("Property list generation/update is in progress.");
                            break;
                        case (int)PeopleSyncTenantConfigStatus.PersonaPropertyListGenerated:
                            // While the request is still at PropertyListGenerated, the user is
                            // emailed to confirm the fields. Null stops the loop until the
                            // confirmation sets PropertiesConfirmed and a new message arrives.
                            if (request.RequestStatus == SubscriptionRequestStatus.PropertyListGenerated)
                            {
                                log.LogInformation("Waiting for User Confirmation on Property List.");
                                _mail.Send("Persona Schema Confirmation require for " + request.SiteName, "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>" + "Persona Schema fields are generated for your new site request! Please visit " + PortalUrl + "/Subscription/Status/" + request.RequestId + " to confirm the fields for update in " + request.SiteName + "." + "</div>");
                                return null;
                            }

                            if (request.RequestStatus == SubscriptionRequestStatus.PropertiesConfirmed)
                            {
                                log.LogInformation("Persona Schema Creation Invoked for " + request.SiteName + ".");
                                // Only the "users" schema list is applied. The tenant moves to
                                // UserPropertyInProgress only if AddUpdatePropertiesAsync reports
                                // success; otherwise the status stays and the next pass retries.
                                var tList = config.GetTenenatSchemaList(tConfig, "users");
                                if (await config.AddUpdatePropertiesAsync(tConfig, tList))
                                {
                                    tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.UserPropertyInProgress;
                                    config.UpdateTenantConfiguration(tConfig);
                                }
                            }
                            break;
                        case (int)PeopleSyncTenantConfigStatus.UserPropertyInProgress:
                            // If the persona field file is not there yet, the tenant is put back
                            // to PersonaPropertyListGenerated. With the request still at
                            // PropertiesConfirmed, the next pass then runs
                            // AddUpdatePropertiesAsync again.
                            if (await config.IsPersonaFieldFileGeneratedAsync(tConfig))
                            {
                                log.LogInformation("Persona Schema file Creation / Process check for " + request.SiteName + " is successfully completed.");
                                // Reaching PropertiesCreated makes Run use visibility 0 and go on
                                // to UpdateSearchIndex.
                                request.RequestStatus = SubscriptionRequestStatus.PropertiesCreated;
                                _table.InsertOrMergeEntity(request);
                            }
                            else
                            {
                                log.LogInformation("Persona Schema Creation Initiated and is in-progress for " + request.SiteName + ".");
                                tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.PersonaPropertyListGenerated;
                                config.UpdateTenantConfiguration(tConfig);
                            }

                            break;
                        default:
                            // Reached for any tenant status not listed above, for example a
                            // configuration mapped from an existing tenant. Success marks the
                            // tenant UserGroupDeltaCompleted and completes the request in one
                            // pass.
                            log.LogInformation("Persona Schema Creation Invoked for " + request.SiteName + ".");
                            var schemaList = config.GetTenenatSchemaList(tConfig, "users");

                            if (await config.AddUpdatePropertiesAsync(tConfig, schemaList))
                            {
                                tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.UserGroupDeltaCompleted;
                                config.UpdateTenantConfiguration(tConfig);
                                request.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                                _table.InsertOrMergeEntity(request);
                                log.LogInformation($"Completed Provisioning Request for {request.SiteName} ({request.RowKey})");
                                return null;
                            }

                            break;
                    }
                }
                else
                {
                    log.LogWarning("Tenant Configuration for " + request.SiteName + " is not generated due to pending setup, it will automatically try after some time.");
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Pushes every tenant schema entry, with no type filter, into the search index and
        /// completes the request when AddUpdateSearchIndex reports success. A false result, a
        /// missing tenant configuration or an exception returns the request, which Run queues again
        /// with the default 15.
        /// </summary>
        private static SubscriptionRequest UpdateSearchIndex(SubscriptionRequest request, ILogger log)
        {
            log.LogInformation($"Updating Search Index for {request.SiteName} ({request.RowKey})");
            try
            {
                var config = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
                PeopleSyncConfigManager manager = new(config, request.DnsName, request.Environment, MaxSearchIndexCount, log);
                TenantConfig tConfig = manager.GetTenantConfig(request.TenantId, false);
                if (tConfig != null)
                {
                    log.LogInformation("Retrieving properties of " + request.SiteName + ".");
                    var tList = manager.GetTenenatSchemaList(tConfig, null);

                    log.LogInformation($"Updating Search Index of {request.SiteName} ({request.Environment}).");
                    if (manager.AddUpdateSearchIndex(tConfig, tList))
                    {
                        // Only a tenant still at UserPropertyInProgress is advanced to
                        // SearchIndexCreationCompleted, the status that InvokeDeltaSyncs later
                        // accepts; other tenant statuses are left as they are.
                        if (tConfig.RequestStatus == (int)PeopleSyncTenantConfigStatus.UserPropertyInProgress)
                        {
                            tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.SearchIndexCreationCompleted;
                            manager.UpdateTenantConfiguration(tConfig);
                        }

                        request.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                        _table.InsertOrMergeEntity(request);
                        log.LogInformation($"Completed Provisioning Request for {request.SiteName} ({request.RowKey})");
                        return null;
                    }
                }
                else
                {
                    log.LogWarning("Tenant Configuration for " + request.SiteName + " is not generated due to pending setup, it will automatically try after some time.");
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Starts the recurring delta sync, or runs a pending reset or delete, for a tenant whose
        /// configuration exists, and then always returns null. Only a missing configuration or an
        /// exception returns the request for another try.
        /// </summary>
        private static SubscriptionRequest InvokeDeltaSyncs(SubscriptionRequest request, ILogger log)
        {
            // The custom domain, when set, is used in place of the site name in the log messages.
            var siteName = string.IsNullOrEmpty(request.AppManagerCustomDomain) ? request.SiteName : request.AppManagerCustomDomain;
            log.LogInformation($"Invoking Delta Sync Process for {siteName} ({request.RowKey})");
            try
            {
                var configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
                PeopleSyncConfigManager config = new(configSetting, request.DnsName, request.Environment, MaxSearchIndexCount, log);
                TenantConfig tConfig = config.GetTenantConfig(request.TenantId, true);

                if (tConfig != null)
                {
                    // A stop flag takes priority over starting deltas. Within it a reset request
                    // is handled before a delete request, and only one of them runs per pass. Both
                    // queue a message of type ResetTenant.
                    if (tConfig.StopSyncProcess)
                    {
                        //Don't Process Sync if break flag was set to true
                        log.LogInformation($"Sync Process stopped for {siteName} ({request.RowKey})");
                        tConfig.IsSyncProcesStopped = true;

                        if (tConfig.IsResetTenantRequire)
                        {
                            log.LogInformation("Initiating Reset tenant Process.");
                            tConfig.IsResetTenantInprogress = true;
                            // The require flag is cleared and the in-progress flag set in the same
                            // UpdateTenantConfiguration call, so a later pass does not queue the
                            // reset again.
                            tConfig.IsResetTenantRequire = false;
                            tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.InitialSyncAwaiting;
                            Enqueue(configSetting.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, request.TenantId, QueueType.ResetTenant, string.Empty, "Reset Tenant", false, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                        }
                        else if (tConfig.IsDeleteTenantDataRequire)
                        {
                            log.LogInformation("Initiating Delete tenant data Process.");
                            tConfig.IsDeleteTenantDataInprogress = true;
                            tConfig.IsDeleteTenantDataRequire = false;
                            Enqueue(config.Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, tConfig.TenantId, QueueType.ResetTenant, string.Empty, "Reset Tenant", false, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                        }
                        else
                        {
                            log.LogInformation("Sync Process stopped for tenant " + tConfig.TenantId);
                        }

                        // Saved for every stop path, including the plain stop, so
                        // IsSyncProcesStopped is persisted.
                        config.UpdateTenantConfiguration(tConfig);
                    }
                    else if (tConfig.RequestStatus == (int)PeopleSyncTenantConfigStatus.SearchIndexCreationCompleted || tConfig.RequestStatus == (int)PeopleSyncTenantConfigStatus.UserGroupDeltaCompleted)
                    {
                        log.LogInformation("Invoking Delta Syncs.");
                        tConfig.RequestStatus = (int)PeopleSyncTenantConfigStatus.DeltaTaskAwaiting;
                        config.UpdateTenantConfiguration(tConfig);
                        log.LogInformation("Initiating Group / User Delta Sync Process.");
                        Enqueue(configSetting.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString, new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, request.TenantId, QueueType.InitialGroupAgent, string.Empty, "Group Delta Sync", false, tConfig.CurrentRequestId, tConfig.SyncBookmarks), _queues.SyncQueueName);
                    }

                    return null;
                }
                else
                {
                    log.LogWarning("Tenant Configuration for " + siteName + " is not generated due to pending setup, it will automatically try after some time.");
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Sets up configuration files for a newly confirmed custom domain, using
        /// AppManagerCustomDomain for Intranet and HeadlessCustomDomain for other types. A failed
        /// AddCustomDomainInTenantConfig or any exception returns the request unsaved, so Run
        /// retries the whole step after 15 and repeats the clone steps before it.
        /// </summary>
        private static async Task<SubscriptionRequest> GenerateConfigFilesForCustomDomain(SubscriptionRequest subscriptionRequest, ILogger log)
        {
            var customDomain = subscriptionRequest.Type == ProvisionRequestType.Intranet.ToString() ? subscriptionRequest.AppManagerCustomDomain : subscriptionRequest.HeadlessCustomDomain;

            log.LogInformation("Create Tenant Configuration for " + customDomain);
            try
            {
                var configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, subscriptionRequest.DnsName, subscriptionRequest.Environment).Configuration;
                IConfigManager config = subscriptionRequest.Type == ProvisionRequestType.Intranet.ToString() ? new PeopleSyncConfigManager(configSetting, subscriptionRequest.DnsName, subscriptionRequest.Environment, MaxSearchIndexCount, log) : new HeadlessConfigManager(AzureConnectionString, subscriptionRequest.DnsName, subscriptionRequest.Environment, log);

                // Connection properties are written before the tenant configuration is cloned, and
                // Intranet sites also get the persona file cloned.
                await config.AddConnectionPropsAsync(subscriptionRequest);
                await config.CloneTenantConfigForCustomDomain(subscriptionRequest);

                if (subscriptionRequest.Type == ProvisionRequestType.Intranet.ToString())
                {
                    await config.ClonePersonaFileForCustomDomain(subscriptionRequest);
                    if (SupportPeopleSync && subscriptionRequest.RunAzurePeopleSync)
                    {
                        var success = await config.AddCustomDomainInTenantConfig(subscriptionRequest);
                        if (!success)
                        {
                            return subscriptionRequest;
                        }
                    }
                }

                // Intranet sites without people sync stop at AssetsConfigured. Null is returned
                // so the request is not re-enqueued. Every other combination is marked complete
                // and the requester is emailed.
                if (!SupportPeopleSync || !subscriptionRequest.RunAzurePeopleSync)
                {
                    if (subscriptionRequest.Type == ProvisionRequestType.Intranet.ToString())
                    {
                        subscriptionRequest.RequestStatus = SubscriptionRequestStatus.AssetsConfigured;
                        _table.InsertOrMergeEntity(subscriptionRequest);
                        return null;
                    }
                }

                subscriptionRequest.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                _table.InsertOrMergeEntity(subscriptionRequest);
                // Only the requester is emailed here, with no NotifyTo recipient.
                _mail.Send(subscriptionRequest.Email, "Add Custom Domain Request is Completed - " + customDomain, "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>" + "" + " Please review and update tenant configuration for custom domain to complete the application setup.<br /><br /><br />" + "</div>");
                return null;
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                _mail.Send("Generate config files For Custom Domain Failed - " + customDomain, $"Your Request to Generate config files of Custom Domain for '{customDomain}' is failed.  <br />Error Details: {ex}. <br />Contact your Administrator.");
                return subscriptionRequest;
            }
        }

        /// <summary>
        /// Regenerates the stored schema property list for a tenant: it deletes the existing
        /// schemas, fetches fresh properties and writes each one to the tenant table. The tenant
        /// configuration and the queue data are read before the try, so an exception there
        /// propagates out of Run.
        /// </summary>
        private static async Task<SubscriptionRequest> AddUpdateTableProperties(SubscriptionRequest request, ILogger log)
        {
            log.LogInformation("Add/Updating properties started for : " + request.RowKey);

            ConfigurationSettings configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
            PeopleSyncConfigManager config = new(configSetting, request.DnsName, request.Environment, MaxSearchIndexCount, log);

            TenantConfig tConfig = config.GetTenantConfig(request.TenantId, true);
            PeopleSyncQueueData peopleSyncData = new PeopleSyncQueueData(tConfig.PartitionKey, tConfig.RowKey, request.TenantId, QueueType.GeneratePersonaFieldFile, string.Empty, "Generating Storage Properties", true, tConfig.CurrentRequestId);

            try
            {
                IPeopleSyncManager psManager = await config.GetPeopleSyncManager(peopleSyncData, Region, request.Environment);
                // Deletion happens before the fetch. If the fetch throws or returns nothing, the
                // old rows are already gone and the request comes back with its status unchanged,
                // so Run retries after 15.
                await config.DeleteTenentSchemas(tConfig);
                var properties = await psManager.GetTenantSchemaProperties(peopleSyncData);

                if (properties.Count > 0)
                {
                    foreach (TenantSchema schemaProperty in properties)
                    {
                        configSetting.TenantTable.InsertOrMergeEntity(schemaProperty);
                    }

                    log.LogInformation("Add/Updating properties finished for : " + request.RowKey);
                    _mail.Send("Persona Schema Confirmation require for " + request.SiteName, "<div style='width:100%;padding:20px 10px; border:1px solid #eee'>" + "Persona Schema fields are generated for your new site request! Please visit " + PortalUrl + "/Subscription/Status/" + request.RequestId + " to confirm the fields for update in " + request.SiteName + "." + "</div>");
                    // RegeneratePPLCompleted is not a status Run dispatches on, so returning null
                    // here ends the loop for this request.
                    request.RequestStatus = SubscriptionRequestStatus.RegeneratePPLCompleted;
                    _table.InsertOrMergeEntity(request);
                    return null;
                }

                log.LogError("Issue on User/Group Sync for : " + request.RowKey);
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Applies the stored "users" schema rows of the tenant as properties and completes the
        /// request on success. A missing configuration, a false result or an exception returns the
        /// request for another try after 15.
        /// </summary>
        private static async Task<SubscriptionRequest> GeneratePersonaQueryFieldAsync(SubscriptionRequest request, ILogger log)
        {
            log.LogInformation($"Reprocess Persona Query fields for {request.SiteName} ({request.RowKey})");
            try
            {
                ConfigurationSettings configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
                PeopleSyncConfigManager config = new(configSetting, request.DnsName, request.Environment, MaxSearchIndexCount, log);
                TenantConfig tConfig = config.GetTenantConfig(request.TenantId, true);
                if (tConfig != null)
                {
                    log.LogInformation("Persona Schema Creation Invoked for " + request.SiteName + ".");
                    // Reads the rows directly from the tenant table rather than through
                    // GetTenenatSchemaList, doubling single quotes in TenantId for the filter
                    // literal.
                    var tList = configSetting.TenantTable.RetrieveEntities<TenantSchema>($"PartitionKey eq 'TenantSchema' and TenantId eq '{request.TenantId?.Replace("'", "''")}' and Type eq 'users'");

                    if (await config.AddPropertiesAsync(tConfig, tList))
                    {
                        request.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                        _table.InsertOrMergeEntity(request);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
            }

            return request;
        }

        /// <summary>
        /// Deletes the tenant's stored schemas and completes the request. The tenant configuration
        /// is read before the try, so a failure there propagates out of Run.
        /// </summary>
        private static async Task<SubscriptionRequest> DeleteTenantSchemaProperties(SubscriptionRequest request, ILogger log)
        {
            log.LogInformation("deleting properties started for Tenant : " + request.TenantId);

            ConfigurationSettings configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
            PeopleSyncConfigManager config = new(configSetting, request.DnsName, request.Environment, MaxSearchIndexCount, log);

            TenantConfig tConfig = config.GetTenantConfig(request.TenantId, true);

            try
            {
                if (tConfig != null)
                {
                    await config.DeleteTenentSchemas(tConfig);
                    request.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                    _table.InsertOrMergeEntity(request);
                    log.LogError("deleted properties for Tenant : " + request.TenantId);
                }

                // Null is returned whether or not a configuration was found, so a missing tenant
                // leaves the status unchanged and nothing is queued again; only an exception
                // returns the request for a retry.
                return null;
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                return request;
            }
        }

        /// <summary>
        /// Same pattern as DeleteTenantSchemaProperties, but it removes persona settings through
        /// DeletePersonaSettings instead of schemas.
        /// </summary>
        private static async Task<SubscriptionRequest> DeletePersonaSettings(SubscriptionRequest request, ILogger log)
        {
            log.LogInformation("deleting persona settings started for Tenant : " + request.TenantId);

            ConfigurationSettings configSetting = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment).Configuration;
            PeopleSyncConfigManager config = new(configSetting, request.DnsName, request.Environment, MaxSearchIndexCount, log);

            TenantConfig tConfig = config.GetTenantConfig(request.TenantId, true);

            try
            {
                if (tConfig != null)
                {
                    await config.DeletePersonaSettings(tConfig);
                    request.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                    _table.InsertOrMergeEntity(request);
                    log.LogError("deleted persona settings for Tenant : " + request.TenantId);
                }

                // As in the schema deletion, a missing tenant configuration also ends the loop
                // without changing the stored status.
                return null;
            }
            catch (Exception ex)
            {
                log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                return request;
            }
        }
    }
}
