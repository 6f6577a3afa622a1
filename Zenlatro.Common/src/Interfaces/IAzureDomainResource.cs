/*
 * Tenant id and domain pair for resources identified by domain.
 */
namespace Zenlatro.Common.Interfaces
{
    public interface IAzureDomainResource
    {
        string TenantId { get; set; }
        string Domain { get; set; }
    }
}
