/*
 * Provisions a customer site on Azure: DNS records, Front Door custom domains in Microsoft.Cdn
 * profiles, route and security-policy links, a web-app host-name binding, Application Insights
 * with a Log Analytics workspace, and a storage account made by template deployment. The request
 * type picks one of three sets of Front Door settings in the primary DnsConfig: AppManager,
 * Headless or Containers, with the AppManager settings as the fallback in most places. Nearly
 * every step is an HTTP call on a resource-manager path through the injected IMicrosoftManager.
 * CreateRecordSet instead writes DNS through the Azure SDK with the primary's client-secret
 * credential. Several steps read the custom domain back from the profile: the _dnsauth TXT record,
 * the validation check and the route and policy links, which match it by name. Those steps throw
 * or find nothing unless the domain was created first.
 */
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Dns;
using Azure.ResourceManager.Dns.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Threading.Tasks;


namespace Zenlatro.Portal.AzureFunctions.Core.Implementation
{
    /// <summary>
    /// Serves one provisioning request with one pair of settings. Its methods read the same
    /// _request and _primary fields, so each site needs its own instance. The three delete and
    /// remove operations are not supported.
    /// </summary>
    public class PremiumFrontDoor : IFrontDoor
    {
        private readonly ILogger _log;
        /// <summary>
        /// Not readonly, but it is assigned only in the constructor. Every GET, PUT and PATCH in
        /// this class goes through it; only CreateRecordSet uses its own ARM client.
        /// </summary>
        private IMicrosoftManager _microsoftManager;
        /// <summary>
        /// Source of the subscription, Front Door, DNS zone, App Insights and storage settings.
        /// Fields that come per request type, such as FrontDoorName, HeadlessFrontDoorName and
        /// ContainersFrontDoorName, are chosen by comparing _request.Type with the enum names.
        /// </summary>
        private readonly DnsConfig _primary;
      
        /// <summary>
        /// Supplies the Type that selects a profile, plus the SiteName, DnsPrefix,
        /// StorageAccountName, Company and Environment used to name and tag resources.
        /// </summary>
        private readonly SubscriptionRequest _request;
        private readonly ByocRequest _byocRequest;
        /// <summary>
        /// Read only by AddWebAppBinding, for the web app's resource group, app name and CNAME
        /// label.
        /// </summary>
        private readonly DnsConfig _secondary;

        /// <summary>
        /// Both trailing parameters are optional. When no manager is passed, a MicrosoftManager is
        /// built from the primary tenant, client id and secret with TokenType.Azure. The
        /// constructor makes no calls; token setup is left to Initialize.
        /// </summary>
        public PremiumFrontDoor(SubscriptionRequest request, DnsConfig primary, ILogger log, DnsConfig secondary = null, IMicrosoftManager microsoftManager = null)
        {
            _request = request;
            _primary = primary;
            // With no secondary, the web-app binding targets the primary's app name and resource
            // group.
            _secondary = secondary ?? primary;
            _log = log;
            // Reads primary.TenantId here, so a null primary fails at construction when no manager
            // is supplied.
            _microsoftManager = microsoftManager ?? new MicrosoftManager(primary.TenantId, primary.ClientId, primary.ClientSecret, TokenType.Azure);
        }

        /// <summary>
        /// The only place in this class that calls InitializeAccessToken on the manager. Callers
        /// await it themselves, apart from construction.
        /// </summary>
        public async Task Initialize()
        {
            await _microsoftManager.InitializeAccessToken();
        }

        /// <summary>
        /// Writes the DNS records that prove ownership of, or route, the host name prefix + zone.
        /// Which records are written depends on whether a custom-domain verification id is
        /// configured.
        /// </summary>
        public async Task AddDnsRecordSetAsync(string dnsPrefix)
        {
            // A configured verification id means TXT proof records instead of a plain CNAME.
            if (!string.IsNullOrEmpty(_primary.CustomDomainVerificationId))
            {
                // asuid.<prefix> carries the verification id itself, and only for AppManager and
                // Headless requests. Containers and other types skip it. Example: prefix "shop"
                // gives the record name "asuid.shop".
                if (_request.Type == ProvisionRequestType.AppManager.ToString() || _request.Type == ProvisionRequestType.Headless.ToString())
                    await CreateOrUpdateRecordSet($"asuid.{dnsPrefix}", _primary.CustomDomainVerificationId, DnsRecordType.TXT);
               // The empty value is only a default. CreateOrUpdateRecordSet sees the _dnsauth
               // prefix and swaps in the validation token read from the Front Door custom domain.
               // That domain must already be readable in the profile, or this call throws.
               await CreateOrUpdateRecordSet($"_dnsauth.{dnsPrefix}", string.Empty, DnsRecordType.TXT);
            }
            else
            {
                // Only Headless takes HeadlessCnameRecord. AppManager and every other type use
                // CnameRecord, so the first and last arms give the same value.
                var cNameRecord = _request.Type == ProvisionRequestType.AppManager.ToString() ? _primary.CnameRecord :
                _request.Type == ProvisionRequestType.Headless.ToString() ? _primary.HeadlessCnameRecord : _primary.CnameRecord;
                // The record name is the bare prefix, and the target is the chosen CNAME label.
                await CreateOrUpdateRecordSet(dnsPrefix, cNameRecord, DnsRecordType.CNAME);
            }
        }

        public async Task ConfigureWebAppsAsync()
        {
            // Nothing is bound unless ConfiguredInWebApps is set on the primary settings.
            if (_primary.ConfiguredInWebApps)
                await AddWebAppBinding();
        }

        /// <summary>
        /// Attaches the site's custom domain to the route of the type's Front Door endpoint,
        /// keeping domains already on it.
        /// </summary>
        public async Task ConfigureEndPointAssociation()
        {
            await CustomDomainEndPointAssociation();
        }
        /// <summary>
        /// Attaches the custom domain to the type's security policy. Does nothing when no policy
        /// name is configured.
        /// </summary>
        public async Task ConfigureSecurityPolicyAssociation()
        {
            await CustomDomainSecurityPolicyAssociation();
        }

        public Task DeleteDnsRecordSetAsync()
        {
            // Returns a faulted task rather than throwing, so the NotSupportedException surfaces
            // only when the task is awaited.
            return Task.FromException(new NotSupportedException());
        }

        public Task RemoveWebAppsAsync()
        {
            // Faulted task as well; the exception is raised at the await, not at the call.
            return Task.FromException(new NotSupportedException());
        }

