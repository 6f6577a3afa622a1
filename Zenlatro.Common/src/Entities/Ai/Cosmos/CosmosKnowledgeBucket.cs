using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Ai.Cosmos
{
    /// <summary>
    /// Cosmos DB Object for representing a <see cref="KnowledgeBucket"/>
    /// </summary>
    public class CosmosKnowledgeBucket : KnowledgeBucket , ICosmosEntity, IValidatable
    {
        /// <summary>
        /// The entity type for a knowledge bucket in cosmos db
        /// </summary>
        public const string Entity_Type = "KB-";

        /// <summary>
        /// Default Ctor
        /// </summary>
        public CosmosKnowledgeBucket()
        {

        }

        /// <summary>
        /// Constructor targeted for deserialization
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="src"></param> 
        public CosmosKnowledgeBucket(AzureCustomerIdentifier customer ,KnowledgeBucket src) : base(src) 
        {
            // Tenant and site are taken from the customer, and SiteId determines the partition
            // key.
            this.TenantId = customer.TenantId;
            this.SiteId = customer.SiteId;
        }

        /// <summary>
        /// The Tenant Id for the Knowledge Bucket
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// The Site Id for the Knowledge Bucket
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Builds a partition key for this knowledge bucket
        /// </summary>
        public string PartitionKey => BuildPartitionKey(this.SiteId);

        /// <summary>
        /// defines the type of entity that this object is
        /// </summary>
        public string EntityType => Entity_Type;

        /// <summary>
        ///  This is the UUID of the Knowledge Bucket and should be unique across all Knowledge Buckets
        /// </summary>
        public string id => Id;

        /// <inheritdoc cref="CosmosKnowledgeBucket.Id"/>
        public string SiteUrl => Id;

        /// <inheritdoc cref="EvictionProcess"/>
        public long ttl => -1;

        /// <inheritdoc cref="IValidatable.Validate"/>
        public ValidationResponse Validate(string prefix = "")
        {
            // Base knowledge bucket rules are checked first, then tenant and site.
            ValidationResponse vr = base.Validate(prefix);
            vr.CheckRequired(prefix + nameof(this.TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(this.SiteId), SiteId);

            return vr;
        }

        /// <inheritdoc cref="CosmosKnowledgeBucket"/>
        public static string BuildPartitionKey(AzureCustomerIdentifier customer)
        {
            // Only SiteId contributes to the key, and TenantId is not used.
            return BuildPartitionKey(customer.SiteId);
        }

        /// <summary>
        /// Builds a Cosmos DB Partition Key that all Knowledge Bucket can use for uniqueness and searching
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public static string BuildPartitionKey(string siteId)
        {
            // The result is "KB-" followed by the site id, for example "KB-site1".
            return Entity_Type + siteId;
        }

        /// <inheritdoc cref="object.ToString()"/>
        public override string ToString()
        {
            // The output is the partition key, then a colon and space, then the id.
            return PartitionKey + ": " + id;
        }
    }
}
