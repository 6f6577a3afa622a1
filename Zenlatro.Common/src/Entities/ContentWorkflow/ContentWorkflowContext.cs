/*
 * Per-request context for workflow calls: tenant, site, user, request URL and languages. Validate
 * requires the three strings and a User that passes its own validation.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.ContentWorkflow
{
    public class ContentWorkflowContext : Interfaces.Rest.IValidatable
    {
        public string TenantId { get; set; }
        public string CustomerSiteId { get; set; }
        public User User { get; set; }
        public string RequestUrl { get; set; }

        /// <summary>
        /// Validate does not check either language id, so 0 passes.
        /// </summary>
        public int LanguageId { get; set; }
        public int FallbackLanguageId { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse result = new ValidationResponse();

            result.CheckRequired(nameof(this.TenantId), this.TenantId);

            result.CheckRequired(nameof(this.CustomerSiteId), this.CustomerSiteId);
            result.CheckRequired(nameof(this.RequestUrl), this.RequestUrl);

            result.CheckRequiredAndValid(nameof(this.User), this.User);

            return result;
        }
    }
}