        /// <summary>
        /// Only the profile matching the request type is configured (types other than Headless and
        /// Containers take the AppManager profile, as the later steps read it), and only when that
        /// profile's name is set; otherwise nothing happens. The custom domain is created before the
        /// CNAME that points at it.
        /// </summary>
        public async Task ConfigureFrontDoorAsync()
        {
            if (_request.Type != ProvisionRequestType.Headless.ToString() && _request.Type != ProvisionRequestType.Containers.ToString() && !string.IsNullOrEmpty(_primary.FrontDoorName))
            {
                // A missing routing rule is passed as an empty string. That makes
                // CreateCustomDomainInFrontDoor log and return without creating the domain, yet
                // the CNAME on the next line is still written.
                await CreateCustomDomainInFrontDoor(_primary.FrontDoorName, _primary.FrontDoorCustomDomain, !string.IsNullOrEmpty(_primary.FrontDoorRoutingRule) ? _primary.FrontDoorRoutingRule : string.Empty);
                // Writes the CNAME _request.DnsPrefix → FrontDoorCustomDomain, the profile's
                // configured host, in the DNS zone.
                await CreateOrUpdateFrontDoorRecordSet(_primary.FrontDoorCustomDomain);
            }
            else if (_request.Type == ProvisionRequestType.Headless.ToString() && !string.IsNullOrEmpty(_primary.HeadlessFrontDoorName))
            {
                // Same two steps with the Headless profile name, host and routing rule.
                await CreateCustomDomainInFrontDoor(_primary.HeadlessFrontDoorName, _primary.HeadlessFrontDoorCustomDomain, !string.IsNullOrEmpty(_primary.HeadlessFrontDoorRoutingRule) ? _primary.HeadlessFrontDoorRoutingRule : string.Empty);
                await CreateOrUpdateFrontDoorRecordSet(_primary.HeadlessFrontDoorCustomDomain);
            }
            else if (_request.Type == ProvisionRequestType.Containers.ToString() && !string.IsNullOrEmpty(_primary.ContainersFrontDoorName))
            {
                // Same two steps with the Containers profile name, host and routing rule.
                await CreateCustomDomainInFrontDoor(_primary.ContainersFrontDoorName, _primary.ContainersFrontDoorCustomDomain, !string.IsNullOrEmpty(_primary.ContainersFrontDoorRoutingRule) ? _primary.ContainersFrontDoorRoutingRule : string.Empty);
                await CreateOrUpdateFrontDoorRecordSet(_primary.ContainersFrontDoorCustomDomain);
            }
        }

        public Task RemoveFrontDoorAsync()
        {
            // Faulted task; Front Door removal is not supported here.
            return Task.FromException(new NotSupportedException());
        }

        public async Task<bool> IsCustomDomainApproved()
        {
            // True only when the domain's validation state reads "approved" in any letter case. An
            // HTTP failure throws instead of returning false.
            return await GetCustomDomainValidationState();
        }

        public async Task<AppInsight> ConfigureAppInsightAsync(dynamic connection)
        {
            // Both Location and AppInsightResourceGroup must be set. Otherwise no resource is
            // touched and the caller gets null rather than an AppInsight.
            if ((!string.IsNullOrEmpty(_primary.Location) && !string.IsNullOrEmpty(_primary.AppInsightResourceGroup)))
                return await CreateOrUpdateAppInsight(connection);
            else
                return null;
        }

        public async Task CreateWebStorageAccount()
        {
            // Deploys the storage account for _request.StorageAccountName, then sets its lifecycle
            // policy. A failure at either step throws.
            await CreateOrUpdateStorageAccountUsingDeployment();
        }

        /// <summary>
        /// Writes one record set through the Azure SDK rather than the manager, authenticating with
        /// the primary's client secret. The TXT branch stores validationToken and the CNAME branch
        /// stores cNameRecord, so callers put the record's value in the matching argument.
        /// Protected virtual so a subclass can replace the DNS write.
        /// </summary>
        protected virtual async Task CreateRecordSet(string recordSetName, string cNameRecord, DnsRecordType recordType, string validationToken)
        {
            var tenantId = _primary.TenantId;
            var clientId = _primary.ClientId;
            var clientSecret = _primary.ClientSecret;
            // The zone can sit in its own subscription and resource group, apart from the Front
            // Door ones used elsewhere.
            var zoneSubscriptionId = _primary.ZoneSubscriptionId;
            var zoneResourceGroupName = _primary.ZoneResourceGroup;
            var zoneName = _primary.ZoneName;

            // Initialize credentials and ARM client, at the Resource Manager address of the app setting AzureManagementUri
            var credential = new ClientSecretCredential(tenantId, clientId, clientSecret);
            // The same URI serves as both the Resource Manager endpoint and the token audience of
            // the ARM environment.
            var armClient = new ArmClient(credential, default, new ArmClientOptions { Environment = new ArmEnvironment(new Uri(MicrosoftManager.AZURE_MANAGEMENT_RESOURCE_URI), MicrosoftManager.AZURE_MANAGEMENT_RESOURCE_URI) });
            var subscription = armClient.GetSubscriptionResource(new ResourceIdentifier($"/subscriptions/{zoneSubscriptionId}"));
            // The SDK Get calls throw if the resource group or zone is missing, which ends the
            // write before any record is sent.
            var resourceGroup = await subscription.GetResourceGroupAsync(zoneResourceGroupName);
            var dnsZone = await resourceGroup.Value.GetDnsZoneAsync(zoneName);

            // Any record type other than TXT is written as a CNAME.
            if (recordType == DnsRecordType.TXT)
            {
                // For TXT record
                var txtRecordCollection = dnsZone.Value.GetDnsTxtRecords();
                // TTL 3600 seconds, one hour; the set holds a single TXT entry with a single
                // value.
                var txtRecordSetParams = new DnsTxtRecordData
                {
                    TtlInSeconds = 3600,
                    DnsTxtRecords =
                    {
                      new DnsTxtRecordInfo
                      {
                        Values = { validationToken  }
                      }
                    }
                };
                // CreateOrUpdate writes the set as a whole, so an existing TXT set under the same
                // name ends up with only this value. WaitUntil.Completed waits for the operation
                // to finish before anything is logged.
                await txtRecordCollection.CreateOrUpdateAsync(Azure.WaitUntil.Completed, recordSetName, txtRecordSetParams);
                // Logs the tenant, client id, zone coordinates, record name, type and serialized
                // record data, joined by dashes.
                _log.LogInformation($"{tenantId}-{clientId}-{zoneSubscriptionId}-{zoneResourceGroupName}-{zoneName}-{recordSetName}-{recordType}-{JsonConvert.SerializeObject(txtRecordSetParams)}");
            }
            else
            {
                // For CNAME record
                var cnameRecordCollection = dnsZone.Value.GetDnsCnameRecords();
                var cNameRecordParams = new DnsCnameRecordData
                {
                    TtlInSeconds = 3600
                };

                // validationToken plays no part in this branch; the CNAME target is the
                // cNameRecord argument.
                cNameRecordParams.Cname = cNameRecord;
                await cnameRecordCollection.CreateOrUpdateAsync(Azure.WaitUntil.Completed, recordSetName, cNameRecordParams);
                _log.LogInformation($"{tenantId}-{clientId}-{zoneSubscriptionId}-{zoneResourceGroupName}-{zoneName}-{recordSetName}-{recordType}-{JsonConvert.SerializeObject(cNameRecordParams)}");
            }

            // For _dnsauth records the value shown here is empty, because the real token was
            // passed as validationToken.
            _log.LogInformation($"Successfully record set '{recordSetName}' is updated in DNS '{recordType}' ({cNameRecord})...");
        }

