/*
 * Carries out the subscription provisioning steps by handing each one to a Front Door Premium
 * helper built from the request and the domain configuration. Connection properties are built
 * through the people sync configuration manager instead. Every step creates and initializes a new
 * helper, so nothing is kept from one step to the next. Requests and configuration dictionaries
 * move between assemblies as JSON copies, not as shared types.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Interfaces;
using Zenlatro.PeopleSync.AzureFunctions.Core.Implementation;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.Portal.AzureFunctions.Core.Implementation;
using Zenlatro.Portal.Common.Entities;
using Newtonsoft.Json;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SubscriptionRequest = Zenlatro.Common.Entities.SubscriptionRequest;

namespace Zenlatro.Subscriptions
{
    /// <summary>
    /// The console's subscription provisioning plug-in (SyncConfiguration.SubscriptionProvisioningAssemblyType): each
    /// step hands on to the portal's Front Door Premium provisioning (019 PremiumFrontDoor) with the domain row the
    /// console passes as its DnsConfig, and the connection of a request comes from 012's PeopleSyncConfigManager for
    /// the request's environment, read from the same Subscriptions table as the console's.
    /// </summary>
    public class SubscriptionProvisioning : ISubscriptionProvisioning
    {
        /// <summary>
        /// Only its storage connection string is used, to load configuration in
        /// GetConnectionPropsAsync.
        /// </summary>
        private readonly SyncRequest _syncRequest;
        /// <summary>
        /// One logger is shared by the configuration manager and every Front Door helper this
        /// instance creates.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger _log = new SerilogLoggerFactory().CreateLogger(nameof(SubscriptionProvisioning));

        public SubscriptionProvisioning(SyncRequest syncRequest)
        {
            _syncRequest = syncRequest;
        }

        public async Task AddDnsRecordSetAsync(SubscriptionRequest request, Dictionary<string, object> config)
        {
            // Only this step takes a value from the request itself, the DnsPrefix that names the
            // record set.
            await (await FrontDoor(request, config)).AddDnsRecordSetAsync(request.DnsPrefix);
        }

        public async Task DeleteDnsRecordSetAsync(SubscriptionRequest request, Dictionary<string, object> config)
        {
            await (await FrontDoor(request, config)).DeleteDnsRecordSetAsync();
        }

        public async Task ConfigureWebAppsAsync(SubscriptionRequest request, Dictionary<string, object> config)
        {
            await (await FrontDoor(request, config)).ConfigureWebAppsAsync();
        }

        public async Task RemoveWebAppsAsync(SubscriptionRequest request, Dictionary<string, object> config)
        {
            await (await FrontDoor(request, config)).RemoveWebAppsAsync();
        }

        public Task<ConnectionProps> GetConnectionPropsAsync(SubscriptionRequest request, string tenantsDirectoryName)
        {
            // Configuration is loaded from the storage account for the request's DNS name and
            // environment. The tenants directory is then replaced with the caller's value.
            var settings = new ConfigGenerator(true, _syncRequest.StorageConfiguration.AzureStorageConnectionString, 1, request.DnsName, request.Environment).Configuration;
            settings.EnvironmentConfiguration.TenantsDirectoryName = tenantsDirectoryName;
            var configManager = new PeopleSyncConfigManager(settings, request.DnsName, request.Environment, 1, _log);
            // The request is copied into the portal's own SubscriptionRequest type before the
            // manager reads it. The result is returned as an already completed task.
            return Task.FromResult((ConnectionProps)configManager.GetConnectionPropsAsync(Convert<Portal.Common.Entities.SubscriptionRequest>(request)));
        }

        public async Task ConfigureFrontDoorAsync(SubscriptionRequest request, Dictionary<string, object> config)
        {
            await (await FrontDoor(request, config)).ConfigureFrontDoorAsync();
        }

        public async Task RemoveFrontDoorAsync(SubscriptionRequest request, Dictionary<string, object> config)
        {
            await (await FrontDoor(request, config)).RemoveFrontDoorAsync();
        }

        public async Task<Dictionary<string, string>> ConfigureAppInsightAsync(ConnectionProps connection, SubscriptionRequest request, Dictionary<string, object> config)
        {
            // Only the name, application id and instrumentation key of the Application Insights
            // resource are passed back, under fixed keys.
            var appInsight = await (await FrontDoor(request, config)).ConfigureAppInsightAsync(connection);
            return new Dictionary<string, string>
            {
                { "AppInsightName", appInsight.Name },
                { "AppId", appInsight.AppId },
                { "InstrumentationKey", appInsight.InstrumentationKey }
            };
        }

        /// <summary>
        /// The Front Door of one domain row, signed in to Resource Manager with the row's application.
        /// </summary>
        private async Task<PremiumFrontDoor> FrontDoor(SubscriptionRequest request, Dictionary<string, object> config)
        {
            var frontDoor = new PremiumFrontDoor(Convert<Portal.Common.Entities.SubscriptionRequest>(request), Convert<DnsConfig>(config), _log);
            // Every public step awaits this method, so no step runs on a helper that has not been
            // initialized.
            await frontDoor.Initialize();
            return frontDoor;
        }

        private static T Convert<T>(object value)
        {
            // The JSON round trip copies the value into T by matching property names. Members with
            // no counterpart in T are dropped, and members missing from the value keep T's
            // defaults. For example, the keys of the config dictionary become DnsConfig
            // properties.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }
    }
}
