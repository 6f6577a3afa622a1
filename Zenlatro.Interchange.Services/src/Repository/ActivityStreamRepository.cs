/*
 * Reads and writes activity-stream data in three Cosmos containers through the
 * CosmosEntityRepository helpers: subscriptions, stream and saved activities, and preferences
 * together with per-user hide records. To list a user's stream, UserActivitySql limits rows to the
 * site and the user's access tokens, hidden ids are excluded, and FilterSql adds the shared
 * clauses and ordering. All three write into one parameters dictionary that is then sent with the
 * query. Hidden ids and optional push subscription ids are cached through ActivityUtils and
 * AppManager.Caching. Deleting an activity refreshes the hidden-id cache directly, and every
 * change to a subscription first checks that the caller owns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using static Zenlatro.Logging.TraceEvents;
using User = Zenlatro.Common.Entities.User;
using UserBase = Zenlatro.Common.Entities.UserBase;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// The users' activity subscriptions (activitysubscriptions, partition: the site), the stream activities and saved
    /// activities (streamactivities: a group's activities under the site, a user's own under site + user, saved ones under
    /// "SUSA" + site + user, their folder in Uac), and the preferences and hidden activities (other).
    /// A user sees the stream activities whose Uac is one of the user's access tokens (ActivityUtils.GetUserAccessTokens).
    /// </summary>
    internal class ActivityStreamRepository : CosmosEntityRepository, IActivityStreamRepository
    {
        private static readonly ContainerExplorer Subscriptions = ContainerExplorer.ActivitySubscriptionsContainer;
        private static readonly ContainerExplorer Activities = ContainerExplorer.StreamActivitiesContainer;
        private static readonly ContainerExplorer Other = ContainerExplorer.OtherContainer;

        public ActivityStreamRepository(CosmosDbClient cosmos) : base(cosmos)
        {
        }

        #region Stream activities

        public async Task<IStreamActivity> UpsertStreamActivityAsync(IStreamActivity streamActivity)
        {
            Log.Debug($"ActivityStreamRepository.UpsertStreamActivityAsync: {streamActivity}");
            Validator.AssertNotNullAndValid(nameof(streamActivity), streamActivity);
            return await UpsertAsync(Activities, streamActivity, streamActivity.PartitionKey);
        }

        public async Task<UserStreamActivity> UpsertUserStreamActivityAsync(UserStreamActivity userStreamActivity)
        {
            // The cast only holds if the upsert returns the same runtime type that was passed in.
            return (UserStreamActivity)await UpsertStreamActivityAsync(userStreamActivity);
        }

        public async Task<UserStreamActivity> FindUserActivityByIdAsync(string siteId, User user, string id)
        {
            Log.Debug($"ActivityStreamRepository.FindUserActivityByIdAsync: siteId = {siteId}, userId = {user?.Id}, id = {id}");
            Validator.AssertNotEmpty(nameof(id), id);
            var parameters = new Dictionary<string, object> { { "@id", id } };
            // No partition key is passed; the SQL filters on c.SiteId instead. A user sees
            // activities in both the site partition and their own site + user partition.
            var found = await QueryAsync<UserStreamActivity>(Activities, UserActivitySql(siteId, user, parameters) + " AND c.id = @id", parameters);
            // An activity that exists but is not under one of the user's access tokens comes back
            // as NotFound, just like a missing one.
            return found.FirstOrDefault() ?? throw new ApiException(ValidationResponse.NotFound("UserStreamActivity"));
        }

        public async Task<Page<UserStreamActivity>> ListUserActivityAsync(UserStreamActivityFilter filter)
        {
            Log.Debug($"ActivityStreamRepository.ListUserActivityAsync: filter = {filter}");
            Validator.AssertNotNullAndValid(nameof(filter), filter);
            var parameters = new Dictionary<string, object>();
            var sql = UserActivitySql(filter.SiteId, filter.User, parameters);
            List<string> hidden = await FindHiddenActivityIdsAsync(filter.SiteId, filter.User.Id);
            // The NOT ARRAY_CONTAINS clause and its @hidden parameter are added only when the user
            // has hidden at least one activity.
            if (hidden.Count > 0)
            {
                sql += " AND NOT ARRAY_CONTAINS(@hidden, c.id)";
                parameters["@hidden"] = hidden;
            }
            if (!Validator.IsNullOrEmpty(filter.LanguageId))
            {
                // Objects whose LanguageId is '0' are kept whatever language is asked for. For
                // example, LanguageId "fr" keeps rows with '0' and rows with 'fr'.
                sql += " AND (c.Activity.Object.LanguageId = '0' OR c.Activity.Object.LanguageId = @lang)";
                parameters["@lang"] = filter.LanguageId;
            }
            // FilterSql must be appended last because it ends the SQL with ORDER BY. It also adds
            // its parameters to the same dictionary before the query runs.
            return await PageAsync<UserStreamActivity>(Activities, sql + FilterSql(filter, parameters), parameters, null, filter);
        }

        /// <summary>
        /// A user's own activity is deleted; an activity the user sees through a group is hidden for that user, unless an
        /// administrator forces its deletion.
        /// </summary>
        public async Task DeleteUserActivityAsync(string siteId, string userId, string id, bool forceDelete = false, bool isAdmin = false)
        {
            Log.Debug($"ActivityStreamRepository.DeleteUserActivityAsync: siteId = {siteId}, userId = {userId}, id = {id}");
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(userId), userId);
            Validator.AssertNotEmpty(nameof(id), id);
            // The first attempt deletes from the user's own site + user partition. A true result
            // means the activity was the user's own and nothing else is needed.
            if (await DeleteAsync(Activities, id, UserStreamActivity.BuildPartitionKey(siteId, userId)))
            {
                return;
            }
            // If it was not found there, the activity is looked up in the site-wide partition
            // (user null). If it is missing there too, NotFound is thrown.
            var usa = await ReadAsync<UserStreamActivity>(Activities, id, UserStreamActivity.BuildPartitionKey(siteId, null))
                ?? throw new ApiException(ValidationResponse.NotFound("UserStreamActivity"));
            // A real delete of a site-wide activity needs both flags. Either one alone still falls
            // through to hiding it for this user.
            if (forceDelete && isAdmin)
            {
                await DeleteAsync(Activities, id, usa.PartitionKey);
                return;
            }
            // The hide record takes its TenantId from the stored activity, not from the caller.
            var hide = new HideActivity { ActivityId = id, UserId = userId, TenantId = usa.TenantId, SiteId = siteId };
            await UpsertAsync(Other, hide, hide.PartitionKey);
            List<string> hidden = await FindHiddenActivityIdsAsync(siteId, userId);
            // The id is added by hand because the list may be the cached one taken before this
            // hide was written. A duplicate entry does not change the NOT ARRAY_CONTAINS filter.
            hidden.Add(id);
            ActivityUtils.CacheHideActivities(siteId, userId, hidden);
        }

        #endregion Stream activities

        #region Subscriptions

        public async Task<ISet<string>> FindOptionalPushByGroupEventSubscriptionIds(string siteId, string userId, bool useCache = true)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            // With useCache false the cache is not read, but the result of the query is still
            // written to it below.
            ISet<string> ids = useCache ? ActivityUtils.GetCachedOptionalPushByGroupEventSubscriptionIds(siteId, userId) : null;
            // A null or empty set means not loaded. A loaded empty result is cached as {"0"},
            // which is not empty, so it is served from the cache from then on.
            if (!Validator.IsNullOrEmpty(ids))
            {
                return ids;
            }
            // Optional ones are those with PushByUser false whose status is anything except
            // Disabled, for the given user within the site partition.
            var found = await QueryAsync<string>(Subscriptions, "SELECT VALUE c.EventSubscription.Id FROM c WHERE c.EntityType = @et AND c.User.Id = @user" +
                " AND c.Status != @disabled AND c.EventSubscription.PushByUser = false",
                new Dictionary<string, object> { { "@et", ActivitySubscription.Entity_Type }, { "@user", userId }, { "@disabled", (int)SubscriptionStatus.Disabled } },
                ActivitySubscription.BuildPartitionKey(siteId));
            // "0" marks a loaded empty set, as for the required ones.
            ids = new HashSet<string>(found.DefaultIfEmpty("0"));
            // The entry expires after ActivityUtils.CacheHours() hours.
            AppManager.Caching.Add(ActivityUtils.OptionalPushByGroupEventSubscriptionIdsCacheKey(siteId, userId), ids, new TimeSpan(ActivityUtils.CacheHours(), 0, 0), true);
            return ids;
        }

        public async Task<ActivitySubscription> FindSubscriptionByIdAsync(string siteId, string id)
        {
            Log.Debug($"ActivityStreamRepository.FindSubscriptionByIdAsync: siteId = {siteId}, id = {id}");
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(id), id);
            return await ReadAsync<ActivitySubscription>(Subscriptions, id, ActivitySubscription.BuildPartitionKey(siteId))
                ?? throw new ApiException(ValidationResponse.NotFound("Activity Subscription"));
        }

        public async Task<Page<ActivitySubscription>> ListSubscriptionsAsync(ActivitySubscriptionsFilter filter)
        {
            Log.Debug($"ActivityStreamRepository.ListSubscriptionsAsync: filter = {filter}");
            Validator.AssertNotNull(nameof(filter), filter);
            Validator.AssertNotEmpty("SiteId", filter.SiteId);
            Validator.AssertNotEmpty("UserId", filter.UserId);
            var parameters = new Dictionary<string, object> { { "@et", ActivitySubscription.Entity_Type } };
            var sql = "SELECT * FROM c WHERE c.EntityType = @et";
            // Each filter goes through the base Where helper with the shared parameters
            // dictionary, so every clause and its value are added together.
            sql += Where(parameters, "c.TenantId", "@tenant", filter.TenantId);
            sql += Where(parameters, "c.User.Id", "@user", filter.UserId);
            sql += Where(parameters, "c.EventSubscription.Id", "@es", filter.EventSubscriptionId);
            // The order is ascending unless OrderBy is given with Ascending false; a null OrderBy
            // sorts by name ascending. FilterSql uses the opposite default.
            sql += " ORDER BY c.Name " + (filter.OrderBy?.Ascending == false ? "DESC" : "ASC");
            return await PageAsync<ActivitySubscription>(Subscriptions, sql, parameters, ActivitySubscription.BuildPartitionKey(filter.SiteId), filter);
        }

        public async Task<List<string>> FindUsersWithActiveSubscriptions(string siteId, string eventSubscriptionId, ISet<string> userEmailAddresses)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(userEmailAddresses), userEmailAddresses);
            // The match on EmailAddress is exact and the wanted addresses are lower-cased first. A
            // subscription whose stored address has capitals is not found.
            return await QueryAsync<string>(Subscriptions, "SELECT VALUE c.User.Id FROM c WHERE c.EntityType = @et AND c.EventSubscription.Id = @es" +
                " AND c.Status = @active AND ARRAY_CONTAINS(@emails, c.User.EmailAddress)",
                new Dictionary<string, object> { { "@et", ActivitySubscription.Entity_Type }, { "@es", eventSubscriptionId }, { "@active", (int)SubscriptionStatus.Active },
                    { "@emails", userEmailAddresses.Select(e => e.ToLower()).ToArray() } },
                ActivitySubscription.BuildPartitionKey(siteId));
        }

        public async Task<ActivitySubscription> CreateSubscriptionAsync(ActivitySubscription subscription)
        {
            Log.Debug($"ActivityStreamRepository.CreateSubscriptionAsync: {subscription}");
            Validator.AssertNotNullAndValid(nameof(subscription), subscription);
            // Creation stamps LastModified here; updates stamp it in the private ReplaceAsync.
            subscription.LastModified = DateTime.UtcNow;
            return await CreateAsync(Subscriptions, subscription, subscription.PartitionKey);
        }

        public async Task<ActivitySubscription> UpdateSubscriptionAsync(ActivitySubscription subscription, string userId)
        {
            Log.Debug($"ActivityStreamRepository.UpdateSubscriptionAsync: {subscription}, userId = {userId}");
            Validator.AssertNotNull(nameof(subscription), subscription);
            // The caller must own the stored subscription. The incoming object only supplies new
            // values through Update.
            ActivitySubscription stored = await FindOwnSubscriptionAsync(subscription.SiteId, userId, subscription.Id);
            stored.Update(subscription);
            // Version goes up once per content update; status-only changes do not touch it.
            stored.Version++;
            return await ReplaceAsync(stored);
        }

        public async Task<ActivitySubscription> UpdateSubscriptionStatusAsync(string siteId, string userId, string id, SubscriptionStatus status, EventSubscriptionBase es = null)
        {
            Log.Debug($"ActivityStreamRepository.UpdateSubscriptionStatusAsync: siteId = {siteId}, userId = {userId}, id = {id}, status = {status}");
            ActivitySubscription stored = await FindOwnSubscriptionAsync(siteId, userId, id);
            stored.Status = status;
            // A null es keeps the stored EventSubscription unchanged.
            stored.EventSubscription = es ?? stored.EventSubscription;
            // Validation keeps the stored status a settled one (Disabling is saved as Disabled).
            Validator.AssertValid(nameof(ActivitySubscription), stored);
            return await ReplaceAsync(stored);
        }

        public async Task<bool> DeleteSubscriptionAsync(string siteId, string userId, string id)
        {
            Log.Debug($"ActivityStreamRepository.DeleteSubscriptionAsync: siteId = {siteId}, userId = {userId}, id = {id}");
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            // A missing subscription gives false instead of an error, unlike the update paths,
            // which throw NotFound.
            var stored = await ReadAsync<ActivitySubscription>(Subscriptions, id, ActivitySubscription.BuildPartitionKey(siteId));
            if (stored == null)
            {
                return false;
            }
            // The owner check comes after the existence check, so deleting someone else's
            // subscription throws Unauthorized, while deleting a missing id quietly returns false.
            AssertOwner(stored, userId);
            return await DeleteAsync(Subscriptions, id, stored.PartitionKey);
        }

        #endregion Subscriptions

        #region Preferences

        public async Task<ActivityStreamPreferences> UpsertPreferencesAsync(ActivityStreamPreferences preferences)
        {
            Log.Debug($"ActivityStreamRepository.UpsertPreferencesAsync: {preferences}");
            Validator.AssertNotNullAndValid(nameof(preferences), preferences);
            return await UpsertAsync(Other, preferences, preferences.PartitionKey);
        }

        /// <summary>
        /// A site without stored preferences gets the defaults.
        /// </summary>
        public async Task<ActivityStreamPreferences> GetPreferencesAsync(string tenantId, string siteId, bool useCache = true)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            // Site preferences are stored as one document with the fixed
            // ActivityStreamPreferences.Id in the site's partition. When none is stored, a new
            // unsaved object with only tenant and site set is returned.
            var prefs = await ReadAsync<ActivityStreamPreferences>(Other, ActivityStreamPreferences.Id, ActivityStreamPreferences.BuildPartitionKey(siteId))
                ?? new ActivityStreamPreferences { TenantId = tenantId, SiteId = siteId };
            // Validate runs on stored and default preferences alike before they are returned.
            prefs.Validate("");
            return prefs;
        }

        public async Task<UserActivityStreamPreferences> UpsertUserPreferencesAsync(UserActivityStreamPreferences preferences)
        {
            Log.Debug($"ActivityStreamRepository.UpsertUserPreferencesAsync: {preferences}");
            Validator.AssertNotNullAndValid(nameof(preferences), preferences);
            return await UpsertAsync(Other, preferences, preferences.PartitionKey);
        }

        public async Task<UserActivityStreamPreferences> GetUserPreferencesAsync(string tenantId, string siteId, UserBase user)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotNull(nameof(user), user);
            // User preferences use the user's id as document id in a site partition. The default
            // built from the user is returned without being saved.
            return await ReadAsync<UserActivityStreamPreferences>(Other, user.Id, UserActivityStreamPreferences.BuildPartitionKey(siteId))
                ?? new UserActivityStreamPreferences
                {
                    User = new Zenlatro.Common.Entities.ActivityStreams.UserBase(user.Id, user.Name) { EmailAddress = user.EmailAddress },
                    TenantId = tenantId,
                    SiteId = siteId
                };
        }

        #endregion Preferences

        #region Saved activities

        public async Task<SavedUserStreamActivity> UpsertSavedUserActivityAsync(SavedUserStreamActivity susa)
        {
            Log.Debug($"ActivityStreamRepository.UpsertSavedUserActivityAsync: {susa}");
            Validator.AssertNotNullAndValid(nameof(susa), susa);
            return await UpsertAsync(Activities, susa, susa.PartitionKey);
        }

        public async Task<SavedUserStreamActivity> FindSavedUserActivityByIdAsync(string siteId, string userId, string id)
        {
            Validator.AssertNotEmpty(nameof(id), id);
            return await ReadAsync<SavedUserStreamActivity>(Activities, id, SavedUserStreamActivity.BuildPartitionKey(siteId, userId))
                ?? throw new ApiException(ValidationResponse.NotFound("SavedUserStreamActivity"));
        }

        public async Task<uint> FindSavedUserActivityCountAsync(string siteId, string userId)
        {
            var counts = await QueryAsync<uint>(Activities, "SELECT VALUE COUNT(1) FROM c WHERE c.EntityType = @et",
                new Dictionary<string, object> { { "@et", SavedUserStreamActivity.Entity_Type } }, SavedUserStreamActivity.BuildPartitionKey(siteId, userId));
            // Summing folds the query result into one number and gives 0 if no row comes back. The
            // long sum is cast back to uint.
            return (uint)counts.Sum(c => c);
        }

        /// <summary>
        /// One count per folder, and the total under FolderCount.TotalFolder.
        /// </summary>
        public async Task<List<FolderCount>> FindSavedUserActivityCountsAsync(string siteId, string userId)
        {
            // Saved activities keep their folder name in Uac, so grouping by Uac yields one row
            // per folder.
            var counts = await QueryAsync<FolderCount>(Activities, "SELECT c.Uac AS Folder, COUNT(1) AS Total FROM c WHERE c.EntityType = @et GROUP BY c.Uac",
                new Dictionary<string, object> { { "@et", SavedUserStreamActivity.Entity_Type } }, SavedUserStreamActivity.BuildPartitionKey(siteId, userId));
            // The total is the sum of the folder rows. For folders A with 2 and B with 3, a
            // TotalFolder row with 5 is appended.
            counts.Add(new FolderCount { Folder = FolderCount.TotalFolder, Total = (uint)counts.Sum(c => c.Total) });
            return counts;
        }

        public async Task<Page<SavedUserStreamActivity>> ListSavedUserActivityAsync(UserStreamActivityFilter filter)
        {
            Log.Debug($"ActivityStreamRepository.ListSavedUserActivityAsync: filter = {filter}");
            Validator.AssertNotNullAndValid(nameof(filter), filter);
            var parameters = new Dictionary<string, object> { { "@et", SavedUserStreamActivity.Entity_Type } };
            // The folder clause is added only for a given folder. The query stays inside the
            // user's saved-activity partition.
            var sql = "SELECT * FROM c WHERE c.EntityType = @et" + Where(parameters, "c.Uac", "@folder", filter.Folder);
            return await PageAsync<SavedUserStreamActivity>(Activities, sql + FilterSql(filter, parameters), parameters,
                SavedUserStreamActivity.BuildPartitionKey(filter.SiteId, filter.User.Id), filter);
        }

        public async Task DeleteSavedUserActivityAsync(string siteId, string userId, string id)
        {
            Log.Debug($"ActivityStreamRepository.DeleteSavedUserActivityAsync: siteId = {siteId}, userId = {userId}, id = {id}");
            await DeleteExistingAsync(Activities, id, SavedUserStreamActivity.BuildPartitionKey(siteId, userId), nameof(SavedUserStreamActivity));
        }

        public async Task DeleteSavedUserActivityFolderAsync(string siteId, string userId, string folder)
        {
            Log.Debug($"ActivityStreamRepository.DeleteSavedUserActivityFolderAsync: siteId = {siteId}, userId = {userId}, folder = {folder}");
            Validator.AssertNotEmpty(nameof(folder), folder);
            string partitionKey = SavedUserStreamActivity.BuildPartitionKey(siteId, userId);
            // The folder's ids are read first and then deleted one at a time. An empty folder
            // deletes nothing, and an error partway leaves the remaining items in place.
            var ids = await QueryAsync<string>(Activities, "SELECT VALUE c.id FROM c WHERE c.EntityType = @et AND c.Uac = @folder",
                new Dictionary<string, object> { { "@et", SavedUserStreamActivity.Entity_Type }, { "@folder", folder } }, partitionKey);
            foreach (string id in ids)
            {
                await DeleteAsync(Activities, id, partitionKey);
            }
        }

        #endregion Saved activities

        /// <summary>
        /// The site's stream activities that the user may see.
        /// </summary>
        private static string UserActivitySql(string siteId, User user, Dictionary<string, object> parameters)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotNull(nameof(user), user);
            // These are set by key rather than added, so they fill the caller's dictionary and
            // later clauses can add their own entries next to them.
            parameters["@et"] = UserStreamActivity.Entity_Type;
            parameters["@site"] = siteId;
            // The user's access tokens become an array parameter. A row is visible when its Uac
            // equals any one of them.
            parameters["@uac"] = ActivityUtils.GetUserAccessTokens(user).ToArray();
            return "SELECT * FROM c WHERE c.EntityType = @et AND c.SiteId = @site AND ARRAY_CONTAINS(@uac, c.Uac)";
        }

        private static string FilterSql(UserStreamActivityFilter filter, Dictionary<string, object> parameters)
        {
            var sql = "";
            if (!Validator.IsNullOrEmpty(filter.EventSubscriptionIds))
            {
                sql += " AND ARRAY_CONTAINS(@esIds, c.EventSubscriptionId)";
                parameters["@esIds"] = filter.EventSubscriptionIds.ToArray();
            }
            if (!Validator.IsNullOrEmpty(filter.Priorities))
            {
                sql += " AND ARRAY_CONTAINS(@priorities, c.Priority)";
                // Priorities arrive as strings and are parsed to byte. A value that is not a
                // number from 0 to 255 makes byte.Parse throw before any query is run.
                parameters["@priorities"] = filter.Priorities.Select(byte.Parse).ToArray();
            }
            if (!Validator.IsNullOrEmpty(filter.ActivityIds))
            {
                sql += " AND ARRAY_CONTAINS(@ids, c.id)";
                parameters["@ids"] = filter.ActivityIds.ToArray();
            }
            if (!Validator.IsNullOrEmpty(filter.Tags))
            {
                // Select is lazy, so the @tagN parameters are only stored while string.Join
                // enumerates it. For tags ["a","b"] the clause becomes
                // (ARRAY_CONTAINS(c.Activity.Object.Tags, @tag0) OR
                // ARRAY_CONTAINS(c.Activity.Object.Tags, @tag1)).
                var tags = filter.Tags.Select((tag, i) => { parameters["@tag" + i] = tag; return "ARRAY_CONTAINS(c.Activity.Object.Tags, @tag" + i + ")"; });
                sql += " AND (" + string.Join(" OR ", tags) + ")";
            }
            // Only the exact property name "Priority" sorts by priority; anything else sorts by
            // ActionDate. The order is descending unless Ascending is true.
            return sql + " ORDER BY c." + (filter.OrderBy?.PropertyName == "Priority" ? "Priority" : "ActionDate") + (filter.OrderBy?.Ascending == true ? " ASC" : " DESC");
        }

        private async Task<List<string>> FindHiddenActivityIdsAsync(string siteId, string userId)
        {
            List<string> ids = ActivityUtils.GetCachedHideActivities(siteId, userId);
            // A null list means nothing is cached yet. An empty list that is cached counts as
            // loaded and is returned without a query.
            if (ids == null)
            {
                ids = await QueryAsync<string>(Other, "SELECT VALUE c.ActivityId FROM c WHERE c.EntityType = @et",
                    new Dictionary<string, object> { { "@et", HideActivity.Entity_Type } }, HideActivity.BuildPartitionKey(siteId, userId));
                ActivityUtils.CacheHideActivities(siteId, userId, ids);
            }
            return ids;
        }

        private async Task<ActivitySubscription> FindOwnSubscriptionAsync(string siteId, string userId, string id)
        {
            ActivitySubscription stored = await FindSubscriptionByIdAsync(siteId, id);
            AssertOwner(stored, userId);
            return stored;
        }

        private static void AssertOwner(ActivitySubscription subscription, string userId)
        {
            // The comparison is by user id only, so the subscription's stored User decides
            // ownership, not any id sent with the request.
            if (subscription.User?.Id != userId)
            {
                throw new ApiException(ValidationResponse.Unauthorized("You can only change your own activity subscriptions"));
            }
        }

        private async Task<ActivitySubscription> ReplaceAsync(ActivitySubscription subscription)
        {
            // Every subscription replace goes through here, so each one stamps LastModified with
            // the current UTC time.
            subscription.LastModified = DateTime.UtcNow;
            return await ReplaceAsync(Subscriptions, subscription, subscription.id, subscription.PartitionKey);
        }
    }
}
