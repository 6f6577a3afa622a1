using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Zenlatro.Common.Entities.Ai.Cosmos
{
    /// <summary>
    /// Cosmos DB Object for representing a <see cref="AiPrompt"/>
    /// </summary>
    public class CosmosAiPrompt : AiPrompt, ICosmosEntity, IValidatable
    {
        /// <summary>
        /// The entity type for a Ai Prompt in cosmos db
        /// </summary>
        public const string Entity_Type = "AIP-";

        /// <summary>
        /// Default Ctor
        /// </summary>
        public CosmosAiPrompt()
        {

        }

        /// <summary>
        /// Ctor targeted at Deserialization
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="src"></param>
        public CosmosAiPrompt(AzureCustomerIdentifier customer, AiPrompt src) : base(src)
        {
            // The customer overrides tenant and site, which set the partition key used for
            // storage.
            this.TenantId = customer.TenantId;
            this.SiteId = customer.SiteId;
        }

        /// <summary>
        /// The Tenant Id for the AI Prompt
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// The Site Id for the AI Prompt
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Builds a partition key for this Ai Prompt
        /// </summary>
        public string PartitionKey => BuildPartitionKey(this.SiteId);

        /// <summary>
        /// defines the type of entity that this object is
        /// </summary>
        public string EntityType => Entity_Type;

        /// <summary>  
        ///  This is the UUID of the Ai Prompt and should be unique across all Ai Prompts
        /// </summary>
        public string id => Id;

        /// <summary>  ttl 
        ///  Should be zero when constructed. If a positive number is indicated any related unused prompts will be deleted after the threshold is met
        /// </summary>
        public long ttl => -1;

        /// <inheritdoc cref="IValidatable.Validate"/>
        public ValidationResponse Validate(string prefix = "")
        {
            // The base prompt rules are checked first, and tenant and site are then added to the
            // same response.
            ValidationResponse vr = base.Validate(prefix);

            vr.CheckRequired(prefix + nameof(this.TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(this.SiteId), SiteId);

            return vr;
        }

        /// <inheritdoc cref="BuildPartitionKey(string)"/>
        public static string BuildPartitionKey(AzureCustomerIdentifier customer)
        {
            // This overload depends only on SiteId, so different tenants with the same site id
            // share a partition key.
            return BuildPartitionKey(customer.SiteId);
        }

        /// <summary>
        /// Builds a Cosmos DB Partition Key that all Ai Prompts can use for uniqueness and searching
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public static string BuildPartitionKey(string siteId)
        {
            // The "AIP-" prefix keeps prompt keys apart from the other entity types of the same
            // site, for example "AIP-site1" against "KB-site1".
            return Entity_Type + siteId;
        }

        /// <inheritdoc cref="object.ToString()"/>
        public override string ToString()
        {
            // The output is the partition key, then a colon and space, then the id, for example
            // "AIP-site1: abc".
            return PartitionKey + ": " + id;
        }
    }
}
