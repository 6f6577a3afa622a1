using Zenlatro.Common.Enums.Ai;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>
    /// Identifies an asset on SharePoint: either a document (we use the underlying list item ID because Document ID can "change"),
    /// a content item, or an article in either case via the item's list or folder membership, and then item ID.
    /// Note that the Id generated from a AiAssetIdentifier is defined elsewhere and by the client.
    /// </summary>
    public class AiAssetIdentifier
    {
        public AiAssetIdentifier() { }

        public AiAssetIdentifier(string listId, string itemId)
        {
            ListId = listId;
            ItemId = itemId;
        }

        /// <summary>Document library ID or content list ID containing the target document or content item, and which was originally passed to the search responsible for creating this ID by the client.</summary>
        public string ListId { get; set; }

        /// <summary>Document list item ID (not Document ID - which can change) or content item (list item) ID, and which was originally passed to the search responsible for creating this ID by the client.</summary>
        public string ItemId { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is AiAssetIdentifier))
                return false;
            // The type check above guarantees this cast succeeds, and it routes to the typed
            // overload.
            return Equals((AiAssetIdentifier)obj);
        }

        public bool Equals(AiAssetIdentifier aid)
        {
            // Nulls are swapped for different values on each side, so two identifiers that both
            // have a null ListId or ItemId compare unequal. Only both fields matching exactly,
            // case-sensitively, gives true.
            return aid != null && (Validator.Nvl(ListId, "x").Equals(Validator.Nvl(aid.ListId, "y")) && Validator.Nvl(ItemId, "x").Equals(Validator.Nvl(aid.ItemId, "y")));
        }

        public override int GetHashCode()
        {
            // Hashes are added with wrapping int overflow, so any sum is valid. Equal identifiers
            // give equal hashes because each field is hashed on its own before the two are
            // combined.
            return Validator.Nvl(ListId, "x").GetHashCode() + 3 * Validator.Nvl(ItemId, "y").GetHashCode();  //simple prime factor and scalar
        }

        public string AsDocumentAssetId()
        {
            // Builds the same format as AiAssetMetadataBase.Id for a document, so it matches a
            // stored document's Id. For example, list "L1" and item "7" give "D-L1-7".
            return AiAssetMetadataBase.BuildAssetId(AiAssetMetadataBase.AssetTypeDocument, ListId, ItemId);   //e.g., "D-" + ListId + "-" + ItemId;
        }

        public string AsContentAssetId()
        {
            return AiAssetMetadataBase.BuildAssetId(AiAssetMetadataBase.AssetTypeContentItem, ListId, ItemId);  //e.g., "I-" + ListId + "-" + ItemId;
        }
        public string AsPageAssetId()
        {
            return AiAssetMetadataBase.BuildAssetId(AiAssetMetadataBase.AssetTypePage, ListId, ItemId);   //e.g., "P-" + ListId + "-" + ItemId;
        }
    }
}