        /// <summary>
        /// Looks up the site's custom domain in the profile for the request type and reports
        /// whether Front Door has approved it.
        /// </summary>
        private async Task<bool> GetCustomDomainValidationState()
        {
            var subscriptionId = _primary.SubscriptionId;

            var resourceGroupName = _primary.FrontDoorResourceGroup;
            // Profile choice: AppManager → FrontDoorName, Headless → HeadlessFrontDoorName,
            // Containers → ContainersFrontDoorName, any other type → FrontDoorName. The same
            // mapping is repeated in the methods below.
            var profileName = _request.Type == ProvisionRequestType.AppManager.ToString() ? _primary.FrontDoorName : _request.Type == ProvisionRequestType.Headless.ToString() ? _primary.HeadlessFrontDoorName : _request.Type == ProvisionRequestType.Containers.ToString() ? _primary.ContainersFrontDoorName : _primary.FrontDoorName;

            var siteName = _request.SiteName;

            _log.LogInformation($"Get Custom Domain Validation State for '{siteName}' ({profileName})'...");

            // The resource name is the site with dots turned to dashes, then percent-encoded.
            // Example: site a.b.c becomes customDomains/a-b-c.
            var getPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/customDomains/{{CustomDomainName}}?api-version=2024-09-01"
              .Replace("{{SubscriptionId}}", subscriptionId)
              .Replace("{{ResourceGroup}}", resourceGroupName)
              .Replace("{{ProfileName}}", profileName)
              .Replace("{{CustomDomainName}}", PathSegment(siteName.Replace('.', '-')));

            using var response = await _microsoftManager.GetAsync(getPath);

            string content;
            // A non-success status is logged with the response body, then thrown, so no state is
            // guessed.
            if (response.IsSuccessStatusCode)
                content = await response.Content.ReadAsStringAsync();
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _log.LogError($"Failed to Get FrontDoor Custom Domain Details of '{siteName}' ({profileName})'...Error Detail : " + error);
                throw new Exception($"Failed to Get FrontDoor Custom Domain Details of - '{siteName}' ({profileName})'...");
            }
            var contentJson = JObject.Parse(content);

            // Reads properties.domainValidationState. "Approved" lowercases to "approved" and
            // gives true; "Pending" gives false. A response without properties or the state field
            // throws rather than returning false.
            return JObject.Parse(contentJson["properties"].ToString())["domainValidationState"].ToString().ToLower() == "approved";
        }

        /// <summary>
        /// Reads the route, adds the site's custom domain to its customDomains list when absent,
        /// and PATCHes the whole list back. Earlier domains on the route therefore stay attached.
        /// </summary>
        private async Task CustomDomainEndPointAssociation()
        {
            var subscriptionId = _primary.SubscriptionId;

            var resourceGroupName = _primary.FrontDoorResourceGroup;
            var profileName = _request.Type == ProvisionRequestType.AppManager.ToString() ? _primary.FrontDoorName : _request.Type == ProvisionRequestType.Headless.ToString() ? _primary.HeadlessFrontDoorName : _request.Type == ProvisionRequestType.Containers.ToString() ? _primary.ContainersFrontDoorName : _primary.FrontDoorName;
            var customDomainName = _request.SiteName;

            // Route and endpoint names follow the same type mapping as the profile, with the
            // AppManager settings as the fallback.
            var route = _request.Type == ProvisionRequestType.AppManager.ToString() ? _primary.FrontDoorRoutingRule : _request.Type == ProvisionRequestType.Headless.ToString() ? _primary.HeadlessFrontDoorRoutingRule : _request.Type == ProvisionRequestType.Containers.ToString() ? _primary.ContainersFrontDoorRoutingRule : _primary.FrontDoorRoutingRule;

            var endpoint = _request.Type == ProvisionRequestType.AppManager.ToString() ? _primary.AppManagerFrontDoorEndpoint : _request.Type == ProvisionRequestType.Headless.ToString() ? _primary.HeadlessFrontDoorEndpoint : _request.Type == ProvisionRequestType.Containers.ToString() ? _primary.ContainersFrontDoorEndpoint : _primary.AppManagerFrontDoorEndpoint;

            _log.LogInformation($"Custom Domain EndPoint association for '{customDomainName}' ({profileName}) with '{route}'...");

            // Profile, route and endpoint names go into the path as configured, without
            // percent-encoding.
            var getPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/afdEndpoints/{{Endpoint}}/routes/{{Route}}?api-version=2024-09-01"
             .Replace("{{SubscriptionId}}", subscriptionId)
             .Replace("{{ResourceGroup}}", resourceGroupName)
             .Replace("{{ProfileName}}", profileName)
             .Replace("{{Route}}", route)
             .Replace("{{Endpoint}}", endpoint);

            using var response = await _microsoftManager.GetAsync(getPath);


            string content;
            if (response.IsSuccessStatusCode)
                content = await response.Content.ReadAsStringAsync();
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _log.LogError($"Failed to Get FrontDoor Route Details of '{route}' ({profileName})'...Error Detail : " + error);
                throw new Exception($"Failed to associate Endpoint \"{route}\" with Custom Domain '{customDomainName}' ({profileName})...");
            }
            var contentJson = JObject.Parse(content);
            // The list is kept as raw JSON text. Removing line breaks keeps it on one line, and an
            // empty list reads "[]" for the test below.
            var existingCustomDomain = JObject.Parse(contentJson["properties"].ToString())["customDomains"].ToString().Replace("\n", "").Replace("\r", ""); ;

