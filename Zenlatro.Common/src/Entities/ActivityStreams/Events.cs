/*
 * Groups the activity-stream helpers and two stored entities. ActivityUtils maps enum values to
 * display names, returns usage limits and TTLs from constants or AppSettings, and reads and writes
 * per-user cached id lists keyed by site and user id. GetUserAccessTokens merges those cached ids
 * with the user's own id and group ids. DeleteRequest describes a queued bulk delete kept in one
 * shared partition. EventSubscription is the client-editable definition of which resource to
 * monitor and how its changes become activities; it is validated before saving and can be updated
 * only while disabled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class ActivityUtils
    {
        /// <summary>
        /// GetUserAccessTokens always adds this id, so its result holds it even for a null user.
        /// </summary>
        public const string PseudoAllGroupId = "all";

        /// <summary>
        /// 90 × 86,400 seconds = 7,776,000.
        /// </summary>
        public const long PremiumTtl = 7776000; // 90 days.

        /// <summary>
        /// The base or premium value of each pair below is chosen by the matching Max... method.
        /// </summary>
        public const int BasePushPerMinuteLimit = 16;
        public const int PremiumPushPerMinuteLimit = 160;

        public const int BasePushEmailAddressesLimit = 1;
        public const int PremiumPushEmailAddressesLimit = 200;

        public const int BasePostsPerMinuteLimit = 16;
        public const int PremiumPostsPerMinuteLimit = 160;

        public const int BaseSubscriptionLimit = 200;
        public const int PremiumSubscriptionLimit = 512;


        /// <summary>
        /// A status not listed here, including null, yields "Unknown".
        /// </summary>
        public static string SubscriptionStatusName(SubscriptionStatus? ss)
        {
            switch (ss)
            {
                case SubscriptionStatus.Disabled: return "Disabled";
                case SubscriptionStatus.Disabling: return "Disabling";
                case SubscriptionStatus.SyncingUsers: return "SyncingUsers";
                case SubscriptionStatus.Deploying: return "Deploying";
                case SubscriptionStatus.Active: return "Active";
                case SubscriptionStatus.Deleting: return "Deleting";
            }
            return "Unknown";
        }

        /// <summary>
        /// ZenlatroNotification is shown as "Notification"; null or an unlisted value yields
        /// "Unknown".
        /// </summary>
        public static string ActivityDestinationName(ActivityDestination? at)
        {
            switch (at)
            {
                case ActivityDestination.Browser: return "Browser";
                case ActivityDestination.ZenlatroNotification: return "Notification";
            }
            return "Unknown";
        }

        /// <summary>
        /// Joins names with commas in set enumeration order, e.g. {Browser, ZenlatroNotification}
        /// gives "Browser,Notification"; a null or empty set gives "".
        /// </summary>
        public static string ActivityDestinationNames(ISet<ActivityDestination> ats)
        {
            if (Validator.IsNullOrEmpty(ats))
            {
                return "";
            }
            string names = null;
            foreach (ActivityDestination at in ats)
            {
                if (names != null)
                {
                    names += ",";
                }
                names += ActivityDestinationName(at);
            }
            return names;
        }

        /// <summary>
        /// Combined values map to comma lists; for example, AddOrUpdate gives "Add,Update".
        /// </summary>
        public static string ChangeEventTypeName(ChangeEventType? cet)
        {
            switch (cet)
            {
                case ChangeEventType.Add: return "Add";
                case ChangeEventType.Update: return "Update";
                case ChangeEventType.AddOrUpdate: return "Add,Update";
                case ChangeEventType.Delete: return "Delete";
                case ChangeEventType.AddOrUpdateOrDelete: return "Add,Update,Delete";
                case ChangeEventType.Upcoming: return "Upcoming";
            }
            return "Unknown";
        }

        // premium features (options) need to be validated in various places.
        public static bool UsePremiumOption()
        {
            // This returns false, so every Max... method and DefaultTtl below takes its base or
            // AppSettings branch.
            return false;
        }

        public static int MaxPushUserEmailAddresses() { return UsePremiumOption() ? PremiumPushEmailAddressesLimit : BasePushEmailAddressesLimit; }

        public static int MaxPushActivitiesPerMinute() { return UsePremiumOption() ? PremiumPushPerMinuteLimit : BasePushPerMinuteLimit; }

        public static int MaxPostsActivitiesPerMinute() { return UsePremiumOption() ? PremiumPostsPerMinuteLimit : BasePostsPerMinuteLimit; }

        public static int MaxSubscriptions() { return UsePremiumOption() ? PremiumSubscriptionLimit : BaseSubscriptionLimit; }

        /// <summary>
        /// Converts the configured day count to seconds; for example, 30 days give 30 × 24 × 60 ×
        /// 60 = 2,592,000.
        /// </summary>
        public static long MaxTtl() { return UsePremiumOption() ? PremiumTtl : (AppSettings.ActivityStreamMaxTtlDays * 24 * 60 * 60); }

        /// <summary>
        /// Gives the same limit as MaxTtl, but in days; the premium 90 matches PremiumTtl.
        /// </summary>
        public static int MaxTtlDays() { return (UsePremiumOption() ? 90 : AppSettings.ActivityStreamMaxTtlDays); }

        /// <summary>
        /// Works like MaxTtl but uses the default-days setting; for example, 7 days give 604,800
        /// seconds.
        /// </summary>
        public static long DefaultTtl() { return UsePremiumOption() ? PremiumTtl : (AppSettings.ActivityStreamDefaultTtlDays * 24 * 60 * 60); }

        /// <summary>
        /// Unlike the limits above, this method and CacheHours read AppSettings with no premium
        /// branch.
        /// </summary>
        public static int MaxSavedUserStreamActivities() { return AppSettings.ActivityStreamMaxSavedUserStreamActivities; }

        public static int CacheHours() { return AppSettings.ActivityStreamCacheHours; }

        public static void CacheRequiredPushByGroupEventSubscriptionIds(string siteId, string userId, ISet<string> ids)
        {
            // The set is kept for CacheHours() hours under a key built from the site and user ids,
            // and GetCachedPushByGroupEventSubscriptionIds reads it back together with the
            // optional set.
            AppManager.Caching.Add(RequiredPushByGroupEventSubscriptionIdsCacheKey(siteId, userId), ids, new TimeSpan(CacheHours(), 0, 0), true);
        }

        public static ISet<string> GetCachedRequiredPushByGroupEventSubscriptionIds(string siteId, string userId)
        {
#pragma warning disable 618
            return AppManager.Caching.Get<HashSet<string>>(RequiredPushByGroupEventSubscriptionIdsCacheKey(siteId, userId));
#pragma warning restore 618
        }

        public static ISet<string> GetCachedOptionalPushByGroupEventSubscriptionIds(string siteId, string userId)
        {
#pragma warning disable 618
            return AppManager.Caching.Get<HashSet<string>>(OptionalPushByGroupEventSubscriptionIdsCacheKey(siteId, userId));
#pragma warning restore 618
        }

        /// <summary>
        /// Merges the optional and required cached sets into a new set. A missing or empty set adds
        /// nothing, and so does a set whose first enumerated element is "0". For example, optional
        /// {"0"} and required {"a","b"} give {"a","b"}.
        /// </summary>
        public static ISet<string> GetCachedPushByGroupEventSubscriptionIds(string siteId, string userId)
        {
#pragma warning disable 618
            var optionalIds = AppManager.Caching.Get<HashSet<string>>(OptionalPushByGroupEventSubscriptionIdsCacheKey(siteId, userId));
            var requiredIds = AppManager.Caching.Get<HashSet<string>>(RequiredPushByGroupEventSubscriptionIdsCacheKey(siteId, userId));
            ISet<string> ids = new HashSet<string>();
            if (!Validator.IsNullOrEmpty(optionalIds) && "0" != optionalIds.First())
            {
                ids.UnionWith(optionalIds);
            }
            if (!Validator.IsNullOrEmpty(requiredIds) && "0" != requiredIds.First())
            {
                ids.UnionWith(requiredIds);
            }
            return ids;
#pragma warning restore 618
        }

        /// <summary>
        /// Cache keys are plain concatenations plus a suffix for each kind, so site "s1" and user
        /// "u1" give "s1u1OPBGES". The suffix keeps one user's optional, required and
        /// hidden-activity entries apart.
        /// </summary>
        public static string OptionalPushByGroupEventSubscriptionIdsCacheKey(string siteId, string userId)
        {
            return siteId + userId + "OPBGES";
        }

        public static string RequiredPushByGroupEventSubscriptionIdsCacheKey(string siteId, string userId)
        {
            return siteId + userId + "RPBGES";
        }

        /// <summary>
        /// Builds a user's access tokens. It always includes the "all" pseudo group; for a non-null
        /// user it adds the user's id, the cached push-by-group event subscription ids for the
        /// user's site, and the user's group ids. The set collapses duplicates, and a null user
        /// yields just {"all"}.
        /// </summary>
        public static ISet<string> GetUserAccessTokens(Entities.User user)
        {
            HashSet<String> accessTokens = new HashSet<string> { PseudoAllGroupId };
            if (user != null)
            {
                accessTokens.Add(user.id);
                var ids = GetCachedPushByGroupEventSubscriptionIds(user.SiteId, user.id);
                if (!Validator.IsNullOrEmpty(ids))
                {
                    accessTokens.UnionWith(ids);
                }
                if (!Validator.IsNullOrEmpty(user.GroupIds))
                {
                    accessTokens.UnionWith(user.GroupIds);
                }
            }
            return accessTokens;
        }

        public static string HideActivitiesCacheKey(string siteId, string userId)
        {
            return siteId + userId + "HA";
        }

        /// <summary>
        /// The list is cached for CacheHours() hours, like the push id sets, and
        /// GetCachedHideActivities reads it back under the same key.
        /// </summary>
        public static void CacheHideActivities(string siteId, string userId, List<string> ids)
        {
            AppManager.Caching.Add(HideActivitiesCacheKey(siteId, userId), ids, new TimeSpan(CacheHours(), 0, 0), true);
        }

        public static List<string> GetCachedHideActivities(string siteId, string userId)
        {
#pragma warning disable 618
            return AppManager.Caching.Get<List<string>>(HideActivitiesCacheKey(siteId, userId));
#pragma warning restore 618
        }
    }

    /// <summary>
    /// A queued bulk delete that targets either a whole partition through DeletePartitionKey or the
    /// documents that DeleteWhere matches in ContainerName. Every request lives in the single "DR"
    /// partition and has no expiry (ttl -1) until SetCompleted gives it one.
    /// </summary>
    public class DeleteRequest : ICosmosEntity, IValidatable
    {
        // how long to wait to completion before deleted? In seconds, 420 days.
        public const long ExpirationAfterCompletionSecs = 36288000L;
        /// <summary>
        /// A completed request that used at least this many tries reports HaltedDueToErrors.
        /// </summary>
        public const ushort MaxFailedTries = 3;

        public static readonly string Entity_Type = "DR";

        /// <summary>
        /// Chains to the main constructor, so even a parameterless instance starts with a new Guid
        /// id, the current UTC time and an empty DbStatus.
        /// </summary>
        public DeleteRequest() : this(null, null) { }
        public DeleteRequest(string deletePartitionKey, string tenantId = null)
        {
            TenantId = tenantId;
            DeletePartitionKey = deletePartitionKey;
            ActionDate = DateTime.UtcNow;
            id = Guid.NewGuid().ToString();
            DbStatus = new DbStatus();
            IsCompleted = false;
        }

        public string TenantId { get; set; }
        public DateTime ActionDate { get; set; }
        public string DeletePartitionKey { get; set; }
        public string DeleteWhere { get; set; }
        /// <summary>
        /// DeleteWhere is appended unchanged, so it carries its own where keyword: "where c.SiteId
        /// = 's1'" gives "select c._self from c where c.SiteId = 's1'". An empty DeleteWhere
        /// selects every document.
        /// </summary>
        public string DeleteQuery { get => "select c._self from c " + (Validator.IsNullOrEmpty(DeleteWhere) ? "" : DeleteWhere); }
        public DbStatus DbStatus { get; set; }
        public string ContainerName { get; set; } = "other";

        // this is on to auto delete the delete request itself
        public long ttl { get; set; } = -1;

        // supports parallelization via multiple executions
        public string ProcessingGroup { get => (id ?? "0").Substring(0, 1); }

        public bool IsCompleted { get; set; } = false;
        /// <summary>
        /// Marks the request done and sets ttl to 420 days so the store can expire it; msg is
        /// appended to any existing DbStatus message with no separator.
        /// </summary>
        public void SetCompleted(string msg = null)
        {
            IsCompleted = true;
            ttl = ExpirationAfterCompletionSecs;
            if (DbStatus.Msg != null)
            {
                DbStatus.Msg += msg;
            }
            else
            {
                DbStatus.Msg = msg;
            }
        }
        /// <summary>
        /// True only for a completed request whose DbStatus counts at least 3 tries; a null
        /// DbStatus gives false.
        /// </summary>
        public bool HaltedDueToErrors { get => IsCompleted && DbStatus?.Tries >= MaxFailedTries; }

        // ICosmosEntity
        // when getting delete requests, don't bother to search across groups or use parallel processing
        public string PartitionKey { get => BuildPartitionKey(); }
        public string id { get; set; }
        /// <summary>
        /// Fixed at "DR", which is also the partition key.
        /// </summary>
        public string EntityType { get; } = Entity_Type;

        public ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();
            // A missing id or DbStatus is filled in here rather than reported as an error.
            if (Validator.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
            }
            if (DbStatus == null)
            {
                DbStatus = new DbStatus();
            }
            vr.CheckRequired(nameof(ContainerName), ContainerName);
            // Passes with a DeletePartitionKey, or else with a DeleteWhere whose text contains
            // c.SiteId or c.TenantId; it is a substring test, so the name may appear anywhere in
            // the clause.
            vr.CheckIsTrue(!Validator.IsNullOrEmpty(DeletePartitionKey) || (!Validator.IsNullOrEmpty(DeleteWhere) && (DeleteWhere.Contains("c.SiteId") || DeleteWhere.Contains("c.TenantId"))),
                nameof(DeleteWhere), "when not using DeletePartitionKey, you must use SiteId or TenantId in the DeleteWhere");
            return vr;
        }

        /// <summary>
        /// A constant key, so all delete requests can be read from one partition.
        /// </summary>
        public static string BuildPartitionKey() { return Entity_Type; }
    }

    // EventSubscription can be sent from the client.
    public class EventSubscription : EventSubscriptionBase, IValidatable, IAzureResource, ICosmosEntity
    {
        public static readonly string Entity_Type = "ES";

        /// <summary>
        /// Validate rejects a monitored resource that recurs more often than every 5 minutes.
        /// </summary>
        private static readonly TimeSpan MinRecurrence = TimeSpan.FromMinutes(5);

        public EventSubscription() { }
        public EventSubscription(string id, string name) : base(id, name) { }

        public DateTime ActionDate { get; set; }
        public SubscriptionStatus Status { get; set; }
        public string StatusName { get => ActivityUtils.SubscriptionStatusName(Status); }
        public MonitoredResource MonitoredResource { get; set; }
        /// <summary>
        /// This value is derived from MonitoredResource, so it is left out of the JSON.
        /// </summary>
        [JsonIgnore]
        public override IdName MonitoredResourceType { get => MonitoredResource?.ResourceType; }
        // note that changes in ChangeEventType may invalidate other subscription properties (Ie. IsRequired)
        public ChangeEventType ChangeEventType { get; set; }
        public string ChangeEventTypeName { get => ActivityUtils.ChangeEventTypeName(ChangeEventType); }
        public override string ActivityType { get; set; }
        // key is the name on the Object model and value is the name of the property in the User's model
        // if value is null then the model type will be the name of the ActivityProperty.
        // note that changes in ActivityPropertyNames may invalidate other subscription properties (Ie. IsRequired)
        public Dictionary<string, string> ActivityPropertyNames { get; set; }
        public long ActivityTimeToLive { get; set; }
        /// <summary>
        /// True only when ActivityPropertyNames maps "Object.Tags" to a non-empty name.
        /// </summary>
        public bool UsesTags
        {
            get
            {
                string tags;
                if (ActivityPropertyNames != null && ActivityPropertyNames.TryGetValue("Object.Tags", out tags))
                {
                    return !string.IsNullOrEmpty(tags);
                }
                return false;
            }
        }
        // this is the message for the signaling queue.
        public string QueueMessageId { get; set; }

        // simple rules for when conditions
        public bool CanActivate { get => Status == SubscriptionStatus.Disabled; }
        public bool CanDisable { get => Status != SubscriptionStatus.Disabled; }
        /// <summary>
        /// Deletion is allowed from Disabled, and also from Deleting, so a delete already in
        /// progress can be requested again.
        /// </summary>
        public bool CanDelete { get => Status == SubscriptionStatus.Disabled || Status == SubscriptionStatus.Deleting; }
        public bool CanUpdate { get => Status == SubscriptionStatus.Disabled; }
        public DbStatus DbStatus { get; set; } // mark if the subscription still needs handling

        /// <summary>
        /// Update compares this value, and a client copy with a different Version is rejected as
        /// stale.
        /// </summary>
        public uint Version { get; set; } = 1;

        // if we have requirement to provide customer labels or add localization for customers, model those here
        public TextTranslations Labels { get; set; } = new TextTranslations();
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        // ICosmosEntity
        public string EntityType { get; } = Entity_Type;
        public string PartitionKey { get => BuildPartitionKey(SiteId); }
        public string id { get => Id; }
        /// <summary>
        /// Validate resets this to -1, so event subscriptions are stored without expiry.
        /// </summary>
        public long ttl { get; set; } = -1;

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse vr = base.Validate(prefix);
            // Clamps ActivityTimeToLive to the range -1 to MaxTtl(). With 30 configured days,
            // 10,000,000 becomes 2,592,000 and -5 becomes -1.
            ActivityTimeToLive = Math.Max(-1, Math.Min(ActivityUtils.MaxTtl(), ActivityTimeToLive));
            ttl = -1;
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            vr.CheckRequired(prefix + nameof(Name), Name);
            vr.CheckRequiredAndValid(prefix + nameof(MonitoredResource), MonitoredResource);
            vr.CheckRequired(prefix + nameof(ActivityType), this.ActivityType);
            vr.CheckRequired(prefix + nameof(ActivityPropertyNames), ActivityPropertyNames);
            vr.CheckIsTrue(Enum.IsDefined(typeof(SubscriptionStatus), Status), nameof(Status), "unsupported status");
            // The type-specific checks run only when the earlier checks passed, because they
            // dereference MonitoredResource and its ResourceType.
            if (!vr.IsError())
            {
                // Looks up the resource type definition by id to learn which change events it
                // supports and whether it supports push-by-user and required subscriptions.
                MonitoredResourceType mrt = Zenlatro.Common.Entities.ActivityStreams.MonitoredResourceType.FindById(MonitoredResource.ResourceType.Id);
                vr.CheckIsTrue(mrt.SupportedChangeEventTypes.Contains(ChangeEventType), "Subscription." + nameof(ChangeEventType), "unsupported change event");
                // A CompareTo result of 0 or less means the recurrence is at least 5 minutes, so 4
                // minutes fails and 5 passes.
                vr.CheckIsTrue(MinRecurrence.CompareTo(MonitoredResource.RecurrenceTimeSpan()) <= 0, prefix + nameof(MonitoredResource) + "." + Zenlatro.Common.Entities.ActivityStreams.MonitoredResourceType.RecurrenceIntervalName, $"must be >= {MinRecurrence.TotalMinutes} minutes");
                vr.CheckIsTrue(!PushByUser || mrt.CanPushByUser, "Subscription." + nameof(PushByUser), "is not supported by this monitored resource type");
                vr.CheckIsTrue(!IsRequired || mrt.CanBeRequired, "Subscription.Required", "is not supported by this monitored resource type");
            }

            return vr;
        }

        /// <summary>
        /// Stores the result in TranslatedLabel as well as returning it. With no Labels it uses
        /// Name, and Name is also passed to GetTranslatedText.
        /// </summary>
        public string TranslateLabel(int languageId, int fallbackLanguageId = Constants.EnUS)
        {
            TranslatedLabel = (Labels != null ? Labels.GetTranslatedText(languageId, fallbackLanguageId, Name) : Name);
            return TranslatedLabel;
        }

        /// <summary>
        /// Kept apart from Validate because it needs the ActivityType definition, which the caller
        /// supplies.
        /// </summary>
        public ValidationResponse ValidateType(ActivityType at)
        {
            ValidationResponse vr = new ValidationResponse();
            // The type must match ActivityType and support this monitored resource type; a null
            // at only fails this check and its properties are not validated.
            vr.CheckIsTrue((at != null && at.Type == this.ActivityType) && at.MonitoredResourceTypeIds.Contains(this.MonitoredResource.ResourceType.Id), $"{nameof(this.ActivityType)}", "is not supported for this MonitoredResourceType");
            at?.ValidateActivityProperties(vr, "Subscription.", ActivityPropertyNames, IsMultilingual);
            return vr;
        }

        /*
         * Update fields that can be updated without impacting the server-side behavior.
         *
         * @param newEs    the subscription updates.
         */
        public void Update(EventSubscription newEs)
        {
            // The checks run in order (stale Version, then a status other than Disabled, then a
            // changed ChangeEventType), and each throws ApiException before any field is changed.
            if (newEs.Version != Version)
            {
                throw new ApiException(ValidationResponse.StaleData("Event Subscription", "You have stale data; refresh and try again"));
            }
            if (!CanUpdate)
            {
                throw new ApiException(ValidationResponse.InvalidState(nameof(Status), $"Active event subscriptions can't be updated. Disable the subscription before updating."));
            }
            if (ChangeEventType != newEs.ChangeEventType)
            {
                throw new ApiException(ValidationResponse.BadRequest(nameof(ChangeEventType), $"can't be updated"));
            }
            // Only the fields listed here change; Status, Id, TenantId, SiteId and Version keep
            // their stored values.
            MonitoredResource.Update(newEs.MonitoredResource);
            IsRequired = newEs.IsRequired;
            IsMultilingual = newEs.IsMultilingual;
            ActivityType = newEs.ActivityType;
            ActivityTimeToLive = newEs.ActivityTimeToLive;
            ActivityPropertyNames = newEs.ActivityPropertyNames;
            Name = newEs.Name;
            UserFilter = newEs.UserFilter;
            Priority = newEs.Priority;
            Labels = newEs.Labels;
            PushByUser = newEs.PushByUser;
        }

        /// <summary>
        /// A null user is never authorized, and when there is no UserFilter every non-null user is.
        /// </summary>
        public bool IsUserAuthorized(Entities.User user)
        {
            if (user == null)
            {
                return false;
            }
            if (this.UserFilter == null)
            {
                return true; // no restrictions
            }
            return this.UserFilter.IsUserAuthorized(user);
        }

        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, EventSubscriptionId:{id}";
        }

        /// <summary>
        /// Uses the same key rule as ActivitySubscription: the partition is just SiteId.
        /// </summary>
        public static string BuildPartitionKey(string siteId) { return siteId; }
    }
}
