/*
 * Extends the task progress record with tenant and site keys, a fixed entity type, a partition key
 * and a ttl so it can be stored as a Cosmos document. Validate checks the keys and the name and
 * assigns a GUID Id when none is set, so it should run before the first save. The two-argument
 * MarkCompleted stamps completion through the base class and then replaces the thirty-day ttl, for
 * example with ThreeDaySecs. MinCopy starts a fresh record for the same task and place.
 */
using System;
using System.Collections.Generic;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Wraps TaskState so that it can be saved in cosmos
    /// </summary>
    public class CosmosTaskState : TaskState, ICosmosEntity
    {
        public const string Entity_Type = "TS";
        /// <summary>
        /// Lifetimes in seconds: one day is 86400, three days 259200 and thirty days 2592000.
        /// </summary>
        public const long OneDaySecs = 24 * 60 * 60;
        public const long ThreeDaySecs = 3 * OneDaySecs;
        public const long ThirtyDaySecs = 30 * OneDaySecs;

        public static readonly String BatchNotificationsName = "BatchNotifications";
        public static readonly String BatchEmailsName = "BatchEmails";
        public static readonly String BatchSmsName = "BatchSms";
        public static readonly String UpgradeCommentsName = "UpgradeComments";
        public static readonly String UpgradeItemReadReceiptsName = "UpgradeItemReadReceipts";


        public const string DeleteTaskName = "DeleteData";

        public const string UpgradeData = "UpgradeData";

        public const string ExtendSourceTaskId = "SourceTaskId";

        // For 30 days...
        public long ttl { get; set; } = ThirtyDaySecs;

        // Needed for deserialize...
        [JsonConstructor]
        public CosmosTaskState() { }

        public CosmosTaskState(string id, string name, string submittedBy = "") : base(id, name, submittedBy)
        {
        }

        public CosmosTaskState(string id, string name, string submittedBy, string tenantId, string siteId) : base(id, name, submittedBy)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        /// <summary>
        /// Extend is null until assigned, and MinCopy does not carry it over.
        /// </summary>
        public Dictionary<String, String> Extend { get; set; }
        #region Lookup keys
        /// <summary>
        /// Computed from SiteId on each read, so tasks of one site share a partition: SiteId "s1"
        /// gives "TSs1", and a null SiteId gives just "TS".
        /// </summary>
        public string PartitionKey { get { return BuildPartitionKey(SiteId); } }
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string EntityType { get { return Entity_Type; } }
        public string id { get { return Id; } }

        #endregion

        public ValidationResponse Validate(String prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequired("TenantId", TenantId);
            response.CheckRequired("SiteId", SiteId);
            response.CheckRequired("Name", Name);

            // This will allow Id's to be passed in if desirable...
            if (Validator.IsNullOrEmpty(Id))
            {
                // This runs even when the required checks above failed, so Validate always leaves
                // an Id set.
                Id = Guid.NewGuid().ToString();
            }

            return response;
        }

        public void MarkCompleted(long ttl, String status = null)
        {
            this.MarkCompleted(status);
            this.ttl = ttl;
        }

        public override void MarkCompleted(String status = null)
        {
            base.MarkCompleted(status);
        }

        public static new CosmosTaskState ValueOf(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            return JsonConvert.DeserializeObject<CosmosTaskState>(json);
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id + ", Name:" + this.Name;
        }

        public static string BuildPartitionKey(String siteId)
        {
            return Entity_Type + siteId;
        }

        // This makes minimal copy of the current state (without additional KeyInfo attributes)
        public CosmosTaskState MinCopy()
        {
            // Everything else starts over: StartDate becomes now, counters and lists reset, Status
            // falls back to its generated text, Data and Extend are empty and ttl returns to
            // thirty days.
            return new CosmosTaskState(this.Id, this.Name, this.SubmittedBy, this.TenantId, this.SiteId) { QueueDeliveries = this.QueueDeliveries };
        }
    }
}
