/*
 * Holds per-tenant, per-site settings for calling a ServiceNow table API. These are an account
 * name, a stored password value, the table endpoint, and which write operations are allowed; each
 * write flag defaults to off.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.ServiceNow
{
    public class ServiceNowConnector : IAzureResource, IValidatable
    {
        /// <summary>
        /// The id is fixed, so Equals treats any two connectors as equal and GetHashCode returns
        /// the same value for all of them.
        /// </summary>
        public string Id => "ServiceNow";
        public bool AllowCreate { get; set; } = false;

        public bool AllowUpdate { get; set; } = false;

        public bool AllowDelete { get; set; } = false;

        public string ServiceNowUserId { get; set; }

        public string ServiceNowEncryptedPassword { get; set; }

        public string ServiceNowTableApiUrl { get; set; }

        public PunchClockEntry LastModified { get; set; }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var validationResponse = new ValidationResponse();
            validationResponse.CheckRequired(prefix + nameof(TenantId), TenantId);
            validationResponse.CheckRequired(prefix + nameof(SiteId), SiteId);
            validationResponse.CheckRequired(prefix + nameof(ServiceNowUserId), ServiceNowUserId);
            validationResponse.CheckRequired(prefix + nameof(ServiceNowEncryptedPassword), ServiceNowEncryptedPassword);
            // The format check runs only when the URL is present, so it never runs on null. It
            // looks only at the prefix and suffix: a URL starting with http and ending in
            // /api/now/v2/table passes, while one with a trailing slash fails.
            if (validationResponse.CheckRequired(prefix + nameof(ServiceNowTableApiUrl), ServiceNowTableApiUrl))
            {
                validationResponse.CheckIsTrue(ServiceNowTableApiUrl.StartsWith("http") && ServiceNowTableApiUrl.EndsWith("table"), nameof(ServiceNowTableApiUrl),
                    "should be in format: https://servicenow-domain/api/now/{version}/table");
            }
            return validationResponse;
        }

        public override string ToString()
        {
            return ServiceNowUserId + "@" + ServiceNowTableApiUrl;
        }

        public override bool Equals(object obj)
        {
            // Instances of a derived type never equal a plain connector, because the runtime types
            // must match.
            if (ReferenceEquals(null, obj) || GetType() != obj.GetType())
            {
                return false;
            }

            return Equals((ServiceNowConnector)obj);
        }

        public bool Equals(ServiceNowConnector con)
        {
            return con != null && Validator.Nvl(this.Id, "x").Equals(Validator.Nvl(con.Id, "y"));
        }

        public override int GetHashCode()
        {
            return Id == null ? 13 : Id.GetHashCode();
        }
    }
}
