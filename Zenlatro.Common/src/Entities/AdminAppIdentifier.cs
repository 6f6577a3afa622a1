/*
 * Identifies one admin app by tenant, site and app id, and checks that all three are present.
 * Validate ignores its prefix argument and reports each missing id under its bare property name.
 * ToString joins the three values into one line for logs or messages.
 */
namespace Zenlatro.Common.Entities
{
    using Zenlatro.Common.Entities.Rest;
    using Zenlatro.Common.Interfaces.Rest;

    /// <summary>
    /// Used by ThirdPartyAppHub to define what AdminApp is being invoked
    /// </summary>
    public class AdminAppIdentifier : IValidatable
    {
        public AdminAppIdentifier() { }

        public AdminAppIdentifier(string tenantId, string siteId, string appId)
        {
            TenantId = tenantId;
            SiteId = siteId;
            AdminAppId = appId;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string AdminAppId { get; set; }

        #region IValidatable
        /// <summary>
        /// After the parameterless constructor every id is null, so Validate then reports all three
        /// as missing.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var rval = new ValidationResponse();
            rval.CheckRequired("TenantId", TenantId);
            rval.CheckRequired("SiteId", SiteId);
            rval.CheckRequired("AdminAppId", AdminAppId);
            return rval;
        }
        #endregion

        public override string ToString()
        {
            return "AdminApp: TenantId = " + TenantId + "; SiteId = " + SiteId + "; AdminAppId = " + AdminAppId;
        }
    }
}
