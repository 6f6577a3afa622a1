/*
 * Holds the key that identifies a customer, with a copy constructor and required-field validation;
 * Validate reports its checks through the returned ValidationResponse.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Identifies a customer: its Azure tenant, its site and the App Manager domain serving it.
    /// </summary>
    [Serializable]
    public class AzureCustomerIdentifier : IValidatable
    {
        public AzureCustomerIdentifier() { }

        public AzureCustomerIdentifier(string tenantId, string siteId, string appMgrDomain)
        {
            TenantId = tenantId;
            SiteId = siteId;
            AppMgrDomain = appMgrDomain;
        }

        /// <summary>
        /// Copies all five properties, including OldAppMgrDomain and BackgroundProcessorKey, which
        /// the three-argument constructor leaves null; a new property must be added here too.
        /// </summary>
        public AzureCustomerIdentifier(AzureCustomerIdentifier src)
        {
            TenantId = src.TenantId;
            SiteId = src.SiteId;
            AppMgrDomain = src.AppMgrDomain;
            OldAppMgrDomain = src.OldAppMgrDomain;
            BackgroundProcessorKey = src.BackgroundProcessorKey;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string AppMgrDomain { get; set; }

        /// <summary>
        /// The domain used before the last move, kept to rewrite old links.
        /// </summary>
        public string OldAppMgrDomain { get; set; }

        public string BackgroundProcessorKey { get; set; }

        /// <summary>
        /// Only these three fields are required, so OldAppMgrDomain and BackgroundProcessorKey may
        /// be empty; a prefix such as "Customer." reports "Customer.TenantId".
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            vr.CheckRequired(prefix + nameof(AppMgrDomain), AppMgrDomain);
            return vr;
        }

        /// <summary>
        /// Tenant "t1" and site "s1" give "t1/s1"; the domain is left out, so identifiers differing
        /// only in domain print alike.
        /// </summary>
        public override string ToString() => TenantId + "/" + SiteId;
    }
}
