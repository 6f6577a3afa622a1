using Zenlatro.Common.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Provides methods to manage subscription provisioning and configuration for tenant resources, including Azure Web
    /// Apps, DNS records, and related connection properties.
    /// </summary>
    /// <remarks>This interface defines asynchronous operations for adding, configuring, and removing DNS
    /// records and Azure Web Apps as part of subscription lifecycle management. Implementations are expected to handle
    /// resource creation, configuration updates, and cleanup based on the provided subscription request and
    /// configuration data. All methods are intended to be used within the context of a subscription management workflow
    /// and may perform actions that modify Azure resources associated with the specified tenant.</remarks>
    public interface ISubscriptionProvisioning
    {
        /// <summary>
        /// Add DNS Records...
        /// </summary>
        /// <param name="request"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        Task AddDnsRecordSetAsync(SubscriptionRequest request, Dictionary<string, object> config);

        /// <summary>
        /// Delete DNS Records...
        /// </summary>
        /// <param name="request"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        Task DeleteDnsRecordSetAsync(SubscriptionRequest request, Dictionary<string, object> config);

        /// <summary>
        /// Configuring subscription web application...
        /// </summary>
        /// <param name="request"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        Task ConfigureWebAppsAsync(SubscriptionRequest request, Dictionary<string, object> config);

        /// <summary>
        /// Remove subscription webapps
        /// </summary>
        /// <param name="request"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        Task RemoveWebAppsAsync(SubscriptionRequest request, Dictionary<string, object> config);

        /// <summary>
        /// Get Connection Props
        /// </summary>
        /// <param name="request"></param>
        /// <param name="tenantsDirectoryName"></param>
        /// <returns></returns>
        Task<ConnectionProps> GetConnectionPropsAsync(SubscriptionRequest request, string tenantsDirectoryName);

        /// <summary>
        /// Configure Front Door
        /// </summary>
        /// <param name="request"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        Task ConfigureFrontDoorAsync(SubscriptionRequest request, Dictionary<string, object> config);

        /// <summary>
        /// Remove Front Door
        /// </summary>
        /// <param name="request"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        Task RemoveFrontDoorAsync(SubscriptionRequest request, Dictionary<string, object> config);

        /// <summary>
        /// Configure App Insights
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="request"></param>
        /// <param name="config"></param>
        /// <returns>Dictianary containing Application Key and Instrumentation Key for App Insights respecively.</returns>
        Task<Dictionary<string, string>> ConfigureAppInsightAsync(ConnectionProps connection, SubscriptionRequest request, Dictionary<string, object> config);
    }
}
