using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Ai.Cosmos
{
    /// <summary>
    /// Ai Asset Metadata for Cosmos DB
    /// </summary>
    public class CosmosAiAssetMetadata : AiAssetMetadata, ICosmosEntity, IValidatable
    {
        /// <summary>
        /// The entity type for Ai Asset Metadata in cosmos db
        /// </summary>
        public const string Entity_Type = "AIA-";

        /// <summary>
        /// Standard Constructor
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="src"></param>
        public CosmosAiAssetMetadata(AzureCustomerIdentifier customer, AiAssetMetadata src) : base(src)
        {
            // Tenant and site come from the customer and replace any values on the source, and the
            // partition key is derived from SiteId.
            this.TenantId = customer.TenantId;
            this.SiteId = customer.SiteId;
        }

        /// <summary>
        /// The Tenant Id for the Ai Asset Metadata
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// The Site Id for the Ai Asset Metadata
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Builds a partition key for this Ai Asset Metadata
        /// </summary>
        public string PartitionKey => BuildPartitionKey(this.SiteId);

        /// <summary>
        /// defines the type of entity that this object is
        /// </summary>
        public string EntityType => Entity_Type;

        /// <summary>
        ///  This is the UUID of the Ai Asset Metadata and should be unique across all Ai Asset Metadata
        /// </summary>
        public string id => Id;

        /// <summary>  ttl 
        ///  Should be zero when constructed. If a positive number is indicated any related unused prompts will be deleted after the threshold is met
        /// </summary>
        public long ttl => -1;

        /// <inheritdoc cref="IValidatable.Validate"/>
        public ValidationResponse Validate(string prefix = "")
        {
            // Base validation runs first, so errors from AiAssetMetadata come before the tenant
            // and site checks.
            ValidationResponse vr = base.Validate(prefix);

            vr.CheckRequired(prefix + nameof(this.TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(this.SiteId), SiteId);

            return vr;
        }

        /// <inheritdoc cref="BuildPartitionKey(string)"/>
        public static string BuildPartitionKey(AzureCustomerIdentifier customer)
        {
            return BuildPartitionKey(customer.SiteId);
        }

        /// <summary>
        /// Builds a Cosmos DB Partition Key that all Ai Asset Metadata can use for uniqueness and searching
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public static string BuildPartitionKey(string siteId)
        {
            // The key is the type prefix followed by the site id, for example "AIA-" plus "site1"
            // gives "AIA-site1", so every asset of a site shares one partition.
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
