/*
 * Serves event subscription operations by wrapping repository calls in ApiResponse objects, mostly
 * with a debug trace per call. ListRequiredSubscriptionsForUserAsync and ListAvailableAsync fetch
 * active subscriptions and keep only those the user is authorized for. The required listing also
 * fills a per-site, per-user cache of required subscription ids whose PushByUser is false, and
 * FindRequiredPushByGroupEventSubscriptionIds reads that cache and refills it through the same
 * listing when it is empty. The methods that create, update or change status record an
 * ActionHistory entry through AddActionHistory, taking the actor name from GetUser. Other methods
 * list personas, site lists, directory groups and activity types, or import them in bulk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Logging;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using System.Threading.Tasks;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Persona;
using Zenlatro.Interchange.Services.Core;
using System.Net.Http;
using System.Net.Http.Headers;
using Zenlatro.Interchange.Core.Utilities;
using User = Zenlatro.Common.Entities.User;
using MonitoredResourceType = Zenlatro.Common.Entities.ActivityStreams.MonitoredResourceType;
using Language = Zenlatro.Interchange.Core.Entities.Language;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Each public method creates its own ApiResponse and hands back the result through SetReturn.
    /// No state is kept between calls apart from what the repositories and the ActivityUtils cache
    /// hold.
    /// </summary>
    public class EventSubscriptionsService : BaseService, IEventSubscriptionsService
    {
        #region Public Methods
        /// <summary>
        /// The repository result goes straight into the response without a null check, so an
        /// unknown id is returned as whatever the repository gives back.
        /// </summary>
        public async Task<ApiResponse<EventSubscription>> FindByIdAsync(string siteId, string id)
        {
            ApiResponse<EventSubscription> response = new ApiResponse<EventSubscription>();
            TraceEvents.Log.Debug("EventSubscriptionsService.FindByIdAsync: siteId = " + siteId + ", id = " + id);
            EventSubscription subscription = await EventSubscriptionsRepository.FindByIdAsync(siteId, id);
            return response.SetReturn(subscription);
        }

        /// <summary>
        /// Sorting is applied to Contents only when it is really a List&lt;EventSubscription&gt;.
        /// Otherwise the as-cast yields null, SortSubscriptions does nothing, and the page keeps
        /// repository order.
        /// </summary>
        public async Task<ApiResponse<Page<EventSubscription>>> ListAsync(EventSubscriptionsFilter filter)
        {
            ApiResponse<Page<EventSubscription>> response = new ApiResponse<Page<EventSubscription>>();
            TraceEvents.Log.Debug(string.Format("EventSubscriptionsService.ListAsync: filter = {0}", filter));
            var subscriptions = await EventSubscriptionsRepository.ListAsync(filter);
            SortSubscriptions(subscriptions.Contents as List<EventSubscription>, filter.OrderBy);
            return response.SetReturn(subscriptions);
        }

        /// <summary>
        /// Returns the active, required subscriptions this user is authorized for, plus the
        /// built-in user content posts subscription when the type filter allows it. It also
        /// refreshes the cache that FindRequiredPushByGroupEventSubscriptionIds reads.
        /// </summary>
        public async Task<ApiResponse<List<EventSubscriptionBase>>> ListRequiredSubscriptionsForUserAsync(User user, EventSubscriptionsFilter filter)
        {
            ApiResponse<List<EventSubscriptionBase>> response = new ApiResponse<List<EventSubscriptionBase>>();
            TraceEvents.Log.Debug(string.Format("EventSubscriptionsService.ListRequiredSubscriptionsForUserAsync: filter = {0}", filter));

            // These assignments overwrite fields on the caller's filter object, so they remain set
            // on it after the call returns.
            filter.SubscriptionStatus = SubscriptionStatus.Active;
            filter.IsRequired = true;
            filter.PageSize = 0;
            Page<EventSubscription> esPage = await EventSubscriptionsRepository.ListAsync(filter);

            List<EventSubscriptionBase> results = new List<EventSubscriptionBase>();

            /* Only cache required PushByGroup selective esIds if using the free version and not filtering by MonitoredResourceType;
             * this way, a full Get can be used to determine applicable required PushByGroup esIds for this user.
            */
            HashSet<string> requiredEsIds = ActivityUtils.UsePremiumOption() || !Validator.IsNullOrEmpty(filter.MonitoredResourceTypeId)
                ? null
                : new HashSet<string>();
            // Example: required subscriptions A (PushByUser false), B (PushByUser true) and C
            // (user not authorized) give results [A, B]. With caching on, the id set becomes {A}.
            if (esPage.Contents.Count > 0)
            {
                foreach (EventSubscription eSub in esPage.Contents)
                {
                    // Subscriptions that fail the authorization check are dropped silently.
                    // ListAvailableAsync, by contrast, logs each one.
                    if (eSub.IsUserAuthorized(user))
                    {
                        results.Add(EventSubscriptionBase.Copy(eSub));
                        // Subscriptions delivered per user are left out of the cached set, so it
                        // holds only group-pushed ids.
                        if (requiredEsIds != null && !eSub.PushByUser)
                        {
                            requiredEsIds.Add(eSub.Id);
                        }
                    }
                }
            }

            // Cache only if fully populated
            if (requiredEsIds != null)
            {
                // The cache reader treats an empty set as a miss, hence the placeholder. As a
                // result, readers of the cached set can find "0" as a member alongside, or in
                // place of, real ids.
                if (requiredEsIds.Count == 0)
                {
                    requiredEsIds.Add("0"); // Dummy value to avoid full reload if there are no required PushByGroup subscriptions
                }
                // The cache is keyed by filter.SiteId and user.Id, so it must be written and read
                // with the same site id.
                ActivityUtils.CacheRequiredPushByGroupEventSubscriptionIds(filter.SiteId, user.Id, requiredEsIds);
            }

            // Add user content subscription if this ES has no MonitoredResourceType id or the types match
            if (Validator.IsNullOrEmpty(filter.MonitoredResourceTypeId) || filter.MonitoredResourceTypeId == MonitoredResourceType.UserContent.Id)
            {
                // The posts subscription is built from the site preferences and appended after the
                // cache write, so it never enters the cached id set. It is also added without an
                // authorization check.
                ActivityStreamPreferences asp = (await ActivityStreamService.GetPreferencesAsync(filter.TenantId, filter.SiteId, true)).Data;
                results.Add(asp.BuildPostsSubscriptionBase(filter.LanguageId));
            }
            // The appended posts entry is sorted together with the others, so its position depends
            // on its translated label.
            SortSubscriptionsBase(results, filter.OrderBy);

            return response.SetReturn(results);
        }

        /// <summary>
        /// Returns the cached set of required group-pushed subscription ids for the user. Passing
        /// useCache false starts with an empty set, which forces a reload through
        /// ListRequiredSubscriptionsForUserAsync and rewrites the cache.
        /// </summary>
        public async Task<ISet<string>> FindRequiredPushByGroupEventSubscriptionIds(string siteId, User user, bool useCache = true)
        {
            // Both assertions run before any cache access, so an empty siteId or a null user fails
            // here rather than in the cache lookup.
            Validator.AssertNotEmpty("siteId", siteId);
            Validator.AssertNotNull("user", user);

            var esIds = useCache ? ActivityUtils.GetCachedRequiredPushByGroupEventSubscriptionIds(siteId, user?.Id) : new HashSet<string>();
            if (Validator.IsNullOrEmpty(esIds))
            {
                // Cache is empty, so perform a full Get to populate it and reload the cache
                // Note: the following call will set the required PushByGroup subscription ids into the cache
                await ListRequiredSubscriptionsForUserAsync(user, new EventSubscriptionsFilter { TenantId = user.TenantId, SiteId = siteId });
                // The listing's own return value is discarded. Only its side effect on the cache
                // is used, and the cache is then read a second time.
                esIds = ActivityUtils.GetCachedRequiredPushByGroupEventSubscriptionIds(siteId, user?.Id);
            }
            return esIds;
        }

        /// <summary>
        /// Returns active, non-required subscriptions that the user has not yet joined and is
        /// authorized for. It mutates the caller's filter in the same way the required listing
        /// does.
        /// </summary>
        public async Task<ApiResponse<List<EventSubscriptionBase>>> ListAvailableAsync(User user, EventSubscriptionsFilter filter)
        {
            ApiResponse<List<EventSubscriptionBase>> response = new ApiResponse<List<EventSubscriptionBase>>();
            TraceEvents.Log.Debug(string.Format("EventSubscriptionsService.ListAvailableAsync: filter = {0}", filter));

            filter.SubscriptionStatus = SubscriptionStatus.Active;
            filter.IsRequired = false;
            filter.PageSize = 0;

            // Get any ESs to which the user is already subscribed
            var asFilter = new ActivitySubscriptionsFilter { TenantId = filter.TenantId, SiteId = filter.SiteId, UserId = user.Id, PageIndex = 1, PageSize = 0 };
            // Loads every activity subscription the user holds on this site; their event
            // subscription ids become the exclusion list.
            Page<ActivitySubscription> asPage = await ActivityStreamRepository.ListSubscriptionsAsync(asFilter);
            HashSet<string> esIds = new HashSet<string>();
            if (asPage.Contents.Count > 0)
            {
                foreach (ActivitySubscription aSub in asPage.Contents)
                {
                    // The HashSet collapses duplicates. For example, two activity subscriptions
                    // that both point to event subscription "a" add "a" to the exclusion set only
                    // once.
                    esIds.Add(aSub.EventSubscription.Id);
                }
            }

            // Get the set of ESs to which this user is not already subscribed
            filter.ExcludeIds = esIds;
            // The already-subscribed ids are excluded by the repository through filter.ExcludeIds,
            // not by this loop.
            Page<EventSubscription> esPage = await EventSubscriptionsRepository.ListAsync(filter);

            List<EventSubscriptionBase> results = new List<EventSubscriptionBase>();
            if (esPage.Contents.Count > 0)
            {
                foreach (EventSubscription eSub in esPage.Contents)
                {
                    if (eSub.IsUserAuthorized(user))
                    {
                        results.Add(EventSubscriptionBase.Copy(eSub));
                    }
                    else
                    {
                        // Unauthorized subscriptions are only logged at debug level; they are left
                        // out of the result without any error.
                        TraceEvents.Log.Debug("User not authorized to use EventSubscriptionId:" + eSub.Id);
                    }
                }
                // Sorting is skipped when nothing survived the authorization check, and the empty
                // list is returned as is.
                if (results.Count > 0)
                {
                    SortSubscriptionsBase(results, filter.OrderBy);
                }
            }

            return response.SetReturn(results);
        }

        /// <summary>
        /// Builds an unsaved subscription with status New for the given monitored resource type;
        /// nothing is persisted here. The single-instance Outlook calendar type is the one case
        /// that queries existing data.
        /// </summary>
        public async Task<ApiResponse<EventSubscription>> GetNewTemplate(string tenantId, string siteId, string typeId)
        {
            ApiResponse<EventSubscription> response = new ApiResponse<EventSubscription>();
            TraceEvents.Log.Debug("EventSubscriptionsService.GetNewTemplate: tenantId = " + tenantId + ", siteId = " + siteId + ", typeId = " + typeId);

            MonitoredResourceType mrt = MonitoredResourceType.FindById(typeId);
            // An unknown typeId is rejected here, before the template is built.
            Validator.AssertIsTrue(mrt != null, "typeId", typeId + " is not a supported monitored resource type");

            // ChangeEventType takes the first supported type via LINQ First, which throws
            // InvalidOperationException if the type lists none.
            EventSubscription es = new EventSubscription
            {
                Status = SubscriptionStatus.New,
                MonitoredResource = new MonitoredResource(mrt),
                IsRequired = false,
                UserFilter = new UserSubscriptionFilter(),
                ChangeEventType = mrt.SupportedChangeEventTypes.First(),
                ActivityType = mrt.DefaultActivityType,
                IsMultilingual = ViewHelperUtility.IsMultiLingualActive(),
                TenantId = tenantId,
                SiteId = siteId,
                PushByUser = false
            };

            // Only one subscription of this type may exist, so the code fetches at most one row of
            // that type and rejects the template if any is found.
            if (MonitoredResourceType.OutlookCalendar.Id == typeId) // Special handling for this single-instance resource type
            {
                EventSubscriptionsFilter esFilter = new EventSubscriptionsFilter { TenantId = tenantId, SiteId = siteId, MonitoredResourceTypeId = typeId, PageIndex = 1, PageSize = 1 };
                Page<EventSubscription> subscriptions = await EventSubscriptionsRepository.ListAsync(esFilter);
                // A null page is accepted as "none exist", just like an empty Contents list.
                Validator.AssertIsTrue(subscriptions == null || subscriptions.Contents.Count == 0, "MonitoredResource", MonitoredResourceType.OutlookCalendar.Name + " subscription already exists; you can only define 1 per installation.");
                es.Name = "Outlook Calendar";
                es.ActivityTimeToLive = 1209600;  // 2 weeks
                es.PushByUser = true;
            }
            else
            {
                es.Name = "New " + mrt.Name;
            }
            // The activity type is looked up by the type default chosen above. When no match is
            // found, ActivityPropertyNames is simply left unset.
            ActivityType activityType = await EventSubscriptionsRepository.FindActivityTypeByIdAsync(tenantId, siteId, es.ActivityType, true);
            if (activityType != null)
            {
                // The multilingual flag captured at construction is passed on, so the property
                // list follows the same language mode as the template.
                es.ActivityPropertyNames = activityType.ToActivityProperties(mrt, es.IsMultilingual);
            }

            // Add label translations
            if (ViewHelperUtility.IsMultiLingualActive())
            {
                // Every active language gets a label entry whose text starts out as the
                // English-style default name, such as "New " plus the type name.
                List<Language> langs = ViewHelperUtility.GetListActiveLanguages(true);
                langs.ForEach(lang => es.Labels.Translations.Add(lang.LanguageId, new MultilingualText { LanguageId = lang.LanguageId, Text = es.Name }));
            }

            return response.SetReturn(es);
        }

        /// <summary>
        /// Validation errors are raised as an ApiException before the repository is called, so an
        /// invalid subscription is never written.
        /// </summary>
        public async Task<ApiResponse<EventSubscription>> CreateAsync(EventSubscription subscription)
        {
            ApiResponse<EventSubscription> response = new ApiResponse<EventSubscription>();
            TraceEvents.Log.Debug("EventSubscriptionsService.CreateAsync: subscription = " + subscription?.Name);

            Validator.AssertNotNull("subscription", subscription);
            // Validate is given an empty prefix, and the same validation object is later reused as
            // the success status of the response.
            ValidationResponse validation = subscription.Validate(string.Empty);
            if (validation.IsError())
            {
                throw new ApiException(validation);
            }
            EventSubscription newSubscription = await EventSubscriptionsRepository.CreateAsync(subscription);

            // Add action history
            validation.Status = ValidationStatus.Created;
            // The repository's returned subscription supplies the id for the history entry. Tenant
            // and site are taken from the input object instead.
            response.SetReturn(newSubscription, validation);
            AddActionHistory(ActionHistory.ActionCreate, newSubscription.Id, subscription.TenantId, subscription.SiteId, response.ElapsedMilliseconds(), GetUser().Name);
            return response;
        }

        /// <summary>
        /// Unlike CreateAsync, no Validate step runs here; the object goes to the repository as
        /// received.
        /// </summary>
        public async Task<ApiResponse<EventSubscription>> UpdateAsync(EventSubscription subscription)
        {
            ApiResponse<EventSubscription> response = new ApiResponse<EventSubscription>();
            TraceEvents.Log.Debug("EventSubscriptionsService.UpdateAsync: subscription = " + subscription?.Name);

            EventSubscription updatedSubscription = await EventSubscriptionsRepository.UpdateAsync(subscription);

            // Add action history
            response.SetReturn(updatedSubscription);
            AddActionHistory(ActionHistory.ActionUpdate, updatedSubscription.Id, subscription.TenantId, subscription.SiteId, response.ElapsedMilliseconds(), GetUser().Name);
            return response;
        }

        /// <summary>
        /// Moves a subscription to SyncingUsers. It rejects subscriptions that are already Active
        /// or are in either syncing state. For SharePoint resources, it first makes a one-item test
        /// query, and any failure there stops activation before the status changes.
        /// </summary>
        public async Task<ApiResponse<EventSubscription>> ActivateAsync(string siteId, string id)
        {
            ApiResponse<EventSubscription> response = new ApiResponse<EventSubscription>();
            TraceEvents.Log.Debug("EventSubscriptionsService.ActivateAsync: siteId = " + siteId + ", id = " + id);

            EventSubscription es = await EventSubscriptionsRepository.FindByIdAsync(siteId, id);
            if (SubscriptionStatus.Active == es.Status)
            {
                throw new ApiException(ValidationResponse.InvalidState("Status", "The event subscription is already active."));
            }
            if (SubscriptionStatus.SyncingUsers == es.Status || SubscriptionStatus.SyncingData == es.Status)
            {
                throw new ApiException(ValidationResponse.InvalidState("Status", "We are in the process of activating the subscription; if it has not completed in 5 minutes, contact your administrator."));
            }

            // Determine the initial status and check for status-specific actions
            if (MonitoredResourceType.SharePoint.Id == es.MonitoredResourceType.Id)
            {
                // The client is declared outside the try block so that the finally block can
                // dispose it however the probe ends.
                HttpClient httpClient = null;
                try
                {
                    // Test accessibility of the SharePoint web service
                    SharePointRestQueryBuilder queryBuilder = new SharePointRestQueryBuilder(es);
                    string baseUrl = queryBuilder.BaseApiUrl();
                    // ItemQuery(1) asks for a single item, which keeps the connectivity check
                    // small.
                    string query = queryBuilder.ItemQuery(1);
                    string spAccessToken = await Authentication.GetSharePointAccessToken(es.TenantId, queryBuilder.SiteUrl);

                    httpClient = new HttpClient { BaseAddress = new Uri(baseUrl) };
                    httpClient.DefaultRequestHeaders.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json;odata=nometadata"));
                    // The request uses a bearer token fetched for the tenant and the SharePoint
                    // site URL, and asks for JSON without OData metadata.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", spAccessToken);

                    using (HttpRequestMessage spRequestMessage = new HttpRequestMessage(HttpMethod.Get, queryBuilder.ItemsQueryUrl(query)))
                    using (HttpResponseMessage spResponse = await httpClient.SendAsync(spRequestMessage))
                    {
                        if (!spResponse.IsSuccessStatusCode)
                        {
                            string content = await spResponse.Content.ReadAsStringAsync();
                            spResponse.Content?.Dispose();
                            // The body of the failing response becomes the exception message; the
                            // catch below wraps it into a BadRequest that the caller sees.
                            throw new HttpRequestException(content);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every exception in the probe, whether from token retrieval, URL parsing or
                    // the HTTP call, is logged and turned into the same BadRequest ApiException.
                    TraceEvents.Log.Error(e);
                    throw new ApiException(ValidationResponse.BadRequest("EventSubscription", "Error testing SharePoint connection: " + e.Message));
                }
                finally
                {
                    httpClient?.Dispose();
                }
            }

            // The status is written only after the checks pass, and the history message names
            // SyncingUsers as the new status.
            EventSubscription updatedSubscription = await EventSubscriptionsRepository.UpdateStatusAsync(siteId, id, SubscriptionStatus.SyncingUsers);

            // Add action history
            AddActionHistory("Update Status", updatedSubscription.Id, es.TenantId, siteId, response.ElapsedMilliseconds(), GetUser().Name, true, "changed status to SyncingUsers");
            return response.SetReturn(updatedSubscription);
        }

        /// <summary>
        /// New is treated as the disabled state. Every other status, Disabling included, is moved
        /// to Disabling and recorded in history.
        /// </summary>
        public async Task<ApiResponse<EventSubscription>> DisableAsync(string siteId, string id)
        {
            ApiResponse<EventSubscription> response = new ApiResponse<EventSubscription>();
            TraceEvents.Log.Debug("EventSubscriptionsService.DisableAsync: siteId = " + siteId + ", id = " + id);

            EventSubscription es = await EventSubscriptionsRepository.FindByIdAsync(siteId, id);
            if (SubscriptionStatus.New == es.Status)
            {
                throw new ApiException(ValidationResponse.InvalidState("Status", "The event subscription is already disabled."));
            }

            EventSubscription updatedSubscription = await EventSubscriptionsRepository.UpdateStatusAsync(siteId, id, SubscriptionStatus.Disabling);

            // Add action history
            AddActionHistory("Update Status", updatedSubscription.Id, es.TenantId, siteId, response.ElapsedMilliseconds(), GetUser().Name, true, "changed status to Disabling");
            return response.SetReturn(updatedSubscription);
        }

        public async Task<ApiResponse<string>> DeleteAsync(string siteId, string id)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            TraceEvents.Log.Debug("EventSubscriptionsService.DeleteAsync: siteId = " + siteId + ", id = " + id);

            EventSubscription es = await EventSubscriptionsRepository.FindByIdAsync(siteId, id);
            // Whether deletion is allowed comes entirely from the entity's CanDelete. Unlike the
            // status changes, a successful delete records no action history.
            if (!es.CanDelete)
            {
                throw new ApiException(ValidationResponse.InvalidState("Status", "only disabled subscriptions can be deleted"));
            }
            await EventSubscriptionsRepository.DeleteAsync(siteId, id);
            // The reply describes the deletion as in progress rather than finished.
            return response.SetReturn("Subscription is being deleted");
        }

        /// <summary>
        /// Rewrites the status to Active→SyncingData or New→Disabling. Any other status is written
        /// back unchanged; for example, a SyncingUsers subscription stays SyncingUsers, but the
        /// write and the history entry still happen.
        /// </summary>
        public async Task<ApiResponse<string>> TouchAsync(string siteId, string id)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            TraceEvents.Log.Debug("EventSubscriptionsService.TouchAsync: siteId = " + siteId + ", id = " + id);

            EventSubscription es = await EventSubscriptionsRepository.FindByIdAsync(siteId, id);
            SubscriptionStatus newStatus;
            switch (es.Status)
            {
                case SubscriptionStatus.Active:
                    newStatus = SubscriptionStatus.SyncingData;
                    break;
                case SubscriptionStatus.New:
                    newStatus = SubscriptionStatus.Disabling;
                    break;
                default:
                    newStatus = es.Status;
                    break;
            }
            EventSubscription updatedSubscription = await EventSubscriptionsRepository.UpdateStatusAsync(siteId, id, newStatus);

            // Add action history
            string msg = "touched " + ActivityUtils.SubscriptionStatusName(newStatus) + " status";
            AddActionHistory("Touch", updatedSubscription.Id, es.TenantId, siteId, response.ElapsedMilliseconds(), GetUser().Name, true, msg);

            return response.SetReturn(msg + "; check History for workflow updates");
        }

        /// <summary>
        /// Passes the filter straight to the history repository, with no restriction to event
        /// subscription entries added here.
        /// </summary>
        public async Task<ApiResponse<Page<ActionHistory>>> ListSubscriptionHistoryAsync(ActionHistoryFilter filter)
        {
            ApiResponse<Page<ActionHistory>> response = new ApiResponse<Page<ActionHistory>>();
            TraceEvents.Log.Debug(string.Format("EventSubscriptionsService.ListSubscriptionHistoryAsync: filter = {0}", filter));

            Page<ActionHistory> history = await ActionHistoryRepository.ListAsync(filter);
            return response.SetReturn(history);
        }

        public async Task<ApiResponse<List<IdName>>> ListAADGroupsAsync(string tenantId, string userId = null)
        {
            ApiResponse<List<IdName>> response = new ApiResponse<List<IdName>>();
            TraceEvents.Log.Debug("EventSubscriptionsService.ListAADGroupsAsync: tenantId = " + tenantId + ", userId = " + userId);

            // The tenant id is asserted only after the trace line; userId may be null and is
            // passed through unchanged.
            Validator.AssertNotEmpty("tenantId", tenantId);
            List<IdName> groups = await UsersRepository.ListAADGroupsAsync(tenantId, userId);
            return response.SetReturn(groups);
        }

        /// <summary>
        /// Maps each persona to an IdNameOther, with the id as a string and the persona's site id
        /// in Other. A null or empty persona list yields an empty, sorted list.
        /// </summary>
        public ApiResponse<List<IdNameOther>> ListPersonas(string siteId)
        {
            ApiResponse<List<IdNameOther>> response = new ApiResponse<List<IdNameOther>>();
            TraceEvents.Log.Debug("EventSubscriptionsService.ListPersonasAsync: siteId = " + siteId);

            List<Persona> personas = PersonaServiceInstance.GetPersonasList(siteId);

            List<IdNameOther> results = new List<IdNameOther>();
            if (!Validator.IsNullOrEmpty(personas))
            {
                foreach (Persona persona in personas)
                {
                    results.Add(new IdNameOther { Id = persona.Id.ToString(), Name = persona.Name, Other = persona.SiteId});
                }
            }
            // A fresh IdNameOther instance serves as the comparer, so the sort order is whatever
            // that type's comparison defines.
            results.Sort(new IdNameOther());
            return response.SetReturn(results);
        }

        /// <summary>
        /// Failures are not thrown. Any exception is logged and returned as an error response
        /// carrying the items gathered so far, which is an empty list if GetAll itself failed.
        /// </summary>
        public ApiResponse<List<IdName>> ListSiteLists(string siteId)
        {
            ApiResponse<List<IdName>> response = new ApiResponse<List<IdName>>();
            List<IdName> results = new List<IdName>();

            try
            {
                ContentTypeRequest request = new ContentTypeRequest { Hidden = true, IncludeFields = false };
                List<ListResponse> siteLists = ContentTypeServiceInstance.GetAll(request, siteId);
                foreach (var siteList in siteLists)
                {
                    results.Add(new IdName(siteList.Id, siteList.Name));
                }
                // A fresh IdName instance is used as the comparer for the list.
                results.Sort(new IdName());
                response.SetReturn(results);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
                response.SetReturn(results, ApiException.ToApiException(ex).ErrorResponse);
            }
            return response;
        }

        public async Task<ApiResponse<List<ActivityType>>> ListActivityTypesAsync(ActivityTypesFilter filter)
        {
            ApiResponse<List<ActivityType>> response = new ApiResponse<List<ActivityType>>();
            TraceEvents.Log.Debug(string.Format("EventSubscriptionsService.ListActivityTypesAsync: filter = {0}", filter));

            response.SetReturn(await EventSubscriptionsRepository.ListActivityTypesAsync(filter));
            return response;
        }

        public async Task<ApiResponse<ActivityType>> UpsertActivityTypeAsync(ActivityType type)
        {
            ApiResponse<ActivityType> response = new ApiResponse<ActivityType>();
            TraceEvents.Log.Debug("EventSubscriptionsService.UpsertActivityTypeAsync: type = " + type?.Type);

            // Nothing is validated here; the type goes straight to the repository upsert.
            return response.SetReturn(await EventSubscriptionsRepository.UpsertActivityTypeAsync(type));
        }

        /// <summary>
        /// Each upsert runs on its own, so one failure does not stop the others. For example, five
        /// types with one ApiException give "4 Activity Types were imported. Errors: T: ...", and
        /// the response is still marked Created.
        /// </summary>
        public async Task<ApiResponse<string>> ImportActivityTypesAsync(ISet<ActivityType> activityTypes)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            TraceEvents.Log.Debug("EventSubscriptionsService.ImportActivityTypesAsync");

            int imported = 0;
            List<string> errors = new List<string>();
            foreach (ActivityType act in activityTypes)
            {
                try
                {
                    await EventSubscriptionsRepository.UpsertActivityTypeAsync(act);
                    imported++;
                }
                catch (ApiException ae)
                {
                    // Repository validation failures are prefixed with the activity type name,
                    // while other exceptions contribute only their message.
                    errors.Add(act.Type + ": " + ae.ErrorResponse.JoinMessages());
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }
            string msg = $"{imported} Activity Types were imported";
            if (errors.Count > 0)
            {
                msg += ". Errors: " + string.Join("; ", errors);
            }
            return response.SetReturn(msg, ValidationResponse.Created(msg));
        }

        public async Task<ApiResponse<bool>> DeleteActivityTypeAsync(string tenantId, string siteId, string type)
        {
            ApiResponse<bool> response = new ApiResponse<bool>();
            TraceEvents.Log.Debug("EventSubscriptionsService.DeleteActivityTypeAsync: tenantId = " + tenantId + ", siteId = " + siteId + ", type = " + type);

            // The boolean result from the repository is returned as is, with no check or history
            // entry added here.
            return response.SetReturn(await EventSubscriptionsRepository.DeleteActivityTypeAsync(tenantId, siteId, type));
        }
        #endregion Public methods

        #region Private Methods
        /// <summary>
        /// Writes one ActionHistory entry tagged with the event subscription entity type. A new
        /// GUID is used unless actionId is supplied, and that id is returned.
        /// </summary>
        private string AddActionHistory(string action, string esId, string tenantId, string siteId, long processingTimeMs, string actor, bool wasSuccessful = true, string message = null, string actionId = null)
        {
            ActionHistory history = new ActionHistory
            {
                Id = actionId ?? Guid.NewGuid().ToString(),
                Action = action,
                Actor = actor,
                WasSuccessful = wasSuccessful,
                ItemId = esId,
                ItemEntityType = EventSubscription.Entity_Type,
                TenantId = tenantId,
                SiteId = siteId,
                Message = message,
                ProcessingTimeMs = processingTimeMs
            };
            // The repository task is started but not awaited, so this method returns before the
            // write completes.
            ActionHistoryRepository.CreateAsync(history);    // ID not currently used
            return history.Id;
        }

        /// <summary>
        /// Returns the current user as an IdName whose Name is the user's title. Any exception
        /// while resolving the user yields a fixed placeholder, so history writes never fail on
        /// this step.
        /// </summary>
        private IdName GetUser()
        {
            try
            {
                MappingUser user = this.GetCurrentUser();
                return new IdName(user?.Email ?? user.Title, user.Title);
            }
            catch
            {
                return new IdName("Uknown", "Unknown"); // Currently, ES page is the only way to get to these services
            }
        }

        /// <summary>
        /// Only the "Name" property is honored; any other OrderBy leaves the list in its current
        /// order. Descending order swaps the operands, so labels "Alpha" and "Beta" come out as
        /// [Beta, Alpha].
        /// </summary>
        private static void SortSubscriptionsBase(List<EventSubscriptionBase> results, OrderBy orderBy)
        {
            try
            {
                if (!Validator.IsNullOrEmpty(results) && orderBy != null && orderBy.PropertyName != null)
                {
                    if (orderBy.PropertyName == "Name")
                    {
                        results.Sort(
                            delegate (EventSubscriptionBase r1, EventSubscriptionBase r2)
                            {
                                return orderBy.Ascending ? r1.TranslatedLabel.CompareTo(r2.TranslatedLabel) : r2.TranslatedLabel.CompareTo(r1.TranslatedLabel);
                            }
                        );
                    }
                }
            }
            catch (Exception)
            {
                // whatever not be sorted
            }
        }

        /// <summary>
        /// Same ordering rules as SortSubscriptionsBase, applied to full EventSubscription objects
        /// in a repository page: only "Name" sorts, by TranslatedLabel, and errors leave the order
        /// as it stands.
        /// </summary>
        private static void SortSubscriptions(List<EventSubscription> results, OrderBy orderBy)
        {
            try
            {
                if (!Validator.IsNullOrEmpty(results) && orderBy != null && orderBy.PropertyName != null)
                {
                    if (orderBy.PropertyName == "Name")
                    {
                        results.Sort(
                            delegate (EventSubscription r1, EventSubscription r2)
                            {
                                return orderBy.Ascending ? r1.TranslatedLabel.CompareTo(r2.TranslatedLabel) : r2.TranslatedLabel.CompareTo(r1.TranslatedLabel);
                            }
                        );
                    }
                }
            }
            catch (Exception)
            {
                // whatever not be sorted
            }
        }
        #endregion Private Methods
    }
}
