/*
 * Filters a page of activity subscriptions for one user within a tenant and site. Both
 * constructors and Validate switch page positioning off, and Validate adds required checks for
 * tenant, site and user ids to the base paging checks.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class ActivitySubscriptionsFilter : PageFilter
    {
        /// <summary>
        /// Defaults to the first page of 10 items ordered by Name, with no user set yet.
        /// </summary>
        public ActivitySubscriptionsFilter() : base(1, 10, null, new OrderBy("Name", true))
        {
            UserId = null;
            SupportsPagePosition = false;
        }
        public ActivitySubscriptionsFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string userId) : base(pageIndex, pageSize, null, orderBy)
        {
            UserId = userId;
            SupportsPagePosition = false;
        }

        public string UserId { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string EventSubscriptionId { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            // Reset again here, so a value set after construction, for example by deserialization,
            // cannot switch page positioning back on.
            SupportsPagePosition = false;
            ValidationResponse vr = base.Validate(prefix);
            vr.CheckRequired(nameof(TenantId), TenantId);
            vr.CheckRequired(nameof(SiteId), SiteId);
            vr.CheckRequired(nameof(UserId), UserId);
            return vr;
        }

        public override string ToString()
        {
            return base.ToString()
            + "; UserId = " + UserId
            + "; TenantId = " + TenantId
            + "; SiteId = " + SiteId;
        }
    }
}
