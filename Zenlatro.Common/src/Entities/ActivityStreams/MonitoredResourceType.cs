/*
 * A closed set of monitored resource kinds (SharePoint, Outlook calendar, user content, push),
 * each a static instance made through a private constructor. Each describes the connection
 * properties a resource needs, which of them can be updated, which form its id and display name,
 * its allowed actions and its default activity property mappings. During its own Validate,
 * MonitoredResource finds a type with FindById, then calls ValidateConnectionProperties,
 * ValidateActions, BuildInstanceId and BuildInstanceName in that order. UserContent is in Types
 * but not in SubscribableTypes. The IdName lists hold the same types in a different order.
 */
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class MonitoredResourceType : IdName
    {
        /// <summary>
        /// Starts empty; each static instance replaces it with its own set.
        /// </summary>
        public ISet<string> SupportedActions { get; private set; } = new HashSet<string>();

        /// <summary>
        /// Keys into MonitoredResource.Properties that RecurrenceTimeSpan reads. The frequency must
        /// be one of the two values listed in RecurrenceFrequencyValidValues.
        /// </summary>
        public static readonly string RecurrenceFrequencyName = "RecurrenceFrequency";
        public static readonly string RecurrenceIntervalName = "RecurrenceInterval";
        public static readonly string RecurrenceFrequencyMinute = "Minute";
        public static readonly string RecurrenceFrequencyHour = "Hour";
        public static readonly List<string> RecurrenceFrequencyValidValues = new List<string>() { RecurrenceFrequencyMinute, RecurrenceFrequencyHour };

        /// <summary>
        /// Property keys used only by the Push type.
        /// </summary>
        public static readonly string PushAuthorizationCodeName = "AuthorizationCode";
        public static readonly string PushPocName = "Poc";

        /// <summary>
        /// Property key that UserContent and Push use as both their id and their name source.
        /// </summary>
        public static readonly string ResourceName = "ResourceName";

        /// <summary>
        /// The constant names describe SharePoint concepts, but the strings stored as keys differ.
        /// For example, the list id is kept under "Table" and the site address under "Dataset".
        /// </summary>
        public const string SharePointSiteUrlName = "Dataset";
        public const string SharePointSiteIdName = "DatasetId";
        public const string SharePointListIdName = "Table";
        public const string SharePointListNameName = "TableName";
        public const string SharePointListTypeName = "TableType";
        public const string SharePointFilterName = "Filter";
        public const string SharePointRollUpName = "RollUp";
        /// <summary>
        /// Placeholder values in SharePoint's activity mapping for Object.Url and Object.ParentId,
        /// in place of a source field path.
        /// </summary>
        public const string SharePointLinkValue = "{Link}";
        public const string SharePointParentIdValue = "{ParentId}";

        public const string OutlookIncomingDays = "IncomingDays";
        public const string OutlookPastDays = "PastDays";
        /// <summary>
        /// Id that ValidateConnectionProperties compares against to apply the SharePoint roll-up
        /// rule.
        /// </summary>
        public const string UserContentId = "UC";
        public const string UserContentName = "UserContent";
        public const string SharePointId = "SP";

        /// <summary>
        /// The id is built from site address, list id and filter, so the same list with two filters
        /// gives two resources, such as "SP/&lt;site&gt;/&lt;list&gt;/&lt;filter&gt;". The name
        /// uses site address and list name. Only recurrence, roll-up and filter can be updated, so
        /// site and list are fixed once created. ActivityPropertyDefaultValues maps activity fields
        /// to item field paths, such as Object.Name to "Title".
        /// </summary>
        public static readonly MonitoredResourceType SharePoint = new MonitoredResourceType()
        {
            // Note: These values are used by the subscription engine. If they are changed the services must be redeployed in sync.
            Id = SharePointId,
            Name = "SharePoint",
            CanBeRequired = true,
            CanPushByUser = false,
            DefaultActivityType = ActivityType.NoteType,
            SupportedActions = new HashSet<string>() { "SP-Approve", "SP-Reject" },
            SupportedChangeEventTypes = new HashSet<ChangeEventType>() { ChangeEventType.Published },
            ConnectionProperties = new Dictionary<string, CustomProperty>() {
                { RecurrenceFrequencyName, new CustomProperty() { Name = RecurrenceFrequencyName, IsRequired = true, Description = "Type of interval (e.g. Minute)", DefaultValue = RecurrenceFrequencyMinute, ValidValues = RecurrenceFrequencyValidValues } },
                { RecurrenceIntervalName, new CustomProperty() { Name = RecurrenceIntervalName, IsRequired = true, Description = "How often should we check SharePoint for changes?", DefaultValue = "15" } },
                { SharePointRollUpName, new CustomProperty() { Name = SharePointRollUpName, IsRequired = true, Description = "Should all item changes be rolled up into a single Stream Activity?", DefaultValue = "false" } },
                { SharePointSiteIdName, new CustomProperty() { Name = SharePointSiteIdName, IsRequired = true, Description = "SharePoint Site ID; only used in internal Zenlatro calls" } },
                { SharePointSiteUrlName, new CustomProperty() { Name = SharePointSiteUrlName, IsRequired = true, Description = "SharePoint Site address" } },
                { SharePointListIdName, new CustomProperty() { Name = SharePointListIdName, IsRequired = true, Description = "SharePoint List ID" } },
                { SharePointListNameName, new CustomProperty() { Name = SharePointListNameName, IsRequired = true, Description = "SharePoint List Name" } },
                { SharePointListTypeName, new CustomProperty() { Name = SharePointListTypeName, IsRequired = true, Description = "SharePoint List Type (e.g. GenericList, DocumentLibrary); different processing based on list type" } },
                { SharePointFilterName, new CustomProperty() { Name = SharePointFilterName, IsRequired = false, Description = "Optionally limit which items are included in the stream by providing an OData filter expression; e.g. Internal_Column_Name eq 'value'" } },
            },
            IdPropertyNames = new List<string>() { SharePointSiteUrlName, SharePointListIdName, SharePointFilterName },
            NamePropertyNames = new List<string>() { SharePointSiteUrlName, SharePointListNameName },
            UpdatableProperties = new HashSet<string>() { RecurrenceFrequencyName, RecurrenceIntervalName, SharePointRollUpName, SharePointFilterName },
            ActivityPropertyDefaultValues = new Dictionary<string, string>()
            {
                { "Actor.Id", "Editor/EMail" },
                { "Actor.Name", "Editor/Title" },
                { "Object.MediaType", "\"text/html\"" },
                { "Object.Id", "ID" },
                { "Object.Name", "Title" },
                { "Object.Url", SharePointLinkValue },
                { "Object.LanguageId", "AkLanguageId" },
                { "Object.ParentId", SharePointParentIdValue },
                { "Object.ContentType", "ContentTypeId" }
            }
        };

        /// <summary>
        /// IdPropertyNames and NamePropertyNames are empty, so every Outlook calendar instance gets
        /// Id "OC" and Name "Outlook Calendar". The search window defaults to 7 days ahead and 0
        /// days back. It cannot be required but can be pushed by a user.
        /// </summary>
        public static readonly MonitoredResourceType OutlookCalendar = new MonitoredResourceType()
        {
            // Note: These values are used by the subscription engine. If they are changed the services must be redeployed in sync.
            Id = "OC",
            Name = "Outlook Calendar",
            CanBeRequired = false,
            CanPushByUser = true,
            DefaultActivityType = ActivityType.EventType,
            SupportedActions = new HashSet<string>() { "OC-Approve", "OC-Decline" },
            SupportedChangeEventTypes = new HashSet<ChangeEventType>() { ChangeEventType.MessageArrived },
            ConnectionProperties = new Dictionary<string, CustomProperty>() {
                { RecurrenceIntervalName, new CustomProperty() { Name = RecurrenceIntervalName, IsRequired = true, Description = "How often should we check Outlook for changes?", DefaultValue = "15" } },
                { RecurrenceFrequencyName, new CustomProperty() { Name = RecurrenceFrequencyName, IsRequired = true, Description = "Minutes or Hours?", DefaultValue = RecurrenceFrequencyMinute, ValidValues = RecurrenceFrequencyValidValues } },
                { OutlookIncomingDays, new CustomProperty() { Name = OutlookIncomingDays, IsRequired = true, Description = "How many days in the future should we search for events?", DefaultValue = "7" } },
                { OutlookPastDays, new CustomProperty() { Name = OutlookPastDays, IsRequired = true, Description = "How many days in the past should we search for events?", DefaultValue = "0" } },
            },
            IdPropertyNames = new List<string>() { },
            NamePropertyNames = new List<string>() { },
            UpdatableProperties = new HashSet<string>() { RecurrenceFrequencyName, RecurrenceIntervalName, OutlookIncomingDays, OutlookPastDays },
            ActivityPropertyDefaultValues = new Dictionary<string, string>()
            {
                { "Actor.Id", "organizer.emailAddress.address" },
                { "Actor.Name", "organizer.emailAddress.name" },
                { "Object.Id", "id" },
                { "Object.Name", "subject" },
                { "Object.Url", "webLink" },
                { "Object.Content", "body.content" },
                { "Object.StartTime", "start" },
                { "Object.EndTime", "end" },
                { "Object.AllDayEvent", "isAllDay" }
            }
        };

        /// <summary>
        /// Only ResourceName is declared and nothing is updatable. It supports no actions, so
        /// ValidateActions accepts only an empty or null set.
        /// </summary>
        public static readonly MonitoredResourceType UserContent = new MonitoredResourceType()
        {
            // Note: These values are used by the subscription engine. If they are changed the services must be redeployed in sync.
            Id = UserContentId,
            Name = UserContentName,
            CanBeRequired = true,
            CanPushByUser = false,
            DefaultActivityType = ActivityType.NoteType,
            SupportedActions = new HashSet<string>() { },
            SupportedChangeEventTypes = new HashSet<ChangeEventType>() { ChangeEventType.Published },
            ConnectionProperties = new Dictionary<string, CustomProperty>() {
                { ResourceName, new CustomProperty() { Name = ResourceName, IsRequired = true, Description = "The unique name of the monitored resource; this can not be updated." } },
            },
            IdPropertyNames = new List<string>() { ResourceName },
            NamePropertyNames = new List<string>() { ResourceName },
            UpdatableProperties = new HashSet<string>() { },
            ActivityPropertyDefaultValues = new Dictionary<string, string>()
            {
                { "Object.Id", "id" },
            }
        };

        /// <summary>
        /// The authorization code and point of contact can be changed later, but ResourceName,
        /// which forms the id, cannot. The point of contact defaults to a fill-in text.
        /// </summary>
        public static readonly MonitoredResourceType Push = new MonitoredResourceType()
        {
            // Note: These values are used by the subscription engine. If they are changed the services must be redeployed in sync.
            Id = "PUSH",
            Name = "Push",
            CanBeRequired = true,
            CanPushByUser = true,
            DefaultActivityType = ActivityType.NoteType,
            SupportedActions = new HashSet<string>() { },
            SupportedChangeEventTypes = new HashSet<ChangeEventType>() { ChangeEventType.Published },
            ConnectionProperties = new Dictionary<string, CustomProperty>() {
                { ResourceName, new CustomProperty() { Name = ResourceName, IsRequired = true, Description = "The unique name of the monitored resource; this can not be updated." } },
                { PushAuthorizationCodeName, new CustomProperty() { Name = PushAuthorizationCodeName, IsRequired = true, Description = "The Authorization Code. Used to authorize the external agent in calls to the Zenlatro REST API" } },
                { PushPocName, new CustomProperty() { Name = PushPocName, IsRequired = true, DefaultValue = "Name: <enter name>; Email: <enter email>; Phone: <phone>", Description = "The Point of contact; include name, email address and phone number" } },
            },
            IdPropertyNames = new List<string>() { ResourceName },
            NamePropertyNames = new List<string>() { ResourceName },
            UpdatableProperties = new HashSet<string>() { PushAuthorizationCodeName, PushPocName },
            ActivityPropertyDefaultValues = new Dictionary<string, string>() { { "Object.Id", "id" } }
        };

        /// <summary>
        /// The list FindById searches. A type left out here cannot be found, so resources of that
        /// type fail validation.
        /// </summary>
        public static List<MonitoredResourceType> Types = new List<MonitoredResourceType>()
        {
            SharePoint,
            OutlookCalendar,
            Push,
            UserContent
        };

        public static List<IdName> TypesAsIdNames = new List<IdName>()
        {
            new IdName(OutlookCalendar),
            new IdName(Push),
            new IdName(SharePoint),
            new IdName(UserContent),
        };

        /// <summary>
        /// UserContent is left out here while still findable through Types.
        /// </summary>
        public static List<MonitoredResourceType> SubscribableTypes = new List<MonitoredResourceType>()
        {
            SharePoint,
            OutlookCalendar,
            Push
        };

        /// <summary>
        /// Same members as SubscribableTypes, listed in a different order.
        /// </summary>
        public static List<IdName> SubscribableTypesAsIdNames = new List<IdName>()
        {
            new IdName(OutlookCalendar),
            new IdName(Push),
            new IdName(SharePoint),
        };

        /// <summary>
        /// Private, so the static instances above are the only types that exist. Their collections
        /// are set only through object initializers.
        /// </summary>
        private MonitoredResourceType()
        {
        }

        public bool CanBeRequired { get; private set; }
        public bool CanPushByUser { get; private set; }
        public ISet<ChangeEventType> SupportedChangeEventTypes { get; private set; }
        /// <summary>
        /// Keyed by property name. ValidateConnectionProperties walks every entry, so every
        /// declared key ends up in a validated Properties dictionary.
        /// </summary>
        public Dictionary<string, CustomProperty> ConnectionProperties { get; private set; }
        /// <summary>
        /// Order matters: it sets the order of the path segments in BuildInstanceId.
        /// </summary>
        public List<string> IdPropertyNames { get; private set; }
        public List<string> NamePropertyNames { get; private set; }
        /// <summary>
        /// MonitoredResource.Update copies only these keys from the incoming resource.
        /// </summary>
        public ISet<string> UpdatableProperties { get; private set; }
        public string DefaultActivityType { get; private set; }
        /// <summary>
        /// Keyed by activity field path. PrepareActivityProperties overwrites matching keys with
        /// these values.
        /// </summary>
        public Dictionary<string, string> ActivityPropertyDefaultValues { get; private set; }

        public static MonitoredResourceType FindById(string id)
        {
            // Exact, case-sensitive match on Id, so "sp" does not find SharePoint. An unknown or
            // null id gives null.
            return Types.Find(t => t.Id == id);
        }

        /// <summary>
        /// Validates the property values against the metadata contained in ConnectionProperties. Will also
        /// add any missing properties that have defaults to the properties collection.
        /// </summary>
        /// <param name="vr">Validation response</param>
        /// <param name="prefix">Param name prefix</param>
        /// <param name="properties">Property values</param>
        public void ValidateConnectionProperties(ValidationResponse vr, string prefix, Dictionary<string, string> properties)
        {
            // Skipped entirely when the type declares no connection properties. A null properties
            // dictionary records an error instead of throwing. Keys not declared by the type are
            // left untouched.
            if (!Validator.IsNullOrEmpty(ConnectionProperties) && vr.CheckRequired(prefix + nameof(MonitoredResource.Properties), properties))
            {
                foreach (var pair in ConnectionProperties)
                {
                    var keyPrefix = $"{prefix}{nameof(MonitoredResource.Properties)}.{pair.Key}";
                    properties.TryGetValue(pair.Key, out string value);
                    // The value ValidatePropertyValue returns replaces the stored one, which is
                    // how a missing property picks up its default.
                    properties[pair.Key] = pair.Value.ValidatePropertyValue(vr, keyPrefix, value);
                }

                // Runs after the loop so it reads the validated roll-up value. A case-insensitive
                // "true" clears the filter. This leaves an empty last segment in the id, as in
                // "SP/<site>/<list>/".
                if (SharePointId == Id)
                {
                    properties.TryGetValue(SharePointRollUpName, out string isRollUp);
                    if (isRollUp != null && "true" == isRollUp.ToLower())
                    {
                        properties[SharePointFilterName] = "";
                    }
                }
            }
        }

        // -------------------------------
        // Actions
        // -------------------------------

        /// <summary>
        /// Validates that supplied action names are valid for the specified monitored resource type
        /// </summary>
        /// <param name="vr">Validation response</param>
        /// <param name="actions">Actions to validate</param>
        public void ValidateActions(ValidationResponse vr, string prefix, ISet<string> actions)
        {
            // Null or empty actions pass. Otherwise every action must be in SupportedActions. For
            // example, SharePoint accepts {"SP-Approve"} and rejects {"OC-Approve"}.
            vr.CheckIsTrue(Validator.IsNullOrEmpty(actions) || actions.IsSubsetOf(SupportedActions),
                prefix + nameof(MonitoredResource.Actions), $"unsupported actions");
        }

        // -------------------------------
        // Monitored Resource support
        // -------------------------------

        public string BuildInstanceId(MonitoredResource instance)
        {
            // Falls back to the bare type Id when the type has no id properties or the instance
            // has no property values.
            if (instance == null || Validator.IsNullOrEmpty(IdPropertyNames) || Validator.IsNullOrEmpty(instance.Properties))
            {
                return Id;
            }

            string prefix = Id;
            // Appends "/value" for each id property in order. A missing key adds "/?" and a key
            // holding null adds a bare "/". For example, Push with ResourceName "Feed" gives
            // "PUSH/Feed".
            return IdPropertyNames.Aggregate(prefix, (current, prop) => current += $"/{(instance.Properties.ContainsKey(prop) ? instance.Properties[prop] : "?")}");
        }

        public string BuildInstanceName(MonitoredResource instance)
        {
            if (instance == null || Validator.IsNullOrEmpty(NamePropertyNames) || Validator.IsNullOrEmpty(instance.Properties))
            {
                // Same fallback as BuildInstanceId, but using the type's display Name.
                return Name;
            }

            var prefix = $"{Name}: ";
            int ct = 0;
            // The counter is captured per call and puts "/" before every value except the first.
            // For example, SharePoint with Dataset "S" and TableName "Docs" gives "SharePoint:
            // S/Docs". A missing key shows as "?".
            return NamePropertyNames.Aggregate(prefix, (current, prop) => current += $"{(ct++ > 0 ? "/" : "")}{(instance.Properties.ContainsKey(prop) ? instance.Properties[prop] : "?")}");
        }

        /// <summary>
        /// Substitutes the template variables for the actual property names in activityProperties
        /// </summary>
        /// <param name="activityProperties"></param>
        public void PrepareActivityProperties(Dictionary<string, string> activityProperties)
        {
            // A null or empty dictionary is left as it is.
            if (Validator.IsNullOrEmpty(activityProperties))
            {
                return;
            }
            var keys = new List<string>(activityProperties.Keys);   // Save keys collection since we'll be directly updating key values
            foreach (string key in keys)
            {
                // Only keys already present that the type also maps are overwritten; no keys are
                // added. For example, SharePoint turns {"Object.Name": "x", "Custom": "y"} into
                // {"Object.Name": "Title", "Custom": "y"}. Looping over the copied key list avoids
                // the InvalidOperationException that changing a dictionary during its own
                // enumeration would throw.
                if (ActivityPropertyDefaultValues.TryGetValue(key, out string defaultValue))
                {
                    activityProperties[key] = defaultValue;
                }
            }
        }
    }
}
