/*
 * Runs activity-stream operations for a site: it accepts activities pushed by external producers
 * and posts written by signed-in users, and it manages per-user activity subscriptions, saved
 * activities in folders, preferences and stored Cosmos failure records. Most public methods log,
 * make one repository or service call, and wrap the result in an ApiResponse. The push and post
 * paths branch on ActivityUtils.UsePremiumOption(). The premium branch stores one shared
 * StreamActivity or queues fan-out for several recipients. The other branch stores a
 * UserStreamActivity keyed through its Uac value by a subscription, a user or a group. Push
 * requests first have their event subscription loaded and their authorization code and status
 * checked before a record is built. Non-premium reads run CacheUserStreamAuthorizations before
 * querying.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Storage;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using User = Zenlatro.Common.Entities.User;
using UserBase = Zenlatro.Common.Entities.UserBase;
using MonitoredResourceType = Zenlatro.Common.Entities.ActivityStreams.MonitoredResourceType;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Declares no fields, so an instance keeps no request state between calls.
    /// ActivityStreamRepository, UsersRepository, EventSubscriptionsService, QueueService, Log and
    /// Validator are all reached through members that this class does not declare.
    /// </summary>
    public class ActivityStreamService : BaseService, IActivityStreamService
    {
        /// <summary>
        /// Posts an activity to the site level activity stream.
        /// </summary>
        /// <param name="psa"></param>
        /// <returns></returns>
        public async Task<ApiResponse<IStreamActivity>> UpsertExternalStreamActivityAsync(PushStreamActivity psa)
        {
            // The overload chosen for PushStreamActivity has an empty body, so this call returns
            // without checking anything.
            AssertWithinQuota(psa);
            // In premium mode the whole request goes to PremiumUpsertExternalStreamActivityAsync
            // and none of the lines below run.
            if (ActivityUtils.UsePremiumOption())
            {
                return await PremiumUpsertExternalStreamActivityAsync(psa);
            }

            Log.Debug($"ActivityStreamService.UpsertExternalStreamActivityAsync: psa = {psa}");
            ApiResponse<IStreamActivity> response = new ApiResponse<IStreamActivity>();

            // Throws ApiException if the lookup fails, the subscription is missing, the
            // authorization code differs, the tenant differs or the subscription is not Active.
            EventSubscription es = await GetPushEventSubscription(psa);
            // Site-level pushes are accepted only when PushByUser is false.
            // UpsertExternalUserStreamActivityAsync asserts the opposite, so one event
            // subscription serves only one of the two push styles.
            Validator.AssertIsFalse(es.PushByUser, "EventSubscription", "has not been configured to support pushing by group");

            UserStreamActivity usa = await BuildBaseStreamActivity(es, psa);
            // For a site-level push the Uac value is the event subscription's own id, so the
            // record is tied to the subscription and not to a user or group.
            usa.Uac = es.id;
            return response.SetReturn(await ActivityStreamRepository.UpsertStreamActivityAsync(usa));
        }

        /// <summary>
        /// BuildPremiumStreamActivity performs the subscription lookup and the authorization-code
        /// and status checks itself. The result is stored as one StreamActivity with no Uac value.
        /// </summary>
        private async Task<ApiResponse<IStreamActivity>> PremiumUpsertExternalStreamActivityAsync(PushStreamActivity psa)
        {
            Log.Debug($"ActivityStreamService.UpsertExternalStreamActivityAsync: psa = {psa}");
            ApiResponse<IStreamActivity> response = new ApiResponse<IStreamActivity>();

            StreamActivity sa = await BuildPremiumStreamActivity(psa);
            return response.SetReturn(await ActivityStreamRepository.UpsertStreamActivityAsync(sa));
        }

        /// <summary>
        /// Posts an activity to a user-level activity stream.
        /// Note that this will send the post to all matching emails, it does not require a unique 1-to-1 match.
        /// </summary>
        /// <param name="pusa"></param>
        /// <returns></returns>
        public async Task<ApiResponse<ValidationResponse>> UpsertExternalUserStreamActivityAsync(PushUserStreamActivity pusa)
        {
            // Resolves to the same empty PushStreamActivity overload, since a
            // PushUserStreamActivity is also passed where a PushStreamActivity is expected.
            AssertWithinQuota(pusa);
            if (ActivityUtils.UsePremiumOption())
            {
                return await PremiumUpsertExternalUserStreamActivityAsync(pusa);
            }

            Log.Debug($"ActivityStreamService.UpsertExternalUserStreamActivityAsync: pusa = {pusa}");
            Validator.AssertNotNullAndValid("PushUserStreamActivity", pusa);
            ApiResponse<ValidationResponse> response = new ApiResponse<ValidationResponse>();
            ValidationResponse vr = new ValidationResponse();
            try
            {

                // Applies the same subscription checks as the site-level path, then requires
                // PushByUser to be true, so site-only subscriptions are refused here.
                EventSubscription es = await GetPushEventSubscription(pusa);
                Validator.AssertIsTrue(es.PushByUser, "EventSubscription", "has not been configured to support pushing by user");

                UserStreamActivity usa = await BuildBaseStreamActivity(es, pusa);
                // A required subscription needs no opt-in, so the target is looked up directly
                // from the first email address. The remaining addresses in the list are not read
                // on this branch.
                if (es.IsRequired)
                {
                    UserBase user = await UsersRepository.FindUserBase(es.TenantId, null, pusa.UserEmailAddresses.First());
                    usa.Uac = user.Id;
                }
                else
                {
                    // An optional subscription needs an opt-in. The repository is asked which of
                    // the given addresses belong to users with subscriptions to this event
                    // subscription under the root site.
                    var userIds = await ActivityStreamRepository.FindUsersWithActiveSubscriptions(pusa.RootSiteId, es.Id, pusa.UserEmailAddresses);
                    if (Validator.IsNullOrEmpty(userIds))
                    {
                        // If no address matches, the method reports NotFound and stores nothing.
                        throw new ApiException(ValidationResponse.NotFound("Activity subscriptions for provided email address"));
                    }

                    // Only the first returned user id is used. With two matching addresses, one
                    // record is stored, for whichever id the repository lists first.
                    usa.Uac = userIds.First();
                }
                // UserId mirrors Uac, so the record names the single user it targets. CanDelete
                // lets that user remove it.
                usa.UserId = usa.Uac;
                usa.CanDelete = true;
                await ActivityStreamRepository.UpsertStreamActivityAsync(usa);
                vr.AddMessage(new ValidationResponse.ValidationMessage("status", "Stream activity has been upserted"), ValidationStatus.Ok);
            }
            catch (Exception e)
            {
                // The failure is logged here and then rethrown, so callers still receive the
                // ApiException or other error.
                Log.Error(e);

                throw e;
            }

            return response.SetReturn(vr);
        }

        /// <summary>
        /// Premium user push: the shared activity is built once, then either one user record is
        /// written directly or the recipient list is queued.
        /// </summary>
        private async Task<ApiResponse<ValidationResponse>> PremiumUpsertExternalUserStreamActivityAsync(PushUserStreamActivity pusa)
        {
            Log.Debug($"ActivityStreamService.PremiumUpsertExternalUserStreamActivityAsync: pusa = {pusa}");
            Validator.AssertNotNullAndValid("PushUserStreamActivity", pusa);
            ApiResponse<ValidationResponse> response = new ApiResponse<ValidationResponse>();
            ValidationResponse vr = new ValidationResponse();
            try
            {
                StreamActivity sa = await BuildPremiumStreamActivity(pusa);

                // With exactly one address the user record is written now. Any other count of
                // addresses goes to the queue branch.
                if (pusa.UserEmailAddresses.Count == 1)
                {
                    // The full User record is loaded because IsUserAuthorized below takes a User.
                    User user = await UsersRepository.FindUserFull(sa.TenantId, pusa.RootSiteId, null, pusa.UserEmailAddresses.First());
                    // Sending is refused unless the user passes the event subscription's user
                    // filter, whether or not the subscription is required.
                    if (!sa.EventSubscription.UserFilter.IsUserAuthorized(user))
                    {
                        throw new ApiException(ValidationResponse.Unauthorized($"{user.EmailAddress} is not authorized to use the event subscription."));
                    }

                    // even if the ES is required for ALL users, we need to track that THIS user has received the activity (in case they
                    // are allowed to save and only save ACTIVATED activity)
                    // it's the one case where CanDelete is also true

                    EventSubscriptionBase es = sa.EventSubscription;
                    string aSubId = null;
                    // Optional subscriptions also need this user's ActivitySubscription for the
                    // same tenant, site and event subscription. Only the first one returned is
                    // examined.
                    if (!es.IsRequired)
                    {
                        ActivitySubscriptionsFilter aFilter = new ActivitySubscriptionsFilter
                        {
                            TenantId = sa.TenantId,
                            SiteId = sa.SiteId,
                            UserId = user.Id,
                            EventSubscriptionId = es.Id
                        };

                        var aSubs = (await ActivityStreamRepository.ListSubscriptionsAsync(aFilter)).Contents;
                        if (Validator.IsNullOrEmpty(aSubs))
                        {
                            // A user who never subscribed gets NotFound naming their address, and
                            // no record is written.
                            throw new ApiException(ValidationResponse.NotFound($"{user.EmailAddress} Activity Subscription"));
                        }

                        ActivitySubscription aSub = aSubs[0];

                        // A subscription that exists but is not Active is rejected with
                        // InvalidState instead of NotFound, so the two cases stay distinct for the
                        // caller.
                        if (!(SubscriptionStatus.Active == aSub.Status))
                        {
                            throw new ApiException(ValidationResponse.InvalidState($"{user.EmailAddress} Activity Subscription", "is not active"));
                        }


                        aSubId = aSub.Id;
                    }

                    // The record takes es.Priority. Any positive psa.Priority was already copied
                    // onto sa.EventSubscription by BuildPremiumStreamActivity, so the override
                    // carries through.
                    await ActivityStreamRepository.UpsertUserStreamActivityAsync(UserStreamActivity.BuildPremium(user.Id, sa, es.Priority));
                    vr.AddMessage(new ValidationResponse.ValidationMessage("status", "User stream activity has been upserted"), ValidationStatus.Ok);
                }
                else
                {
                    // The built activity and the address list are serialized with Json.NET into
                    // the "activity-stream" queue under the two-minute exponential retry policy.
                    // The reply is Accepted rather than Ok because nothing has been written by
                    // this method.
                    var qm = new ActivityStreamQueueMessage(sa, pusa.UserEmailAddresses);
                    await QueueService.AddMessageAsync("activity-stream", JsonConvert.SerializeObject(qm), null, null, AzureQueueService.TwoMinExponentialRetry);
                    vr.AddMessage(new ValidationResponse.ValidationMessage("status", "Request has been queued for processing"), ValidationStatus.Accepted);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);

                throw e;
            }

            return response.SetReturn(vr);
        }

        /// <summary>
        /// Upserts a <see cref="StreamActivity"/> based on the given <see cref="User"/>.  This uses the first given group 
        /// in the filter (we don't support multiple groups within user filters at this time).
        /// </summary>
        /// <param name="sa"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<ApiResponse<IStreamActivity>> UpsertStreamActivityAsync(StreamActivity sa, User user)
        {
            // Resolves to the StreamActivity overload, whose body is empty.
            AssertWithinQuota(sa);

            ApiResponse<IStreamActivity> response = new ApiResponse<IStreamActivity>();
            Log.Debug($"ActivityStreamService.UpsertStreamActivityAsync: user = {user}, streamActivity = {sa}");
            Validator.AssertNotNullAndValid("user", user);
            Validator.AssertNotNull("StreamActivity", sa);
            Validator.AssertNotNull("EventSubscription", sa.EventSubscription);
            // The event subscription sent by the caller is overwritten with a fixed identity:
            // required, named Posts, monitoring UserContent and not pushed by user. Every user
            // post therefore carries the same subscription id.
            sa.EventSubscription.IsRequired = true;
            sa.EventSubscription.Id = "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa";
            sa.EventSubscription.Name = "Posts";
            sa.EventSubscription.MonitoredResourceType = new IdName(MonitoredResourceType.UserContent);
            sa.EventSubscription.PushByUser = false;
            // Multilingual stays true only if the caller asked for it and the site has
            // multilingual active. False from either side gives false.
            sa.EventSubscription.IsMultilingual = sa.EventSubscription.IsMultilingual && ViewHelperUtility.IsMultiLingualActive();
            sa.ActionDate = DateTime.UtcNow;
            if (sa.Activity != null)
            {
                // The actor is always the calling user and replaces any actor in the payload. Id
                // falls back to UserPrincipalName when EmailAddress is null.
                sa.Activity.Actor = new ActivityActor
                {
                    Id = user.EmailAddress ?? user.UserPrincipalName,
                    Name = user.Name,
                    Type = "Person"
                };
                if (sa.Activity.Object != null)
                {
                    sa.Activity.Object.Updated = DateTime.UtcNow;
                    // A missing object id is filled with a new GUID. The stored activity and the
                    // notification guideline below then share that id.
                    if (Validator.IsNullOrEmpty(sa.Activity.Object.Id))
                    {
                        sa.Activity.Object.Id = Guid.NewGuid().ToString();
                    }

                    if (!sa.EventSubscription.IsMultilingual)
                    {
                        // ensure that we set LanguageId to 0 if not multilingual enabled
                        sa.Activity.Object.LanguageId = "0";
                    }
                }
            }

            // Validation runs after the defaults above, so it sees the generated id, the actor,
            // the dates and the forced subscription fields rather than the raw input.
            Validator.AssertValid("StreamActivity", sa);

            bool isPremium = ActivityUtils.UsePremiumOption();
            var userFilter = sa.EventSubscription.UserFilter;
            if (!isPremium)
            {
                // Outside premium mode a post must target Everyone or exactly one group, because
                // the record built below is keyed by a single group id. A filter naming two groups
                // fails here.
                Validator.AssertIsTrue(userFilter.UsesEveryone || userFilter?.Groups?.Count == 1, "UserFilter", "either everyone or a single user group can be provided");
            }

            // Senders may only target audiences they belong to. Each listed group id must be in
            // user.GroupIds, and this is checked before anything is stored.
            if (userFilter.UsesGroups)
            {
                foreach (var g in userFilter.Groups)
                {
                    if (!user.GroupIds.Contains(g.Id))
                    {
                        throw new ApiException(ValidationResponse.Unauthorized("You can only send an activity to groups you are a member of; missing " + g.Name + "."));
                    }
                }
            }
            else if (userFilter.UsesPersonas)
            {
                // Persona targets are matched by name against user.PersonaNames. The first missing
                // name stops the post.
                foreach (var p in userFilter.Personas)
                {
                    if (!user.PersonaNames.Contains(p.Name))
                    {
                        throw new ApiException(ValidationResponse.Unauthorized("You can only send an activity to personas you are a member of; missing " + p.Name + "."));
                    }
                }
            }
            else if (userFilter.UsesEveryone && !isPremium)
            {
                // Cosmos requires a partition key; if they significanly use everyone, they need to switch to premium
                // otherwise, this is an Intranet > Team which has ~ 100 people so partitioning by group 
                userFilter.Groups = new HashSet<IdName> { new IdName("all", "Everyone") };
            }

            IStreamActivity isa;
            // Premium stores the StreamActivity as given. Otherwise the record is built with the
            // first group id, which after the checks above is either the single chosen group or
            // "all" for Everyone.
            if (isPremium)
            {
                isa = await ActivityStreamRepository.UpsertStreamActivityAsync(sa);
            }
            else
            {
                UserStreamActivity usa = UserStreamActivity.Build(sa, userFilter.Groups.First().Id, null);
                isa = await ActivityStreamRepository.UpsertStreamActivityAsync(usa);
            }

            // This step runs only after the activity is stored. Any failure inside it is logged
            // and not rethrown, so the stored activity is still returned.
            if (ViewHelperUtility.IsSocialFeatureEnabled())
            {
                try
                {
                    // The author's excluded notification types come from their own preferences and
                    // are copied onto the guideline unchanged.
                    UserNotificationPreferences unp = (await NotificationsService.GetUserPreferencesAsync(sa.TenantId, sa.SiteId, user.Id)).Data;

                    // The guideline reuses the object's id, url and the activity's ttl. Its title
                    // is the object Name passed through Trunc with 30 and true, and the author is
                    // the posting user.
                    ItemNotificationGuideline ig = new ItemNotificationGuideline
                    {
                        Item = new ItemReference
                        {
                            Id = sa.Activity.Object.Id,
                            Title = sa.Activity.Object.Name.Trunc(30, true),
                            ItemType = ItemReference.ItemTypeItem,
                            Url = sa.Activity.Object.Url,
                            Authors = new HashSet<UserId> { new UserId(user) }
                        },
                        TenantId = sa.TenantId,
                        SiteId = sa.SiteId,
                        AuthorExcludedNotificationTypes = unp.ExcludeNotificationTypes,
                        ttl = sa.ttl
                    };

                    await NotificationsService.UpsertItemGuidelineAsync(ig);
                }
                catch (Exception e)
                {
                    Log.Error("Unable to create default ItemGuideline for Post", e);
                }
            }

            return response.SetReturn(isa);
        }

        /// <summary>
        /// Finds a user activity by Id.
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="user"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<ApiResponse<UserStreamActivity>> FindUserActivityByIdAsync(string siteId, User user, string id)
        {
            var response = new ApiResponse<UserStreamActivity>();
            Log.Debug($"ActivityStreamService.FindUserActivityByIdAsync: userId = {user?.Id}, siteId = {siteId}, id = {id}");

            // Non-premium reads run CacheUserStreamAuthorizations first, so both subscription-id
            // lookups for this user and site finish before the activity is read.
            if (!ActivityUtils.UsePremiumOption())
            {
                await CacheUserStreamAuthorizations(siteId, user);
            }

            return response.SetReturn(await ActivityStreamRepository.FindUserActivityByIdAsync(siteId, user, id));
        }

        /// <summary>
        /// Lists <see cref="UserStreamActivity"/>s.
        /// 
        /// Default filter options applied include:
        /// * <see cref="MonitoredResourceType"/> of UserContent
        /// * <see cref="ChangeEventType"/> of CreateOrUpdate
        /// * Do not include expired or trashed activities.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<ApiResponse<Page<UserStreamActivity>>> ListUserActivityAsync(UserStreamActivityFilter filter)
        {
            var response = new ApiResponse<Page<UserStreamActivity>>();
            Log.Debug($"ActivityStreamService.ListUserActivityAsync: filter = {filter}");

            // Same ordering as FindUserActivityByIdAsync. The filter's SiteId and User feed the
            // authorization lookups, and the repository applies the rest of the filter.
            if (!ActivityUtils.UsePremiumOption())
            {
                await CacheUserStreamAuthorizations(filter.SiteId, filter.User);
            }

            Page<UserStreamActivity> activities = await ActivityStreamRepository.ListUserActivityAsync(filter);

            return response.SetReturn(activities);
        }

        /// <summary>
        /// Deletes a user <see cref="StreamActivity"/> item if the user it applies to is the same as the argument.
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="userId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<ApiResponse<string>> DeleteUserActivityAsync(string siteId, string userId, string id, bool forceDelete = false, bool isAdmin = false)
        {
            var response = new ApiResponse<string>();
            Log.Debug($"ActivityStreamService.DeleteUserActivityAsync: userId = {userId}, siteId = {siteId}, id = {id}, forceDelete = {forceDelete}, isAdmin = {isAdmin}");
            // The forceDelete and isAdmin flags are passed through unchanged. "OK" is returned
            // whenever the repository call finishes without throwing.
            await ActivityStreamRepository.DeleteUserActivityAsync(siteId, userId, id, forceDelete, isAdmin);

            return response.SetReturn("OK");
        }

        /// <summary>
        /// Finds an activity subscription by ID.
        /// Does not enforce any authorization, only validates the activity subscription belongs to the given siteId.
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<ApiResponse<ActivitySubscription>> FindSubscriptionByIdAsync(string siteId, string id)
        {
            var response = new ApiResponse<ActivitySubscription>();
            Log.Debug($"ActivityStreamService.FindSubscriptionByIdAsync: siteId = {siteId}, id = {id}");

            var subscription = await ActivityStreamRepository.FindSubscriptionByIdAsync(siteId, id);

            return response.SetReturn(subscription);
        }

        public async Task<ApiResponse<Page<ActivitySubscription>>> ListSubscriptionsAsync(ActivitySubscriptionsFilter filter)
        {
            var response = new ApiResponse<Page<ActivitySubscription>>();
            Log.Debug($"ActivityStreamService.ListSubscriptionsAsync: filter = {filter}");

            // The filter goes straight to the repository, and no authorization is added at this
            // layer.
            var subscriptions = await ActivityStreamRepository.ListSubscriptionsAsync(filter);

            return response.SetReturn(subscriptions);
        }

        public async Task<ApiResponse<ActivitySubscription>> CreateSubscriptionAsync(ActivitySubscription subscription, User user)
        {
            var response = new ApiResponse<ActivitySubscription>();
            Log.Debug($"ActivityStreamService.CreateSubscriptionAsync: subscription = {subscription?.Name}");
            Validator.AssertNotNull("ActivitySubscription", subscription);
            Validator.AssertNotNull("EventSubscription", subscription.EventSubscription);
            Validator.AssertNotEmpty("EventSubscription.Id", subscription.EventSubscription.Id);

            // The status is forced to Enabled before validation, so a caller cannot create a
            // subscription in any other state.
            subscription.Status = SubscriptionStatus.Enabled;
            // Validate receives an empty prefix. Any error stops creation before the event
            // subscription is read.
            ValidationResponse validation = subscription.Validate("");
            if (validation.IsError())
            {
                throw new ApiException(validation);
            }

            // The event subscription is loaded using the subscription's own SiteId. A lookup error
            // is rethrown with the service's ActionResponse.
            var api = await EventSubscriptionsService.FindByIdAsync(subscription.SiteId, subscription.EventSubscription.Id);
            if (api.IsError)
            {
                throw new ApiException(api.ActionResponse);
            }

            EventSubscription es = api.Data;
            // The posted EventSubscription is replaced by a copy of the stored one in the
            // subscription's LanguageId. The authorization check and storage therefore use stored
            // data, not client-supplied fields.
            subscription.EventSubscription = EventSubscriptionBase.Copy(es, subscription.LanguageId);
            if (!subscription.EventSubscription.UserFilter.IsUserAuthorized(user))
            {
                throw new ApiException(ValidationResponse.Unauthorized("You are not authorized to use the event subscription"));
            }

            ActivitySubscription newSubscription = await ActivityStreamRepository.CreateSubscriptionAsync(subscription);
            // The same ValidationResponse is marked Created and returned alongside the new
            // subscription.
            validation.Status = ValidationStatus.Created;
            return response.SetReturn(newSubscription, validation);
        }

        public async Task<ApiResponse<ActivitySubscription>> UpdateSubscriptionAsync(ActivitySubscription subscription, string userId)
        {
            var response = new ApiResponse<ActivitySubscription>();
            Log.Debug($"ActivityStreamService.UpdateSubscriptionAsync: subscription = {subscription?.Name}");

            // Passes the subscription and userId through. No status change or event subscription
            // refresh happens here, unlike in ActivateSubscriptionAsync.
            return response.SetReturn(await ActivityStreamRepository.UpdateSubscriptionAsync(subscription, userId));
        }

        public async Task<ApiResponse<ActivitySubscription>> ActivateSubscriptionAsync(string siteId, string userId, string id)
        {
            var response = new ApiResponse<ActivitySubscription>();
            Log.Debug($"ActivityStreamService.ActivateSubscriptionAsync: siteId = {siteId}, userId = {userId}, id = {id}");
            // The subscription is reloaded so that its event subscription id and LanguageId come
            // from storage, not the caller.
            ActivitySubscription aSub = await ActivityStreamRepository.FindSubscriptionByIdAsync(siteId, id);

            var api = await EventSubscriptionsService.FindByIdAsync(siteId, aSub.EventSubscription.Id);
            if (api.IsError)
            {
                throw new ApiException(api.ActionResponse);
            }
            // The current event subscription is copied in the subscription's language and passed
            // together with the Enabled status to the repository update.
            var copyEs = EventSubscriptionBase.Copy(api.Data, aSub.LanguageId);

            aSub = await ActivityStreamRepository.UpdateSubscriptionStatusAsync(siteId, userId, id, SubscriptionStatus.Enabled, copyEs);
            return response.SetReturn(aSub);
        }

        public async Task<ApiResponse<ActivitySubscription>> DisableSubscriptionAsync(string siteId, string userId, string id)
        {
            var response = new ApiResponse<ActivitySubscription>();
            Log.Debug($"ActivityStreamService.DisableSubscriptionAsync: siteId = {siteId}, userId = {userId}, id = {id}");

            // Disabling passes null where activation passes a fresh event subscription copy.
            return response.SetReturn(await ActivityStreamRepository.UpdateSubscriptionStatusAsync(siteId, userId, id, SubscriptionStatus.Disabled, null));
        }

        public async Task<ApiResponse<string>> DeleteSubscriptionAsync(string siteId, string userId, string id)
        {
            var response = new ApiResponse<string>();
            Log.Debug($"ActivityStreamService.DeleteSubscriptionAsync: siteId = {siteId}, userId = {userId}, id = {id}");

            bool wasDeleted = await ActivityStreamRepository.DeleteSubscriptionAsync(siteId, userId, id);

            // For id 42 the reply is "Subscription 42 was deleted" or "Subscription 42 was not
            // found". A missing subscription is reported in the text, not as an error.
            return response.SetReturn($"Subscription {id}{(wasDeleted ? " was deleted" : " was not found")}");
        }

        public async Task<ApiResponse<Page<CosmosFailure>>> ListCosmosFailuresAsync(CosmosFailureFilter filter)
        {
            var response = new ApiResponse<Page<CosmosFailure>>();
            Log.Debug($"ActivityStreamService.ListCosmosFailuresAsync: filter = {filter}");

            // Cosmos failure records are read through ActionHistoryRepository, not the activity
            // stream repository.
            var cfs = await ActionHistoryRepository.ListCosmosFailuresAsync(filter);

            return response.SetReturn(cfs);
        }

        public async Task<ApiResponse<string>> RetryCosmosFailureAsync(CosmosFailure cf)
        {
            var response = new ApiResponse<string>();
            Log.Debug($"ActivityStreamService.RetryCosmosFailureAsync: {cf}");

            // Per the returned text, the retry touches the stored item so that change feed
            // processing picks it up again. No retry result is returned.
            await ActionHistoryRepository.RetryCosmosFailureAsync(cf);

            return response.SetReturn("Item has been touched and should trigger change feed processing");
        }

        public async Task<ApiResponse<string>> DeleteCosmosFailureAsync(string siteId, string id)
        {
            var response = new ApiResponse<string>();
            Log.Debug($"ActivityStreamService.DeleteCosmosFailureAsync: siteId = {siteId}; id = {id}");

            await ActionHistoryRepository.DeleteCosmosFailureAsync(siteId, id);

            return response.SetReturn("Cosmos failure has been deleted.");
        }

        public async Task<ApiResponse<ActivityStreamPreferences>> UpsertPreferencesAsync(ActivityStreamPreferences preferences)
        {
            var response = new ApiResponse<ActivityStreamPreferences>();
            Log.Debug($"ActivityStreamService.UpsertPreferencesAsync: preferences = {preferences}");

            //Fetch preferences from DB
            var dbPrefs = await ActivityStreamRepository.GetPreferencesAsync(preferences.TenantId, preferences.SiteId, false);
            //Update non-nullable values from posted preferences
            dbPrefs.Update(preferences);
            //Upsert the prefs back to the database
            dbPrefs = await ActivityStreamRepository.UpsertPreferencesAsync(dbPrefs);

            //return the prefs
            return response.SetReturn(await ActivityStreamRepository.UpsertPreferencesAsync(dbPrefs));
        }

        public async Task<ApiResponse<ActivityStreamPreferences>> GetPreferencesAsync(string tenantId, string siteId, bool useCache = true)
        {
            var response = new ApiResponse<ActivityStreamPreferences>();
            Log.Debug($"ActivityStreamService.GetPreferencesAsync: tenantId = {tenantId}, siteId = {siteId}");

            return response.SetReturn(await ActivityStreamRepository.GetPreferencesAsync(tenantId, siteId, useCache));
        }

        public async Task<ApiResponse<UserActivityStreamPreferences>> UpsertUserPreferencesAsync(UserActivityStreamPreferences preferences)
        {
            var response = new ApiResponse<UserActivityStreamPreferences>();
            Log.Debug($"ActivityStreamService.UpsertUserPreferencesAsync: preferences = {preferences}");
            
            //Upsert the prefs
            var dbPrefs = await ActivityStreamRepository.UpsertUserPreferencesAsync(preferences);

            //return the prefs
            return response.SetReturn(dbPrefs);
        }

        public async Task<ApiResponse<UserActivityStreamPreferences>> GetUserPreferencesAsync(string tenantId, string siteId, UserBase user)
        {
            var response = new ApiResponse<UserActivityStreamPreferences>();
            Log.Debug($"ActivityStreamService.GetUserPreferencesAsync: tenantId = {tenantId}, siteId = {siteId}, user = {user}");

            return response.SetReturn(await ActivityStreamRepository.GetUserPreferencesAsync(tenantId, siteId, user));
        }

        public async Task<ApiResponse<SavedUserStreamActivity>> FindSavedUserActivityByIdAsync(string siteId, string userId, string id)
        {
            var response = new ApiResponse<SavedUserStreamActivity>();
            Log.Debug($"ActivityStreamService.FindSavedUserActivityByIdAsync: userId = {userId}, siteId = {siteId}, id = {id}");

            return response.SetReturn(await ActivityStreamRepository.FindSavedUserActivityByIdAsync(siteId, userId, id));
        }

        public async Task<ApiResponse<List<FolderCount>>> FindSavedUserActivityCountsAsync(string siteId, string userId)
        {
            var response = new ApiResponse<List<FolderCount>>();
            Log.Debug($"ActivityStreamService.FindSavedUserActivityCountsAsync: userId = {userId}, siteId = {siteId}");

            return response.SetReturn(await ActivityStreamRepository.FindSavedUserActivityCountsAsync(siteId, userId));
        }

        public async Task<ApiResponse<Page<SavedUserStreamActivity>>> ListSavedUserActivityAsync(UserStreamActivityFilter filter)
        {
            var response = new ApiResponse<Page<SavedUserStreamActivity>>();
            Log.Debug($"ActivityStreamService.ListSavedUserActivityAsync: filter = {filter}");

            // The listing is not preceded by CacheUserStreamAuthorizations, unlike
            // ListUserActivityAsync.
            Page<SavedUserStreamActivity> activities = await ActivityStreamRepository.ListSavedUserActivityAsync(filter);

            return response.SetReturn(activities);
        }

        public async Task<ApiResponse<SavedUserStreamActivity>> UpsertSavedUserActivityAsync(string siteId, User user, string id, string folder)
        {
            Log.Debug($"ActivityStreamService.UpsertSavedUserActivityAsync: siteId = {siteId}, userId = {user?.id}, id = {id}, folder = {folder}");
            // An empty folder name is rejected before any lookup runs.
            Validator.AssertNotEmpty("folder", folder);

            var response = new ApiResponse<SavedUserStreamActivity>();
            // Goes through FindUserActivityByIdAsync rather than the repository, so in non-premium
            // mode the authorization lookups run before the activity is read.
            UserStreamActivity usa = (await FindUserActivityByIdAsync(siteId, user, id)).Data;
            SavedUserStreamActivity susa = SavedUserStreamActivity.Build(usa, user.Id, folder);
            // Checked after building so the count uses the saved record's SiteId and UserId. The
            // quota throws before anything is written.
            await AssertWithinQuota(susa);

            return response.SetReturn(await ActivityStreamRepository.UpsertSavedUserActivityAsync(susa));
        }

        public async Task<ApiResponse<string>> DeleteSavedUserActivityAsync(string siteId, string userId, string id)
        {
            var response = new ApiResponse<string>();
            Log.Debug($"ActivityStreamService.DeleteSavedUserActivityAsync: userId = {userId}, siteId = {siteId}, id = {id}");

            await ActivityStreamRepository.DeleteSavedUserActivityAsync(siteId, userId, id);

            return response.SetReturn("OK");
        }

        public async Task<ApiResponse<string>> DeleteSavedUserActivityFolderAsync(string siteId, string userId, string folder)
        {
            var response = new ApiResponse<string>();
            Log.Debug($"ActivityStreamService.DeleteSavedUserActivityFolderAsync: userId = {userId}, siteId = {siteId}, folder = {folder}");

            // Removes saved activities by folder name. The reply is "OK" whenever the repository
            // call returns.
            await ActivityStreamRepository.DeleteSavedUserActivityFolderAsync(siteId, userId, folder);

            return response.SetReturn("OK");
        }


        #region Cosmos-based operations

        /// <summary>
        /// Shared by both non-premium push paths. It validates the payload and loads the event
        /// subscription from the root site, then applies the authorization code, tenant and status
        /// checks in that order, throwing ApiException at the first failure.
        /// </summary>
        private async Task<EventSubscription> GetPushEventSubscription(PushStreamActivity psa)
        {
            Validator.AssertNotNullAndValid("PushStreamActivity", psa);
            var api = await EventSubscriptionsService.FindByIdAsync(psa.RootSiteId, psa.EventSubscriptionId);
            if (api.IsError)
            {
                throw new ApiException(api.ActionResponse);
            }

            EventSubscription es = api.Data;
            if (es == null)
            {
                throw new ApiException(ValidationResponse.NotFound("Event Subscription"));
            }

            // The expected code is read from the monitored resource's properties. If it is absent,
            // every push is rejected, including one whose AuthorizationCode is also null.
            es.MonitoredResource.Properties.TryGetValue(MonitoredResourceType.PushAuthorizationCodeName, out string esAuthCode);
            if (null == esAuthCode || esAuthCode != psa.AuthorizationCode)
            {
                throw new ApiException(ValidationResponse.Unauthorized("You are not authorized to perform this action"));
            }

            // The payload's TenantId must equal the subscription's. The error message echoes the
            // supplied tenant id.
            if (es.TenantId != psa.TenantId)
            {
                throw new ApiException(ValidationResponse.InvalidState("TenantId", "your tenant ID " + psa.TenantId + " does not match the event subscription"));
            }

            // Only Active subscriptions accept pushes.
            if (SubscriptionStatus.Active != es.Status)
            {
                throw new ApiException(ValidationResponse.InvalidState("Status", "Subscription is not Active"));
            }

            return es;
        }

        /// <summary>
        /// Builds the non-premium record from a subscription already checked by
        /// GetPushEventSubscription. Callers set Uac, UserId and CanDelete afterwards.
        /// </summary>
        private async Task<UserStreamActivity> BuildBaseStreamActivity(EventSubscription es, PushStreamActivity psa)
        {
            Validator.AssertNotNullAndValid("PushStreamActivity", psa);
            // Delete change events are refused outright, so this path only creates or updates.
            if (ChangeEventType.Delete == psa.ChangeEventType)
            {
                // not sure if this is the mechanism to delete activities yet, so make explicit that do not support deletes right now; if we want deletes, we set the Status to HiddenBySystem/Deleted
                throw new ApiException(ValidationResponse.InvalidState("ChangeEventType", "Delete actions are not supported"));
            }

            // TenantId comes from the event subscription, not the payload, and Priority starts
            // from the subscription's default.
            UserStreamActivity usa = new UserStreamActivity()
            {
                ActionDate = psa.ActionDate,
                Activity = psa.Activity,
                SiteId = psa.RootSiteId,
                TenantId = es.TenantId,
                ttl = psa.ttl,
                EventSubscriptionId = es.Id,
                MonitoredResourceTypeId = es.MonitoredResourceType.Id,
                Priority = es.Priority
            };

            // The object type is always replaced with the subscription's ActivityType, whatever
            // the producer sent.
            usa.Activity.Object.Type = es.ActivityType;
            // A LanguageId is kept only when the subscription is multilingual and the value parses
            // as an int. For example, "12" is kept while "fr", an empty value, or any value on a
            // non-multilingual subscription becomes "0".
            bool valid = es.IsMultilingual &&
                                  !Validator.IsNullOrEmpty(usa.Activity.Object.LanguageId) &&
                                  int.TryParse(usa.Activity.Object.LanguageId, out _);
            if (!valid)
            {
                usa.Activity.Object.LanguageId = "0";
            }

            // Only positive priorities override. A value of 0 or less leaves es.Priority in place.
            if (psa.Priority > 0)
            {
                usa.Priority = psa.Priority;
            }

            return usa;
        }

        /// <summary>
        /// Premium builder: it repeats the Delete refusal, the lookup, the authorization-code check
        /// and the Active check, then embeds a copy of the event subscription in the activity.
        /// </summary>
        private async Task<StreamActivity> BuildPremiumStreamActivity(PushStreamActivity psa)
        {
            Validator.AssertNotNullAndValid("PushStreamActivity", psa);
            if (ChangeEventType.Delete == psa.ChangeEventType)
            {
                // not sure if this is the mechanism to delete activities yet, so make explicit that do not support deletes right now; if we want deletes, we set the Status to HiddenBySystem/Deleted
                throw new ApiException(ValidationResponse.InvalidState("ChangeEventType", "Delete actions are not supported"));
            }

            var api = await EventSubscriptionsService.FindByIdAsync(psa.RootSiteId, psa.EventSubscriptionId);
            if (api.IsError)
            {
                throw new ApiException(api.ActionResponse);
            }

            EventSubscription es = api.Data;
            if (es == null)
            {
                throw new ApiException(ValidationResponse.NotFound("Event Subscription"));
            }

            // The same rule as in GetPushEventSubscription applies: a missing stored code rejects
            // every push.
            es.MonitoredResource.Properties.TryGetValue(MonitoredResourceType.PushAuthorizationCodeName, out string esAuthCode);
            if (null == esAuthCode || esAuthCode != psa.AuthorizationCode)
            {
                throw new ApiException(ValidationResponse.Unauthorized("You are not authorized to perform this action"));
            }

            if (SubscriptionStatus.Active != es.Status)
            {
                throw new ApiException(ValidationResponse.InvalidState("Status", "Subscription is not Active"));
            }

            // Status starts as Normal. The embedded subscription is copied from api.Data with an
            // empty language argument, and TenantId again comes from the event subscription.
            StreamActivity sa = new StreamActivity()
            {
                ActionDate = psa.ActionDate,
                Actions = psa.Actions,
                Activity = psa.Activity,
                ChangeEventType = psa.ChangeEventType,
                SiteId = psa.RootSiteId,
                TenantId = es.TenantId,
                Status = ActivityStatus.Normal,
                ttl = psa.ttl,
                EventSubscription = EventSubscriptionBase.Copy(api.Data, "")
            };

            // The object type is forced to the subscription's ActivityType, as in the non-premium
            // builder.
            sa.Activity.Object.Type = es.ActivityType;

            if (psa.Priority > 0)
            {
                // A positive payload priority is written onto the embedded subscription copy, so
                // later reads of sa.EventSubscription.Priority see the override.
                sa.EventSubscription.Priority = psa.Priority;
            }

            return sa;
        }

        #endregion Cosmos-based operations

        #region Queries and Quotas

        /// <summary>
        /// The body is empty, so calls with push payloads return without checking any quota.
        /// </summary>
        private void AssertWithinQuota(PushStreamActivity psa)
        {
            // static counter caching is designed for users with multiple posts, so doesn't suit external user posting since each one is a different partition, individual partition quota unlikely to be hit
            // need to setup a specific quota for external producers ...
        }

        /// <summary>
        /// The body is empty as well, so user posts are not limited here.
        /// </summary>
        private void AssertWithinQuota(StreamActivity sa)
        {
            // see above
        }

        /// <summary>
        /// Asserts whether a user is within quota for SavedUserStreamActivities.
        /// Throws an ApiException if the user already has the maximum allotted.
        /// 
        /// 
        /// If the user has not reached the assigned threshold the method completes normally.
        /// 
        /// Because users may have multiple instances of the Interchange service running,
        /// only use statically maintained counters in this method for caching.
        /// </summary>
        /// <param name="susa"></param>
        /// <param name="forInsert"></param>
        /// <returns></returns>
        private async Task<uint> AssertWithinQuota(SavedUserStreamActivity susa, bool forInsert = true)
        {
            // With forInsert true the limit is one below the maximum. If the maximum is 50, a
            // count of 49 passes so the insert makes 50, while a count of 50 throws.
            uint count = await ActivityStreamRepository.FindSavedUserActivityCountAsync(susa.SiteId, susa.UserId);
            if (count > (ActivityUtils.MaxSavedUserStreamActivities() - (forInsert ? 1 : 0)))
            {
                throw new ApiException(ValidationResponse.InvalidState("SavedUserStreamActivity", $"already saved the maxiumum number of activities ({ActivityUtils.MaxSavedUserStreamActivities()}); first delete an existing saved activity"));
            }

            return count;
        }

        /// <summary>
        /// Caches the user's stream activity authorization attempts against the cache.
        /// If a user attempts to access an activity or query a set of activities, their
        /// authorizations are determined then cached to allow the request to proceed.
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        private async Task CacheUserStreamAuthorizations(string siteId, User user)
        {
            // Both lookups are awaited and their results discarded. Callers await this method
            // before querying, so whatever these lookups leave behind is in place first. user may
            // be null here, since only user?.Id is read.
            await ActivityStreamRepository.FindOptionalPushByGroupEventSubscriptionIds(siteId, user?.Id, true);
            await EventSubscriptionsService.FindRequiredPushByGroupEventSubscriptionIds(siteId, user, true);
        }

        /// <summary>
        /// Returns the system activity destinations for the given site.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="siteId"></param>
        /// <returns></returns>
        private async Task<ISet<ActivityDestination>> GetSystemActivityDestinationsAsync(string tenantId, string siteId)
        {
            // Builds and returns a new empty set on each call, whatever the tenant and site.
            return new HashSet<ActivityDestination>();
        }
        #endregion Queries and Quotas
    }
}
