/*
 * Stores a recognition category as a Cosmos entity, partitioned by site under its own "ARC-"
 * prefix, separate from the accolades. Tenant and site come from the customer.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Accolades.Cosmos
{
    public class CosmosRecognitionCategory : RecognitionCategory, ICosmosEntity
    {
        public const string Entity_Type = "ARC-";

        public CosmosRecognitionCategory()
        {
        }

        /// <summary>
        /// The base copy constructor copies the name, image, description and both recognition flags
        /// before the tenant and site are stamped.
        /// </summary>
        public CosmosRecognitionCategory(AzureCustomerIdentifier customer, RecognitionCategory category) : base(category)
        {
            TenantId = customer.TenantId;
            SiteId = customer.SiteId;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public string PartitionKey => BuildPartitionKey(SiteId);
        public string EntityType => Entity_Type;
        public string id => Id;
        public long ttl => -1; //No Expiration -1

        /// <summary>
        /// Declared with new, so a call through a RecognitionCategory reference runs only the base
        /// checks, which can still assign a new Id.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);
            result.CheckRequired($"{prefix}TenantId", TenantId);
            result.CheckRequired($"{prefix}SiteId", SiteId);
            return result;
        }

        /// <summary>
        /// Site "s1" gives "ARC-s1".
        /// </summary>
        public static string BuildPartitionKey(string siteId)
        {
            return $"{CosmosRecognitionCategory.Entity_Type}{siteId}";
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
