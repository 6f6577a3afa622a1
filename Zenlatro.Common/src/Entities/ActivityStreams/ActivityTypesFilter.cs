/*
 * Identifies the site whose activity types are wanted. Validate requires both tenant and site, and
 * UseCache is carried along without being checked.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class ActivityTypesFilter : IValidatable
    {
        public bool UseCache { get; set; } = true; // "hint" not a requirement

        // Tenant isolation
        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(nameof(TenantId), TenantId, false);
            vr.CheckRequired(nameof(SiteId), SiteId, false);
            return vr;
        }

        /// <summary>
        /// Here base.ToString is object's, which gives the type name.
        /// </summary>
        public override string ToString() => $"{base.ToString()}; {nameof(TenantId)} = {TenantId}; {nameof(SiteId)} = {SiteId}; {nameof(UseCache)} = {UseCache}";
    }
}