            // Presence is a plain text search for "/" plus the dashed site name anywhere in the
            // list, so any id containing that text counts as already there.
            if (!(existingCustomDomain.Contains("/" + customDomainName.Replace('.', '-'))))
            {
                // An empty list becomes a one-element array. Otherwise the new object goes in
                // before "]", after a comma. Example: [{"id":"…/customDomains/x-y"}] plus site a.b
                // gives [{"id":"…/customDomains/x-y"},{"id":"…/customDomains/a-b"}].
                existingCustomDomain = existingCustomDomain == "[]" ?
                    existingCustomDomain.Replace("]", "{\"id\":\"/subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/customDomains/{{CustomDomain}}\"}]") :
                    existingCustomDomain.Replace("]", ",{\"id\":\"/subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/customDomains/{{CustomDomain}}\"}]");
            }

            // Placeholders in the added id are filled only now. The domain name is JSON-escaped
            // because it lands inside a string. When the domain was already listed there are no
            // placeholders, and the unchanged list is sent.
            var patchContent = "{\"properties\": {\"customDomains\": " + existingCustomDomain.Replace("{{SubscriptionId}}", subscriptionId)
                           .Replace("{{ResourceGroup}}", resourceGroupName)
                           .Replace("{{ProfileName}}", profileName)
                           .Replace("{{CustomDomain}}", JsonText(customDomainName.Replace('.', '-'))) + "}}";


            // The route path is rebuilt with the same values for the PATCH.
            getPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/afdEndpoints/{{Endpoint}}/routes/{{Route}}?api-version=2024-09-01"
             .Replace("{{SubscriptionId}}", subscriptionId)
             .Replace("{{ResourceGroup}}", resourceGroupName)
             .Replace("{{ProfileName}}", profileName)
             .Replace("{{Route}}", route)
             .Replace("{{Endpoint}}", endpoint);

            // The PATCH body carries only properties.customDomains, so other route settings are
            // left out of the request.
            using var postResponse = await _microsoftManager.PatchAsync(getPath, patchContent);

