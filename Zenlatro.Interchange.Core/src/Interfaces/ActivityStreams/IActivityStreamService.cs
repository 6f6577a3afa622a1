/*
 * Declares the service layer over activity streams, covering the same areas as the store contract
 * above (activities, saved activities, subscriptions, preferences and CosmosFailure records) but
 * wrapping every result in ApiResponse. Operations that return nothing or a bool in the store
 * surface here as ApiResponse<string>, so callers read one envelope shape throughout. Several
 * methods take a whole User where the store takes a user id or a prepared entity; saving an
 * activity, for example, receives siteId, user, id and tag instead of a SavedUserStreamActivity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Common.Entities;

namespace Zenlatro.Interchange.Core.Interfaces.ActivityStreams
{
    /// <summary>
    /// Inherits IBaseService, so implementers also owe whatever that base interface declares.
    /// </summary>
    public interface IActivityStreamService : IBaseService
    {
        /// <summary>
        /// External pushes arrive as PushStreamActivity and PushUserStreamActivity; the user
        /// variant answers with a ValidationResponse rather than the stored activity.
        /// </summary>
        Task<ApiResponse<IStreamActivity>> UpsertExternalStreamActivityAsync(PushStreamActivity psa);
        Task<ApiResponse<ValidationResponse>> UpsertExternalUserStreamActivityAsync(PushUserStreamActivity pusa);
        Task<ApiResponse<IStreamActivity>> UpsertStreamActivityAsync(StreamActivity streamActivity, Common.Entities.User user);
        Task<ApiResponse<UserStreamActivity>> FindUserActivityByIdAsync(string siteId, Common.Entities.User user, string id);
        Task<ApiResponse<Page<UserStreamActivity>>> ListUserActivityAsync(UserStreamActivityFilter filter);
        Task<ApiResponse<string>> DeleteUserActivityAsync(string siteId, string userId, string id, bool forceDelete = false, bool isAdmin = false);
        Task<ApiResponse<SavedUserStreamActivity>> UpsertSavedUserActivityAsync(string siteId, Common.Entities.User user, string id, string tag);
        Task<ApiResponse<SavedUserStreamActivity>> FindSavedUserActivityByIdAsync(string siteId, string userId, string id);
        Task<ApiResponse<List<FolderCount>>> FindSavedUserActivityCountsAsync(string siteId, string userId);
        Task<ApiResponse<Page<SavedUserStreamActivity>>> ListSavedUserActivityAsync(UserStreamActivityFilter filter);
        Task<ApiResponse<string>> DeleteSavedUserActivityAsync(string siteId, string userId, string id);
        /// <summary>
        /// The last parameter is named id here, whereas the store's folder delete names it folder.
        /// </summary>
        Task<ApiResponse<string>> DeleteSavedUserActivityFolderAsync(string siteId, string userId, string id);
        Task<ApiResponse<ActivitySubscription>> FindSubscriptionByIdAsync(string siteId, string id);
        Task<ApiResponse<Page<ActivitySubscription>>> ListSubscriptionsAsync(ActivitySubscriptionsFilter filter);
        Task<ApiResponse<ActivitySubscription>> CreateSubscriptionAsync(ActivitySubscription subscription, Common.Entities.User user);
        Task<ApiResponse<ActivitySubscription>> UpdateSubscriptionAsync(ActivitySubscription subscription, string userId);
        /// <summary>
        /// Disable and activate are two separate calls here, where the store has one status update
        /// taking a SubscriptionStatus value.
        /// </summary>
        Task<ApiResponse<ActivitySubscription>> DisableSubscriptionAsync(string siteId, string userId, string id);
        Task<ApiResponse<ActivitySubscription>> ActivateSubscriptionAsync(string siteId, string userId, string id);
        Task<ApiResponse<string>> DeleteSubscriptionAsync(string siteId, string userId, string id);
        Task<ApiResponse<Page<CosmosFailure>>> ListCosmosFailuresAsync(CosmosFailureFilter filter);
        /// <summary>
        /// Takes the whole CosmosFailure record, while the delete below needs only siteId and id.
        /// </summary>
        Task<ApiResponse<string>> RetryCosmosFailureAsync(CosmosFailure cf);
        Task<ApiResponse<string>> DeleteCosmosFailureAsync(string siteId, string id);
        Task<ApiResponse<ActivityStreamPreferences>> UpsertPreferencesAsync(ActivityStreamPreferences preferences);
        Task<ApiResponse<ActivityStreamPreferences>> GetPreferencesAsync(string tenantId, string siteId, bool useCache = true);
        Task<ApiResponse<UserActivityStreamPreferences>> UpsertUserPreferencesAsync(UserActivityStreamPreferences preferences);
        Task<ApiResponse<UserActivityStreamPreferences>> GetUserPreferencesAsync(string tenantId, string siteId, Common.Entities.UserBase user);
    }
}
