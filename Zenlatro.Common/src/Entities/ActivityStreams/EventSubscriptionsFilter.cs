/*
 * Query options for listing event subscriptions, built on the paging and ordering in PageFilter.
 * The parameterless constructor asks for page 1, 10 per page, ordered by Name with true passed as
 * the ordering flag. Page-position support is turned off both in the constructor and again in
 * Validate. This keeps it off even after a setter or deserializer changes it. Validate adds a
 * requirement for tenant and site on top of the base checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class EventSubscriptionsFilter : PageFilter
    {
        public int LanguageId { get; set; } = 0;

        public EventSubscriptionsFilter(ushort pageIndex,
                                     ushort pageSize,
                                     OrderBy orderBy,
                                     string monitoredResourceTypeId = null,
                                     SubscriptionStatus? subscriptionStatus = null,
                                     string authorizationCode = null) :
                                     base(pageIndex, pageSize, null, orderBy)
        {
            MonitoredResourceTypeId = monitoredResourceTypeId;
            SubscriptionStatus = subscriptionStatus;
            AuthorizationCode = authorizationCode;
            // Page-position paging is always off for this filter.
            SupportsPagePosition = false;
        }

        public EventSubscriptionsFilter() : this(1, 10, new OrderBy(nameof(EventSubscription.Name), true))
        {
        }

        public string MonitoredResourceTypeId { get; set; } = null;
        public SubscriptionStatus? SubscriptionStatus { get; set; } = null;
        public string AuthorizationCode { get; set; } = null;
        public string TenantId { get; set; } = null;
        public string SiteId { get; set; } = null;
        public ISet<string> ExcludeIds { get; set; } = null;
        public bool? IsRequired { get; set; } = null;
        public string CustomFilter { get; set; } = null;

        public override ValidationResponse Validate(string prefix)
        {
            // Set again before base.Validate runs, so the base checks see it off whatever value
            // was assigned since construction.
            SupportsPagePosition = false;
            var vr = base.Validate(prefix);
            vr.CheckRequired(nameof(TenantId), TenantId, false);
            vr.CheckRequired(nameof(SiteId), SiteId, false);
            return vr;
        }

        public override string ToString()
        {
            // ExcludeIds and IsRequired are not included in this text.
            return $"{base.ToString()}; MonitoredResourceTypeId = {MonitoredResourceTypeId}; SubscriptionStatus = {SubscriptionStatus}; AuthorizationCode = {AuthorizationCode}; CustomFilter = {CustomFilter}; LanguageId = {LanguageId}; TenantId = {TenantId}; SiteId = {SiteId}";

        }
    }
}