            if (postResponse.IsSuccessStatusCode)
            {
                var result = await postResponse.Content.ReadAsStringAsync();
                _log.LogInformation($"Successfully Endpoint \"{route}\" associated with Custom Domain \"{customDomainName}\"; Result:{result}.");
            }
            else
            {
                var error = await postResponse.Content.ReadAsStringAsync();
                _log.LogError($"Failed to associate Endpoint \"{route}\" with Custom Domain '{customDomainName}'...Error Detail : " + error);
                throw new Exception($"Failed to associate Endpoint \"{route}\" with Custom Domain '{customDomainName}' ({profileName})...");
            }
        }

        /// <summary>
        /// Writes a DNS record through CreateRecordSet. For _dnsauth names it first resolves the
        /// TXT value; otherwise cNameRecord doubles as the value passed on.
        /// </summary>
        private async Task CreateOrUpdateRecordSet(string recordSetName, string cNameRecord, DnsRecordType recordType)
        {


            var subscriptionId = _primary.SubscriptionId;

            var resourceGroupName = _primary.FrontDoorResourceGroup;
            // The profile is used only for the _dnsauth lookup, with the same type mapping as
            // above.
            var profileName = _request.Type == ProvisionRequestType.AppManager.ToString() ? _primary.FrontDoorName : _request.Type == ProvisionRequestType.Headless.ToString() ? _primary.HeadlessFrontDoorName : _request.Type == ProvisionRequestType.Containers.ToString() ? _primary.ContainersFrontDoorName : _primary.FrontDoorName;
            var siteName = _request.SiteName;

            _log.LogInformation($"Creating DNS '{recordType}' ({cNameRecord}) record set with name '{recordSetName}'...");

            // For asuid TXT records and for CNAMEs, the passed value is used as it is.
            var validationToken = cNameRecord;

            // _dnsauth names take their value from properties.validationProperties.validationToken
            // of the Front Door custom domain, read under the site's dashed, percent-encoded name.
            if (recordSetName.StartsWith("_dnsauth"))
            {
                var getPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/customDomains/{{CustomDomainName}}?api-version=2024-09-01"
                        .Replace("{{SubscriptionId}}", subscriptionId)
                        .Replace("{{ResourceGroup}}", resourceGroupName)
                        .Replace("{{ProfileName}}", profileName)
                        .Replace("{{CustomDomainName}}", PathSegment(siteName.Replace('.', '-')));

                using (var response = await _microsoftManager.GetAsync(getPath))
                {
                    string content;
                    if (response.IsSuccessStatusCode)
                        content = await response.Content.ReadAsStringAsync();
                    else
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        _log.LogError($"Failed to Get FrontDoor Details of '{profileName}'...Error Detail : " + error);
                        // A failed lookup is thrown here, outside the try below, with the same
                        // short message the write failure uses.
                        throw new Exception($"Record set update for '{recordSetName}' is failed.");
                    }
                    var contentJson = JObject.Parse(content);
                    validationToken = JObject.Parse(JObject.Parse(contentJson["properties"].ToString())["validationProperties"].ToString())["validationToken"].ToString();
                }
            }
            // Any SDK failure is logged in full and rethrown as a plain Exception with a short
            // message. The original exception is not attached as its inner exception.
            try
            {
                await CreateRecordSet(recordSetName, cNameRecord, recordType, validationToken);
            }
            catch (Exception e)
            {
                _log.LogError($"Record set update for '{recordSetName}' is failed: {e}");
                throw new Exception($"Record set update for '{recordSetName}' is failed.");
            }

        }

        /// <summary>
        /// Writes the site CNAME through the DNS REST path rather than the SDK. The record name is
        /// _request.DnsPrefix and the target is cNameRecord, with a one-hour TTL, in the zone's own
        /// subscription and resource group.
        /// </summary>
        private async Task CreateOrUpdateFrontDoorRecordSet(string cNameRecord)
        {

            var subscriptionId = _primary.ZoneSubscriptionId;
            var resourceGroupName = _primary.ZoneResourceGroup;
            var zoneName = _primary.ZoneName;
            var recordSetName = _request.DnsPrefix;
            var recordType = DnsRecordType.CNAME;

            _log.LogInformation($"Creating DNS '{recordType}' ({cNameRecord}) record set with name '{recordSetName}'...");

            // Only the record name is percent-encoded; the zone name and ids go in as configured.
            var putPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Network/dnsZones/{{ZoneName}}/{{RecordType}}/{{RecordSetName}}?api-version=2018-05-01"
             .Replace("{{SubscriptionId}}", subscriptionId)
             .Replace("{{ResourceGroup}}", resourceGroupName)
             .Replace("{{ZoneName}}", zoneName)
             .Replace("{{RecordType}}", recordType.ToString())
             .Replace("{{RecordSetName}}", PathSegment(recordSetName));

            var json = "{ \"properties\": { \"TTL\": 3600, \"CNAMERecord\": { \"cname\":\"{{CNameRecord}}\"}}}";

            // The target is placed inside the JSON string as given, without escaping.
            json = json.Replace("{{CNameRecord}}", cNameRecord);

            // The PUT writes the record set under that name, replacing an existing CNAME there.
            using var putResponse = await _microsoftManager.PutAsync(putPath, json);

            if (putResponse.IsSuccessStatusCode)
            {
                var result = await putResponse.Content.ReadAsStringAsync();
                _log.LogInformation($"Successfully record set '{recordSetName}' is updated in DNS '{recordType}' ({cNameRecord})...");
            }
            else
            {
                var error = await putResponse.Content.ReadAsStringAsync();
                _log.LogError($"Record set update for '{recordSetName}' is failed : " + error);
                throw new Exception($"Record set update for '{recordSetName}' is failed.");
            }
        }

        /// <summary>
        /// Binds the full site host name to the web app with SNI TLS, using the primary's
        /// certificate thumbprint.
        /// </summary>
        private async Task AddWebAppBinding()
        {
            var subscriptionId = _primary.SubscriptionId;

            // The subscription comes from the primary, but the resource group and app come from
            // the secondary.
            var resourceGroupName = _secondary.AppResourceGroup;
            // The Headless values apply only when the request is Headless and the secondary is
            // flagged IsPrimary; every other case takes the plain ones. The CNAME label appears
            // only in log messages.
            var cNameRecord = (_request.Type == ProvisionRequestType.Headless.ToString() && _secondary.IsPrimary) ? _secondary.HeadlessCnameRecord : _secondary.CnameRecord;
            var appName = (_request.Type == ProvisionRequestType.Headless.ToString() && _secondary.IsPrimary) ? _secondary.HeadlessAppName : _secondary.AppName;
            var sslThumbPrint = _primary.SSLThumbPrint;
            var binding = _request.SiteName;

            _log.LogInformation($"Updating Webapp '{binding}' to '{cNameRecord}'...");

            // The binding name is the site name percent-encoded, dots kept. Example: a.b.c stays
            // a.b.c.
            var putPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Web/sites/{{AppName}}/hostNameBindings/{{HostNameBinding}}?api-version=2024-04-01"
                .Replace("{{SubscriptionId}}", subscriptionId)
                .Replace("{{ResourceGroup}}", resourceGroupName)
                .Replace("{{AppName}}", appName)
                .Replace("{{HostNameBinding}}", PathSegment(binding));


            // The thumbprint is concatenated into the JSON as it is.
            var json = "{\"properties\": {\"sslState\": \"SniEnabled\", \"thumbprint\":\"" + sslThumbPrint + "\"}}";
            using var response = await _microsoftManager.PutAsync(putPath, json);

            if (response.IsSuccessStatusCode)
                _log.LogInformation($"Successfully updated Webapp '{binding}' to '{cNameRecord}'...");
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _log.LogError($"Failed to update Webapp '{binding}' to '{cNameRecord}'...Error Detail : " + error);
                throw new Exception($"Failed to update Webapp '{binding}' to '{cNameRecord}'...");
            }
        }

        /// <summary>
        /// Creates or updates the site's custom domain in the named profile, with a managed
        /// certificate and a TLS 1.2 minimum, tied to the configured DNS zone.
        /// </summary>
        private async Task CreateCustomDomainInFrontDoor(string frontDoorName, string defaultCustomDomain, string defaultRoutingRule)
        {
            var subscriptionId = _primary.SubscriptionId;

            var resourceGroupName = _primary.FrontDoorResourceGroup;

            var site = _request.SiteName;


            var dnsZone = _primary.ZoneName;

            // Both settings must be non-empty, or the method logs and returns without any request.
            // defaultCustomDomain is only tested here, never sent.
            if (string.IsNullOrEmpty(defaultCustomDomain) || string.IsNullOrEmpty(defaultRoutingRule))
            {
                _log.LogInformation($"Front Door Details configured for \"{site}\".");
                return;
            }


            _log.LogInformation($"Updating Front Door - '{frontDoorName}'...");
            // The resource name swaps dots for dashes, while hostName keeps the dotted site.
            // Example: a.b.c gives the resource a-b-c with host a.b.c.
            var customDomainName = site.Replace('.', '-');

            var putPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/customDomains/{{CustomDomainName}}?api-version=2024-09-01".Replace("{{SubscriptionId}}", subscriptionId)
                .Replace("{{ResourceGroup}}", resourceGroupName)
                .Replace("{{ProfileName}}", frontDoorName).
                 Replace("{{CustomDomainName}}", PathSegment(customDomainName));

            // The azureDnsZone id is built from SubscriptionId and FrontDoorResourceGroup plus
            // ZoneName, not from the zone subscription and group used for the DNS records.
            var json = "{ \"properties\": { \"hostName\": \"" + JsonText(site) + "\", \"tlsSettings\": { \"certificateType\": \"ManagedCertificate\", \"minimumTlsVersion\": \"TLS12\"},\"azureDnsZone\": { \"id\": \"/subscriptions/{{SubscriptionId}}/resourcegroups/{{ResourceGroup}}/providers/Microsoft.Network/dnszones/{{dnsZone}}\"}}}";
            json = json.Replace("{{SubscriptionId}}", subscriptionId)
                .Replace("{{ResourceGroup}}", resourceGroupName)
                .Replace("{{dnsZone}}", dnsZone);

            // The PUT creates or updates the domain. On success the body is read but not used.
            using var postResponse = await _microsoftManager.PutAsync(putPath, json);
            if (postResponse.IsSuccessStatusCode)
            {
                var result = await postResponse.Content.ReadAsStringAsync();
                _log.LogInformation($"Front Door Details successfully configured for \"{site}\".");
            }
            else
            {
                var error = await postResponse.Content.ReadAsStringAsync();
                _log.LogError($"Failed to update Front Door Configuration for '{site}'...Error Detail : " + error);
                throw new Exception($"Failed to update Front Door configuration for '{site}'...");
            }

        }

        /// <summary>
        /// Creates a Log Analytics workspace first, then an Application Insights component bound to
        /// it, both in AppInsightResourceGroup at Location. Returns the component's name, AppId and
        /// InstrumentationKey.
        /// </summary>
        private async Task<AppInsight> CreateOrUpdateAppInsight(dynamic connection)
        {
            var subscriptionId = _primary.SubscriptionId;
            var resourceGroupName = _primary.AppInsightResourceGroup;
            var location = _primary.Location;

            // The object cast makes string.Format bind at compile time, so the name is a string
            // rather than dynamic. Example: Domain a.b.com → ".com" removed → a.b → a-b →
            // appi-a-b, and the workspace log-a-b.
            var appInsightName = string.Format("appi-{0}", (object)connection.Domain.Replace(".com", "").Replace(".", "-"));
            var workspaceName = string.Format("log-{0}", (object)connection.Domain.Replace(".com", "").Replace(".", "-"));

            _log.LogInformation("Create Or Update Log Analytics - '" + workspaceName + "'...");

            var putPath = ("subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.OperationalInsights/workspaces/" +
                          "{{workspaceName}}?api-version=2023-09-01")
             .Replace("{{SubscriptionId}}", subscriptionId)
             .Replace("{{ResourceGroup}}", resourceGroupName)
             .Replace("{{workspaceName}}", workspaceName);

            // Retention is set to 730 days. The location goes into the JSON unescaped.
            var json = "{ \"location\": \"" + location + "\"," +
                       " \"properties\": { \"RetentionInDays\": \"730\"}" +
                       "}";


            using var logAnalyticsResponse = await _microsoftManager.PutAsync(putPath, json);

            // The component is created only after the workspace succeeds, since its
            // WorkspaceResourceId points at this workspace.
            if (logAnalyticsResponse.IsSuccessStatusCode)
            {
                _log.LogInformation("Log Analytics Details successfully configured for \"" + workspaceName + "\".");
                _log.LogInformation("Create Or Update Log Analytics is completed for \"" + workspaceName + "\".");
            }
            else
            {
                var error = await logAnalyticsResponse.Content.ReadAsStringAsync();
                _log.LogError("Failed to create or update Log Analytics for '" + workspaceName + "'...Error Detail : " + error);
                throw new Exception("Failed to create or update Log Analytics for '" + workspaceName + "'...");
            }

            _log.LogInformation("Create Or Update AppInsight - '" + appInsightName + "'...");

            putPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Insights/components/{{ResourceName}}?api-version=2020-02-02"
                .Replace("{{SubscriptionId}}", subscriptionId)
                .Replace("{{ResourceGroup}}", resourceGroupName)
                .Replace("{{ResourceName}}", appInsightName);

            // A web-kind component with IngestionMode LogAnalytics and WorkspaceResourceId set to
            // the workspace created above.
            json = "{ \"kind\": \"web\"," +
                   " \"location\": \"" + location + "\"," +
                   " \"properties\": { \"Application_Type\": \"web\", \"Flow_Type\": \"Bluefield\"," +
                   "\"Request_Source\": \"rest\", \"IngestionMode\": \"LogAnalytics\", \"RetentionInDays\": \"730\",\"WorkspaceResourceId\": \"/subscriptions/{{SubscriptionId}}/resourcegroups/{{ResourceGroup}}/providers/microsoft.operationalinsights/workspaces/{{workspaceName}}\"}}";

            json = json.Replace("{{SubscriptionId}}", subscriptionId)
                      .Replace("{{ResourceGroup}}", resourceGroupName)
                      .Replace("{{ResourceName}}", appInsightName)
                      .Replace("{{workspaceName}}", workspaceName);

            using var appInsightResponse = await _microsoftManager.PutAsync(putPath, json);

            AppInsight retVal = null;
            if (appInsightResponse.IsSuccessStatusCode)
            {
                var content = await appInsightResponse.Content.ReadAsStringAsync();
                var appInsightJson = JObject.Parse(content);
                // AppId and InstrumentationKey are read from properties; a response missing either
                // field throws here.
                var appInsightProperties = JObject.Parse(appInsightJson["properties"].ToString());
                retVal = new AppInsight
                {
                    Name = appInsightName,
                    AppId = appInsightProperties["AppId"].ToString(),
                    InstrumentationKey = appInsightProperties["InstrumentationKey"].ToString()
                };

                _log.LogInformation("AppInsight Details successfully configured for \"" + appInsightName + "\".");
            }
            else
            {
                var error = await appInsightResponse.Content.ReadAsStringAsync();
                _log.LogError("Failed to create or update AppInsight for '" + appInsightName + "'...Error Detail : " + error);
                throw new Exception("Failed to create or update AppInsight for '" + appInsightName + "'...");
            }

            _log.LogInformation("Create Or Update AppInsight is completed for \"" + appInsightName + "\".");

            return retVal;
        }

        /// <summary>
        /// Adds the site's custom domain to the first association of the type's security policy and
        /// PATCHes the policy parameters back.
        /// </summary>
        private async Task CustomDomainSecurityPolicyAssociation()
        {
            var subscriptionId = _primary.SubscriptionId;

            var resourceGroupName = _primary.FrontDoorResourceGroup;
            var profileName = _request.Type == ProvisionRequestType.AppManager.ToString() ? _primary.FrontDoorName : _request.Type == ProvisionRequestType.Headless.ToString() ? _primary.HeadlessFrontDoorName : _request.Type == ProvisionRequestType.Containers.ToString() ? _primary.ContainersFrontDoorName : _primary.FrontDoorName;

            var customDomainName = _request.SiteName;
            // The policy name follows the same type mapping, with FrontDoorSecurityPolicy as the
            // fallback.
            var securityPolicyName = _request.Type == ProvisionRequestType.AppManager.ToString() ? _primary.FrontDoorSecurityPolicy : _request.Type == ProvisionRequestType.Headless.ToString() ? _primary.HeadlessFrontDoorSecurityPolicy : _request.Type == ProvisionRequestType.Containers.ToString() ? _primary.ContainersFrontDoorSecurityPolicy : _primary.FrontDoorSecurityPolicy;

            // No policy configured means nothing to link, so the method returns without a call.
            if (string.IsNullOrEmpty(securityPolicyName))
            {
                _log.LogInformation($"No Security Policy available on '{profileName}' to associate with custom domain '{customDomainName}' ...");
                return;
            }


            _log.LogInformation($"Custom Domain Security Policy association for '{customDomainName}' ({profileName}) with '{securityPolicyName}'...");

            var getPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/securityPolicies/{{securityPolicyName}}?api-version=2024-09-01"
                .Replace("{{SubscriptionId}}", subscriptionId)
                .Replace("{{ResourceGroup}}", resourceGroupName)
                .Replace("{{ProfileName}}", profileName)
                .Replace("{{securityPolicyName}}", securityPolicyName);

            using var response = await _microsoftManager.GetAsync(getPath);

            string content;
            if (response.IsSuccessStatusCode)
                content = await response.Content.ReadAsStringAsync();
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _log.LogError($"Failed to Get FrontDoor Security Policy Details of '{securityPolicyName}' ({profileName})'...Error Detail : " + error);
                throw new Exception($"Failed to associate Security Policy \"{securityPolicyName}\" with Custom Domain '{customDomainName}' ({profileName})...");
            }

            var contentJson = JObject.Parse(content);
            // properties.parameters holds the policy's type, wafPolicy and associations, which are
            // rebuilt into the PATCH body.
            var policyParameters = JObject.Parse(JObject.Parse(contentJson["properties"].ToString())["parameters"].ToString());
            // The WAF policy object is kept as raw JSON text and put back unquoted.
            var wafPolicy = policyParameters["wafPolicy"].ToString().Replace("\n", "").Replace("\r", "");
            var associations = JArray.Parse(policyParameters["associations"].ToString());
            // Only the first association is read. An empty associations array gives "[]" for both
            // domains and patternsToMatch.
            var domains = associations != null && associations.Count > 0 && associations[0] != null ? associations[0]["domains"].ToString().Replace("\n", "").Replace("\r", "") : "[]";
            var type = policyParameters["type"].ToString().Replace("\n", "").Replace("\r", "");
            var patternsToMatch = associations != null && associations.Count > 0 && associations[0] != null ? associations[0]["patternsToMatch"].ToString().Replace("\n", "").Replace("\r", "") : "[]";
            // Same text search as on the route: "/" plus the dashed site name anywhere in the
            // domains list.
            if (!(domains.Contains("/" + customDomainName.Replace('.', '-'))))
            {
                // Splices in the new id the same way as on the route, here with the lowercase
                // "customdomains" segment.
                domains = domains == "[]" ?
                    domains.Replace("]", "{\"id\":\"/subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/customdomains/{{CustomDomain}}\"}]") :
                    domains.Replace("]", ",{\"id\":\"/subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/customdomains/{{CustomDomain}}\"}]");
            }

            // Rebuilds parameters with the original type and WAF policy and a single association:
            // the first one's domains plus the new id, and its patternsToMatch. Associations after
            // the first are not in the body.
            var patchPolicyContent = "{\"properties\": {\"Parameters\": {\"type\": \"" + type + "\", \"wafPolicy\": " + wafPolicy + ", \"associations\": [{\"domains\": " + domains.Replace("{{SubscriptionId}}", subscriptionId)
                .Replace("{{ResourceGroup}}", resourceGroupName)
                .Replace("{{ProfileName}}", profileName)
                .Replace("{{CustomDomain}}", JsonText(customDomainName.Replace('.', '-'))) +
                ", \"patternsToMatch\": " + patternsToMatch + "}]}}}";


            getPath = "subscriptions/{{SubscriptionId}}/resourceGroups/{{ResourceGroup}}/providers/Microsoft.Cdn/profiles/{{ProfileName}}/securityPolicies/{{securityPolicyName}}?api-version=2024-09-01"
                .Replace("{{SubscriptionId}}", subscriptionId)
                .Replace("{{ResourceGroup}}", resourceGroupName)
                .Replace("{{ProfileName}}", profileName)
                .Replace("{{securityPolicyName}}", securityPolicyName);

            // Sends the PATCH to the same policy path; a non-success status is logged and thrown.
            using var postResponse = await _microsoftManager.PatchAsync(getPath, patchPolicyContent);

            if (postResponse.IsSuccessStatusCode)
            {
                var result = await postResponse.Content.ReadAsStringAsync();
                _log.LogInformation($"Successfully Security Policy \"{securityPolicyName}\" associated with Custom Domain \"{customDomainName}\"; Result:{result}.");
            }
            else
            {
                var error = await postResponse.Content.ReadAsStringAsync();
                _log.LogError($"Failed to associate Security Policy \"{securityPolicyName}\" with Custom Domain '{customDomainName}'...Error Detail : " + error);
                throw new Exception($"Failed to associate Security Policy \"{securityPolicyName}\" with Custom Domain '{customDomainName}' ({profileName})...");
            }
        }

        /// <summary>
        /// Creates the storage account with an ARM template deployment, then writes its lifecycle
        /// management policy.
        /// </summary>
        private async Task CreateOrUpdateStorageAccountUsingDeployment()
        {
            var subscriptionId = _primary.SubscriptionId;
            // The account goes into the Headless storage resource group at the primary's Location.
            var resourceGroupName = _primary.HeadlessStorageAccountResourceGroup;
            var storageAccountName = _request.StorageAccountName;
            var location = _primary.Location;
            // The container name is the site with dashes. Example: a.b.c gives the container
            // a-b-c.
            var site = _request.SiteName.Replace('.', '-');
            var company = _request.Company;
            var environmentName = _request.Environment;

            // Incremental-mode template for a StorageV2 account tagged with company and
            // environment. Blob service: CORS open to any origin for GET, HEAD, OPTIONS, PATCH and
            // PUT, seven-day soft delete for blobs and containers, and versioning. File service:
            // deployed after the blob service, with seven-day share retention. Container: named
            // from the site, with public blob access.
            var json = @"
            {
              ""properties"": {
                ""mode"": ""Incremental"",
                ""template"": {
                  ""$schema"": ""https://schema.management.azure.com/schemas/2019-08-01/deploymentTemplate.json#"",
                  ""contentVersion"": ""1.0.0.0"",
                  ""parameters"": {},
                  ""variables"": {},
                  ""resources"": [
                    {
                      ""type"": ""Microsoft.Storage/storageAccounts"",
                      ""apiVersion"": ""2024-01-01"",
                      ""name"": ""{{storageAccountName}}"",
                      ""location"": ""{{location}}"",
                      ""tags"": 
                        {
                            ""CustomerName"": ""{{company}}"",
                            ""Environment"": ""{{environmentName}}""
                        },
                      ""sku"": {
                        ""name"": ""Standard_RAGRS""
                      },
                      ""kind"": ""StorageV2"",
                      ""properties"": {
                        ""minimumTlsVersion"": ""TLS1_2"",
                        ""allowBlobPublicAccess"": true,
                        ""publicNetworkAccess"": ""Enabled"",
                        ""allowCrossTenantReplication"": true,
                        ""supportsHttpsTrafficOnly"": true,
                        ""allowSharedKeyAccess"": true,
                        ""defaultToOAuthAuthentication"":false,
                        ""dnsEndpointType"":""Standard"",
                        ""encryption"": {
                          ""keySource"": ""Microsoft.Storage"",
                          ""services"": {
                            ""blob"": {
                              ""enabled"": true
                            },
                            ""file"": {
                              ""enabled"": true
                            },
                            ""table"": {
                              ""enabled"": true
                            },
                            ""queue"": {
                              ""enabled"": true
                            }
                          },
                          ""keySource"": ""Microsoft.Storage""
                        },
                        ""accessTier"": ""Hot""
                      },
                      ""resources"": [
                        {
                          ""type"": ""Microsoft.Storage/storageAccounts/blobServices"",
                          ""apiVersion"": ""2024-01-01"",
                          ""name"": ""[concat('{{storageAccountName}}', '/default')]"",
                          ""dependsOn"": [
                            ""[resourceId('Microsoft.Storage/storageAccounts', '{{storageAccountName}}')]""
                          ],
                          ""properties"": {
                            ""cors"": {
                              ""corsRules"": [
                                {
                                  ""allowedOrigins"": [
                                    ""*""
                                  ],
                                  ""allowedMethods"": [
                                    ""GET"",
                                    ""HEAD"",
                                    ""OPTIONS"",
                                    ""PATCH"",
                                    ""PUT""
                                  ],
                                  ""maxAgeInSeconds"": 1800,
                                  ""exposedHeaders"": [
                                    ""*""
                                  ],
                                  ""allowedHeaders"": [
                                    ""*""
                                  ]
                                }
                              ]
                            },
                            ""deleteRetentionPolicy"": {
                                ""enabled"": true,
                                ""days"": 7
                            },
                            ""containerDeleteRetentionPolicy"": {
                                ""enabled"": true,
                                ""days"": 7
                            },
                            ""isVersioningEnabled"": true
                          }
                        },
                        {
                            ""type"": ""Microsoft.Storage/storageAccounts/fileservices"",
                            ""apiVersion"": ""2024-01-01"",
                            ""name"": ""[concat('{{storageAccountName}}', '/default')]"",
                            ""dependsOn"": [
                                ""[resourceId('Microsoft.Storage/storageAccounts', '{{storageAccountName}}')]"",
                                ""[concat(concat('Microsoft.Storage/storageAccounts/', '{{storageAccountName}}'), '/blobServices/default')]""
                            ],
                            ""properties"": {
                                ""shareDeleteRetentionPolicy"": {
                                    ""enabled"": true,
                                    ""days"": 7
                                }
                            }
                        },
                        {
                          ""type"": ""blobServices/containers"",
                          ""apiVersion"": ""2024-01-01"",
                          ""name"": ""[concat('default/', '{{site}}')]"",
                          ""dependsOn"": [
                            ""{{storageAccountName}}""
                          ],
                          ""properties"": {
                            ""publicAccess"": ""Blob""                            
                          }
                        }
                      ]
                    }                    
                  ]
                }
              }
            }";
            // Order matters. Placeholders quoted inside template expressions ('…') are replaced
            // first with TemplateLiteral, so the bare replacement after them reaches only plain
            // JSON strings, which TemplateText escapes. Example: account ab gives [concat('ab',
            // '/default')] and "name": "ab".
            json = json.Replace("'{{site}}'", "'" + TemplateLiteral(site) + "'")
                .Replace("'{{storageAccountName}}'", "'" + TemplateLiteral(storageAccountName) + "'")
                .Replace("{{storageAccountName}}", TemplateText(storageAccountName))
                .Replace("{{location}}", location)
                .Replace("{{company}}", TemplateText(company))
                .Replace("{{environmentName}}", TemplateText(environmentName));


            // The deployment name is the account name plus a new GUID, so each call starts a
            // separate deployment. This path carries the management URI prefix, unlike the
            // relative paths elsewhere.
            var putPath = $"{MicrosoftManager.AZURE_MANAGEMENT_RESOURCE_URI}subscriptions/{subscriptionId}/resourcegroups/{resourceGroupName}/providers/Microsoft.Resources/deployments/{PathSegment(storageAccountName)}-{Guid.NewGuid()}?api-version=2024-11-01";
            var response = await _microsoftManager.PutAsync(putPath, json);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();

                _log.LogInformation($"Successfully created Storage Account \"{storageAccountName}\"; Result:{content}.");

                // Lifecycle rule: previous versions of block and append blobs are deleted seven
                // days after creation.
                json = @"
            {
                ""properties"": {
                    ""policy"": {
                        ""rules"": [
                            {
                                ""enabled"": true,
                                ""name"": ""DeletePreviousVersions (auto-created)"",
                                ""type"": ""Lifecycle"",
                                ""definition"": {
                                    ""actions"": {
                                        ""version"": {
                                            ""delete"": {
                                                ""daysAfterCreationGreaterThan"": 7
                                            }
                                        }
                                    },
                                    ""filters"": {
                                        ""blobTypes"": [
                                            ""blockBlob"",
                                            ""appendBlob""
                                        ]
                                    }
                                }
                            }
                        ]
                    }
                }
            }";
                // Reached only after the deployment PUT succeeded; the policy is always named
                // default.
                putPath = $"{MicrosoftManager.AZURE_MANAGEMENT_RESOURCE_URI}subscriptions/{subscriptionId}/resourcegroups/{resourceGroupName}/providers/Microsoft.Storage/storageAccounts/{PathSegment(storageAccountName)}/managementPolicies/default?api-version=2024-01-01";
                response = await _microsoftManager.PutAsync(putPath, json);
                if (response.IsSuccessStatusCode)
                {
                    content = await response.Content.ReadAsStringAsync();

                    _log.LogInformation($"Successfully created Lifecycle Management For Storage Account \"{storageAccountName}\"; Result:{content}.");
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    _log.LogError($"Failed to create Lifecycle Management For Storage Account \"{storageAccountName}\"...Error Detail : " + error);
                    throw new Exception($"Failed to create Lifecycle Management For Storage Account \"{storageAccountName}\"...");
                }
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _log.LogError($"Failed to create Storage Account \"{storageAccountName}\"...Error Detail : " + error);
                throw new Exception($"Failed to create Storage Account \"{storageAccountName}\"...");
            }
        }

        /// <summary>
        /// JSON-escapes a value for use inside an existing string literal. JsonConvert.ToString
        /// adds the surrounding quotes, which are trimmed here. Example: a"b becomes a\"b.
        /// </summary>
        private static string JsonText(string value)
        {
            var quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Percent-encodes a value as one path segment; null becomes empty. Example: "a b/c"
        /// becomes a%20b%2Fc.
        /// </summary>
        private static string PathSegment(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Inside an ARM expression string, a single quote is written doubled, and the result is
        /// then JSON-escaped. Example: x'y becomes x''y.
        /// </summary>
        private static string TemplateLiteral(string value)
        {
            return JsonText(value?.Replace("'", "''"));
        }

        /// <summary>
        /// ARM reads a string wrapped in brackets as an expression. A leading extra "[" makes it
        /// literal text instead. Example: "[x]" becomes "[[x]"; other values are only JSON-escaped.
        /// </summary>
        private static string TemplateText(string value)
        {
            return JsonText(value != null && value.StartsWith("[") && value.EndsWith("]") ? "[" + value : value);
        }

    }
}
