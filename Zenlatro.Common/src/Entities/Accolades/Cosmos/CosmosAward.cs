/*
 * Stores an award as a Cosmos entity in the shared "AA-" accolade partition for its site. The
 * constructors copy the award and then flatten its nomination process: the process metadata's
 * owners and start role are lifted onto the entity, and the nested process is dropped. Validate
 * repeats that flattening, so a validated instance also holds no nested process.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.TeamProcess;
using Zenlatro.Common.Enums.Accolades;
using Zenlatro.Common.Interfaces;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Accolades.Cosmos
{
    public class CosmosAward : Award, ICosmosEntity
    {
        public CosmosAward()
        {
        }

        /// <summary>
        /// Delegates to the tenant and site constructor, so both paths copy the award and flatten
        /// its nomination process.
        /// </summary>
        public CosmosAward(AzureCustomerIdentifier customer, Award award) :
            this(customer.TenantId, customer.SiteId, award)
        {
        }

        public CosmosAward(string tenantId, string siteId, Award award) :
            base(award)
        {
            TenantId = tenantId;
            SiteId = siteId;
            SetNominationProcessData(award.NominationProcess);
        }

        public ISet<UserBase> Owners { get; set; }
        public string StartRoleId { get; set; }

        /// <summary>
        /// Copies the owners and start role only when both the process and its metadata exist, and
        /// then clears NominationProcess. With a null process or null metadata, nothing changes and
        /// any existing Owners and StartRoleId stay.
        /// </summary>
        public void SetNominationProcessData(Process process)
        {
            if (process != null &&
                process.Metadata != null)
            {
                Owners = process.Metadata.Owners;
                StartRoleId = process.Metadata.StartRoleId;
                // Clearing the process keeps only the two lifted fields on the entity; a later
                // call with the now-null property does nothing.
                NominationProcess = null;
            }
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        /// <summary>
        /// Awards use the same partition key as recognitions, so both accolade kinds for one site
        /// share the partition "AA-" plus site id.
        /// </summary>
        public string PartitionKey => CosmosAccolade.BuildPartitionKey(SiteId);
        public string EntityType => CosmosAccolade.Entity_Type;
        public string id => Id;
        public long ttl => -1; //No Expiration -1

        /// <summary>
        /// Hides the base method with new, so only calls through a CosmosAward reference run these
        /// checks and the flattening.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);
            result.CheckRequired($"{prefix}TenantId", TenantId);
            result.CheckRequired($"{prefix}SiteId", SiteId);
            // Flattening runs after the checks, so the base validation still sees the nested
            // process.
            SetNominationProcessData(NominationProcess);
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
