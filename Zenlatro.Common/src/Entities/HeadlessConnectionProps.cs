/*
 * Connection settings for one tenant, plus a tenant file name derived from them.
 */
namespace Zenlatro.Common.Entities
{
    public class HeadlessConnectionProps
    {
        private  string _tenantFileName = string.Empty;
        private readonly string _tenantsDirectoryName = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string ApiDomain { get; set; } = string.Empty;
        public bool Mam { get; set; } = false;
        public HeadlessConnectionProps(string tenantDirectoryName)
        {
            _tenantsDirectoryName = tenantDirectoryName;
        }
        public string TenantFileName
        {
            // With no explicit name, joins directory, Domain, "-" and TenantId, e.g. "tenants/"
            // with "d1" and "t1" gives "tenants/d1-t1". Setting an empty string restores this
            // fallback.
            get =>  string.IsNullOrEmpty(_tenantFileName) ? _tenantsDirectoryName + Domain + "-" + TenantId :_tenantFileName;
            set => _tenantFileName = value;
        }
    }
}
