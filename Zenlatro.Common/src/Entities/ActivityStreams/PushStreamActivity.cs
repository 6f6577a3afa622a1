using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// An activity submitted from outside, to be published for an event subscription that the
    /// caller is authorised for.
    /// </summary>
    public class PushStreamActivity : IValidatable
    {
        public string AuthorizationCode { get; set; }
        /// <summary>
        /// Actions, tags, "activity_group" is associated with the EventSubscription that is being "pushed"
        /// </summary>
        public string EventSubscriptionId { get; set; }
        /// <summary>
        /// using the RootSiteId (required)
        /// </summary>
        public string RootSiteId { get; set; }
        public string TenantId { get; set; }

        /// <summary>
        /// NOTE this is ignored; this field always equals EventSubscription.Actions
        /// </summary>
        public ISet<string> Actions { get; set; }

        public ChangeEventType ChangeEventType { get; set; } = ChangeEventType.Add;
        public Activity Activity { get; set; }
        public DateTime ActionDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Activity Default value: 0; match the corresponding Zenlatro.Stream.Data.Service.Documents.StreamActivity.ttl
        /// </summary>
        public byte Priority { get; set; } = 0;

        /// <summary>
        /// expiration of data; if no value is populated it will default to appropriately
        /// </summary>
        public long ttl { get; set; }


        /// <summary>
        /// Validation also normalises: a missing LanguageId becomes "0", and ttl is forced into the
        /// range from 1 to MaxTtl. A ttl of zero or below takes the default.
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
            response.CheckRequired(nameof(EventSubscriptionId), EventSubscriptionId);
            response.CheckRequired(nameof(AuthorizationCode), AuthorizationCode);
            response.CheckRequired(nameof(RootSiteId), RootSiteId);

            // Clamping happens even when required fields failed, so the object is changed either
            // way.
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
            return "PushStreamActivity (" + Activity?.Object?.Id + 
                ") for EventSubscriptionId: " + EventSubscriptionId ;
        }
    }

}
