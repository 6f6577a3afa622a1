/*
 * Stores one document per winner for the latest campaign result, keyed differently from
 * CosmosCampaignWinner. It is built from a CampaignWinnerBase, or straight from a stored winner,
 * whose tenant and site are then copied over. The partition covers a site and campaign, as for
 * winners, but it uses the "AWL-" prefix and the document never expires.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Awards.Db
{
    public class CosmosCampaignWinnerLatest : CampaignWinnerBase, ICosmosEntity, IAzureResource, IValidatable
    {
        public const string Entity_Type = "AWL-";

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public CosmosCampaignWinnerLatest()
        {
        }

        public CosmosCampaignWinnerLatest(CosmosCampaignWinner winner) : base(winner)
        {
            TenantId = winner.TenantId;
            SiteId = winner.SiteId;
        }

        public CosmosCampaignWinnerLatest(string tenantId, string siteId, CampaignWinnerBase winner) : base(winner)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        public string PartitionKey => BuildPartitionKey(SiteId, CampaignId);
        public string EntityType
        {
            get { return Entity_Type; }
        }

        /// <summary>
        /// The document id is the winner's Id, not the entity's own Id. Each partition therefore
        /// holds one id per winner, and Winner must be set before the id is read.
        /// </summary>
        public string id
        {
            get { return Winner.Id; }
        }

        /// <summary>
        /// A ttl of -1 keeps the document with no expiry, unlike the two-year ttl on
        /// CosmosCampaignWinner.
        /// </summary>
        public long ttl => -1;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);
            vr.CheckRequired($"{prefix}TenantId", TenantId);
            vr.CheckRequired($"{prefix}SiteId", SiteId);
            return vr;
        }

        /// <summary>
        /// Site "S1" and campaign "C7" give "AWL-S1C7".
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
