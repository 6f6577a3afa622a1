/*
 * Describes a paged query for failure records, optionally narrowed by container name and failed
 * id. Page-position support is turned off in both constructors and again in Validate, and only
 * tenant and site are required.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class CosmosFailureFilter : PageFilter
    {
        /// <summary>
        /// The default is page 1 of 100 records ordered by FailedDate, with OrderBy's flag set to
        /// false.
        /// </summary>
        public CosmosFailureFilter()
            : base(1, 100, null, new OrderBy(nameof(CosmosFailure.FailedDate), false))
        {
            FailedContainerName = FailedId = null;
            SupportsPagePosition = false;
        }

        public CosmosFailureFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string failedContainerName = null, string failedId = null)
            : base(pageIndex, pageSize, null, orderBy)
        {
            FailedContainerName = failedContainerName;
            FailedId = failedId;
            SupportsPagePosition = false;
        }

        public string FailedContainerName { get; set; }

        public string FailedId { get; set; }

        // Tenant isolation
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public override string ToString() => $"{base.ToString()}; {nameof(FailedContainerName)} = {FailedContainerName}; {nameof(FailedId)} = {FailedId}; {nameof(TenantId)} = {TenantId}; {nameof(SiteId)} = {SiteId}";

        public override ValidationResponse Validate(string prefix)
        {
            // Repeated here because the property is settable after construction.
            SupportsPagePosition = false;
            var vr = base.Validate(prefix);
            vr.CheckRequired(nameof(TenantId), TenantId, false);
            vr.CheckRequired(nameof(SiteId), SiteId, false);
            return vr;
        }
    }
}
