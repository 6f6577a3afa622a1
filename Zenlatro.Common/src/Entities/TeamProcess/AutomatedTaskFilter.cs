/*
 * Describes a paged query for automated tasks on one site. Both constructors pass the shared
 * DefaultOrderBy and turn page positions off. Validate runs the base page checks and requires
 * SiteId. When IncludeHttp and IncludeMethod are both false, it sets both to true.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class AutomatedTaskFilter : PageFilter
    {
        /// <summary>
        /// This single static instance orders on id and goes to the base from both constructors, so
        /// changing it affects every filter built afterwards.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy("id", true);

        public AutomatedTaskFilter() : base(1, 10, null, DefaultOrderBy)
        {
            SupportsPagePosition = false;
        }

        public AutomatedTaskFilter(ushort pageIndex, ushort pageSize, string siteId, bool includeHttp = true, bool includeMethod = true, string name = "") : base(pageIndex, pageSize, null, DefaultOrderBy)
        {
            SupportsPagePosition = false;
            this.SiteId = siteId;
            this.IncludeHttp = includeHttp;
            this.IncludeMethod = includeMethod;
            this.Name = name;
        }

        public bool IncludeHttp { get; set; }
        public bool IncludeMethod { get; set; }
        public string Name { get; set; }
        public string SiteId { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;
            var vr = base.Validate(prefix);

            vr.CheckRequired(nameof(SiteId), this.SiteId);

            // For example, false and false become true and true; any other combination is kept as
            // given.
            if (!IncludeHttp && !IncludeMethod)
            {
                this.IncludeHttp = true;
                this.IncludeMethod = true;
            }

            return vr;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; SiteId = {SiteId}; IncludeHttp = {IncludeHttp}; IncludeMethod = {IncludeMethod}; Name = {Name}";
        }
    }
}
