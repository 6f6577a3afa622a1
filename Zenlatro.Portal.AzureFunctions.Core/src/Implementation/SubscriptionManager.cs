/*
 * Exposes Front Door, DNS, web app, App Insights and storage operations by handing each call
 * straight to an injected IFrontDoor and awaiting it. The class holds no state besides that
 * reference and adds no checks, logging or fixed order of calls, so any required sequence is left
 * to callers and the IFrontDoor implementation.
 */
using Zenlatro.PeopleSync.AzureFunctions.Core;
using Zenlatro.Portal.Common.Entities;
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Zenlatro.Portal.AzureFunctions.Core.Implementation
{
    public class SubscriptionManager 
    {
        private readonly IFrontDoor _frontDoor;

        /// <summary>
        /// The reference is stored as given; a null one is not rejected here and surfaces only when
        /// a method first dereferences it.
        /// </summary>
        public SubscriptionManager(IFrontDoor frontDoor)
        {
            _frontDoor = frontDoor;
        }

        public async Task AddDnsRecordSetAsync(string dnsPrefix)
        {
            await _frontDoor.AddDnsRecordSetAsync(dnsPrefix);
        }
        public async Task ConfigureWebAppsAsync()
        {
            await _frontDoor.ConfigureWebAppsAsync();
        }
        public async Task ConfigureEndPointAssociation()
        {
            await _frontDoor.ConfigureEndPointAssociation();
        }
        public async Task ConfigureSecurityPolicyAssociation()
        {
            await _frontDoor.ConfigureSecurityPolicyAssociation();
        }
        public async Task DeleteDnsRecordSetAsync()
        {
            await _frontDoor.DeleteDnsRecordSetAsync();
        }
        public async Task RemoveWebAppsAsync()
        {
            await _frontDoor.RemoveWebAppsAsync();
        }
        public async Task ConfigureFrontDoorAsync()
        {
            await _frontDoor.ConfigureFrontDoorAsync();
        }
        public async Task RemoveFrontDoorAsync()
        {
            await _frontDoor.RemoveFrontDoorAsync();
        }

        /// <summary>
        /// Because connection is dynamic, the call below is bound at run time: the IFrontDoor
        /// overload is picked from the argument's actual type, and the awaited result is converted
        /// to AppInsight only then, so mismatches throw at run time instead of failing to compile.
        /// </summary>
        public async Task<AppInsight> ConfigureAppInsightAsync(dynamic connection)
        {
            return await _frontDoor.ConfigureAppInsightAsync(connection);
        }
        public async Task<bool> IsCustomDomainApproved()
        {
           return await _frontDoor.IsCustomDomainApproved();
        }
        public async Task CreateWebStorageAccount()
        {
            await _frontDoor.CreateWebStorageAccount();
        }
    }
}
