/*
 * Queue message for people sync that extends QueueData with a request id and a sync bookmark. The
 * full constructor passes the routing and sync fields to the base class and sets its own two.
 */
using System;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Enums.PeopleSync;
using Newtonsoft.Json;

namespace Zenlatro.Portal.Common.Entities.PeopleSync
{
    [Serializable]
    public class PeopleSyncQueueData : QueueData
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SyncBookmarks Bookmark { get; set; } = new SyncBookmarks();
        
        public PeopleSyncQueueData()
        {
        }

        public PeopleSyncQueueData(string partitionKey, string rowKey, string tenantId, QueueType type, string objectId,
            string title, bool initialSync, string currentRequestId, SyncBookmarks bookmark = null) : base(partitionKey, rowKey, tenantId,
             type, objectId, title, initialSync)
        {
            CurrentRequestId = currentRequestId;
            // A null bookmark argument is replaced by an empty SyncBookmarks, so this constructor
            // never leaves Bookmark null.
            Bookmark = bookmark ?? new SyncBookmarks();
        }

        public string CurrentRequestId { get; set; }
    }
}
