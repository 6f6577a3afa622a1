/*
 * Stores an upgrade asset as a Cosmos DB document for one tenant and site. The constructor copies
 * the asset and derives the document id from its category and asset id. The partition key is
 * computed from SiteId on each read, and ttl -1 keeps the document from expiring. Validate adds
 * version, details, tenant and site checks to the base checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Upgrade.Cosmos
{
    /// <summary>
    /// A detailed description of the upgrade settings and needs for the asset in the cloud.
    /// </summary>
    public class CosmosUpgradeAsset : UpgradeAsset, ICosmosEntity
    {
        public const string Entity_Type = "UA-";

        public CosmosUpgradeAsset()
        {
        }

        public CosmosUpgradeAsset(string tenantId, string siteId, UpgradeAsset upgradeAsset) : base(upgradeAsset)
        {
            TenantId = tenantId;
            SiteId = siteId;
            // For example, category Data and asset Comments give id Data.Comments.
            this.id = UpgradeAsset.BuildId(upgradeAsset.AssetCategory, upgradeAsset.AssetId);
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        /// <summary>
        /// For example, SiteId abc gives UA-abc.
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId);

        public string EntityType => Entity_Type;

        public string id { get; set; }

        public long ttl => -1;

        /// <summary>
        /// This is declared new, not override, so a call through an UpgradeAsset-typed reference
        /// runs only the base checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);

            vr.CheckRequired(prefix + nameof(Version), Version);
            vr.CheckRequiredAndValid(prefix + nameof(UpgradeDetails), UpgradeDetails);
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);

            return vr;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }
}
