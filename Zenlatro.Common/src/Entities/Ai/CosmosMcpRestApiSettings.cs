/*
 * Stores a tenant's MCP REST API configuration as a raw JSON token in a Cosmos document. The
 * tenant id sets the partition key. Validate requires the tenant id and creates the Id that the
 * lowercase id property exposes as the document id, so Validate has to run before the first save.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Interfaces;
using Newtonsoft.Json.Linq;

namespace Zenlatro.Common.Entities.Ai
{
    public class CosmosMcpRestApiSettings : ICosmosEntity
    {
        /// <summary>
        /// This prefix differs from the "AI-" prefix of CosmosAiSettings, so a tenant's MCP
        /// configuration lands in its own partition, e.g. "AI-MCP-t1" for tenant "t1".
        /// </summary>
        public const string Entity_Type = "AI-MCP-";

        public CosmosMcpRestApiSettings() { }
        public CosmosMcpRestApiSettings(string tenantId, JToken configuration)
        {
            TenantId = tenantId;
            Configuration = configuration;
        }

        public string Id {  get; set; }
        public string TenantId { get; set; }
        public JToken Configuration { get; set; }

        public string PartitionKey
        {
            get => BuildPartitionKey(TenantId);
        }
        public string EntityType
        {
            get => Entity_Type;
        }

        public string id
        {
            get => Id;
        }

        // Infinite ttl
        public long ttl
        {
            // A ttl of -1 keeps the document in Cosmos until it is deleted.
            get => -1;
        }

        /// <summary>
        /// Validate and populate any fields as needed (pre-save).
        /// </summary>
        /// <returns>Validation response (not null)</returns>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse resp = new ValidationResponse();

            resp.CheckRequired($"{prefix}TenantId", TenantId);
            if (!resp.IsError() && Validator.IsNullOrEmpty(Id))
            {
                Id = System.Guid.NewGuid().ToString();
            }
            return resp;
        }

        /// <summary>
        /// Format partition key with proper naming
        /// </summary>
        /// <param name="tenantId">Azure tenant id</param>
        /// <returns>combined key</returns>
        public static string BuildPartitionKey(string tenantId)
        {
            return Entity_Type + tenantId;
        }

        public override string ToString()
        {
            return "TenantId = " + TenantId + "; ";
        }
    }
}
