/*
 * Declares the asynchronous store contract behind activity streams: stream and per-user
 * activities, activity subscriptions, site and user preferences, and saved user activities grouped
 * into folders. Most lookups and deletes take a siteId, with a user or tenant id narrowing them
 * further, and lists come back as Page results driven by a filter object. Stream activities, user
 * activities, preferences and saved activities are written through Upsert methods, while
 * subscriptions have separate create, update and status calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Common.Entities;

namespace Zenlatro.Interchange.Core.Interfaces.ActivityStreams
{
    public interface IActivityStreamRepository
    {
        Task<IStreamActivity> UpsertStreamActivityAsync(IStreamActivity streamActivity);
        Task<UserStreamActivity> UpsertUserStreamActivityAsync(UserStreamActivity userStreamActivity);
        Task<UserStreamActivity> FindUserActivityByIdAsync(string siteId, Common.Entities.User user, string id);
        Task<Page<UserStreamActivity>> ListUserActivityAsync(UserStreamActivityFilter filter);
        /// <summary>
        /// Returns a set of id strings rather than entities; useCache is optional and defaults to
        /// true.
        /// </summary>
        Task<ISet<string>> FindOptionalPushByGroupEventSubscriptionIds(string siteId, string userId, bool useCache = true);
        Task<ActivitySubscription> FindSubscriptionByIdAsync(string siteId, string id);
        Task<Page<ActivitySubscription>> ListSubscriptionsAsync(ActivitySubscriptionsFilter filter);
        Task<List<string>> FindUsersWithActiveSubscriptions(string siteId, string eventSubscriptionId, ISet<string> userEmailAddresses);
        /// <summary>
        /// forceDelete and isAdmin both default to false, so a plain call sets neither flag and the
        /// activity is identified by siteId, userId and id alone.
        /// </summary>
        Task DeleteUserActivityAsync(string siteId, string userId, string id, bool forceDelete = false, bool isAdmin = false);
        Task<ActivitySubscription> CreateSubscriptionAsync(ActivitySubscription subscription);
        Task<ActivitySubscription> UpdateSubscriptionAsync(ActivitySubscription subscription, string userId);
        /// <summary>
        /// Changes the status through a SubscriptionStatus value; the trailing
        /// EventSubscriptionBase defaults to null, so callers may omit it.
        /// </summary>
        Task<ActivitySubscription> UpdateSubscriptionStatusAsync(string siteId, string userId, string id, SubscriptionStatus status, EventSubscriptionBase es = null);
        /// <summary>
        /// Reports its outcome as a bool rather than returning the deleted subscription.
        /// </summary>
        Task<bool> DeleteSubscriptionAsync(string siteId, string userId, string id);
        Task<ActivityStreamPreferences> UpsertPreferencesAsync(ActivityStreamPreferences preferences);
        Task<ActivityStreamPreferences> GetPreferencesAsync(string tenantId, string siteId, bool useCache = true);
        Task<UserActivityStreamPreferences> UpsertUserPreferencesAsync(UserActivityStreamPreferences preferences);
        Task<UserActivityStreamPreferences> GetUserPreferencesAsync(string tenantId, string siteId, Common.Entities.UserBase user);

        Task<SavedUserStreamActivity> UpsertSavedUserActivityAsync(SavedUserStreamActivity susa);
        Task<SavedUserStreamActivity> FindSavedUserActivityByIdAsync(string siteId, string userId, string id);
        /// <summary>
        /// The total arrives as an unsigned int, so it cannot be negative; the next method returns
        /// per-folder FolderCount entries instead of one number.
        /// </summary>
        Task<uint> FindSavedUserActivityCountAsync(string siteId, string userId);
        Task<List<FolderCount>> FindSavedUserActivityCountsAsync(string siteId, string userId);
        Task<Page<SavedUserStreamActivity>> ListSavedUserActivityAsync(UserStreamActivityFilter filter);
        Task DeleteSavedUserActivityAsync(string siteId, string userId, string id);
        /// <summary>
        /// Removes by folder name rather than by activity id.
        /// </summary>
        Task DeleteSavedUserActivityFolderAsync(string siteId, string userId, string folder);
    }
}
