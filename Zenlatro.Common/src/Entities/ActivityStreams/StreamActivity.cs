using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// A source activity stored once per subscription and site, then copied per user or group as a
    /// UserStreamActivity.
    /// </summary>
    public class StreamActivity : IValidatable, IAzureResource, ICosmosEntity, IStreamActivity
    {
        public static readonly string Entity_Type = "SA";

        public const string ObjectIdUrlToken = "{{Activity.Object.Id}}";
        public const string ObjectNameUrlToken = "{{Activity.Object.Name}}";
        public const string ObjectUrlUrlToken = "{{Activity.Object.Url}}";
        public const string ObjectTypeUrlToken = "{{Activity.Object.Type}}";
        public const string LanguageIdUrlToken = "{{Activity.Object.LanguageId}}";
        public const string MonitoredResourceTypeUrlToken = "{{EventSubscription.MonitoredResourceType.Id}}";
        /// <summary>
        /// This is the full list of placeholders that BuildStreamActivityUrl replaces.
        /// </summary>
        public static readonly List<string> StreamActivityUrlTokens = new List<string> { ObjectIdUrlToken, ObjectNameUrlToken, ObjectUrlUrlToken, ObjectTypeUrlToken, LanguageIdUrlToken,
            MonitoredResourceTypeUrlToken };

        public ActivityStatus Status { get; set; }
        /// <summary>
        /// EventSubscription associated with this feed, NOTE: only a few properties are needed and will be serialized
        /// </summary>
        public EventSubscriptionBase EventSubscription { get; set; }
        /// <summary>
        /// How was this stream activity created? Use ChangeEventType.Bulk for bulk ingestion, .Add for API usage, .Update for Ingestion updates
        /// </summary>
        public ChangeEventType ChangeEventType { get; set; }

        /// <summary>
        /// NOTE this is ignored; this field always equals EventSubscription.Actions
        /// </summary>
        public ISet<string> Actions { get; set; }

        public DbStatus DbStatus { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        ///<see cref="ICosmosEntity"/>
        public string id { get => Activity?.Object?.Id ?? "0-Unknown"; }
        ///<see cref="ICosmosEntity"/>
        public string EntityType { get; } = Entity_Type;
        /// <summary>
        /// The timestamp for when the activity occured
        /// </summary>
        public DateTime ActionDate { get; set; } = DateTime.UtcNow;
        ///<see cref="ICosmosEntity"/>
        public long ttl { get; set; }

        ///<see cref="ICosmosEntity"/>
        public string PartitionKey { get => BuildPartitionKey(EventSubscription?.Id ?? "0-Unknown", SiteId); }

        /// <summary>
        /// A set of information about a single discrete activity event
        /// </summary>
        public Activity Activity { get; set; }

        /// <summary>
        /// Formatted Zenlatro URL for the user to access the item associated with this StreamActivity
        /// </summary>
        public string ZenlatroUrl { get; set; }

        /// <summary>
        /// Fills in the ZenlatroUrl value
        /// </summary>
        /// <param name="template">template with augmentable tokens</param>
        public void BuildStreamActivityUrl(string template)
        {
            // With no template, ZenlatroUrl is left as it was rather than cleared.
            if (string.IsNullOrEmpty(template)) { return; }
            // Missing values replace their placeholder with an empty string, so no placeholder
            // text is left in the URL.
            ZenlatroUrl = template.Replace(ObjectIdUrlToken, Activity?.Object?.Id ?? "")
                .Replace(ObjectNameUrlToken, Activity?.Object?.Name ?? "")
                .Replace(ObjectTypeUrlToken, Activity?.Object?.Type ?? "")
                .Replace(ObjectUrlUrlToken, Activity?.Object?.Url ?? "")
                .Replace(LanguageIdUrlToken, Activity?.Object?.LanguageId ?? "")
                .Replace(MonitoredResourceTypeUrlToken, EventSubscription?.MonitoredResourceType?.Id ?? "")
                ;
        }


        /// <summary>
        /// This normalises as well as checks: LanguageId defaults to "0" and ttl is clamped to the
        /// range from 1 to MaxTtl.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            if (response.CheckRequired("Activity.Object.Id", Activity?.Object?.Id))
            {
                if (Validator.IsNullOrEmpty(Activity.Object.LanguageId))
                {
                    Activity.Object.LanguageId = "0";
                }
            }
            response.CheckRequiredAndValid(nameof(EventSubscription), EventSubscription);
            response.CheckRequired(nameof(TenantId), TenantId);
            response.CheckRequired(nameof(SiteId), SiteId);

            if (ttl <= 0)
            {
                ttl = ActivityUtils.DefaultTtl();
            }
            else if (ttl > ActivityUtils.MaxTtl())
            {
                ttl = ActivityUtils.MaxTtl();
            }

            return response;
        }
        /// <summary>
        /// No separator is used, so different id and site pairs can produce the same key.
        /// </summary>
        public static string BuildPartitionKey(string eventSubscriptionId, string siteId)
        {
            return eventSubscriptionId + siteId;
        }
        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", StreamActivityId:" + id;
        }
    }
}
