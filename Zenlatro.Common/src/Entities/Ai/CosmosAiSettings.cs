using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>
    /// Cosmos-persisted AI settings for a tenant.
    /// </summary>
    public class CosmosAiSettings : AiSettings, ICosmosEntity
    {
        /// <summary>
        /// Prefix for the partition key. The key for tenant X is "AI-X".
        /// </summary>
        public const string Entity_Type = "AI-";

        /// <summary>
        /// default ctor
        /// </summary>
        public CosmosAiSettings() { }

        /// <summary>
        /// assigned from source.
        /// </summary>
        /// <param name="src">Values to copy</param>
        public CosmosAiSettings(string tenantId, AiSettings src)
            : base(src)
        {
            // The tenant is not copied from src; it is set here and required by Validate.
            TenantId = tenantId;
        }

        public string TenantId { get; set; }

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
            get => -1;
        }

        /// <summary>
        /// Validate and populate any fields as needed (pre-save).
        /// </summary>
        /// <returns>Validation response (not null)</returns>
        public new ValidationResponse Validate(string prefix = "")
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
