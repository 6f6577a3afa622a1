/*
 * Records a failure involving a stored entity. The constructor copies the entity's id and
 * partition key, plus its tenant and site when it is also an IAzureResource. Records are
 * partitioned per site and expire after a week by default.
 */
using Zenlatro.Common.Interfaces;
using System;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class CosmosFailure : IAzureResource
    {

        public CosmosFailure() { }

        public CosmosFailure(ICosmosEntity ce, string failedContainerName, string message)
        {
            // The id reuses FailedId, so two failures for the same entity id in the same site get
            // the same id and partition.
            FailedId = ce.id;
            FailedPartitionKey = ce.PartitionKey;
            FailedContainerName = failedContainerName;
            Message = message;
            if (ce is IAzureResource air)
            { 
                SiteId = air.SiteId;
                TenantId = air.TenantId;
            }
        }

        public string Message { get; set; }

        public string FailedContainerName { get; set; }

        public string FailedPartitionKey { get; set; }

        public string FailedId { get; set; }

        public DateTime FailedDate { get; set; } = DateTime.UtcNow;

        #region IAzureResource

        public string EntityType => Entity_Type;

        public static readonly string Entity_Type = "CF";

        public long ttl { get; set; } = OneWeekSecs;

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string PartitionKey => BuildPartitionKey(SiteId);

        public string id => FailedId;

        public override string ToString() => $"{nameof(CosmosFailure)} ({id}) for {nameof(TenantId)}: {TenantId}; {nameof(SiteId)}: {SiteId}";

        #endregion IAzureResource

        public static string BuildPartitionKey(string siteId) => Entity_Type + siteId;

        /// <summary>
        /// Seven days is 604,800 seconds.
        /// </summary>
        private static readonly long OneWeekSecs = (long)TimeSpan.FromDays(7).TotalSeconds;
    }
}
