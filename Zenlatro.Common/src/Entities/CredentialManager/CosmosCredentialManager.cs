/*
 * Stores a CredentialManager in Cosmos DB under a tenant. The partition key is "CRM-" plus the
 * tenant id, the Cosmos id mirrors Id, and ttl is fixed at -1, so the item does not expire.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.CredentialManager
{
    public class CosmosCredentialManager : CredentialManager, ICosmosEntity, IValidatable
    {
        public const string Entity_Type = "CRM-";
        public CosmosCredentialManager() : base() { }


        public CosmosCredentialManager(string tenantId, CredentialManager src) : base(src)
        {
            TenantId = tenantId;
        }
        public string TenantId { get; set; }
        /// <summary>
        /// For example, tenant "t1" gives "CRM-t1".
        /// </summary>
        public string PartitionKey => BuildPartitionKey(TenantId);
        public string EntityType => Entity_Type;
        public string id => Id;

        #region Cosmos Properties
        public long ttl => -1;
        #endregion


        #region Methods
        /// <summary>
        /// Replaces the base Validate, which reports nothing, with checks on TenantId and
        /// CredentialId.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();

            response.CheckRequired(prefix + nameof(TenantId), TenantId, false);
            response.CheckRequired(prefix + nameof(CredentialId), CredentialId, false);

            // A GUID is assigned only when both required checks pass and Id is empty.
            if (!response.IsError() && Validator.IsNullOrEmpty(Id, false))
            {
                Id = Guid.NewGuid().ToString();
            }
            return response;
        }
        #endregion

        /// <summary>
        /// The string includes only the tenant and credential ids.
        /// </summary>
        public override string ToString()
        {
            return "TenantId = " + TenantId + "; CredentialId = " + CredentialId;
        }

        public static string BuildPartitionKey(string tenantId)
        {
            return Entity_Type + tenantId;
        }
    }
}
