/*
 * Stores a recognition as a Cosmos entity in the shared "AA-" accolade partition of its site, next
 * to awards. Tenant and site come from the customer, and the id is the recognition's Id.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Accolades.Cosmos
{
    public class CosmosRecognition : Recognition, ICosmosEntity
    {
        public CosmosRecognition()
        {
        }

        public CosmosRecognition(AzureCustomerIdentifier customer, Recognition recognition) : base(recognition)
        {
            TenantId = customer.TenantId;
            SiteId = customer.SiteId;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        /// <summary>
        /// Uses the same key as CosmosAward, so recognitions and awards of one site sit in one
        /// partition and must not collide on id.
        /// </summary>
        public string PartitionKey => CosmosAccolade.BuildPartitionKey(SiteId);
        public string EntityType => CosmosAccolade.Entity_Type;
        public string id => Id;
        public long ttl => -1; //No Expiration -1

        /// <summary>
        /// Declared with new, so a call through a Recognition reference runs only the category and
        /// base checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);
            result.CheckRequired($"{prefix}TenantId", TenantId);
            result.CheckRequired($"{prefix}SiteId", SiteId);
            return result;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return CosmosAccolade.BuildPartitionKey(siteId);
        }

        public static string BuildPartitionKey(AzureCustomerIdentifier customer)
        {
            return CosmosAccolade.BuildPartitionKey(customer);
        }

        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}";
        }
    }
}
