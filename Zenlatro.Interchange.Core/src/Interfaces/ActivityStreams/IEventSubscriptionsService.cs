/*
 * Declares the service contract for event subscriptions within a site, and for the activity types,
 * history and reference lists used around them. Almost every operation returns its data inside an
 * ApiResponse. FindRequiredPushByGroupEventSubscriptionIds is the exception: it returns a bare set
 * of ids. ListPersonas and ListSiteLists are the only synchronous members. A single subscription
 * is addressed by site id plus subscription id, while list queries take an
 * EventSubscriptionsFilter.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.ActivityStreams
{
    public interface IEventSubscriptionsService : IBaseService
    {
        Task<ApiResponse<EventSubscription>> FindByIdAsync(string siteId, string id);

        Task<ApiResponse<Page<EventSubscription>>> ListAsync(EventSubscriptionsFilter filter);

        /// <summary>
        /// Unlike ListAsync, which returns a Page of full EventSubscription objects, this returns
        /// an unpaged list of EventSubscriptionBase and also takes the user the list is for.
        /// </summary>
        Task<ApiResponse<List<EventSubscriptionBase>>> ListAvailableAsync(Common.Entities.User user, EventSubscriptionsFilter filter);

        Task<ApiResponse<List<EventSubscriptionBase>>> ListRequiredSubscriptionsForUserAsync(Common.Entities.User user, EventSubscriptionsFilter filter);

        /// <summary>
        /// useCache defaults to true, so callers must pass false explicitly to change it; the
        /// result is a set, so no id appears twice.
        /// </summary>
        Task<ISet<string>> FindRequiredPushByGroupEventSubscriptionIds(string siteId, Common.Entities.User user, bool useCache = true);

        /// <summary>
        /// Unlike the single-subscription calls, this takes a tenant id along with the site id and
        /// a type id.
        /// </summary>
        Task<ApiResponse<EventSubscription>> GetNewTemplate(string tenantId, string siteId, string typeId);

        Task<ApiResponse<EventSubscription>> CreateAsync(EventSubscription subscription);

        Task<ApiResponse<EventSubscription>> UpdateAsync(EventSubscription subscription);

        Task<ApiResponse<EventSubscription>> ActivateAsync(string siteId, string id);

        Task<ApiResponse<EventSubscription>> DisableAsync(string siteId, string id);

        Task<ApiResponse<string>> DeleteAsync(string siteId, string id);

        Task<ApiResponse<string>> TouchAsync(string siteId, string id);

        Task<ApiResponse<Page<ActionHistory>>> ListSubscriptionHistoryAsync(ActionHistoryFilter filter);

        /// <summary>
        /// userId defaults to null, so this can be called with the tenant id alone.
        /// </summary>
        Task<ApiResponse<List<IdName>>> ListAADGroupsAsync(string tenantId, string userId = null);

        ApiResponse<List<IdNameOther>> ListPersonas(string siteId);

        ApiResponse<List<IdName>> ListSiteLists(string siteId);

        Task<ApiResponse<List<ActivityType>>> ListActivityTypesAsync(ActivityTypesFilter filter);

        Task<ApiResponse<ActivityType>> UpsertActivityTypeAsync(ActivityType type);

        Task<ApiResponse<string>> ImportActivityTypesAsync(ISet<ActivityType> activityTypes);

        /// <summary>
        /// Activity types are deleted by tenant id, site id and the type string, and the result is
        /// a bool inside ApiResponse, whereas subscription deletes return a string.
        /// </summary>
        Task<ApiResponse<bool>> DeleteActivityTypeAsync(string tenantId, string siteId, string type);
    }
}
