/*
 * Holds the paging and search criteria for listing post reviews. The default constructor starts at
 * page 1 with 10 items, ordered by the review's CreatedDate with the flag set to true. Both
 * constructors turn page-position support off, and Validate turns it off again before the base
 * checks run. A filter is accepted only when TenantId, SiteId and HomeId are set. Statuses,
 * ReviewTypes, PostTypeIds and PostId are optional and are not checked here.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Posts;

namespace Zenlatro.Common.Entities.Posts
{
    public class PostReviewsFilter : PageFilter
    {
        public PostReviewsFilter() : base(1, 10, null, new OrderBy(nameof(PostReview.CreatedDate), true))
        {
            SupportsPagePosition = false;
        } //NOSONAR -- standard required constructor for derived types

        public PostReviewsFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string tenantId, string siteId, string domain, string homeId) : base(pageIndex, pageSize, null, orderBy)
        {
            TenantId = tenantId;
            SiteId = siteId;
            Domain = domain;
            HomeId = homeId;
            SupportsPagePosition = false;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string Domain { get; set; }
        public string HomeId { get; set; }
        public ISet<PostReviewStatus> Statuses { get; set; }
        public ISet<PostReviewType> ReviewTypes { get; set; }
        public ISet<string> PostTypeIds { get; set; }
        public string PostId { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            // Resetting here means the base validation sees the flag off even if a caller or the
            // deserializer set it to true after construction.
            SupportsPagePosition = false;

            ValidationResponse vr = base.Validate(prefix);

            // The optional criteria below these three checks are left unvalidated, so null or
            // empty sets pass.
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            vr.CheckRequired(prefix + nameof(HomeId), HomeId);

            return vr;
        }

        public override string ToString()
        {
            return base.ToString() + "; TenantId = " + TenantId + "; SiteId = " + SiteId + "; HomeId = " + HomeId;
        }
    }
}
