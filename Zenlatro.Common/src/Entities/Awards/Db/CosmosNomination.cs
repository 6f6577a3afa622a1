/*
 * Wraps a Nomination with tenant and site ids so it can be stored in Cosmos DB. All nominations of
 * one campaign within a site share a partition, and the document id is the nomination entity's Id.
 * Each document expires after a fixed ttl. Validate adds the TenantId and SiteId checks to the
 * nomination's own checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Awards.Db
{
    public class CosmosNomination : Nomination, ICosmosEntity, IAzureResource, IValidatable
    {
        public const string Entity_Type = "AN-";
        /// <summary>
        /// 365 × 86,400 = 31,536,000 seconds, which is one non-leap year.
        /// </summary>
        private const long OneYearsSecs = 31536000;
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public CosmosNomination()
        {
        }

        public CosmosNomination(string tenantId, string siteId, Nomination nomination) : base(nomination)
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

        public long ttl => OneYearsSecs;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);
            vr.CheckRequired($"{prefix}TenantId", TenantId);
            vr.CheckRequired($"{prefix}SiteId", SiteId);
            return vr;
        }

        /// <summary>
        /// Joins the parts with no separator: site "S1" and campaign "C7" give "AN-S1C7".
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
