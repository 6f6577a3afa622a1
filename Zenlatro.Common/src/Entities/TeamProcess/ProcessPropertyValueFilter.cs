/*
 * Describes a paged query over property values of one process on a site, optionally narrowed by
 * user and value. Both constructors use the DefaultOrderBy string and turn page positions off.
 * Validate turns them off again before the base checks, then requires SiteId, PropertyName and
 * ProcessId.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessPropertyValueFilter : PageFilter, IValidatable
    {
        /// <summary>
        /// Each constructor hands this string to a new OrderBy, so every filter gets its own
        /// ordering object; the default constructor pairs it with page 1 of size 100.
        /// </summary>
        private const string DefaultOrderBy = "Value|true";

        public ProcessPropertyValueFilter() : base(1, 100, null, new OrderBy(DefaultOrderBy))
        {
            SupportsPagePosition = false;
        }

        public ProcessPropertyValueFilter(ushort pageIndex, ushort pageSize, string siteId,
                string processId, string propertyName, string userId, string propertyValue) 
                : base(pageIndex, pageSize, null, new OrderBy(DefaultOrderBy))
        {
            SiteId = siteId;
            ProcessId = processId;
            PropertyName = propertyName;
            UserId = userId;
            PropertyValue = propertyValue;
            SupportsPagePosition = false;
        }

        public string SiteId { get; set; }

        public string ProcessId { get; set; }

        public string PropertyName { get; set; }

        public string UserId { get; set; }

        public string PropertyValue { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;
            var vr = base.Validate(prefix);

            vr.CheckRequired(nameof(SiteId), SiteId);
            vr.CheckRequired(nameof(PropertyName), PropertyName);
            vr.CheckRequired(nameof(ProcessId), ProcessId);

            return vr;
        }

        public override string ToString()
        {
            // PropertyValue is left out of this text.
            return base.ToString() + "; SiteId = " + SiteId + ";  PropertyName = " + PropertyName + "; ProcessId = " + ProcessId + "; UserId = " + UserId;
        }
    }
}
