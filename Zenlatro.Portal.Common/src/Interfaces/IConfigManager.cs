using Zenlatro.Portal.Common.Entities;

namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// Writes a site's configuration files (connections, tenant config, persona file) for the
/// intranet and headless managers alike.
/// </summary>
public interface IConfigManager
{
    /// <summary>
    /// The connection properties of the request's site; their shape depends on the manager.
    /// </summary>
    dynamic GetConnectionPropsAsync(SubscriptionRequest request);

    Task AddConnectionPropsAsync(SubscriptionRequest request);

    Task UpdateAppInsightDetails(SubscriptionRequest request, AppInsight appInsight = null);

    Task CloneTenantConfigForCustomDomain(SubscriptionRequest request);

    Task ClonePersonaFileForCustomDomain(SubscriptionRequest request);

    Task<bool> AddCustomDomainInTenantConfig(SubscriptionRequest request);
}
