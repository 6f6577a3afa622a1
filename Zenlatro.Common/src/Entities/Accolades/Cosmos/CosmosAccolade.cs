/*
 * Shares the "AA-" prefix and builds partition keys from a site id, so site "s1" gives "AA-s1".
 */
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Accolades.Cosmos
{
    public abstract class CosmosAccolade
    {
        public const string Entity_Type = "AA-";
        public static string BuildPartitionKey(AzureCustomerIdentifier customer) { return $"{Entity_Type}{customer.SiteId}"; }
        public static string BuildPartitionKey(string siteId) { return $"{Entity_Type}{siteId}"; }
    }
}
