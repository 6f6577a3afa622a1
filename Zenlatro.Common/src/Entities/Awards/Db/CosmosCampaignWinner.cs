/*
 * Wraps a CampaignWinner with tenant and site ids so it can be stored in Cosmos DB. All winners of
 * one campaign within a site share a partition, and the document id is the winner entity's Id.
 * Unlike the other award documents, each one expires after a fixed ttl. Validate adds the TenantId
 * and SiteId checks to the winner's own checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Awards.Db
{
    public class CosmosCampaignWinner : CampaignWinner, ICosmosEntity, IAzureResource, IValidatable
    {
        public const string Entity_Type = "AW-";
        /// <summary>
        /// 2 × 365 × 86,400 = 63,072,000 seconds, which is 730 days. Leap days are not counted.
        /// </summary>
        private const long TwoYearsSecs = 63072000;
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public CosmosCampaignWinner()
        {
        }

        public CosmosCampaignWinner(string tenantId, string siteId, CampaignWinner winner) : base(winner)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        public string PartitionKey => BuildPartitionKey(SiteId, CampaignId);
        public string EntityType
        {
            get { return Entity_Type; }
        }

        public string id
        {
            get { return Id; }
        }

        public long ttl => TwoYearsSecs;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);
            vr.CheckRequired($"{prefix}TenantId", TenantId);
            vr.CheckRequired($"{prefix}SiteId", SiteId);
            return vr;
        }

        /// <summary>
        /// Joins the parts with no separator: site "S1" and campaign "C7" give "AW-S1C7".
        /// </summary>
        public static string BuildPartitionKey(string siteId, string campaignId)
        {
            return Entity_Type + siteId + campaignId;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }
}
