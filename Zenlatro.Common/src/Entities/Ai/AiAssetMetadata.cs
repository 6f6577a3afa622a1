using System;
using System.Collections.Generic;
using System.Xml.Linq;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Ai;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>Common metadata to describe a SharePoint document (where the item ID is the document list item ID - NOT the document ID - and the list ID is the document library list ID),
    /// content item (asset identified by a content list and item ID), or SharePoint article in terms of its list or folder membership, and item ID, supported by the Zenlatro.AiSearchService.
    /// Note that the Id generated from a AiAssetIdentifier is defined elsewhere and by the client.</summary>
    public class AiAssetMetadata : AiAssetMetadataBase
    {
        public AiAssetMetadata() { }

        public AiAssetMetadata(AiAssetMetadataBase src, UserBase user) : base(src)
        {
            User = user;
            PostedDate = DateTime.UtcNow;
        }

        public AiAssetMetadata(AiAssetMetadata src) : base(src)
        {
            User = src.User;
            PostedDate = src.PostedDate;
            KnowledgeBucketIds = src.KnowledgeBucketIds;
        }

        /// <summary>Name user or app - with ID - responsible for publishing the document or content item (which triggers embedding process and data in AiEmbeddingStoreProvider & AiSearchIndexProvider).</summary>
        public UserBase User { get; set; }

        /// <summary>Date (always UTC format - ends with "Z") asset (document or content item) was last posted/updated.</summary>
        public DateTime PostedDate { get; set; } = DateTime.UtcNow;

        /// <summary>IDs (possibly null) of user-defined grouping of assets - e.g., HR Policies - used by agent data sources to reduce memory KB footprint for given agent.</summary>
        public ISet<string> KnowledgeBucketIds {
            get;
            set;
        }

        /// <summary>Add knowledge bucket ID (if not already preset) and ensure if not already present in lazy set. Returns true if the mapping was added; false if it was already present.</summary>
        public bool AddKnowledgeBucketId(string knowledgeBucketId)
        {
            if (KnowledgeBucketIds == null)
                KnowledgeBucketIds = new HashSet<string>();
            return KnowledgeBucketIds.Add(knowledgeBucketId);
        }

        /// <summary>Remove knowledge bucket ID if present (possible to be not present, in which case false is returned). Return true if the knowledge bucket ID was removed.</summary>
        public bool RemoveKnowledgeBucketId(string knowledgeBucketId)  //forced into boolean return for ISet interface
        {
            return KnowledgeBucketIds?.Remove(knowledgeBucketId) ?? false;
        }
    }
}
