/*
 * Records one action taken on an item, with its timing and outcome, as a stored resource. Every
 * record for the same item type, item and site shares one partition.
 */
using Zenlatro.Common.Interfaces;
using System;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class ActionHistory : IAzureResource
    {
        public string Id { get; set; }

        public string ItemId { get; set; }

        public string ItemEntityType { get; set; }

        public string Action { get; set; }

        public DateTime ActionDate { get; set; } = DateTime.UtcNow;

        public string Actor { get; set; }

        public long ElapsedTimeMs { get; set; } = 0;

        public long ProcessingTimeMs { get; set; }

        /// <summary>
        /// Wait time is elapsed minus processing, floored at zero. For example, 500 elapsed and 120
        /// processing give 380, while 100 elapsed and 150 processing give 0.
        /// </summary>
        public long WaitTimeMs => ElapsedTimeMs <= ProcessingTimeMs ? 0 : ElapsedTimeMs - ProcessingTimeMs;

        public bool? WasSuccessful { get; set; }

        public string Message { get; set; }

        // how long to hold record once created; ttl == -1 == sticky
        public long ttl { get; set; } = -1;

        public static readonly string ActionCreate = "Create";
        public static readonly string ActionUpdate = "Update";

        #region IAzureResource

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string EntityType => ItemEntityType + "AH";

        /// <summary>
        /// Delegates to BuildPartitionKey so a query can build the same key from raw values without
        /// an instance.
        /// </summary>
        public string PartitionKey => BuildPartitionKey(ItemEntityType, ItemId, SiteId);

        public string id => Id;

        public static string BuildPartitionKey(string itemEntityType, string itemId, string siteId) => itemEntityType + "AH" + itemId + siteId;

        #endregion IAzureResource
    }
}
