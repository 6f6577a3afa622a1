using System;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Reactions.Cosmos
{
    /// <summary>
    /// Stored shape of a reaction, with settable fields so it can be rewritten in place.
    /// </summary>
    public class CosmosReaction
    {
        public CosmosReaction() {}

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string PartitionKey { get; set; }
        public string EntityType { get; set; }
        public string id { get; set; }
        public long ttl { get; set; }

        public string Id { get; set; }
        public UserId Author { get; set; }
        public DateTime LastModifiedDate { get; set; }
        /// <summary>
        /// The identity and name of the Reactioned item
        /// </summary>
        public ItemReferenceBase Item { get; set; }

        /// <summary>
        /// FK to the ReactionType
        /// </summary>
        public string ReactionTypeId { get; set; }

        /// <summary>
        /// Id of the Reaction in the Source system.
        /// </summary>
        public string LegacyId { get; set; }

        /// <summary>
        /// Url to the Reactioned Item
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Moves a reaction to a new item id. The old id is kept in LegacyId, and the document id
        /// is rebuilt to match Reaction.BuildId. Item and Author must not be null.
        /// </summary>
        public void ChangeItemId(string newItemId)
        {
            LegacyId = Item.Id;
            Item.Id = newItemId;
            // A missing parent is filled with the new item id.
            if (Item.ParentId == null)
            {
                Item.ParentId = newItemId;
            }

            // id and Id must stay equal.
            id = Reaction.BuildId(newItemId, Author.Id);
            Id = id;
        }
    }
}
