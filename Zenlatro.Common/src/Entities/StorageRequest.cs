using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// A storage access request of a customer site, with who asked and from where (for the audit).
    /// </summary>
    public class StorageRequest : IValidatable
    {
        public StorageRequest() { }

        public StorageRequest(StorageRequest src)
        {
            TenantId = src.TenantId;
            SiteId = src.SiteId;
            CustomerIp = src.CustomerIp;
            Requester = src.Requester;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string CustomerIp { get; set; }

        public string Requester { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            return vr;
        }
    }
}
