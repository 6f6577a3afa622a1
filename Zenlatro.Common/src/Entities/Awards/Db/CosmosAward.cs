/*
 * Wraps an Award with tenant and site ids so it can be stored as a Cosmos DB document. The
 * document id is the award Id, and all awards of one site share one partition key. A ttl of -1
 * means the document never expires. Validate adds TenantId and SiteId checks to the award's own
 * checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Awards.Db
{
    public class CosmosAward : Award, ICosmosEntity, IAzureResource, IValidatable
    {
        public const string Entity_Type = "CA-";
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public CosmosAward()
        {
        }

        public CosmosAward(string tenantId, string siteId, Award award) : base(award)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        public string PartitionKey => BuildPartitionKey(SiteId);
        public string EntityType
        {
            get { return Entity_Type; }
        }

        public string id
        {
            get { return Id; }
        }

        public long ttl => -1;

        /// <summary>
        /// This hides Award.Validate rather than overriding it, so a call through an Award-typed
        /// reference runs only the base checks.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);
            vr.CheckRequired($"{prefix}TenantId", TenantId);
            vr.CheckRequired($"{prefix}SiteId", SiteId);
            return vr;
        }

        /// <summary>
        /// Joins the prefix and the site id: site "S1" gives "CA-S1".
        /// </summary>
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
