/*
 * Stores an accolade recipient as a Cosmos entity. It copies the recipient through the base copy
 * constructor, stamps tenant and site from the customer, and partitions documents by site under
 * the "AAR-" prefix. The id is the recipient's own Id.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Accolades.Cosmos
{
    public class CosmosAccoladeRecipient : AccoladeRecipient, ICosmosEntity
    {
        public const string Entity_Type = "AAR-";

        public CosmosAccoladeRecipient()
        {
        }

        /// <summary>
        /// The base copy constructor copies the recipient fields, then the tenant and site come
        /// from the customer, not from the recipient.
        /// </summary>
        public CosmosAccoladeRecipient(AzureCustomerIdentifier customer, AccoladeRecipient ar) : base(ar)
        {
            TenantId = customer.TenantId;
            SiteId = customer.SiteId;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public string PartitionKey => BuildPartitionKey(SiteId);
        public string EntityType => CosmosAccoladeRecipient.Entity_Type;
        public string id => Id;
        public long ttl => -1; //No Expiration -1

        /// <summary>
        /// Declared with new, not override, so a call through an AccoladeRecipient reference runs
        /// only the base checks and skips the tenant and site checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);
            result.CheckRequired($"{prefix}TenantId", TenantId);
            result.CheckRequired($"{prefix}SiteId", SiteId);
            return result;
        }

        /// <summary>
        /// Site "s1" gives "AAR-s1", separate from the "AA-" partition of awards and recognitions.
        /// </summary>
        public static string BuildPartitionKey(string siteId)
        {
            return $"{CosmosAccoladeRecipient.Entity_Type}{siteId}";
        }

        public static string BuildPartitionKey(AzureCustomerIdentifier customer)
        {
            return BuildPartitionKey(customer.SiteId);
        }

        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}";
        }
    }
}
