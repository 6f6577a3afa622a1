/*
 * A paging filter for listing the post types of one tenant and site in a given language, with
 * page-position support switched off.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Posts
{
    public class PostTypesFilter : PageFilter
    {
        /// <summary>
        /// Defaults to page 1 with 20 items ordered by Id, with both language ids taken from
        /// Constants.EnUS by the property initializers.
        /// </summary>
        public PostTypesFilter() : base(1, 20, null, new OrderBy("Id", true))
        {
            SupportsPagePosition = false;
        }

        public PostTypesFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string tenantId, string siteId, int langId, int fallbackLangId) : base(pageIndex, pageSize, null, orderBy)
        {
            TenantId = tenantId;
            SiteId = siteId;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
            SupportsPagePosition = false;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public int LanguageId { get; set; } = Constants.EnUS;

        public int FallbackLanguageId { get; set; } = Constants.EnUS;  
        public bool? IsActive { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            // Switched off again before the base check runs, since callers could have set it to
            // true after construction.
            SupportsPagePosition = false;

            var validationResponse = base.Validate(prefix);
            // Tenant and site are required in addition to the base paging checks.
            validationResponse.CheckRequired(prefix + nameof(TenantId), TenantId);
            validationResponse.CheckRequired(prefix + nameof(SiteId), SiteId);
            return validationResponse;
        }

        public override string ToString()
        {
            return "PostTypesFilter: " + base.ToString() +"; TenantId = "+TenantId+"; SiteId = "+SiteId;
        }
    }
}
