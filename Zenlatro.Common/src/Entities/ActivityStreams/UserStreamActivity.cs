/*
 * Holds one activity as seen by a single user or audience, the per-user counterpart of a
 * StreamActivity, and is stored as a Cosmos entity. Its partition key is the site id followed by
 * the user id when there is one, otherwise the site id alone. Build derives one from a
 * StreamActivity and picks the Uac audience value, while BuildPremium targets one user with a
 * given priority. Validate checks required fields, defaults LanguageId and clamps ttl, and
 * BuildStreamActivityUrl fills the item link from a template.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class UserStreamActivity : IValidatable, ICosmosEntity, IAzureResource, IStreamActivity
    {
        public static string Entity_Type = "USA"; 

        public string UserId { get; set; }
        /// <summary>
        /// EventSubscription ID associated with this feed.
        /// </summary>
        public string EventSubscriptionId { get; set; }
        /// <summary>
        /// MonitoredResourceType ID of the EventSubscription associated with this feed.
        /// </summary>
        public string MonitoredResourceTypeId { get; set; }

        /// <summary>
        /// Priority indicates and/or classifies the "codeverity" of the information in this UserStreamActivity
        /// </summary>
        public byte Priority { get; set; }

        /// <summary>
        /// unique array of strings linked to the UserStreamActivity indicating the activity's Unified Access Control (Any match to the user's Uac field)
        /// </summary>
        public string Uac { get; set; }
        /// <summary>
        /// True only when the record names a single user; set that way by both builders.
        /// </summary>
        public bool CanDelete { get; set; } = false;
        /// <summary>
        /// DateTime in UTC of which the activity occured
        /// </summary>
        public DateTime ActionDate { get; set; } = DateTime.UtcNow;

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string EntityType { get => Entity_Type; }
        /// <summary>
        /// Example: site "s1" and user "u7" give "s1u7"; with no user the key is "s1", shared by
        /// every user-less record of the site.
        /// </summary>
        public string PartitionKey { get => BuildPartitionKey(SiteId, UserId); }
        /// <summary>
        /// Falls back to "0-Unknown" when the activity or its object is missing, so id is never
        /// null.
        /// </summary>
        public string id { get => Activity?.Object?.Id ?? "0-Unknown"; }
        public long ttl { get; set; }

        public Activity Activity { get; set; }
        public string ZenlatroUrl { get; set; }

        public void BuildStreamActivityUrl(string template)
        {
            if (string.IsNullOrEmpty(template)) { return; }
            // Token strings are the same as StreamActivity's URL tokens. Example:
            // "/items/{{Activity.Object.Id}}?lang={{Activity.Object.LanguageId}}" with Id "42" and
            // LanguageId "0" gives "/items/42?lang=0"; missing values become empty text.
            ZenlatroUrl = template.Replace("{{Activity.Object.Id}}", Activity?.Object?.Id ?? "")
                                      .Replace("{{Activity.Object.Name}}", Activity?.Object?.Name ?? "")
                                      .Replace("{{Activity.Object.Type}}", Activity?.Object?.Type ?? "")
                                      .Replace("{{Activity.Object.Url}}", Activity?.Object?.Url ?? "")
                                      .Replace("{{Activity.Object.LanguageId}}", Activity?.Object?.LanguageId ?? "")
                                      .Replace("{{EventSubscription.MonitoredResourceType.Id}}", MonitoredResourceTypeId ?? "");
        }
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            if (response.CheckRequired("Activity.Object.Id", Activity?.Object?.Id))
            {
                // LanguageId is only defaulted to "0" when the object id is present; otherwise the
                // Activity.Object dereference would throw.
                if (Validator.IsNullOrEmpty(Activity.Object.LanguageId))
                {
                    Activity.Object.LanguageId = "0";
                }
            }
            response.CheckRequired(nameof(EventSubscriptionId), EventSubscriptionId);
            response.CheckRequired(nameof(MonitoredResourceTypeId), MonitoredResourceTypeId);

            response.CheckRequired(nameof(TenantId), TenantId);
            response.CheckRequired(nameof(SiteId), SiteId);

            // UserId is required only when the premium option is on.
            if (ActivityUtils.UsePremiumOption())
            {
                response.CheckRequired(nameof(UserId), UserId);
            }
            
            // A ttl of zero or less becomes the default, and one above the maximum is cut to the
            // maximum.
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
        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", UserStreamActivityId:" + id + ", UserId/Uac:" + (UserId ?? Uac);
        }

        public static string BuildPartitionKey(string siteId, string userId)
        {
            if (userId != null)
            {
                return siteId + userId;
            }
            return siteId;
        }

        /// <summary>
        /// Serves as a "deep copy" constructor of UserStreamActivity from StreamActivity
        /// </summary>
        public static UserStreamActivity Build(StreamActivity sa, string userGroupId, string userId)
        {
            // sa.EventSubscription and its MonitoredResourceType are dereferenced below, so they
            // must be set when sa is not null.
            if (sa == null) { return null; }
            // Activity is assigned by reference, not copied, so the source StreamActivity and this
            // record share one Activity object.
            var usa = new UserStreamActivity
            {
                ActionDate = sa.ActionDate,
                Activity = sa.Activity,
                Priority = sa.EventSubscription.Priority,
                ZenlatroUrl = sa.ZenlatroUrl,
                TenantId = sa.TenantId,
                SiteId = sa.SiteId,
                ttl = sa.ttl,
                EventSubscriptionId = sa.EventSubscription.Id,
                MonitoredResourceTypeId = sa.EventSubscription.MonitoredResourceType.Id,
                UserId = userId,
                Uac = userId ?? userGroupId ?? sa.EventSubscription.Id,
                CanDelete = userId != null,
            };
            // Because Activity is shared, this "0" also shows up on the source StreamActivity's
            // object.
            if (!sa.EventSubscription.IsMultilingual)
            {
                usa.Activity.Object.LanguageId = "0";
            }

            return usa;
        }

        /// <summary>
        /// Unlike Build, leaves Uac null, takes the priority from the caller, and never resets
        /// LanguageId.
        /// </summary>
        public static UserStreamActivity BuildPremium(string userId, StreamActivity streamActivity, byte priority) 
        {
            if (streamActivity == null) { return null; }

            var usa = new UserStreamActivity
            {
                UserId = userId,
                ActionDate = streamActivity.ActionDate,
                Activity = streamActivity.Activity,
                Priority = priority,
                ZenlatroUrl = streamActivity.ZenlatroUrl,
                TenantId = streamActivity.TenantId,
                SiteId = streamActivity.SiteId,
                ttl = streamActivity.ttl,
                EventSubscriptionId = streamActivity.EventSubscription.Id,
                MonitoredResourceTypeId = streamActivity.EventSubscription.MonitoredResourceType.Id,                
                CanDelete = true,
            };

            return usa;
        }

    }

}
