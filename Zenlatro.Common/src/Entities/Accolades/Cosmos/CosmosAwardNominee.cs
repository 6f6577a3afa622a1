using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Accolades.Cosmos
{
    /// <summary>
    /// Stores an award nominee as a Cosmos entity with one partition for each site and award pair.
    /// Tenant and site come from the customer, and the id is the nominee's own Id.
    /// </summary>
    public class CosmosAwardNominee : AwardNominee, ICosmosEntity
    {
        public const string Entity_Type = "AAN-";

        public CosmosAwardNominee()
        {
        }

        public CosmosAwardNominee(AzureCustomerIdentifier customer, AwardNominee awardNominee) :
            base(awardNominee)
        {
            TenantId = customer.TenantId;
            SiteId = customer.SiteId;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        /// <summary>
        /// The key joins prefix, site and award with no separator, so site "s1" and award "a9" give
        /// "AAN-s1a9".
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId, AwardId);
        public string EntityType => Entity_Type;
        public string id => Id;
        public long ttl => -1; //No Expiration -1

        /// <summary>
        /// Declared with new, so a call through an AwardNominee reference skips the tenant and site
        /// checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);
            result.CheckRequired($"{prefix}TenantId", TenantId);
            result.CheckRequired($"{prefix}SiteId", SiteId);
            return result;
        }

        /// <summary>
        /// Concatenates the parts as given; a null awardId contributes an empty string, leaving
        /// just the prefix and site.
        /// </summary>
        public static string BuildPartitionKey(string siteId, string awardId)
        {
            return Entity_Type + siteId + awardId;
        }

        public static string BuildPartitionKey(AzureCustomerIdentifier customer, string awardId)
        {
            return BuildPartitionKey(customer.SiteId, awardId);
        }

        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}";
        }
    }
}
