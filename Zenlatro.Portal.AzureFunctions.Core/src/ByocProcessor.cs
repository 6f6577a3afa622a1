/*
 * Drives BYOC requests stored in the ByocRequests table through their lifecycle. UpdateByocRequest
 * takes an HTTP callback for a request still in Requested status, records either success
 * (Deploying, with addresses and path) or failure, saves the row and puts it on the BYOC provision
 * queue. Provision handles each queue message by reloading the current row, advancing it by at
 * most one status step through UpdateCustomFilter, ProvisionSite or a direct completion, and
 * re-enqueueing it with a delay while it is unfinished. The table managers, mail manager and queue
 * names are static and built once from environment variables in the static constructor, so every
 * call shares them.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Enums;


namespace Zenlatro.Portal.AzureFunctions.Core
{
    using Zenlatro.Portal.Common.Interfaces;
    using Zenlatro.Portal.Common.Utilities;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Threading.Tasks;

    public class ByocProcessor
    {
        /// <summary>
        /// Read once at type load. A missing variable gives 6, while a non-numeric value makes
        /// int.Parse throw during type initialization. The value is passed to every ConfigGenerator
        /// and PeopleSyncConfigManager created here.
        /// </summary>
        static readonly int MaxSearchIndexCount = int.Parse(Environment.GetEnvironmentVariable("MaxSearchIndexCount") ?? "6");

        /// <summary>
        /// True only when the variable parses as boolean true. An absent, empty or unparsable value
        /// leaves header validation switched off in IsValidRequest.
        /// </summary>
        private static readonly bool ValidateRequest = bool.TryParse(Environment.GetEnvironmentVariable("ValidateRequest"), out bool val) && val;

        /// <summary>
        /// An explicit connection string wins. Otherwise one is built from the account name and
        /// endpoint suffix, and an empty string is the last fallback. The same value feeds the
        /// tables, the queue and the config generators.
        /// </summary>
        static readonly string AzureConnectionString = Environment.GetEnvironmentVariable("AzureConnectionString")
            ?? Common.Utilities.Utility.FormKeylessConnectionString(Environment.GetEnvironmentVariable("AzureConnectionString__accountName"), Environment.GetEnvironmentVariable("EndpointSuffix"))
             ?? string.Empty;

        static readonly string PortalUrl = Environment.GetEnvironmentVariable("PortalUrl") ?? "https://portal.example";
        static readonly string Region = Environment.GetEnvironmentVariable("Region") ?? string.Empty;
        static readonly string NotifyTo = Environment.GetEnvironmentVariable("NotifyTo") ?? string.Empty;
        static readonly EmailSettings EmailSetting = JsonConvert.DeserializeObject<EmailSettings>(Environment.GetEnvironmentVariable("EmailSettings"));
        /// <summary>
        /// Static field initializers run in textual order before the static constructor body, so
        /// this instance exists before the table and mail managers are assigned. Its methods only
        /// read those managers later.
        /// </summary>
        public static ByocProcessor Instance { get; } = new ByocProcessor();
        private static readonly ITableManager _table;
        private static readonly ITableManager _byocTable;
        private static readonly IEmailManager _mail;
        private static readonly IQueueNames _queues;

        /// <summary>
        /// Runs after all static field initializers above, so Region, AzureConnectionString and
        /// EmailSetting are already populated when the shared managers are built. An exception here
        /// makes every later use of the type fail with a TypeInitializationException.
        /// </summary>
        static ByocProcessor()
        {
            _queues = new QueueNames(Region);
            _table = new TableManager(AzureConnectionString, "Subscriptions");
            _byocTable = new TableManager(AzureConnectionString, "ByocRequests");
            _mail = new EmailManager(EmailSetting);
        }

        /// <summary>
        /// HTTP callback that reports a deployment result for a BYOC request. Returns 400 for an
        /// unknown id, an already handled request or any exception. Returns 401 when the auth code
        /// check fails, and 200 after the row is saved and queued.
        /// </summary>
        public async Task<IActionResult> UpdateByocRequest(string id, HttpRequest request, ILogger log)
        {
            try
            {
                var byoc = _byocTable.RetrieveEntityById<ByocRequest>(id);
                if (byoc == null)
                {
                    return new BadRequestObjectResult("Invalid Request.");
                }

                // Authentication is checked before the status test, so an unauthenticated caller
                // gets 401 without learning whether the request was already processed.
                if (!IsValidRequest(id, byoc.TenantId, request, log))
                {
                    log.LogInformation("Access Denied. Reason: Invalid hash.");
                    return new UnauthorizedObjectResult("Access Denied.");
                }

                // Only Requested is accepted, so a repeated callback cannot overwrite a request
                // that has already moved to Deploying or Failed.
                if (byoc.Status != ByocRequestStatus.Requested)
                {
                    return new BadRequestObjectResult("Request already processed.");
                }

                var requestBody = await new StreamReader(request.Body).ReadToEndAsync();
                log.LogInformation("requestBody: {requestBody}", requestBody);

                // An empty body deserializes to null; the Success access then throws into the
                // catch, producing the generic 400.
                var byoctRequest = JsonConvert.DeserializeObject<ByocResultRequest>(requestBody);
                if (!byoctRequest.Success)
                {
                    byoc.Status = ByocRequestStatus.Failed;
                    byoc.ProcessedOn = DateTime.UtcNow;
                    byoc.ErrorMessage = byoctRequest.Message ?? "Deployment failed.";
                    log.LogInformation("Deployment failed for ID: {Id}. Message: {Message}", id, byoctRequest.Message);
                }
                else
                {
                    byoc.Status = ByocRequestStatus.Deploying;
                    byoc.ProcessedOn = DateTime.UtcNow;
                    byoc.PublicIpAddress = byoctRequest.PublicIPAddress;
                    byoc.PrivateIpAddress = byoctRequest.PrivateIPAddress;
                    byoc.Path = byoctRequest.Path;
                    log.LogInformation("Deployment Request captured for ID: {Id}. {Message} - {PublicIPAddress} - {PrivateIPAddress} - {Path}", id, byoctRequest.Message, byoctRequest.PublicIPAddress, byoctRequest.PrivateIPAddress, byoctRequest.Path);
                }

                // Failed requests are saved and queued as well. When Provision picks them up,
                // Failed falls into its default branch and the chain stops after logging. A delay
                // of 1 is the shortest one used in this class.
                _byocTable.InsertOrReplaceEntity(byoc);
                Enqueue(AzureConnectionString, byoc, _queues.ByocProvisionQueueName, 1);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "An error occurred while processing mobile configuration for ID: {Id}", id);
                return new BadRequestObjectResult("An unexpected error occurred.");
            }

            return new OkObjectResult("Request Updated");            
        }

        /// <summary>
        /// Writes the container endpoint into the PeopleSync tenant configuration and into the
        /// matching SPA subscription row. Returns true only when both were written. A missing
        /// subscription, ConfigurePeopleSync set to the exact string "false", a null tenant config
        /// or any exception yields false.
        /// </summary>
        private static bool UpdateCustomFilterAssembly(string requestId, string endpoint, ILogger log)
        {
            bool result = false;
            try
            {
                var table = new TableManager(AzureConnectionString, "Subscriptions");
                // Single quotes in the id are doubled so the value stays inside the quoted literal
                // of the table filter. A null id becomes an empty literal.
                var request = table.RetrieveEntity<SubscriptionRequest>($"Type eq '{ProvisionRequestType.SPA}' and RequestId eq '{requestId?.Replace("'", "''")}'");
                if (request == null)
                {
                    log.LogInformation("Invalid Subscription Request.");
                    return result;
                }
                log.LogInformation($"Generating Tenant Configuration for {request.SiteName} ({request.RowKey})");
                if (request.ConfigurePeopleSync == "false")
                {
                    log.LogInformation("PeopleSync Configuration Not enabled for this request.");
                    return result;
                }

                var configuration = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, request.DnsName, request.Environment);
                var pmScManager = new PeopleSyncConfigManager(configuration.Configuration
                        , request.DnsName, request.Environment, MaxSearchIndexCount, log);
                var config = pmScManager.GetTenantConfig(request.TenantId, true);
                if (config != null)
                {
                    config.CustomFilterAssembly = endpoint;
                    // The tenant config is updated before the subscription row. If the row write
                    // throws, the tenant config keeps the new endpoint while the method returns
                    // false.
                    pmScManager.UpdateTenantConfiguration(config);
                    request.CustomFilterAssembly = endpoint;
                    table.InsertOrReplaceEntity(request);
                    result = true;
                }
                else
                {
                    log.LogWarning($"Tenant Configuration for {request.SiteName} is not generated due to pending setup.");
                }
            }
            catch (Exception e)
            {
                log.LogError($"Exception:Type-{e.GetType()} - {e}");
            }
            return result;
        }

        /// <summary>
        /// Skipped entirely unless ValidateRequest is on. Otherwise the header value is passed to
        /// Utility.ValidatePasscode together with the string requestId:tenantId:date, where date is
        /// the server's local date in MM-dd-yyyy form.
        /// </summary>
        private static bool IsValidRequest(string requestId, string tenantId, HttpRequest request, ILogger log)
        {
            if (!ValidateRequest)
            {
                return true;
            }

            string authcode = GetAuthCodeFromHeaders(request, "x-zenlatro-authcode", log);
            if (string.IsNullOrEmpty(authcode))
            {
                log.LogInformation("Invalid request: Missing or empty authentication code.");
                return false;
            }

            bool isValid = Utility.ValidatePasscode($"{requestId}:{tenantId}:{DateTimeOffset.Now.ToString("MM-dd-yyyy")}", authcode);
            if (!isValid)
            {
                log.LogInformation("Invalid request: Failed passcode validation.");
            }

            return isValid;
        }

        /// <summary>
        /// When the header is absent, TryGetValue leaves value as an empty StringValues, which
        /// converts to a null string. Several header values convert to one comma-joined string.
        /// </summary>
        private static string GetAuthCodeFromHeaders(HttpRequest request, string key, ILogger log)
        {
            if (!request.Headers.TryGetValue(key, out var value))
            {
                log.LogInformation("Access Denied. Reason: " + key + " missing.");
            }

            return value;
        }

        /// <summary>
        /// Queue handler for one BYOC step. The message supplies only RequestId and
        /// SubscriptionRequestId. The row is reloaded from the table so the switch acts on the
        /// stored status rather than the status at enqueue time.
        /// </summary>
        public async Task Provision(string myQueueItem, ILogger log)
        {

            var queueRequest = JsonConvert.DeserializeObject<ByocRequest>(myQueueItem);
            var byoc = _byocTable.RetrieveEntityById<ByocRequest>(queueRequest.RequestId);
            using (log.BeginScope(new Dictionary<string, object>
            {
                ["QueueTrigger"] = _queues.ByocProvisionQueueName,
                ["TenantId"] = byoc.TenantId,
                ["SiteName"] = byoc.SiteName,
                ["RequestId"] = byoc.RequestId
            }))
            {
                // Delay used for re-enqueueing: 15 unless a branch lowers it, to 1 after a custom
                // filter step or 5 after a site provisioning step. Setting byoc to null anywhere
                // below stops the chain; a non-null byoc is queued again at the end.
                var visibilityDelay = 15;
                switch (byoc.Status)
                {
                    case ByocRequestStatus.Deploying:
                    case ByocRequestStatus.CustomFilterUpdating:
                    case ByocRequestStatus.CustomFilterUpdated:
                    case ByocRequestStatus.SiteProvisioning:
                        // UpdateCustomFilter returns null once the request is Completed, which
                        // ends the chain. A CustomFilterFailed request comes back non-null and is
                        // queued again, but that status hits the default branch next time and
                        // stops. After an exception the status is unchanged, so the step is
                        // retried with delay 1.
                        if (byoc.RequestType == ByocRequestType.CustomFilter)
                        {
                            var subscriptionRequest = _table.RetrieveEntityById<HeadlessSubscriptionRequest>(queueRequest.SubscriptionRequestId);
                            if (subscriptionRequest != null)
                            {
                                byoc = UpdateCustomFilter(byoc, subscriptionRequest, log);
                                visibilityDelay = 1;
                            }
                            else
                            {
                                // A missing subscription leaves byoc set, so the same request is
                                // re-enqueued with delay 15 and looked up again.
                                log.LogInformation($"Invalid Subscription Request for {byoc.RequestId} ({byoc.SubscriptionRequestId}).");
                            }
                        }
                        else if (byoc.RequestType == ByocRequestType.Subdomain)
                        {                            
                            var subscriptionRequest = _table.RetrieveEntityById<HeadlessSubscriptionRequest>(queueRequest.SubscriptionRequestId);
                            if (subscriptionRequest != null)
                            {
                                // When the subscription is already completed, the BYOC row is
                                // closed. Its version, instance count and idle timeout are merged
                                // into the subscription, so these settings reach the subscription
                                // only at this point.
                                if (subscriptionRequest.RequestStatus == SubscriptionRequestStatus.RequestCompleted)
                                {
                                    byoc.Status = ByocRequestStatus.Completed;
                                    _byocTable.InsertOrReplaceEntity(byoc);
                                    subscriptionRequest.Version = byoc.Version;
                                    subscriptionRequest.NumberOfInstances = byoc.NumberOfInstances;
                                    subscriptionRequest.IdleTimeoutInMinutes = byoc.IdleTimeoutInMinutes;
                                    _table.InsertOrMergeEntity(subscriptionRequest);
                                    byoc = null;
                                }
                                else 
                                {
                                    // ProvisionSite advances the status by one stage and returns
                                    // null when it reaches Completed.
                                    byoc = await ProvisionSite(byoc, subscriptionRequest, log);
                                    visibilityDelay = 5;
                                }
                            }
                            else
                            {
                                log.LogInformation($"Invalid Subscription Request for {byoc.RequestId} ({byoc.SubscriptionRequestId}).");
                            }

                        }
                        else if(byoc.RequestType == ByocRequestType.Update || byoc.RequestType == ByocRequestType.InstanceUpdate)
                        {
                            // Update and InstanceUpdate requests complete on first pickup with no
                            // provisioning work. Any other request type reaching this case keeps
                            // byoc non-null and is re-enqueued unchanged with delay 15.
                            byoc.Status = ByocRequestStatus.Completed;
                            _byocTable.InsertOrReplaceEntity(byoc);
                            byoc = null;
                        }
                        break;
                    // Covers Requested, Failed, Completed, CustomFilterFailed and any other status
                    // not listed above.
                    default:
                        log.LogInformation("No action to perform.");
                        byoc = null;
                        break;
                }

                if (byoc != null)
                {
                    // Re-enqueueing the whole entity is what drives the next step; the handler
                    // itself never loops.
                    Enqueue(AzureConnectionString, byoc, _queues.ByocProvisionQueueName, visibilityDelay);
                    log.LogInformation("Request is moved to provisioning processing.");
                    byoc = null;
                }
            }
        }

        /// <summary>
        /// Returns null, ending the queue chain, in two cases: when the environment has no BYOC
        /// custom filter configuration (nothing is saved), and when the update succeeds. Otherwise
        /// it returns the saved request for another pass.
        /// </summary>
        private static ByocRequest UpdateCustomFilter(ByocRequest request, HeadlessSubscriptionRequest subscriptionRequest, ILogger log)
        {
            log.LogInformation("Updating Custom Filter : " + request.RequestId + " - "+ request.SiteName);
            try
            {
                var configuration = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, subscriptionRequest.DnsName, subscriptionRequest.Environment);
                if (configuration.Configuration.EnvironmentConfiguration.ByocContainerConfig == null
                    || configuration.Configuration.EnvironmentConfiguration.ByocContainerConfig?.CustomFilter == null)
                {
                    log.LogInformation("BYOC Container configuration is not enabled.");
                    return null;
                }
                var containerConfig = configuration.Configuration.EnvironmentConfiguration.ByocContainerConfig.CustomFilter;

                request.ContainerApiUrl = $"https://{request.SiteName}/{request.Path}";
                if (!UpdateCustomFilterAssembly(request.SubscriptionRequestId, request.ContainerApiUrl, log))
                {
                    log.LogInformation("Updating Custom Filter Assmebly endpoint is failed");
                    request.Status = ByocRequestStatus.CustomFilterFailed;
                }
                else
                {
                    request.Status = ByocRequestStatus.Completed;
                }
                
                // Saved on both outcomes so the stored status matches what Provision reads when
                // the next message arrives.
                _byocTable.InsertOrReplaceEntity(request);

                return request.Status == ByocRequestStatus.Completed ? null : request;

            }
            catch (Exception e)
            {
                log.LogError($"Exception:Type-{e.GetType()} - {e}");
                // On an exception the failure is mailed with the exception text and the request is
                // returned unchanged. Provision then queues it again and the update is retried.
                _mail.Send("BYOC Custom Filter Update Failed - " + request.TenantId, $"Your Request to update Custom Filter for '{request.TenantId}' is failed.  <br />Error Details: {e}. <br />Contact your Administrator.");
                return request;
            }
        }
        /// <summary>
        /// Performs one stage of site provisioning per call, chosen by the current status, then
        /// saves the row. Deploying configures the Front Door and moves to SubdomainUpdating.
        /// SubdomainUpdating adds the DNS record set and moves to SubdomainUpdated.
        /// SubdomainUpdated waits for custom domain approval, then sets up the endpoint and
        /// security policy associations and moves to SiteProvisioning. SiteProvisioning completes
        /// both the request and the subscription.
        /// </summary>
        private static async Task<ByocRequest> ProvisionSite(ByocRequest request, HeadlessSubscriptionRequest subscriptionRequest, ILogger log)
        {
            log.LogInformation("Provisioning Site : " + request.SiteName);

            try
            {
                var configuration = new ConfigGenerator(true, AzureConnectionString, MaxSearchIndexCount, subscriptionRequest.DnsName, subscriptionRequest.Environment);
                if (configuration.Configuration.EnvironmentConfiguration.ByocContainerConfig == null
                    || configuration.Configuration.EnvironmentConfiguration.ByocContainerConfig?.CustomFilter == null)
                {
                    log.LogInformation("BYOC Container configuration is not enabled.");
                    return null;
                }

                var containerConfig = configuration.Configuration.EnvironmentConfiguration.ByocContainerConfig.CustomFilter;
                var pmScManager = new PeopleSyncConfigManager(configuration.Configuration, subscriptionRequest.DnsName, subscriptionRequest.Environment, MaxSearchIndexCount, log);
                var fd = new PremiumFrontDoor(subscriptionRequest, configuration.Configuration.PrimaryDns, log);
                // The front door object is initialized once per call and then used through the
                // SubscriptionManager for whichever stage runs.
                await fd.Initialize();
                var subscription = new SubscriptionManager(fd);
                switch (request.Status)
                {
                    case ByocRequestStatus.Deploying:
                        await subscription.ConfigureFrontDoorAsync();
                        request.Status = ByocRequestStatus.SubdomainUpdating;
                        break;
                    case ByocRequestStatus.SubdomainUpdating:
                        await subscription.AddDnsRecordSetAsync(subscriptionRequest.DnsPrefix);
                        request.Status = ByocRequestStatus.SubdomainUpdated;
                        break;
                    case ByocRequestStatus.SubdomainUpdated:

                        // Until the custom domain is approved, the method returns early without
                        // saving and the status stays at SubdomainUpdated. Provision re-enqueues
                        // it with delay 5, so approval is checked again.
                        if (!await subscription.IsCustomDomainApproved())
                        {
                            return request;
                        }
                        await subscription.ConfigureEndPointAssociation();
                        await subscription.ConfigureSecurityPolicyAssociation();
                        request.Status = ByocRequestStatus.SiteProvisioning;
                        break;
                    case ByocRequestStatus.SiteProvisioning:
                        var url = request.SiteName;
                        // Only subscription requests of type Byoc get the completion mail; other
                        // types complete without one.
                        if (subscriptionRequest.Type == ProvisionRequestType.Byoc.ToString())
                        {
                            // The token is URL-escaped because it is placed in a query string.
                            // GenerateToken gets 1440, and the mail tells the recipient the link
                            // expires in 24 hrs.
                            var message = $"Your site request has been completed successfully! Please visit your site " +
                                    $"https://{url}/Tenant/Config?token={System.Uri.EscapeDataString(Utility.GenerateToken(url, 1440))} ";
                            _mail.Send($"{subscriptionRequest.Email}," + NotifyTo,
                               $"New Site Request Completed - {url}",
                              $"<div style='width:100%;padding:20px 10px; border:1px solid #eee'>{message}"
                                 + $"to complete the application setup.<br /><i>(Please note, this configuration setup link will expire in 24 hrs)</i>"
                                 + $"<br /><br />P.S: You need to add Azure Active Directory application and set redirect URI to https://{url}/oauth2/acs <br /><br /></div>");
                        }
                        log.LogInformation("Site provision completed : " + url);
                        request.Status = ByocRequestStatus.Completed;
                        // Marking the subscription RequestCompleted means a later Subdomain pass
                        // in Provision takes the branch that closes the BYOC row and copies its
                        // settings.
                        subscriptionRequest.RequestStatus = SubscriptionRequestStatus.RequestCompleted;
                        _table.InsertOrMergeEntity(subscriptionRequest);
                        break;
                }
                // Reached for every stage except the approval wait. A status not handled by the
                // switch is saved unchanged.
                _byocTable.InsertOrReplaceEntity(request);

                return request.Status == ByocRequestStatus.Completed ? null : request;
            }
            catch (Exception e)
            {
                log.LogError($"Exception:Type-{e.GetType()} - {e}");
                // On failure the exception is mailed and the request is returned unchanged, so the
                // caller re-enqueues it and the same stage runs again.
                _mail.Send("New Site Request Failed - " + subscriptionRequest.SiteName, $"Your Request to create new site for '{subscriptionRequest.SiteName}' is failed.  <br />Error Details: {e}. <br />Contact your Administrator.");
                return request;
            }
        }

        /// <summary>
        /// The dynamic cast makes the InsertEntity overload be chosen at run time from the actual
        /// type of request, here ByocRequest, rather than object.
        /// </summary>
        private static void Enqueue(string azureConnectionString, object request, string queueName, int visibilityDelay = 0)
        {
            var queue = new QueueManager(azureConnectionString, queueName);
            queue.InsertEntity((dynamic)request, visibilityDelay);
        }
    }
}
