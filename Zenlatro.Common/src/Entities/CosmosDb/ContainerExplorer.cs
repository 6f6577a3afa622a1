/*
 * Describes the Cosmos DB containers a container explorer can browse, which entity-type prefixes
 * each one stores, a set of ready-made queries over them, and how to build the partition key for
 * each entity type. Each container is a shared static instance that holds a name, a description
 * and a list of entity types. GetContainer and GetContainers hand out those same instances.
 * BuildPartitionKey is then called on one of them. It chooses a branch by comparing the instance
 * against the statics by reference and the entity type against the prefixes, and hands most keys
 * to the entity classes' own BuildPartitionKey helpers. Static initializers run from top to
 * bottom, so a container must be declared above any list or query that reads it.
 */
using Zenlatro.Common.Entities.AppInsights;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Ai.Cosmos;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.Forms;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Reactions;
using Zenlatro.Common.Entities.Settings;
using Zenlatro.Common.Entities.Settings.Cosmos;
using Zenlatro.Common.Entities.BroadcastCenter.Cosmos;
using Zenlatro.Common.Entities.CorporateMessaging.Cosmos;
using Zenlatro.Common.Entities.EmailNewsletter.Cosmos;
using Zenlatro.Common.Entities.Accolades.Cosmos;
using Zenlatro.Common.Scheduler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.CosmosDb
{
    /// <summary>
    /// BuildPartitionKey recognizes a container only by reference to one of the static instances
    /// below. An instance built any other way, for example by deserialization, matches none of its
    /// container branches.
    /// </summary>
    public class ContainerExplorer
    {
        /// <summary>
        /// Each IdNameOther pairs an entity-type prefix with a display name, and the constructor's
        /// last flag sets UsesSiteIdInPartitionKey. This container lists one type, and
        /// BuildPartitionKey keys it by site through EventSubscription.BuildPartitionKey without
        /// looking at entityType.
        /// </summary>
        public static readonly ContainerExplorer EventSubscriptionsContainer = new ContainerExplorer("eventsubscriptions",
            "System defined event subscriptions",
            new List<IdNameOther>
        {
            new IdNameOther(EventSubscription.Entity_Type,nameof(EventSubscription))
        }, true/* use site */);

        /// <summary>
        /// Like the event subscriptions container, this one holds a single type whose key
        /// BuildPartitionKey builds from siteId alone, whatever entityType is passed.
        /// </summary>
        public static readonly ContainerExplorer ActivitySubscriptionsContainer = new ContainerExplorer("activitysubscriptions",
            "Users activity stream subscriptions",
            new List<IdNameOther>
        {
            new IdNameOther(ActivitySubscription.Entity_Type,nameof(ActivitySubscription))
        }, true/* use site */);

        /// <summary>
        /// Both types carry c.UserId as a third value. Their keys in BuildPartitionKey combine
        /// siteId with otherValue. The saved type returns null when otherValue is empty.
        /// </summary>
        public static readonly ContainerExplorer StreamActivitiesContainer = new ContainerExplorer("streamactivities",
            "Users stream activities",
            new List<IdNameOther>
        {
            new IdNameOther(UserStreamActivity.Entity_Type,nameof(UserStreamActivity),"c.UserId"),
            new IdNameOther(SavedUserStreamActivity.Entity_Type,nameof(SavedUserStreamActivity),"c.UserId"),
        }, true/* use site */);

        /// <summary>
        /// These prefixes tag documents by type in EntityTypes. In BuildPartitionKey they often
        /// also start the partition key, as in "U-" plus tenant "t1" giving "U-t1". A prefix listed
        /// in EntityTypes has to match the string compared in BuildPartitionKey exactly, trailing
        /// dash included.
        /// </summary>
        public const string ENTITY_TYPE_USER = "U-";
        public const string ENTITY_TYPE_GROUP = "G-";
        public const string ENTITY_TYPE_USER_PERSONA = "UP-";
        public const string ENTITY_TYPE_USER_GROUP = "UG-";
        public const string ENTITY_TYPE_NESTED_GROUP = "NG-";
        public const string ENTITY_TYPE_BOOKMARK = "B-";
        /// <summary>
        /// This private tag has no trailing dash. It is listed in UsersContainer, but its keys
        /// reuse the bookmark prefix: "SB" with site "s1" gives "B-s1".
        /// </summary>
        private const string SubscriptionBookmarkEntityType = "SB";

        /// <summary>
        /// These are the prefixes of the team process container. Definition-level types key as
        /// prefix plus siteId. Instance-level types also append otherValue, through the switch's
        /// default branch.
        /// </summary>
        public const string ENTITY_TYPE_PROCESS = "P-";
        public const string ENTITY_TYPE_PROCESS_INSTANCE = "PI-";
        public const string ENTITY_TYPE_PROCESS_INSTANCE_EXTRAS = "PIX-";
        public const string ENTITY_TYPE_PROCESS_INSTANCE_METRICS = "PIM-";
        public const string ENTITY_TYPE_MULTILINGUAL_VALID_VALUES = "MVV-";
        public const string ENTITY_TYPE_PROCESS_ROLES = "R-";
        public const string ENTITY_TYPE_PROCESS_SCHEDULED_REQUESTS = "SR-";
        public const string ENTITY_TYPE_PROCESS_CONFIG = "C-";
        public const string ENTITY_TYPE_LAST_INSTANCE = "LI-";
        public const string ENTITY_TYPE_CONTENT_WORKFLOW_REVIEW = "CWR-";
        public const string ENTITY_TYPE_CONTENT_WORKFLOW_ITEM = "CWI-";
        /// <summary>
        /// These are the settings-container prefixes. In BuildPartitionKey, HSS- and FTV- keys use
        /// hostName, NS- uses tenantId, SC- uses siteId and AMP- uses otherValue.
        /// </summary>
        public const string ENTITY_TYPE_HEADLESS_SITE_SETTINGS = "HSS-";
        public const string ENTITY_TYPE_AUTHORING_MODULE_PERMISSIONS = "AMP-";
        public const string ENTITY_TYPE_FIELD_TYPE_VIEWS = "FTV-";
        public const string ENTITY_TYPE_NOTIFICATION_SETTINGS = "NS-";
        public const string ENTITY_TYPE_SEARCH_CONFIGURATIONS = "SC-";

        /// <summary>
        /// This container holds the widest mix of types, and every prefix listed here has its own
        /// branch in BuildPartitionKey. It is also the only container that rejects an empty
        /// entityType up front. Where a third value is given (c.AwardId, Item.Id, Recipient.Id),
        /// that type's key also takes otherValue. IRR- and the notification type return null when
        /// otherValue is empty.
        /// </summary>
        public static readonly ContainerExplorer CommentsContainer = new ContainerExplorer("comments",
            "Social License data (e.g.,accolades, broadcast center, comments, notifications, reactions)",
            new List<IdNameOther>
        {
            new IdNameOther("AA-", "Accolade"),
            new IdNameOther("AAN-", "AccoladeAwardNominee", "c.AwardId"),
            new IdNameOther("AP-", "AccoladePreferences"),
            new IdNameOther("AAR-", "AccoladeRecipient"),
            new IdNameOther("ARC-", "AccoladeRecognitionCategory"),
            new IdNameOther("AIA-", "AI Asset Metadata"),
            new IdNameOther("AIPC-", "AI Prompt Category"),
            new IdNameOther("AIP-", "AI Prompt"),
            new IdNameOther("BCM-","BroadcastCenterMetrics"),
            new IdNameOther(Comment.Entity_Type,nameof(Comment)),
            new IdNameOther(CommentConcern.Entity_Type,nameof(CommentConcern)),
            new IdNameOther(CommentConcernType.Entity_Type,nameof(CommentConcernType)),
            new IdNameOther("CM-","CorporateMessage"),
            new IdNameOther("CMET-","Legacy CorporateMessageEmailTemplate"),
            new IdNameOther("MET-","CorporateMessageEmailTemplate"),
            new IdNameOther("CMP-","CorporateMessagePreferences"),
            new IdNameOther("EN-","EmailNewsletter"),
            new IdNameOther("ENET-","NewsletterEmailTemplate"),
            new IdNameOther("IRR-","ItemReadReceipt","Item.Id"),
            new IdNameOther("UF-","NamedUserFilter"),
            new IdNameOther(Notification.Entity_Type,nameof(Notification),"Recipient.Id"),
            new IdNameOther(NotificationPreferences.Entity_Type,nameof(NotificationPreferences)),
            new IdNameOther("MTT-","CorporateMessageTeamsTemplate"),
            new IdNameOther(UserNotificationPreferences.Entity_Type,nameof(UserNotificationPreferences)),
            new IdNameOther(ItemNotificationGuideline.Entity_Type,"ItemNotificationGuidelines"),
            new IdNameOther(ReactionType.Entity_Type,nameof(ReactionType)),
            new IdNameOther(Reaction.Entity_Type,nameof(Reaction)),
		}, true/* use site */);

        /// <summary>
        /// ESAH and TS carry no dash. EntityTypeSasUriAudit is declared further down. It can still
        /// be used here because it is a const, fixed at compile time rather than set during static
        /// initialization. ESAH and HideActivity carry a third value, and BuildPartitionKey returns
        /// null for them when otherValue is empty.
        /// </summary>
        public static readonly ContainerExplorer OtherContainer = new ContainerExplorer("other", "Miscellaneous entity storage",
            new List<IdNameOther>()
        {
            new IdNameOther(ActivityStreamPreferences.Entity_Type,nameof(ActivityStreamPreferences)),
            new IdNameOther(ActivityType.Entity_Type,nameof(ActivityType)),
            new IdNameOther(CosmosFailure.Entity_Type,nameof(CosmosFailure)),
            new IdNameOther(ContainerExplorerQuery.Entity_Type, "CosmosQuery"),
            new IdNameOther(DeleteRequest.Entity_Type,nameof(DeleteRequest)),
            new IdNameOther("ESAH", "EventSubscriptionActionHistory","c.EventSubscription.Id"), 
            new IdNameOther(FormSettings.Entity_Type, nameof(FormSettings)),
            new IdNameOther(HideActivity.Entity_Type,nameof(HideActivity),"c.UserId"),
            new IdNameOther(AITableQuery.Entity_Type,"LogQuery"),
            new IdNameOther(EntityTypeSasUriAudit,"SasUriAudit"),
            new IdNameOther("SRC-","ScheduledRequestCall"),
            new IdNameOther("TS","TaskState"),
            new IdNameOther(UserActivityStreamPreferences.Entity_Type,nameof(UserActivityStreamPreferences)),
        }, true/* use site */);

        /// <summary>
        /// This is the only container built with false. It is also the only container whose keys
        /// don't need a siteId: BuildPartitionKey checks tenantId instead and keys most of its
        /// types by tenant.
        /// </summary>
        public static readonly ContainerExplorer UsersContainer = new ContainerExplorer("users", "PeopleSync data",
            new List<IdNameOther>
        {
            new IdNameOther(ENTITY_TYPE_USER,"User"),
            new IdNameOther(ENTITY_TYPE_GROUP,"Group"),
            new IdNameOther(ENTITY_TYPE_NESTED_GROUP,"NestedGroup"),
            new IdNameOther(ENTITY_TYPE_USER_PERSONA,"UserPersona"),
            new IdNameOther(ENTITY_TYPE_USER_GROUP,"UserGroup"),
            new IdNameOther("UT-","UserTeamsSettings"),
            new IdNameOther(ENTITY_TYPE_BOOKMARK,"Bookmark"),
            new IdNameOther(SubscriptionBookmarkEntityType,"OutlookSubscriptionBookmark"),
        }, false/* tenant based */);

        /// <summary>
        /// The instance types carry c.ProcessId. They fall to the switch's default branch and need
        /// otherValue. CWR- carries c.SiteIdWebId and is keyed on otherValue alone.
        /// </summary>
        public static readonly ContainerExplorer TeamProcessContainer = new ContainerExplorer("teamprocess", "Zenlatro Flow data",
            new List<IdNameOther>
        {
            new IdNameOther(ENTITY_TYPE_PROCESS_SCHEDULED_REQUESTS,"AutomatedTask"),
            new IdNameOther(ENTITY_TYPE_CONTENT_WORKFLOW_ITEM,"ContentWorkflowItem"),
            new IdNameOther(ENTITY_TYPE_CONTENT_WORKFLOW_REVIEW,"ContentWorkflowReview","c.SiteIdWebId"),
            new IdNameOther(ENTITY_TYPE_LAST_INSTANCE,"LastInstance"),
            new IdNameOther(ENTITY_TYPE_MULTILINGUAL_VALID_VALUES,"MultilingualValidValues"),
            new IdNameOther(ENTITY_TYPE_PROCESS,"Process"),
            new IdNameOther(ENTITY_TYPE_PROCESS_CONFIG,"ProcessConfiguration"),
            new IdNameOther(ENTITY_TYPE_PROCESS_INSTANCE,"ProcessInstance","c.ProcessId"),
            new IdNameOther(ENTITY_TYPE_PROCESS_INSTANCE_EXTRAS,"ProcessInstanceExtra","c.ProcessId"),
            new IdNameOther(ENTITY_TYPE_PROCESS_INSTANCE_METRICS,"ProcessInstanceMetrics","c.ProcessId"),
            new IdNameOther("PE-","ProcessInstanceMetricExport"),
            new IdNameOther("PEP-","ProcessInstanceMetricExportContents"),
            new IdNameOther(ENTITY_TYPE_PROCESS_ROLES,"ProcessRole"),
        }, true/* use site */);

        /// <summary>
        /// This container omits the flag, so UsesSiteIdInPartitionKey takes the constructor default
        /// of true. BuildPartitionKey still requires a siteId for these types, even though several
        /// of them are keyed by hostName, tenantId or otherValue. KB- is also accepted in the
        /// comments branch, which builds its key the same way.
        /// </summary>
        public static readonly ContainerExplorer SettingsContainer = new ContainerExplorer("settings",
            "Configuration settings (currently just used by Headless)",
            new List<IdNameOther>
        {
            new IdNameOther("KB-","AI Knowledge Bucket"),
            new IdNameOther(ENTITY_TYPE_AUTHORING_MODULE_PERMISSIONS,"AuthoringModulePermissions","c.SiteIdWebId"), 
            new IdNameOther("CI-","Customer Identifier"),
            new IdNameOther(ENTITY_TYPE_FIELD_TYPE_VIEWS,"FieldTypeViews"), 
            new IdNameOther(ENTITY_TYPE_HEADLESS_SITE_SETTINGS,"HeadlessSiteSettings"), 
            new IdNameOther(ENTITY_TYPE_NOTIFICATION_SETTINGS,"NotificationSettings"),
            new IdNameOther(ENTITY_TYPE_SEARCH_CONFIGURATIONS,"SearchConfigurations","c.SiteId"), 
        });

        /// <summary>
        /// GetContainer searches this list. Static fields initialize in textual order, so the list
        /// must stay below all eight containers; placed above any of them, it would hold null for
        /// that entry.
        /// </summary>
        private static readonly List<ContainerExplorer> Containers = new List<ContainerExplorer>
        {
            ActivitySubscriptionsContainer,
            CommentsContainer,
            EventSubscriptionsContainer,
            OtherContainer,
            SettingsContainer,
            StreamActivitiesContainer,
            TeamProcessContainer,
            UsersContainer,
        };

        /// <summary>
        /// Leaves Name, Description and EntityTypes null and UsesSiteIdInPartitionKey false.
        /// Newtonsoft.Json can then fill the three [JsonProperty] members through their private
        /// setters.
        /// </summary>
        public ContainerExplorer() { }

        /// <summary>
        /// usesSiteIdInPartitionKey defaults to true, which is why SettingsContainer gets true
        /// without passing it. The list is stored as given, so the caller's list object becomes
        /// EntityTypes itself.
        /// </summary>
        public ContainerExplorer(string name, string desc, List<IdNameOther> entityTypes, bool usesSiteIdInPartitionKey = true)
        {
            Name = name;
            Description = desc;
            EntityTypes = entityTypes;
            UsesSiteIdInPartitionKey = usesSiteIdInPartitionKey;
        }

        /// <summary>
        /// [JsonProperty] lets Newtonsoft.Json set these properties despite the private setters, so
        /// a container's name, description and types survive a round trip.
        /// </summary>
        [JsonProperty]
        public string Name { get; private set; }
        [JsonProperty]
        public string Description { get; private set; }
        [JsonProperty]
        public List<IdNameOther> EntityTypes { get; private set; }

        /// <summary>
        /// This property is excluded from JSON and has no setter, so only the four-argument
        /// constructor sets it. An instance made by the parameterless constructor or by
        /// deserialization reports false.
        /// </summary>
        [JsonIgnore]
        public bool UsesSiteIdInPartitionKey { get; }

        /// <summary>
        /// This is a const, so OtherContainer, which initializes earlier in the class, can already
        /// read it. A static readonly field here would still be null at that moment.
        /// BuildPartitionKey keys this type as the prefix plus siteId.
        /// </summary>
        public const string EntityTypeSasUriAudit = "ASU-";

        /// <summary>
        /// Each query names its container through the static instance's Name, so those containers
        /// must initialize above this list. The fourth constructor argument is false on every query
        /// titled "Your ..." and true on the others. Those others mostly add c.TenantId or
        /// c.PartitionKey to the columns and GroupBy. EntityTypeValue narrows a query to one
        /// prefix, and Filter, GroupBy and Join add their clauses. The date filters share one fixed
        /// cutoff literal. In the delivery queries, the t alias in the columns and GroupBy refers
        /// to items of the Delivery join.
        /// </summary>
        public static readonly List<ContainerExplorerQuery> DefaultQueries = new List<ContainerExplorerQuery>
        {
            // Activity Stream
            new ContainerExplorerQuery(EventSubscriptionsContainer.Name, "Your Activity Streams", "c.id, c.Name, c.StatusName, c.MonitoredResource.Name as MonitoredResourceName", false)
            {
                // Sets the only type stored in this container, so the query matches every event
                // subscription that the query's other settings allow.
                EntityTypeValue = EventSubscription.Entity_Type
            },
            new ContainerExplorerQuery(EventSubscriptionsContainer.Name, "Activity Streams", "c.TenantId, c.SiteId, c.id, c.Name, c.StatusName, c.MonitoredResource.Name as MonitoredResourceName", true, ContainerExplorerQuery.OrderByTenantId)
            {
                EntityTypeValue = EventSubscription.Entity_Type
            },
            new ContainerExplorerQuery(EventSubscriptionsContainer.Name, "Activity Streams Count By TenantId",
                "c.TenantId, count(1) as EventSubscriptionCount", true)
            {
                EntityTypeValue = EventSubscription.Entity_Type,
                GroupBy = "c.TenantId"
            },
            new ContainerExplorerQuery(ActivitySubscriptionsContainer.Name, "Your Activity Streams Optional Subscriptions", "c.EventSubscription.Id, count(1) as ActivitySubscriptionCount", false)
            {
                EntityTypeValue = ActivitySubscription.Entity_Type,
                GroupBy = "c.EventSubscription.Id"
            },
            new ContainerExplorerQuery(ActivitySubscriptionsContainer.Name, "Activity Streams Optional Subscriptions Count By TenantId",
                "c.TenantId, count(1) as ActivitySubscriptionCount", true)
            {
                EntityTypeValue = ActivitySubscription.Entity_Type,
                GroupBy = "c.TenantId"
            },
            new ContainerExplorerQuery(StreamActivitiesContainer.Name, "Your Activity Streams Card Count By Stream", "c.EventSubscriptionId, count(1) as ActivityCardCount", false)
            {
                Filter = "c.ActionDate > '2024-08-14T23:59:59'",
                GroupBy = "c.EventSubscriptionId",
                EntityTypeValue = UserStreamActivity.Entity_Type
            },
            new ContainerExplorerQuery(StreamActivitiesContainer.Name, "Activity Streams Card Count By TenantId",
                "c.TenantId, count(1) as ActivityCardCount", true)
            {
                Filter = "c.ActionDate > '2024-08-14T23:59:59'",
                GroupBy = "c.TenantId",
                EntityTypeValue = UserStreamActivity.Entity_Type
            },
            new ContainerExplorerQuery(StreamActivitiesContainer.Name, "Your Activity Streams Saved Card Count By Stream",
                "c.EventSubscriptionId, count(1) as SavedActivityCardCount", false)
            {
                GroupBy = "c.EventSubscriptionId",
                EntityTypeValue = SavedUserStreamActivity.Entity_Type
            },
            new ContainerExplorerQuery(StreamActivitiesContainer.Name, "Activity Streams Saved Card Count By TenantId",
                "c.TenantId, count(1) as SavedActivityCardCount", true)
            {
                GroupBy = "c.TenantId",
                EntityTypeValue = SavedUserStreamActivity.Entity_Type
            },
            // Comments
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Comments Count",
                "count(1) as CommentCount", false)
            {
                EntityTypeValue = Comment.Entity_Type,
                Filter = "c.LastModifiedDate > '2024-08-14T23:59:59'"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Comments Count By TenantId",
                "c.TenantId, count(1) as CommentCount", true)
            {
                EntityTypeValue = Comment.Entity_Type,
                Filter = "c.LastModifiedDate > '2024-08-14T23:59:59'",
                GroupBy = "c.TenantId"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Corporate Messages Count",
                "count(1) as CorporateMessagesCount", false)
            {
                EntityTypeValue = "CM-",
                Filter = "c.CreatedDate > '2024-08-14T23:59:59'"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Corporate Messages Count By TenantId",
                "c.TenantId, count(1) as CorporateMessagesCount", true)
            {
                EntityTypeValue = "CM-",
                Filter = "c.CreatedDate > '2024-08-14T23:59:59'",
                GroupBy = "c.TenantId"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Corporate Message Deliveries By Type",
                "t.DeliveryType, sum(t.DeliveryCount) as TotalDelivered, sum(t.FailedDeliveryCount) as TotalFailedDelivered",
                false)
            {
                EntityTypeValue = "BCM-",
                Join = "Delivery",
                Filter = "c.ItemType = 1 AND c.DeliveryDate > '2024-08-14T23:59:59'",
                GroupBy = "t"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Corporate Message Deliveries By TenantId, Type",
                "c.TenantId, t.DeliveryType, sum(t.DeliveryCount) as TotalDelivered, sum(t.FailedDeliveryCount) as TotalFailedDelivered",
                true)
            {
                EntityTypeValue = "BCM-",
                Join = "Delivery",
                Filter = "c.ItemType = 1 AND c.DeliveryDate > '2024-08-14T23:59:59'",
                GroupBy = "c.TenantId, t"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Corporate Message Notifications",
                "c.id, c.Sender.Name as Sender, c.Recipient.Name as Recipient, c.Type, c.Item.Title as MessageName, c.IsRead, c.CreatedDate, c.ExpirationDate", false)
            {
                EntityTypeValue = Notification.Entity_Type,
                Filter = "c.Item.Id = 'enter corporate message ID' AND c.Item.ItemType = 'BroadcastCenterMessage'"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Corporate Message Notifications",
                "c.id, c.Sender.Name as Sender, c.Recipient.Name as Recipient, c.Type, c.Item.Title as MessageName, c.IsRead, c.CreatedDate, c.ExpirationDate", true)
            {
                EntityTypeValue = Notification.Entity_Type,
                Filter = "c.Item.Id = 'enter corporate message ID' AND c.Item.ItemType = 'BroadcastCenterMessage'"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Email Newsletters Count",
                "count(1) as EmailNewslettersCount", false)
            {
                EntityTypeValue = "EN-",
                Filter = "c.CreatedDate > '2024-08-14T23:59:59'"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Email Newsletters Count By TenantId",
                "c.TenantId, count(1) as EmailNewslettersCount", true)
            {
                EntityTypeValue = "EN-",
                Filter = "c.CreatedDate > '2024-08-14T23:59:59'",
                GroupBy = "c.TenantId"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Email Newsletter Deliveries",
                "sum(t.DeliveryCount) as TotalDelivered, sum(t.FailedDeliveryCount) as TotalFailedDelivered",
                false)
            {
                EntityTypeValue = "BCM-",
                Join = "Delivery",
                Filter = "c.ItemType = 2 AND t.DeliveryType = 'Email' AND c.DeliveryDate > '2024-08-14T23:59:59'",
                GroupBy = "t"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Email Newsletter Deliveries By TenantId",
                "c.TenantId, sum(t.DeliveryCount) as TotalDelivered, sum(t.FailedDeliveryCount) as TotalFailedDelivered",
                true)
            {
                EntityTypeValue = "BCM-",
                Join = "Delivery",
                Filter = "c.ItemType = 2 AND t.DeliveryType = 'Email' AND c.DeliveryDate > '2024-08-14T23:59:59'",
                GroupBy = "c.TenantId, t"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Notifications Count By Type",
                "c.Type, count(1) as NotificationCount", false)
            {
                GroupBy = "c.Type",
                EntityTypeValue = Notification.Entity_Type
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Notifications Count By TenantId, Type",
                "c.TenantId, c.Type, count(1) as NotificationCount", true)
            {
                GroupBy = "c.TenantId, c.Type",
                EntityTypeValue = Notification.Entity_Type
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Reactions Count",
                "count(1) as ReactionCount", false)
            {
                EntityTypeValue = Reaction.Entity_Type
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Your Reactions Count By ReactionType",
                "c.ReactionTypeId, count(1) as ReactionCount", false)
            {
                EntityTypeValue = Reaction.Entity_Type,
                GroupBy = "c.ReactionTypeId"
            },
            new ContainerExplorerQuery(CommentsContainer.Name, "Reactions Count By TenantId",
                "c.TenantId, count(1) as ReactionCount", true)
            {
                GroupBy = "c.TenantId",
                EntityTypeValue = Reaction.Entity_Type
            },
            // Users
            new ContainerExplorerQuery(UsersContainer.Name, "Your Users Count",
                "count(1) as UserCount", false)
            {
                EntityTypeValue = ENTITY_TYPE_USER
            },
            new ContainerExplorerQuery(UsersContainer.Name, "Users Count By PartitionKey",
                "c.PartitionKey, count(1) as UserCount", true)
            {
                GroupBy = "c.PartitionKey",
                EntityTypeValue = ENTITY_TYPE_USER
            },
            new ContainerExplorerQuery(UsersContainer.Name, "Your Groups Count",
                "count(1) as GroupCount", false)
            {
                EntityTypeValue = ENTITY_TYPE_GROUP
            },
            new ContainerExplorerQuery(UsersContainer.Name, "Groups Count By PartitionKey",
                "c.PartitionKey, count(1) as GroupCount", true)
            {
                GroupBy = "c.PartitionKey",
                EntityTypeValue = ENTITY_TYPE_GROUP
            },
            new ContainerExplorerQuery(UsersContainer.Name, "Your User Groups Count",
                "count(1) as UserGroupCount", false)
            {
                EntityTypeValue = ENTITY_TYPE_USER_GROUP
            },
            new ContainerExplorerQuery(UsersContainer.Name, "User Groups Count By PartitionKey",
                "c.PartitionKey, count(1) as UserGroupCount", true)
            {
                GroupBy = "c.PartitionKey",
                EntityTypeValue = ENTITY_TYPE_USER_GROUP
            },
            new ContainerExplorerQuery(UsersContainer.Name, "Your User Personas Count",
                "count(1) as UserPersonaCount", false)
            {
                EntityTypeValue = ENTITY_TYPE_USER_PERSONA
            },
            new ContainerExplorerQuery(UsersContainer.Name, "User Personas Count By PartitionKey",
                "c.PartitionKey, count(1) as UserPersonaCount", true)
            {
                GroupBy = "c.PartitionKey",
                EntityTypeValue = ENTITY_TYPE_USER_PERSONA
            },
            // Process
            new ContainerExplorerQuery(TeamProcessContainer.Name, "Your Zenlatro Flows Count By Type",
                ProcessTypeColExpanded.Replace("@pt",("Metadata.ProcessType"))+", count(1) as FlowCount",
                false)
            {
                // GroupBy uses the raw c.Metadata.ProcessType, while the column maps the same path
                // through ProcessTypeColExpanded, so each group gets exactly one label. Replacing
                // "@pt" with "Metadata.ProcessType" yields "c.Metadata.ProcessType = 1 ? 'Poll' :
                // ...". The path passed to Replace has to match the GroupBy path.
                GroupBy = "c.Metadata.ProcessType",
                EntityTypeValue = ENTITY_TYPE_PROCESS
            },
            new ContainerExplorerQuery(TeamProcessContainer.Name, "Zenlatro Flows Count By TenantId, Type",
                "c.TenantId, "+ProcessTypeColExpanded.Replace("@pt",("Metadata.ProcessType"))+", count(1) as FlowCount",
                true)
            {
                // Groups by tenant and the raw type code. The column list starts with "c.TenantId,
                // " so the tenant appears beside the mapped label in each row.
                EntityTypeValue = ENTITY_TYPE_PROCESS,
                GroupBy = "c.TenantId,c.Metadata.ProcessType"
            },
            new ContainerExplorerQuery(TeamProcessContainer.Name, "Your Zenlatro Flow Closed Instances Count By Type",
                ProcessTypeColExpanded.Replace("@pt",("ProcessType"))+", count(1) as FlowInstanceCount",
                false)
            {
                // Metrics documents store the process type at the top level, so the placeholder
                // becomes "ProcessType" rather than "Metadata.ProcessType". Filter counts only
                // instances whose ClosedDate is later than the shared cutoff.
                EntityTypeValue = ENTITY_TYPE_PROCESS_INSTANCE_METRICS,
                Filter = "c.ClosedDate > '2024-08-14T23:59:59'",
                GroupBy = "c.ProcessType"
            },
            new ContainerExplorerQuery(TeamProcessContainer.Name, "Zenlatro Flow Closed Instances Count By TenantId, Type",
                "c.TenantId, "+ProcessTypeColExpanded.Replace("@pt",("ProcessType"))+", count(1) as FlowInstanceCount",
                true)
            {
                // Same metrics count, split by tenant. GroupBy names c.TenantId and the raw
                // c.ProcessType, which the column maps to a label.
                EntityTypeValue = ENTITY_TYPE_PROCESS_INSTANCE_METRICS,
                Filter = "c.ClosedDate > '2024-08-14T23:59:59'",
                GroupBy = "c.TenantId,c.ProcessType"
            }
        };

        const string ProcessTypeColExpanded = "c.@pt = 1 ? 'Poll' : " +
                                             "c.@pt = 2 ? 'Survey' : " +
                                             "c.@pt = 3 ? 'Form' : " +
                                             "c.@pt = 4 ? 'FormApproval' : "+
                                             "c.@pt = 5 ? 'ContentApproval'"+
                                             ": " +
                                             "c.@pt = 6 ? 'Sequential' : " +
                                             "c.@pt = 7 ? 'Unordered' : " +
                                             "c.@pt = 8 ? 'Custom' : " +
                                             "c.@pt = 9 ? 'CorporateMessage' : " +
                                             "c.@pt = 10 ? 'Wizard' : " +
                                             "c.@pt = 11 ? 'Awards' : " +
                                             "c.@pt = 12 ? 'EmailNewsletter' : " +
                                             "'Other' as ProcessType";

        /// <summary>
        /// Matches Name exactly, case included, against the eight containers in Containers.
        /// List.Find returns null when no name matches. A match is the shared static instance, so
        /// BuildPartitionKey's reference checks work on it.
        /// </summary>
        public static ContainerExplorer GetContainer(string name)
        {
            return Containers.Find(c => c.Name == name);
        }

        /// <summary>
        /// The users, other and settings containers are always included. includeActivityStream adds
        /// three containers, and the other two flags add one each. A new list is built on every
        /// call, but its elements are the shared static instances, so changing one changes it for
        /// every caller.
        /// </summary>
        public static List<ContainerExplorer> GetContainers(bool includeActivityStream, bool includeComments, bool includeTeamProcess)
        {
            var containers = new List<ContainerExplorer>
            {
                UsersContainer,
                OtherContainer,
                SettingsContainer
            };
            if (includeActivityStream)
            {
                containers.Add(ActivitySubscriptionsContainer);
                containers.Add(EventSubscriptionsContainer);
                containers.Add(StreamActivitiesContainer);
            }
            if (includeComments)
            {
                containers.Add(CommentsContainer);
            }
            if (includeTeamProcess)
            {
                containers.Add(TeamProcessContainer);
            }
            // Sorting by name makes the order independent of which flags were set. With all three
            // flags set, the order is activitysubscriptions, comments, eventsubscriptions, other,
            // settings, streamactivities, teamprocess, users.
            containers.Sort((c1, c2) => c1.Name.CompareTo(c2.Name));
            return containers;
        }

        /// <summary>
        /// The order of checks matters. The users container is handled first because it needs
        /// tenantId and not siteId. Every other container must pass the siteId check, then reaches
        /// its own branch. Several types return null instead of throwing when otherValue, which
        /// defaults to "", is empty. Missing required values and unmatched types throw ApiException
        /// carrying a bad-request validation response that names the field.
        /// </summary>
        public string BuildPartitionKey(string tenantId, string siteId, string hostName, string entityType, string otherValue = "")
        {
            // Built on every call before any validation, although only the accolade, AI and KB-
            // branches read it.
            AzureCustomerIdentifier azCustId = new AzureCustomerIdentifier(tenantId, siteId, hostName);
            // A reference comparison with the static instance; a copy that has the same Name does
            // not match.
            if (this == UsersContainer)
            {
                // Only tenantId is validated here. siteId may be empty, even though the UT- and SB
                // keys are built from it.
                if (string.IsNullOrEmpty(tenantId))
                {
                    throw new ApiException(ValidationResponse.BadRequest("TenantId", "missing required value"));
                }
                // Teams settings are keyed through CosmosUserTeamsSettings from siteId, not
                // tenantId, unlike the rest of this container.
                if (entityType == "UT-")
                {
                    return CosmosUserTeamsSettings.BuildPartitionKey(siteId);
                } 
                // Subscription bookmarks share the bookmark prefix but are keyed by site. "SB"
                // with site "s1" gives "B-s1", while a plain "B-" with tenant "t1" gives "B-t1".
                if (entityType == SubscriptionBookmarkEntityType)
                {
                    return ENTITY_TYPE_BOOKMARK + siteId;
                }
                // Any other type, listed or not, gets its prefix plus the tenant, so this
                // container never reaches the unsupported-type exception.
                return entityType + tenantId;
            }
            // Every container except users needs a siteId, including settings types whose keys are
            // built from hostName or tenantId.
            if (string.IsNullOrEmpty(siteId))
            {
                throw new ApiException(ValidationResponse.BadRequest("SiteId", "missing required value"));
            }
            // The two subscription containers each hold one type, so entityType is not examined;
            // any value, even an empty one, gets the site-based key.
            if (this == ActivitySubscriptionsContainer)
            {
                return ActivitySubscription.BuildPartitionKey(siteId);
            }
            if (this == EventSubscriptionsContainer)
            {
                return EventSubscription.BuildPartitionKey(siteId);
            }
            // Only this container rejects an empty entityType up front. Elsewhere an empty type
            // either lands in a catch-all branch (stream activities, team process) or reaches the
            // final exception.
            if (this == CommentsContainer)
            {
                if (string.IsNullOrEmpty(entityType))
                {
                    throw new ApiException(ValidationResponse.BadRequest("EntityType", "missing required value"));
                }
                if (entityType == Comment.Entity_Type)
                {
                    return Comment.BuildPartitionKey(siteId);
                }
                if (entityType == CommentConcern.Entity_Type)
                {
                    return CommentConcern.BuildPartitionKey(siteId);
                }
                if (entityType == CommentConcernType.Entity_Type)
                {
                    return CommentConcernType.BuildPartitionKey(siteId);
                }
                if (entityType == NotificationPreferences.Entity_Type)
                {
                    return NotificationPreferences.BuildPartitionKey(siteId);
                }
                if (entityType == ItemNotificationGuideline.Entity_Type)
                {
                    return ItemNotificationGuideline.BuildPartitionKey(siteId);
                }
                if (entityType == UserNotificationPreferences.Entity_Type)
                {
                    return UserNotificationPreferences.BuildPartitionKey(siteId);
                }
                if (entityType == ReactionType.Entity_Type)
                {
                    return ReactionType.BuildPartitionKey(siteId);
                }
                if (entityType == Reaction.Entity_Type)
                {
                    return Reaction.BuildPartitionKey(siteId);
                }
                // Notification keys need the recipient id, which EntityTypes marks as
                // Recipient.Id, in otherValue. Without it the method returns null rather than
                // throwing. Note the argument order here: otherValue comes before siteId.
                if (entityType == Notification.Entity_Type)
                {
                    return string.IsNullOrEmpty(otherValue)
                        ? null
                        : Notification.BuildPartitionKey(otherValue, siteId);
                }
                // Read receipts follow the notification pattern, with the item id in otherValue
                // and null when it is missing.
                if (entityType == "IRR-")
                {
                    return string.IsNullOrEmpty(otherValue)
                        ? null
                        : ItemReadReceipt.BuildPartitionKey(otherValue, siteId);
                }
                if (entityType == "BCM-")
                {
                    return CosmosBroadcastCenterMetrics.BuildPartitionKey(siteId);
                }
                if (entityType == "UF-")
                {
                    return CosmosNamedUserFilter.BuildPartitionKey(siteId);
                }
                if (entityType == "CM-")
                {
                    return CosmosCorporateMessage.BuildPartitionKey(siteId);
                }
                if (entityType == "CMET-")
                {
                    return CosmosMessageEmailTemplate.BuildPartitionKey(siteId);
                }
                if (entityType == "MET-")
                {
                    return CosmosCorporateMessageEmailTemplate.BuildPartitionKey(siteId);
                }
                if (entityType == "CMP-")
                {
                    return CosmosCorporateMessagePreferences.BuildPartitionKey(siteId);
                }
                if (entityType == "EN-")
                {
                    return CosmosEmailNewsletter.BuildPartitionKey(siteId);
                }
                if (entityType == "ENET-")
                {
                    return CosmosNewsletterEmailTemplate.BuildPartitionKey(siteId);
                }
                if (entityType == "MTT-")
                {
                    return CosmosCorporateMessageTeamsTemplate.BuildPartitionKey(siteId);
                }
                // Accolade types are keyed through the AzureCustomerIdentifier rather than the raw
                // siteId. AAN- also passes otherValue, the award id per c.AwardId, without
                // checking it, so an empty value is passed on as "".
                if (entityType == "AA-")
                {
                    return CosmosAccolade.BuildPartitionKey(azCustId);
                }
                if (entityType == "AP-")
                {
                    return CosmosAccoladePreferences.BuildPartitionKey(azCustId);
                }
                if (entityType == "AAR-")
                {
                    return CosmosAccoladeRecipient.BuildPartitionKey(azCustId);
                }
                if (entityType == "AAN-")
                {
                    return CosmosAwardNominee.BuildPartitionKey(azCustId, otherValue);
                }
                if (entityType == "ARC-")
                {
                    return CosmosRecognitionCategory.BuildPartitionKey(azCustId);
                }
				// AI
				if (entityType == "KB-")
				{
					// KB- is not listed in CommentsContainer.EntityTypes but is accepted here.
					// SettingsContainer lists it and builds the same customer-identifier key.
					return CosmosKnowledgeBucket.BuildPartitionKey(azCustId);                    
				}
				if (entityType == "AIPC-")
				{
					return CosmosAiPromptCategory.BuildPartitionKey(azCustId);                    
				}
				if (entityType == "AIP-")
				{
					return CosmosAiPrompt.BuildPartitionKey(azCustId);                    
				}
				if (entityType == "AIA-")
				{
					return CosmosAiAssetMetadata.BuildPartitionKey(azCustId);                    
				}
			}
			// A comments type that matches none of the branches above leaves the comments block.
			// The container checks that follow compare by reference and fail, so it ends at the
			// unsupported-type exception.
			if (this == StreamActivitiesContainer)
            {
                // Saved activities need otherValue, the user per c.UserId, and return null without
                // it. Note the argument order: siteId comes before otherValue.
                if (entityType == SavedUserStreamActivity.Entity_Type)
                {
                    return string.IsNullOrEmpty(otherValue)
                        ? null
                        : SavedUserStreamActivity.BuildPartitionKey(siteId, otherValue);
                }
                // Every other type here is keyed by whatever entityType is passed, and the result
                // depends on ActivityUtils.UsePremiumOption(). When it is true, StreamActivity
                // builds the key from (otherValue, siteId), and the method returns null if
                // otherValue is empty. When it is false, UserStreamActivity builds the key from
                // (siteId, otherValue), even with an empty otherValue.
                return ActivityUtils.UsePremiumOption()
                            ? string.IsNullOrEmpty(otherValue)
                                ? null
                                : StreamActivity.BuildPartitionKey(otherValue, siteId)
                            : UserStreamActivity.BuildPartitionKey(siteId, otherValue);
            }
            if (this == OtherContainer)
            {
                // ESAH takes the event subscription id in otherValue, per c.EventSubscription.Id.
                // ActionHistory.BuildPartitionKey combines it with EventSubscription's prefix and
                // the siteId. The result is null when the id is missing.
                if (entityType == "ESAH")
                {
                    return string.IsNullOrEmpty(otherValue)
                        ? null
                        : ActionHistory.BuildPartitionKey(EventSubscription.Entity_Type, otherValue, siteId);
                }
                if (entityType == HideActivity.Entity_Type)
                {
                    return string.IsNullOrEmpty(otherValue) ? null : HideActivity.BuildPartitionKey(siteId, otherValue);
                }
                if (entityType == ActivityStreamPreferences.Entity_Type)
                {
                    return ActivityStreamPreferences.BuildPartitionKey(siteId);
                }
                if (entityType == UserActivityStreamPreferences.Entity_Type)
                {
                    return UserActivityStreamPreferences.BuildPartitionKey(siteId);
                }
                if (entityType == ActivityType.Entity_Type)
                {
                    return ActivityType.BuildPartitionKey(siteId);
                }
                if (entityType == CosmosFailure.Entity_Type)
                {
                    return CosmosFailure.BuildPartitionKey(siteId);
                }
                if (entityType == DeleteRequest.Entity_Type)
                {
                    // This key is built without any tenant, site or other argument from this
                    // method.
                    return DeleteRequest.BuildPartitionKey();
                }
                if(entityType == AITableQuery.Entity_Type)
                {
                    return AITableQuery.BuildPartitionKey(siteId);
                }
                if (entityType == "TS")
                {
                    return CosmosTaskState.BuildPartitionKey(siteId);
                }
                if (entityType == ContainerExplorerQuery.Entity_Type)
                {
                    return ContainerExplorerQuery.BuildPartitionKey(siteId);
                }
                // SRC- and FormSettings keys are built from tenantId, which this branch does not
                // validate; siteId was still required above.
                if (entityType == "SRC-")
                {
                    return CosmosScheduledRequestCall.BuildPartitionKey(tenantId);
                }
                if (entityType == FormSettings.Entity_Type)
                {
                    return FormSettings.BuildPartitionKey(tenantId);
                }
                // The key is the prefix plus the site, e.g. "ASU-" and "s1" give "ASU-s1".
                if (entityType == EntityTypeSasUriAudit)
                {
                    return entityType + siteId;
                }
            }
            // The switch has a default branch, so this container never reaches the
            // unsupported-type exception; unlisted types are keyed like instance types.
            if (this == TeamProcessContainer)
            {
                switch (entityType)
                {
                    case ENTITY_TYPE_PROCESS:
                    case ENTITY_TYPE_PROCESS_CONFIG:
                    case ENTITY_TYPE_MULTILINGUAL_VALID_VALUES:
                    case ENTITY_TYPE_PROCESS_ROLES:
                    case ENTITY_TYPE_PROCESS_SCHEDULED_REQUESTS:
                    case ENTITY_TYPE_CONTENT_WORKFLOW_ITEM:
                    case "PE-":
                    case "PEP-":
                        // Definition-level types use the prefix plus the site, e.g. "P-" and "s1"
                        // give "P-s1".
                        return entityType + siteId;
                    case ENTITY_TYPE_CONTENT_WORKFLOW_REVIEW:
                        // Review keys use otherValue alone, matching the c.SiteIdWebId third
                        // value: "CWR-" with "w1" gives "CWR-w1". The result is null when
                        // otherValue is empty.
                        return string.IsNullOrEmpty(otherValue)
                            ? null
                            : entityType + otherValue;
                    default:
                        // Covers PI-, PIX-, PIM-, LI- and any unlisted prefix. The key joins the
                        // prefix, siteId and otherValue: "PI-", "s1" and "p9" give "PI-s1p9". The
                        // result is null when otherValue is empty.
                        return string.IsNullOrEmpty(otherValue)
                            ? null
                            : entityType + siteId + otherValue;
                }
            }
            if (this == SettingsContainer)
            {
                // These branches concatenate hostName, otherValue or tenantId without checking
                // them, so an empty value leaves only the prefix: AMP- with no otherValue yields
                // "AMP-". A settings type not in this chain falls through to the exception.
                if (entityType == ENTITY_TYPE_HEADLESS_SITE_SETTINGS) return entityType + hostName;
                else if (entityType == ENTITY_TYPE_AUTHORING_MODULE_PERMISSIONS) return entityType + otherValue;
                else if (entityType == ENTITY_TYPE_FIELD_TYPE_VIEWS) return entityType + hostName;
                else if (entityType == ENTITY_TYPE_NOTIFICATION_SETTINGS) return entityType + tenantId;
                else if (entityType == "CI-") 
                            return CosmosAzureCustomerIdentifier.BuildPartitionKey(tenantId);
                else if (entityType == ENTITY_TYPE_SEARCH_CONFIGURATIONS) return entityType + siteId;
                else if (entityType == "KB-") return CosmosKnowledgeBucket.BuildPartitionKey(azCustId);
            }
            // Reached by any unmatched combination. For example, CommentsContainer with "XYZ-"
            // throws with the message "comments.XYZ- is unsupported". The users, team process,
            // stream activity and subscription containers return before this point.
            throw new ApiException(ValidationResponse.BadRequest("EntityType",
                Name + "." + entityType + " is unsupported"));
        }

        /// <summary>
        /// Returns Name, so a container converts to its container name wherever it is turned into a
        /// string.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
