using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Exceptions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Defines notification prefs on the customer subscription.  This is the canonical customer subscription service.
    /// It supports single type notification subscription management for 
    /// all users/agents regardless of which notification service they use.
    /// 
    /// Individual users can use other controllers to override their defaults.
    /// </summary>
    public class NotificationPreferences : IAzureResource, ICosmosEntity, IValidatable
    {
        /// <summary>
        /// Bounds for NotificationTimeToLiveSecs, enforced by Validate.
        /// </summary>
        public static readonly long TtlMax = 90 * 24 * 3600; // 3 months = 7776000
        public static readonly long TtlMin = 24 * 3600;  //1 day = 86400
        public static readonly long TtlDefault = 35 * 24 * 3600;  //35 days = 3024000

        public static readonly string Entity_Type = "NP-";
        /// <summary>
        /// Fixed id, so there is one preferences record per site partition.
        /// </summary>
        public static readonly string Id = "1";

        /// <summary>
        /// NotificationType codes that will be excluded from this agent.
        /// null or empty hash implies legacy behavior --those notifications flow to the agent.
        /// </summary>
        public ISet<string> ExcludeNotificationTypes { get; set; }

        /// <summary>
        /// Url Template for those notifications that have no specific item
        /// </summary>
        public string NotificationNoItemUrlTemplate { get; set; }
        /// <summary>
        /// Url Template for those notifications that include a specific item
        /// </summary>
        public string NotificationWithItemUrlTemplate { get; set; }
        /// <summary>
        /// Map how a notification type encodes, for each supported language,
        /// how to render its short (singular) and long (plural) versions.
        /// The notification is personalized and so the recipient will
        /// choose its language independently of the sender.
        /// </summary>
        public Dictionary<string, NotificationTitleTemplates> NotificationTitleTemplates { get; set; }

        /// <summary>
        /// Different notification types can refer to the same item type.  See
        /// ItemReferenceBase.ItemTypes for promoted types.  But the service can
        /// support new contentTypes without being redeployed.  Also different tenants can
        /// have different preferred label text.
        /// 
        /// This map is intended for tenant specific configuration, but a default list of the
        /// item types database can be handled as a fallback to the default constants otherwise
        /// supported by Zenlatro.Common.Entities.Notifications.ItemReferenceBase.
        /// </summary>
        public Dictionary<string, TextTranslations> ItemTypesTranslations { get; set; }

        /// <summary>
        /// Agents authorized.
        /// </summary>
        public ISet<AuthorizedAgent> AuthorizedAgents { get; set; }
        public PunchClockEntry LastModified { get; set; }
        /// <summary>
        /// If true, the normal (high volume / instant) notifications will subscribe to the queue
        /// and if it is false, the jobs subscribed to the queue will simply stop.
        /// </summary>
        public bool IsDigestEnabled { get; set; }

        /// <summary>
        /// The time to live for each notification in seconds, if the notification does not specify a custom expiration date.
        /// The value is kept between one day and three months.
        /// </summary>
        public long NotificationTimeToLiveSecs { get; set; } = TtlDefault;

        /// <summary>
        /// Keeps track the id(s) of the last queue message inserted to get the notifications in the digest.
        /// </summary>
        public Dictionary<string, string> QueueMessageIds { get; set; }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string PartitionKey { get => BuildPartitionKey(SiteId); }
        public string EntityType { get => Entity_Type; }

        public string id { get => Id; }

        /// <summary>
        /// -1 keeps preferences records from expiring.
        /// </summary>
        public long ttl { get => -1; }

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse errors = new ValidationResponse();

            // normalize
            this.NotificationTimeToLiveSecs = Math.Max(TtlMin, Math.Min(TtlMax, this.NotificationTimeToLiveSecs));

            if (ExcludeNotificationTypes == null)
            {
                ExcludeNotificationTypes = new HashSet<string>();
            }
            if (!IsDigestEnabled)
            {
                // With digest off, stale queue ids are dropped so no job picks up old messages.
                QueueMessageIds = null; // Clear the queueMessageIds to prevent confusion.
            }
            if (NotificationTitleTemplates == null)
            {
                // start with empty template map
                NotificationTitleTemplates = new Dictionary<string, NotificationTitleTemplates>();
                // Seeds one entry per known type, keyed by its Label. Add throws if two types
                // share a Label.
                NotificationType.NotificationTypes.ForEach(nt => NotificationTitleTemplates.Add(nt.Label, new NotificationTitleTemplates(nt)));
            }
            if (ItemTypesTranslations == null)
            {
                // start with default types but allow them to be overridden by the caller if exists.  So, if I want "Naked"==="Clothed" this becomes non-destructive mapping.
                ItemTypesTranslations = new Dictionary<string, TextTranslations>();
                ItemReferenceBase.ItemTypes.ForEach(it =>
                {
                    TextTranslations defaults = new TextTranslations();
                    defaults.AddTranslation(new MultilingualText
                    {
                        LanguageId = Constants.EnUS,
                        Text = it.ToLower()
                    });
                    ItemTypesTranslations.Add(it, defaults);
                });
            }
            // Each agent gets validated.
            errors.CheckValid(prefix + nameof(AuthorizedAgents), AuthorizedAgents);
            errors.CheckRequired(prefix + nameof(TenantId), this.TenantId, false);
            errors.CheckRequired(prefix + nameof(SiteId), this.SiteId, false);

            return errors;
        }

        public void AssertAgentAuthorized(string authorizationCode, string notificationType)
        {
            Validator.AssertNotEmpty(nameof(AuthorizedAgent.AuthorizationCode), authorizationCode, false);
            Validator.AssertNotEmpty(nameof(NotificationType), notificationType, false);
            // Must find an agent authorized in this configuration ...
            Validator.AssertIsFalse(Validator.IsNullOrEmpty(AuthorizedAgents), nameof(AuthorizedAgent.AuthorizationCode), "not an authorized notification agent", System.Net.HttpStatusCode.Unauthorized);
            // The match is exact and case-sensitive. The first matching agent wins when codes
            // repeat.
            AuthorizedAgent agent = AuthorizedAgents.Where(a => a.AuthorizationCode.Equals(authorizationCode)).FirstOrDefault();
            Validator.AssertNotNull(nameof(AuthorizedAgent),agent, System.Net.HttpStatusCode.Unauthorized);
            // ...for the given notification type
            Validator.AssertIsTrue(agent.IsNotificationTypeSupported(notificationType), nameof(NotificationType), "not authorized to create " + notificationType + " notifications",System.Net.HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// evaluates user defined exceptions that veto the notification delivery.
        /// Data exceptions based in Notification types.
        /// </summary>
        /// <param name="notification"></param>
        /// <returns></returns>
        public bool IsExcluded(Notification notification)
        {
            // A null notification counts as excluded, so the caller drops it rather than
            // delivering it.
            return notification == null || (ExcludeNotificationTypes != null && ExcludeNotificationTypes.Contains(notification.Type));
        }
        public bool IsExcluded(string notificationType)
        {
            // An empty type counts as excluded.
            return string.IsNullOrEmpty(notificationType) || ExcludeNotificationTypes != null && ExcludeNotificationTypes.Contains(notificationType);
        }

        public void Update(NotificationPreferences newPrefs)
        {
            this.IsDigestEnabled = newPrefs.IsDigestEnabled;
            // Assigned without normalizing, so callers must pass values that already lie within
            // TtlMin..TtlMax.
            this.NotificationTimeToLiveSecs = newPrefs.NotificationTimeToLiveSecs;  // don't need to validate here because it is validated and normalized in the calling service.
            // Collections are shared by reference with newPrefs, not copied. TenantId, SiteId and
            // QueueMessageIds are left untouched.
            this.ExcludeNotificationTypes = newPrefs.ExcludeNotificationTypes;
            this.ItemTypesTranslations = newPrefs.ItemTypesTranslations;
            this.NotificationTitleTemplates = newPrefs.NotificationTitleTemplates;
            this.NotificationNoItemUrlTemplate = newPrefs.NotificationNoItemUrlTemplate;
            this.NotificationWithItemUrlTemplate = newPrefs.NotificationWithItemUrlTemplate;
            this.AuthorizedAgents = newPrefs.AuthorizedAgents;
            this.LastModified = newPrefs.LastModified;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        /// <summary>
        /// Good default labels for some well-known types.
        /// </summary>
        /// <param name="itemType"></param>
        /// <returns></returns>
        public static string DefaultItemTypeLabel(string itemType)
        {
            switch (itemType)
            {
                case "BroadcastCenterMessage":
                    return "Broadcast Center Message";
                case "ZenlatroFlowTask":
                    return "Task";
                case "ZenlatroFlowInstance":
                    return "Process";
                default:
                    return itemType;
            }
        }
    }
}
