/*
 * Wraps an EmployeeAward with tenant and site ids so it can be stored in Cosmos DB. Each
 * employee's awards within a site share one partition, and the document id is the award entity's
 * Id. Each document expires after a fixed ttl. Validate adds the TenantId and SiteId checks to the
 * base checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Awards.Db
{
    public class CosmosEmployeeAward : EmployeeAward, ICosmosEntity, IAzureResource, IValidatable
    {
        public const string Entity_Type = "EA-";
        /// <summary>
        /// 5 × 365 × 86,400 = 157,680,000 seconds, which is 1,825 days. Leap days are not counted.
        /// </summary>
        private const long FiveYearsSecs = 157680000;
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public CosmosEmployeeAward()
        {
        }

        public CosmosEmployeeAward(string tenantId, string siteId, EmployeeAward award) : base(award)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        /// <summary>
        /// Reads Employee.Id, so Employee must be set before the partition key is read.
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId, Employee.Id);
        public string EntityType
        {
            get { return Entity_Type; }
        }

        public string id
        {
            get { return Id; }
        }

        public long ttl => FiveYearsSecs;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);
            vr.CheckRequired($"{prefix}TenantId", TenantId);
            vr.CheckRequired($"{prefix}SiteId", SiteId);
            return vr;
        }

        /// <summary>
        /// Joins the parts with no separator: site "S1" and employee "E9" give "EA-S1E9".
        /// </summary>
        public static string BuildPartitionKey(string siteId, string employeeId)
        {
            return Entity_Type + siteId + employeeId;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }
}
