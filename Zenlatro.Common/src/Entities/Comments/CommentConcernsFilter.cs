/*
 * Paging filter for listing the comment concerns of one tenant and site, optionally narrowed by
 * decision status, processor or comment. Unless another order is given, results are ordered by
 * CreatedDate. Both constructors switch page-position support off and Validate does so again, so
 * setting it to true afterwards is undone by validation.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Rest;

namespace Zenlatro.Common.Entities.Comments
{
    public class CommentConcernsFilter : PageFilter
    {
        public static readonly OrderBy DefaultOrderBy = new OrderBy(nameof(CommentConcern.CreatedDate), true);

        public CommentConcernsFilter() : base(1, 10, null, DefaultOrderBy)
        {
            SupportsPagePosition = false;
        }

        /// <summary>
        /// Passing null for orderBy falls back to DefaultOrderBy rather than leaving the order
        /// empty.
        /// </summary>
        public CommentConcernsFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy = null,
            string tenantId = null, string siteId = null,
            string decisionStatus = null, string processorId = null, string commentId = null) : base(pageIndex, pageSize, null, orderBy ?? DefaultOrderBy)
        {
            TenantId = tenantId;
            SiteId = siteId;
            DecisionStatus = decisionStatus;
            ProcessorId = processorId;
            CommentId = commentId;
            SupportsPagePosition = false;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string ProcessorId { get; set; }
        public string DecisionStatus { get; set; }
        public string CommentId { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;
            var vr = base.Validate(prefix);
            // Tenant and site are required on top of whatever the base page checks report; the
            // other filters stay optional.
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            return vr;
        }

        public override string ToString()
        {
            return base.ToString() + "; TenantId = " + TenantId + "; SiteId = " + SiteId + "; DecisionStatus = " + DecisionStatus + "; ProcessorId = " + ProcessorId + "; CommentId = " + CommentId;
        }
    }
}
