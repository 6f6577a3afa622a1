using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Ai.Cosmos
{
    /// <summary>
    /// Cosmos DB Object for representing a <see cref="AiPromptCategory"/>
    /// </summary>
    public class CosmosAiPromptCategory : AiPromptCategory, ICosmosEntity, IValidatable
    {

        /// <summary>
        /// The entity type for a Ai Prompt Category in cosmos db
        /// </summary>
        public const string Entity_Type = "AIPC-";

        /// <summary>
        /// Default Ctor
        /// </summary>
        public CosmosAiPromptCategory()
        {

        }

        /// <summary>
        /// Ctor targeted at Deserialization
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="src"></param>
        public CosmosAiPromptCategory(AzureCustomerIdentifier customer, AiPromptCategory src) : base(src)
        {
            // The customer supplies tenant and site, and SiteId drives the partition key.
            this.TenantId = customer.TenantId;
            this.SiteId = customer.SiteId;
        }

        /// <summary>
        /// The Tenant Id for the AI Prompt Category
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// The Site Id for the AI Prompt Category
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Builds a partition key for this Ai Prompt Category
        /// </summary>
        public string PartitionKey => BuildPartitionKey(this.SiteId);

        /// <summary>
        /// defines the type of entity that this object is
        /// </summary>
        public string EntityType => Entity_Type;

        /// <summary>
        ///  This is the UUID of the Ai Prompt Category and should be unique across all Ai Prompt Categories
        /// </summary>
        public string id => Id;

        /// <summary>  ttl 
        ///  Should be zero when constructed. If a positive number is indicated any related unused prompts will be deleted after the threshold is met
        /// </summary>
        public long ttl => -1;


        /// <inheritdoc cref="IValidatable.Validate"/>
        public ValidationResponse Validate(string prefix = "")
        {
            // Base category validation runs first, and the tenant and site requirements are added
            // after it.
            ValidationResponse vr = base.Validate(prefix);

            vr.CheckRequired(prefix + nameof(this.TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(this.SiteId), SiteId);

            return vr;
        }

        /// <inheritdoc cref="BuildPartitionKey(AzureCustomerIdentifier)"/>
        public static string BuildPartitionKey(string siteId)
        {
            // The type prefix is joined to the site id, for example "AIPC-site1".
            return Entity_Type + siteId;
        }

        /// <summary>
        /// Builds a Partition Keys for AI Prompt Categories
        /// </summary>
        /// <param name="customer">Customer Identifier used to build the AI prompt category</param>
        /// <returns>A CosmosDB Partition Key</returns>
        public static string BuildPartitionKey(AzureCustomerIdentifier customer)
        {
            // This builds the same key as the string overload, but it joins the prefix itself
            // instead of delegating, so both must be changed together.
            return Entity_Type + customer.SiteId;
        }

        /// <inheritdoc cref="object.ToString()"/>
        public override string ToString()
        {
            // The output is the partition key, then a colon and space, then the id.
            return PartitionKey + ": " + id;
        }
    }
}
