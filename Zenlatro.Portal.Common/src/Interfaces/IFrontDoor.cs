using Zenlatro.Portal.Common.Entities;

namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// The Azure resources a site request provisions: DNS records, Front Door, web apps and App
/// Insights.
/// </summary>
public interface IFrontDoor
{
    Task AddDnsRecordSetAsync(string dnsPrefix);

    Task ConfigureWebAppsAsync();

    Task ConfigureEndPointAssociation();

    Task ConfigureSecurityPolicyAssociation();

    Task DeleteDnsRecordSetAsync();

    Task RemoveWebAppsAsync();

    Task ConfigureFrontDoorAsync();

    Task RemoveFrontDoorAsync();

    Task<AppInsight> ConfigureAppInsightAsync(dynamic connection);

    Task<bool> IsCustomDomainApproved();

    Task CreateWebStorageAccount();
}
