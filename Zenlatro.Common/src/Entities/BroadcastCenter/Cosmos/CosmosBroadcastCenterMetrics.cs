/*
 * Wraps a copy of BroadcastCenterMetrics with tenant and site ids so it can be stored as a Cosmos
 * entity. Its partition key is "BCM-" plus the site id, and it never expires. Validation runs the
 * base checks first and then requires TenantId and SiteId.
 */
using System;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.BroadcastCenter.Cosmos
{
    public class CosmosBroadcastCenterMetrics : BroadcastCenterMetrics, ICosmosEntity
    {
        public const string Entity_Type = "BCM-";

        public CosmosBroadcastCenterMetrics()
        {
        }

        public CosmosBroadcastCenterMetrics(string tenantId, string siteId, BroadcastCenterMetrics bcm) : base(bcm)
        {
            this.TenantId = tenantId;
            this.SiteId = siteId;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        /// <summary>
        /// Declared with new rather than override, so the tenant and site checks run only when the
        /// variable's static type is this class; through a BroadcastCenterMetrics reference only
        /// the base checks run.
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
        public string PartitionKey { get { return CosmosBroadcastCenterMetrics.BuildPartitionKey(SiteId); } }

        /// <summary>
        /// Type of the Entity
        /// </summary>     
        public string EntityType { get { return CosmosBroadcastCenterMetrics.Entity_Type; } }

        /// <summary>
        /// Falls back to "?" when Id is null, so the stored document always carries a non-null id.
        /// </summary>
        public new string id { get { return this.Id == null ? "?" : this.Id; } }

        /// <summary>
        /// Time to live in seconds.
        /// Set to -1 for no Timeout
        /// </summary>
        public long ttl { get { return -1; } }

        /// <summary>
        /// For siteId "S12" this yields "BCM-S12"; a null siteId yields just "BCM-".
        /// </summary>
        public static string BuildPartitionKey(string siteId)
        {
            return CosmosBroadcastCenterMetrics.Entity_Type + siteId;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }
}
