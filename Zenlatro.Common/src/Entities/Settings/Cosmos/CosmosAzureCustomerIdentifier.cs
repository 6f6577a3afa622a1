/*
 * Stores an AzureCustomerIdentifier as a Cosmos document: the partition key is "CI-" plus the
 * tenant id (tenant "t1" gives "CI-t1"), the id and SiteUrl reuse SiteId, and a ttl of -1 never
 * expires.
 */
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Settings.Cosmos
{
    public class CosmosAzureCustomerIdentifier : AzureCustomerIdentifier, ICosmosEntity
    {
        public const string Entity_Type = "CI-";
        public CosmosAzureCustomerIdentifier() : base()
        {
        }

        public CosmosAzureCustomerIdentifier(AzureCustomerIdentifier src) : base(src)
        {
            // The copy drops BackgroundProcessorKey from the source.
            BackgroundProcessorKey = null;
        }
        public string PartitionKey => BuildPartitionKey(TenantId);
        public string EntityType => Entity_Type;
        public string id => SiteId;
        public string SiteUrl => SiteId;

        public long ttl => -1;

        public static string BuildPartitionKey(string tenantId)
        {
            return Entity_Type + tenantId;
        }
    }
}
