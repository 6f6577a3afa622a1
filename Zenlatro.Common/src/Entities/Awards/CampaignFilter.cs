/*
 * Filters one site's campaigns, one page at a time. Results can also be narrowed by team process,
 * award, active state or owner. Page position is switched off in both constructors and again in
 * Validate, which also requires SiteId.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.Awards
{
    public class CampaignFilter : PageFilter
    {
        /// <summary>
        /// The parameterless constructor uses this default sort: property "id", with true as the
        /// second argument.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy("id", true);
        public CampaignFilter() : base(1, 10, null, DefaultOrderBy)
        {
            this.SupportsPagePosition = false;
        }

        public CampaignFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string siteId, string teamProcessId = null, string awardId = null, bool? isActive = null, string ownerId = null) : base(pageIndex, pageSize,  null, orderBy)
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            TeamProcessId = teamProcessId;
            AwardId = awardId;
            IsActive = isActive;
            OwnerId = ownerId;
        }

        public string AwardId { get; set; }
        public bool? IsActive { get; set; }
        public string OwnerId { get; set; }
        public string SiteId { get; set; }
        public string TeamProcessId { get; set; }


        public override ValidationResponse Validate(string prefix)
        {
            // This is forced again before base.Validate runs, so the base check sees false even if
            // the property was set to true after construction.
            SupportsPagePosition = false;
            var vr = base.Validate(prefix);

            vr.CheckRequired("SiteId", SiteId);
            // Rewrites "Id" to "id", which matches DefaultOrderBy. Other spellings, such as "ID",
            // pass through unchanged.
            if (OrderBy.PropertyName == "Id")
            {
                OrderBy.PropertyName = "id";
            }
            return vr;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; SiteId = {SiteId}; IsActive = {IsActive}; AwardId = {AwardId}";
        }
    }
}
