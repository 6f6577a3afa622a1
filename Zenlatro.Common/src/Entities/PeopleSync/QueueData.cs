/*
 * Holds one people-sync queue item: table keys, the target tenant and object, a title, a
 * continuation token and an initial-sync flag. The parameterised constructor sets every property
 * except ContinuationToken, which stays empty.
 */
using Zenlatro.Common.Enums.PeopleSync;

namespace Zenlatro.Common.Entities.PeopleSync
{
    public class QueueData
    {
        public string PartitionKey { get; set; } = string.Empty;
        public string RowKey { get; set; } = string.Empty;
        public QueueType QueueType { get; set; } = QueueType.None;
        public string ObjectId { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string ContinuationToken { get; set; } = string.Empty;
        /// <summary>
        /// True by default, so an item built with the parameterless constructor counts as part of
        /// an initial sync until it is changed.
        /// </summary>
        public bool InitialSync { get; set; } = true;

        public QueueData()
        {
        }

        public QueueData(string partitionKey, string rowKey, string tenantId, QueueType type, string objectId, string title, bool initialSync)
        {
            PartitionKey = partitionKey;
            RowKey = rowKey;
            ObjectId = objectId;
            TenantId = tenantId;
            Title = title;
            InitialSync = initialSync;
            QueueType = type;
        }
    }
}
