/*
 * Defines the payload for writing list items. A request holds items and a read-only update flag,
 * and each item pairs an id with a field dictionary and an optional file upload. Upload content is
 * sent in pieces marked first and last, and ChunkUpload tracks one chunked transfer by id and
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    [Serializable]
    [DataContract]
    public class ListItemsRequest
    {
        [DataMember]
        public List<ListItem> Items { get; set; }
        [DataMember]
        public bool NeedReadOnlyFieldUpdate { get; set; }
    }

    [Serializable]
    [DataContract]
    public class ListItem
    {
        /// <summary>
        /// Defaults to "0" when the caller gives no id.
        /// </summary>
        [DataMember]
        public string ItemId { get; set; } = "0";
        [DataMember]
        public Dictionary<string, object> Item { get; set; }
        [DataMember]
        public UploadContent Upload { get; set; }
    }

    [Serializable]
    [DataContract]
    public class UploadContent
    {
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public string ServerRelativePath { get; set; }
        [DataMember]
        public bool OverWrite { get; set; }
        [DataMember]
        public string FileContent { get; set; }
        [DataMember]
        public bool IsFirstChunk { get; set; }
        [DataMember]
        public bool IsLastChunk { get; set; }
    }

    [Serializable]
    [DataContract]
    public class ChunkUpload
    {
        /// <summary>
        /// Each new instance gets a fresh random Guid and starts at offset zero, so every instance
        /// starts with its own id unless one is assigned.
        /// </summary>
        [DataMember]
        public Guid UploadId { get; set; } = Guid.NewGuid();
        [DataMember]
        public long FileOffset { get; set; } = 0;
    }
}
