/*
 * Declares the asynchronous store contract for event subscriptions and activity types. Event
 * subscriptions are found, updated, status-changed and deleted by siteId and id, and listed a Page
 * at a time through a filter. Activity types are keyed by tenantId, siteId and a type string, and
 * can be listed, looked up singly or per monitored resource type, upserted and deleted.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;

namespace Zenlatro.Interchange.Core.Interfaces.ActivityStreams
{
    public interface IEventSubscriptionsRepository
    {
        Task<EventSubscription> FindByIdAsync(string siteId, string id);
        Task<Page<EventSubscription>> ListAsync(EventSubscriptionsFilter filter);
        Task<EventSubscription> CreateAsync(EventSubscription eventSubscription);
        Task<EventSubscription> UpdateAsync(EventSubscription eventSubscription);
        Task<EventSubscription> UpdateStatusAsync(string siteId, string id, SubscriptionStatus status);
        Task<bool> DeleteAsync(string siteId, string id);
        Task<List<ActivityType>> ListActivityTypesAsync(ActivityTypesFilter filter);
        Task<ActivityType> FindActivityTypeByIdAsync(string tenantId, string siteId, string type, bool useCache = true);
        /// <summary>
        /// useCache defaults to true here, as in the single type lookup above.
        /// </summary>
        Task<List<ActivityType>> FindActivityTypesForMonitoredResourceAsync(string tenantId, string siteId, string monitoredResourceTypeId,
            bool useCache = true);

        Task<ActivityType> UpsertActivityTypeAsync(ActivityType type);
        Task<bool> DeleteActivityTypeAsync(string tenantId, string siteId, string type);
    }
}
