/*
 * Paged query for a site's named user filters, defaulting to page 1 of 50 sorted on id.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class NamedUserFilterFilter : PageFilter, IValidatable
    {
        public static string OrderByPropertyName = "id";
        public static readonly OrderBy DefaultOrderBy = new OrderBy(OrderByPropertyName, true);

        /// <summary>
        /// Builds its own OrderBy rather than using DefaultOrderBy, so the rewrite in Validate
        /// never alters the shared static instance.
        /// </summary>
        public NamedUserFilterFilter() : base(1, 50, null, new OrderBy(OrderByPropertyName, true))
        {
            SupportsPagePosition = false;
        }

        public NamedUserFilterFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, 
            string siteId, string id = null) : base(pageIndex, pageSize, null, orderBy)
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            Id = id;
        }

        public string SiteId { get; set; }
        public string Id { get; set; }

        /// <summary>
        /// This hides the base Validate, so these checks run only when called through this type.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;

            var response = base.Validate(prefix);
            response.CheckRequired(nameof(SiteId), SiteId);
            // Whatever column the caller asked for, sorting is forced onto id; only the direction
            // flag passed in is kept.
            OrderBy.PropertyName = OrderByPropertyName;
            return response;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; SiteId = {SiteId}; Id = {Id}; PageIndex = {PageIndex}";
        }
    }
}
