/*
 * Stores a NamedUserFilter as a Cosmos entity under a tenant and site, with partition key "UF-"
 * plus the site id and no expiry. Equality and hashing use only the id property, so copies with
 * the same id collapse into one in hash-based sets.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.BroadcastCenter.Cosmos
{
    public class CosmosNamedUserFilter : NamedUserFilter, ICosmosEntity
    {
        public const string Entity_Type = "UF-";

        public CosmosNamedUserFilter()
        {
        }

        public CosmosNamedUserFilter(string tenantId, string siteId, NamedUserFilter nuf) : base(nuf)
        {
            this.TenantId = tenantId;
            this.SiteId = siteId;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        /// <summary>
        /// Hides the base Validate rather than overriding it, so the tenant and site checks run
        /// only when it is called through this type.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var response = base.Validate(prefix);
            response.CheckRequired(prefix + "TenantId", TenantId, false);
            response.CheckRequired(prefix + "SiteId", SiteId, false);
            return response;
        }

        /// <summary>
        /// Partition Key is a combination of SiteId and EntityType
        /// </summary>     
        public string PartitionKey { get { return CosmosNamedUserFilter.BuildPartitionKey(SiteId); } }

        /// <summary>
        /// Type of the Entity
        /// </summary>     
        public string EntityType { get { return CosmosNamedUserFilter.Entity_Type; } }

        /// <summary>
        /// Because this returns "?" for a null Id, all filters without an Id share the id "?" and
        /// compare equal.
        /// </summary>
        public new string id { get { return this.Id == null ? "?" : this.Id; } }

        /// <summary>
        /// Time to live in seconds.
        /// Set to -1 for no Timeout
        /// </summary>
        public long ttl { get { return -1; } }

        public static string BuildPartitionKey(string siteId)
        {
            return CosmosNamedUserFilter.Entity_Type + siteId;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }

        // Overrides for de-dup
        public override bool Equals(object obj)
        {           
            // Requires an exact runtime type match, so an instance of a derived type never equals
            // one of this type, even with the same id.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return Equals((CosmosNamedUserFilter)obj);
        }
        public bool Equals(CosmosNamedUserFilter ck)
        {            
            // Matches on id alone; TenantId, SiteId and the base fields are ignored, so filters
            // from different sites with the same id count as equal.
            return ck != null && Validator.Nvl(this.id, "x")
                    .Equals(Validator.Nvl(ck.id, "y"));

        }
        public override int GetHashCode()
        {
            // Hashes the same id that Equals compares, so equal filters always share a hash code.
            return this.id == null ? 0 : this.id.GetHashCode();
        }
    }
}
