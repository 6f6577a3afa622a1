/*
 * Defines a per-site activity type: a map from activity property names to either source property
 * names or quoted literals, plus extension properties with defaults and allowed values. Validate
 * checks this definition and normalizes it. ToActivityProperties merges base and extension
 * properties and lets a monitored resource type adjust them. ToActivity turns a property map into
 * an Activity by routing each known name to its field and every other name into the object's
 * extension dictionary. Static builders produce the four standard types, and
 * ValidateActivityProperties checks a concrete property map against the type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System.IO;
using System.Linq;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class ActivityType : IAzureResource, IComparer<ActivityType>, IComparable<ActivityType>
    {
        public string Type { get; set; }

        public Dictionary<string, string> BaseProperties { get; set; }

        public ISet<CustomProperty> ExtendProperties { get; set; }

        /// <summary>
        /// Any type whose name is not one of the four standard names counts as custom.
        /// List.Contains makes this match case-sensitive.
        /// </summary>
        public bool IsCustom => !StandardActivityTypeNames.Contains(Type);

        /// <summary>
        /// Starts as an empty set on construction; the builders replace it.
        /// </summary>
        public ISet<string> MonitoredResourceTypeIds { get; set; } = new HashSet<string>();

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public long ttl { get; set; } = -1;

        public int CompareTo(ActivityType other) => Compare(this, other);

        /// <summary>
        /// A null instance or a null Type sorts first. Because x is checked before y, Compare(null,
        /// null) returns -1. Non-null names are compared with string.CompareTo, which is
        /// culture-sensitive.
        /// </summary>
        public int Compare(ActivityType x, ActivityType y)
        {
            if (x?.Type == null)
                return -1;
            if (y?.Type == null)
                return 1;
            return x.Type.CompareTo(y.Type);
        }

        public override string ToString() => Type;

        #region IAzureResource

        public string EntityType => Entity_Type;

        /// <summary>
        /// Keyed by site alone, so all types of a site share one partition and each Type name, used
        /// as id, identifies a type within it.
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId);

        public string id => Type;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            // Without a Type, the remaining checks are skipped, because they build literals and
            // messages from it.
            if (!vr.CheckRequired(prefix + nameof(Type), Type, false))
                return vr;

            vr.CheckIsTrue(Type.IndexOfAny(InvalidTypeCharacters) == -1, nameof(Type), 
                $"contains an invalid character: {new string(InvalidTypeCharacters)}"); 

            // The checks on individual values run only when the dictionary exists and holds every
            // required name.
            if (vr.CheckRequired(prefix + nameof(BaseProperties), BaseProperties))
            {
                if (vr.CheckIsTrue(RequiredBasePropertyNames.All(k => BaseProperties.ContainsKey(k)),
                    prefix + nameof(BaseProperties), $"must contain {RequiredBasePropertyNamesAsString}"))
                {
                    // Validation overwrites Object.Type with the quoted Type name. For example, a
                    // type "Meeting" ends up with the value "\"Meeting\"".
                    BaseProperties[PropNameObjectType] = $"\"{Type}\""; // enforce Object.Type setting
                    foreach (var kvp in BaseProperties)
                    {
                        // Each value must be either a bare source property name with no double
                        // quote or a literal that starts and ends with one. "\"x\"" passes, while
                        // "x\"" and "\"x" fail. Empty values pass because indexOfDQ is -1.
                        var indexOfDQ = kvp.Value.IsNullOrEmpty(false) ? -1 : kvp.Value.IndexOf('"');
                        vr.CheckIsTrue(indexOfDQ < 0 || (indexOfDQ == 0 && kvp.Value.Substring(kvp.Value.Length - 1, 1) == "\""),
                            prefix + nameof(BaseProperties) + "." + kvp.Key, "enter either a source property name or literal enclosed in double-quotes");
                    }
                }
            }

            if (ExtendProperties != null)
            {
                foreach (CustomProperty custProp in ExtendProperties)
                {
                    // A name without the extension prefix gets the prefix added in place, so
                    // "listname" is stored as the full prefixed name.
                    if (vr.CheckRequired(prefix + $"{nameof(ExtendProperties)}.Property.Name", custProp.Name, false))
                    {
                        if (!custProp.Name.StartsWith(ExtendPropNamePrefix))
                            custProp.Name = ExtendPropNamePrefix + custProp.Name;
                    }

                    // When allowed values exist, an empty default takes the first allowed value,
                    // and a non-empty default must be one of them.
                    if (!custProp.ValidValues.IsNullOrEmpty())
                    {
                        if (custProp.DefaultValue.IsNullOrEmpty(false))
                            custProp.DefaultValue = custProp.ValidValues[0];
                        else
                            vr.CheckIsTrue(custProp.ValidValues.Contains(custProp.DefaultValue),
                                prefix + $"{nameof(ExtendProperties)}.Property.{nameof(CustomProperty.DefaultValue)}",
                                $"{custProp.DefaultValue} is not in the provided Valid Values");
                    }
                }
            }

            return vr;
        }

        /// <summary>
        /// The type tag "AT" followed by the site id.
        /// </summary>
        public static string BuildPartitionKey(string siteId) => Entity_Type + siteId;

        #endregion IAzureResource

        #region building defaults

        /// <summary>
        /// The separator ToSet uses to split the Object.Tags value.
        /// </summary>
        public static readonly char[] TagsSeparator = new char[] {';'};

        /// <summary>
        /// Each builder copies a template dictionary, so edits to the result leave the shared
        /// static templates unchanged. It then sets Object.Type to the quoted type name, as
        /// Validate would.
        /// </summary>
        public static ActivityType BuildNoteType(string tenantId, string siteId)
        {
            var at = new ActivityType
            {
                Type = NoteType,
                BaseProperties = new Dictionary<string, string>(DefaultBaseProperties),
                TenantId = tenantId,
                SiteId = siteId
            };
            at.BaseProperties[PropNameObjectType] = $"\"{NoteType}\"";
            at.MonitoredResourceTypeIds = new HashSet<string> { MonitoredResourceType.Push.Id, MonitoredResourceType.SharePoint.Id, MonitoredResourceType.UserContent.Id };
            return at;
        }

        public static ActivityType BuildDocumentType(string tenantId, string siteId)
        {
            var at = new ActivityType
            {
                Type = DocumentType,
                BaseProperties = new Dictionary<string, string>(DocumentBaseProperties),
                TenantId = tenantId,
                SiteId = siteId
            };
            at.BaseProperties[PropNameObjectType] = $"\"{DocumentType}\"";
            at.MonitoredResourceTypeIds = new HashSet<string> { MonitoredResourceType.Push.Id, MonitoredResourceType.SharePoint.Id };
            return at;
        }

        public static ActivityType BuildEventType(string tenantId, string siteId)
        {
            // Event types add start, end and all-day mappings, left empty for the caller to fill.
            var at = new ActivityType
            {
                Type = EventType,
                BaseProperties = new Dictionary<string, string>(DefaultBaseProperties) {
                    {PropNameObjectStartTime, "" },
                    {PropNameObjectEndTime, "" },
                    {PropNameObjectAllDayEvent, "" },
                },
                TenantId = tenantId,
                SiteId = siteId
            };
            at.BaseProperties[PropNameObjectType] = $"\"{EventType}\"";
            at.MonitoredResourceTypeIds = new HashSet<string> { MonitoredResourceType.OutlookCalendar.Id, MonitoredResourceType.Push.Id, 
                MonitoredResourceType.SharePoint.Id, MonitoredResourceType.UserContent.Id };
            return at;
        }

        public static ActivityType BuildRollUpType(string tenantId, string siteId)
        {
            var at = new ActivityType
            {
                Type = RollUpType,
                BaseProperties = new Dictionary<string, string>(DefaultBaseProperties),
                TenantId = tenantId,
                SiteId = siteId
            };
            at.BaseProperties[PropNameObjectType] = $"\"{RollUpType}\"";
            at.MonitoredResourceTypeIds = new HashSet<string> { MonitoredResourceType.SharePoint.Id };
            // Roll-up types require three extension properties, already prefixed, that locate the
            // list and name the widget instance to display.
            at.ExtendProperties = new HashSet<CustomProperty> { 
                new CustomProperty { Name = PropNameRollUpSiteUrl, IsRequired = true, Description = "URL to SharePoint site where list resides" },
                new CustomProperty { Name = PropNameRollUpListName, IsRequired = true, Description = "Name of SharePoint list where data resides" },
                new CustomProperty { Name = PropNameRollUpWidgetInstanceId, IsRequired = true, Description = "ID of widget instance which will be displayed in Activity Card.  Be sure to surround value in double quotes." },
            };

            return at;
        }

        #endregion building defaults

        #region ActivityProperties

        public Dictionary<string, string> ToActivityProperties(MonitoredResourceType mrt = null, bool isMultiLingual = true)
        {
            // Starts from a copy of BaseProperties and adds each named extension property under
            // its prefixed name with its default passed through Nvl. Dictionary.Add throws if a
            // prefixed extension name already appears among the base keys.
            var aps = new Dictionary<string, string>(BaseProperties);

            if (!ExtendProperties.IsNullOrEmpty())
            {
                foreach (CustomProperty custProp in ExtendProperties)
                {
                    if (custProp.Name.IsNullOrEmpty(false))
                        continue; // no need generating an error since this will have already been validated when the service accepted this instance

                    var effName = custProp.Name.StartsWith(ExtendPropNamePrefix) ? custProp.Name : (ExtendPropNamePrefix + custProp.Name);
                    aps.Add(effName, custProp.DefaultValue.Nvl());
                }
            }

            mrt?.PrepareActivityProperties(aps); // add MRT-dependent settings/values; this needs to be the last step before validation

            // Only blanks an existing entry; it does not add the key when it is absent.
            if (!isMultiLingual && aps.ContainsKey(PropNameObjectLanguageId)) // this take precedence over what's coming down from MRT
                aps[PropNameObjectLanguageId] = "";

            return aps;
        }

        /// <returns>An Activity populated for the given type using real constants for the Actor and Object</returns>
        public Activity ToActivity(MonitoredResourceType mrt = null, bool isMultiLingual = true) => ToActivity(ToActivityProperties(mrt, isMultiLingual));

        /// <summary>
        /// A null or empty map yields an actor and object with default field values. Keys are
        /// matched exactly, so any unlisted key, including Object.Updated, goes to
        /// SetExtendProperty, which strips the extension prefix.
        /// </summary>
        public static Activity ToActivity(Dictionary<string, string> apns)
        {
            var activity = new Activity()
            {
                Actor = new ActivityActor(),
                Object = new ActivityObject()
            };

            if (apns.IsNullOrEmpty())
                return activity;

            foreach (var apn in apns)
            {
                switch (apn.Key)
                {
                    case PropNameActorType: activity.Actor.Type = apn.Value; break;
                    case PropNameActorId: activity.Actor.Id = apn.Value; break;
                    case PropNameActorName: activity.Actor.Name = apn.Value; break;
                    case PropNameObjectType: activity.Object.Type = apn.Value; break;
                    case PropNameObjectId: activity.Object.Id = apn.Value; break;
                    case PropNameObjectName: activity.Object.Name = apn.Value; break;
                    case PropNameObjectContent: activity.Object.Content = apn.Value; break;
                    case PropNameObjectMediaType: activity.Object.MediaType = apn.Value; break;
                    case PropNameObjectUrl: activity.Object.Url = apn.Value; break;
                    case PropNameObjectLanguageId: activity.Object.LanguageId = apn.Value; break;
                    // Text that cannot be parsed, including null, becomes null instead of failing
                    // the conversion.
                    case PropNameObjectStartTime: activity.Object.StartTime = ToDateTime(apn.Value); break;
                    case PropNameObjectEndTime: activity.Object.EndTime = ToDateTime(apn.Value); break;
                    case PropNameObjectAllDayEvent: activity.Object.AllDayEvent = ToBoolean(apn.Value, false); break;
                    case PropNameObjectTags: activity.Object.Tags = ToSet(apn.Value); break;
                    case PropNameObjectSource: activity.Object.Source = apn.Value; break;
                    case PropNameObjectParentId: activity.Object.ParentId = apn.Value; break;
                    case PropNameObjectContentType: activity.Object.ContentType = apn.Value; break;
                    default: activity.Object.SetExtendProperty(apn.Key, apn.Value); break;
                }
            }

            return activity;
        }

        private static DateTime? ToDateTime(string value)
        {
            try
            {
                return DateTime.Parse(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive through ToUpper: "yes", "t" and "1" give true. Any other non-empty text
        /// gives false, so defaultValue applies only to null or empty input.
        /// </summary>
        public static bool ToBoolean(string value, bool defaultValue = false)
        {
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            var uc = value.ToUpper();
            return uc == "1" || uc == "TRUE" || uc == "YES" || uc == "T";
        }

        /// <summary>
        /// "a;b;a" becomes {a, b}. Empty parts, as in "a;;b", are kept as an empty tag.
        /// </summary>
        private static ISet<string> ToSet(string value) => string.IsNullOrEmpty(value) ? null : new HashSet<string>(value.Split(TagsSeparator));

        /// <summary>
        /// This fills in and normalizes activityProperties in place. A null vr skips all checks. A
        /// null activityProperties is reported and ends validation.
        /// </summary>
        public void ValidateActivityProperties(ValidationResponse vr, string prefix, Dictionary<string, string> activityProperties, bool isMultiLingual)
        {
            if (vr == null)
                return;

            prefix = prefix + "ActivityProperties";
            // The null check is recorded first so the caller sees the error. Validation then
            // stops, because later steps index the dictionary.
            vr.CheckRequired(prefix, activityProperties);
            if (activityProperties == null)
                return;
            prefix = prefix + ".";

            // ensure required properties are present
            foreach (var rn in RequiredBasePropertyNames)
            {
                // A missing name leaves value null, which CheckRequired reports under a key such
                // as "ActivityProperties.Actor.Name" when prefix is empty.
                activityProperties.TryGetValue(rn, out var value);
                vr.CheckRequired(prefix + rn, value, false);
            }

            if (!isMultiLingual && activityProperties.ContainsKey(PropNameObjectLanguageId)) // this takes precedence over what is coming down from an MRT
                activityProperties[PropNameObjectLanguageId] = "";

            // ensure any required custom properties are present and valid
            if (!ExtendProperties.IsNullOrEmpty())
            {
                foreach (var prop in ExtendProperties)
                {
                    // A missing extension value reaches ValidatePropertyValue as null. Its result
                    // is written back, so the map gains an entry for every extension property.
                    activityProperties.TryGetValue(prop.Name, out var value);
                    activityProperties[prop.Name] = prop.ValidatePropertyValue(vr, prefix + prop.Name, value);
                }
            }
        }

        /// <summary>
        /// Lists the fixed Actor and Object fields, except Updated and the three event-time fields.
        /// </summary>
        public static readonly ISet<string> BasePropertyNames = new HashSet<string>
        {
            PropNameActorType, PropNameActorId, PropNameActorName, 
            PropNameObjectType, PropNameObjectId, PropNameObjectName, PropNameObjectUrl, PropNameObjectContent, 
            PropNameObjectMediaType, PropNameObjectTags, PropNameObjectLanguageId, PropNameObjectSource, 
            PropNameObjectParentId, PropNameObjectContentType
        };

        /// <summary>
        /// The template the builders copy. Actor type defaults to the quoted person literal and
        /// media type to the quoted "text/html" literal; empty entries are left for later mapping.
        /// </summary>
        public static readonly Dictionary<string, string> DefaultBaseProperties = new Dictionary<string, string> {
            {PropNameActorType, $"\"{ActivityActor.TypePerson}\"" },
            {PropNameActorId, "" },
            {PropNameActorName, "" },
            {PropNameObjectType, "" },
            {PropNameObjectId, "" },
            {PropNameObjectName, "" },
            {PropNameObjectUrl, "" },
            {PropNameObjectContent, "" },
            {PropNameObjectMediaType, "\"text/html\"" },
            {PropNameObjectTags, "" },
            {PropNameObjectSource, "" },
            {PropNameObjectLanguageId, "" },
            {PropNameObjectParentId, "" },
            {PropNameObjectContentType, "" },
        };

        /// <summary>
        /// Same as the default template, but without the media type, language id and content type
        /// entries.
        /// </summary>
        public static readonly Dictionary<string, string> DocumentBaseProperties = new Dictionary<string, string> {
            {PropNameActorType, $"\"{ActivityActor.TypePerson}\"" },
            {PropNameActorId, "" },
            {PropNameActorName, "" },
            {PropNameObjectType, "" },
            {PropNameObjectId, "" },
            {PropNameObjectName, "" },
            {PropNameObjectUrl, "" },
            {PropNameObjectTags, "" },
            {PropNameObjectContent, "" },
            {PropNameObjectSource, "" },
            {PropNameObjectParentId, "" },
        };

        /// <summary>
        /// Every valid type definition and every validated property map must supply these five
        /// names. The string below must stay in step with this set for error messages.
        /// </summary>
        public static readonly ISet<string> RequiredBasePropertyNames = new HashSet<string> { 
            PropNameActorType, PropNameActorName,
            PropNameObjectType, PropNameObjectId, PropNameObjectName
        };
        public static readonly string RequiredBasePropertyNamesAsString = "Actor.Type, Actor.Name, Object.Type, Object.Id, Object.Name";

        /// <summary>
        /// Trims the trailing "Type" from each field name, giving "Note", "Event", "Document" and
        /// "RollUp".
        /// </summary>
        public static readonly string NoteType = nameof(NoteType).Substring(0, nameof(NoteType).Length - 4);
        public static readonly string EventType = nameof(EventType).Substring(0, nameof(EventType).Length - 4);
        public static readonly string DocumentType = nameof(DocumentType).Substring(0, nameof(DocumentType).Length - 4);
        public static readonly string RollUpType = nameof(RollUpType).Substring(0, nameof(RollUpType).Length - 4);

        public static readonly List<string> StandardActivityTypeNames = new List<string> { DocumentType, EventType, NoteType, RollUpType };

        public static readonly string Entity_Type = "AT";

        /// <summary>
        /// Keys are "Actor.Type"-style paths built from member names, so renaming those members
        /// changes the keys.
        /// </summary>
        public const string PropNameActorType = nameof(Activity.Actor) + "." + nameof(ActivityActor.Type);
        public const string PropNameActorName = nameof(Activity.Actor) + "." + nameof(ActivityActor.Name);
        public const string PropNameActorId = nameof(Activity.Actor) + "." + nameof(ActivityActor.Id);
        public const string PropNameObjectType = nameof(Activity.Object) + "." + nameof(ActivityObject.Type);
        public const string PropNameObjectId = nameof(Activity.Object) + "." + nameof(ActivityObject.Id);
        public const string PropNameObjectName = nameof(Activity.Object) + "." + nameof(ActivityObject.Name);
        public const string PropNameObjectUrl = nameof(Activity.Object) + "." + nameof(ActivityObject.Url);
        public const string PropNameObjectContent = nameof(Activity.Object) + "." + nameof(ActivityObject.Content);
        public const string PropNameObjectUpdated = nameof(Activity.Object) + "." + nameof(ActivityObject.Updated);
        public const string PropNameObjectMediaType = nameof(Activity.Object) + "." + nameof(ActivityObject.MediaType);
        public const string PropNameObjectTags = nameof(Activity.Object) + "." + nameof(ActivityObject.Tags);
        public const string PropNameObjectLanguageId = nameof(Activity.Object) + "." + nameof(ActivityObject.LanguageId);
        public const string PropNameObjectSource = nameof(Activity.Object) + "." + nameof(ActivityObject.Source);
        public const string PropNameObjectParentId = nameof(Activity.Object) + "." + nameof(ActivityObject.ParentId);
        public const string PropNameObjectContentType = nameof(Activity.Object) + "." + nameof(ActivityObject.ContentType);
        public const string PropNameObjectStartTime = nameof(Activity.Object) + "." + nameof(ActivityObject.StartTime);
        public const string PropNameObjectEndTime = nameof(Activity.Object) + "." + nameof(ActivityObject.EndTime);
        public const string PropNameObjectAllDayEvent = nameof(Activity.Object) + "." + nameof(ActivityObject.AllDayEvent);

        /// <summary>
        /// Extension keys carry this "Object.Extend." prefix, which NormalizeExtendName strips.
        /// </summary>
        public const string ExtendPropNamePrefix = nameof(Activity.Object) + "." + nameof(ActivityObject.Extend) + ".";
        public const string PropNameRollUpListName = ExtendPropNamePrefix + "listname";
        public const string PropNameRollUpWidgetInstanceId = ExtendPropNamePrefix + "widgetinstanceid";
        public const string PropNameRollUpSiteUrl = ExtendPropNamePrefix + "sitecollectionurl";
        
        // no point in allowing dot since this will need to be used as a container attribute name
        public static readonly char[] InvalidTypeCharacters = new List<char>($". {new string(Path.GetInvalidFileNameChars())}").ToArray();

        #endregion ActivityProperties
    }
}
