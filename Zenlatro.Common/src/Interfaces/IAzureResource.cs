/*
 * Tenant and site id pair that Azure-stored resources carry.
 */
namespace Zenlatro.Common.Interfaces
{
	public interface IAzureResource
	{
		string TenantId { get; set; }
		string SiteId { get; set; }
	}
}
