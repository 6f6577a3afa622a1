/*
 * Wraps a scheduled request call as a Cosmos DB document by supplying partition key, entity type,
 * id and time-to-live, and extends its validation. Documents are partitioned per tenant under the
 * "SRC-" prefix. The ttl stays long while CompletedDate is null and becomes short once the call
 * has completed.
 */
namespace Zenlatro.Common.Scheduler
{
    using Zenlatro.Common.Entities.Rest;
    using Zenlatro.Common.Entities.Scheduler;
    using Zenlatro.Common.Interfaces;
    using Zenlatro.Common.Interfaces.Rest;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;

    /// <summary>
    /// A ScheduledRequestCall saved in a Datastore; support PartitionKeys etc
    /// </summary>
    public class CosmosScheduledRequestCall : ScheduledRequestCall, ICosmosEntity, IValidatable
    {
        public const string Entity_Type = "SRC-";
        /// <summary>
        /// 365 days in seconds: 365 × 86,400 = 31,536,000. With ExpiresAfterCompletionSeconds 3600,
        /// ttl is 31,539,600 while active and 3601 once CompletedDate is set.
        /// </summary>
        public const long DefaultTtl = 365 * 60 * 60 * 24;

        /// <summary>
        /// Newtonsoft uses this parameterless constructor when reading stored documents.
        /// </summary>
        [JsonConstructor]
        public CosmosScheduledRequestCall() : base() { }

        public CosmosScheduledRequestCall(ScheduledRequestCall src) : base(src) { }

        #region ICosmosEntity
        public string PartitionKey { get => BuildPartitionKey(TenantId); }

        public string EntityType { get => Entity_Type; }

        public string id { get => Id ?? "?"; }

        /// <summary>
        /// Time to Live; if the job is still active (CompletedDate is null) the long timespan, otherwise super short; see:  https://docs.microsoft.com/en-us/azure/cosmos-db/time-to-live
        /// </summary>
        public long ttl { get => !CompletedDate.HasValue ? DefaultTtl + Request.ExpiresAfterCompletionSeconds : Request.ExpiresAfterCompletionSeconds + 1; }
        #endregion

        #region IValidatable
        /// <summary>
        /// Hides rather than overrides the base Validate, so it runs only when called through this
        /// type. After the base checks pass, a ScheduledDate already in the past is moved to the
        /// current UTC time, which changes Request itself.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var rval = base.Validate(prefix);
            if (!rval.IsError())
            {
                if (Request.ScheduledDate < DateTime.UtcNow)
                {
                    Request.ScheduledDate = DateTime.UtcNow;
                }
            }
            return rval;
        }
        #endregion

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Tenant "t1" gives "SRC-t1"; PartitionKey uses this, so queries should build keys the
        /// same way.
        /// </summary>
        public static string BuildPartitionKey(string tenantId)
        {
            return Entity_Type + tenantId;
        }
    }
}
