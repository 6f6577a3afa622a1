using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Ai;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>Basic identifying information for a SharePoint document (where the item ID is the document list item ID - NOT the document ID - and the list ID is the document library list ID), content item asset (identified by a content list item ID), or SharePoint article supproted by the Zenlatro.AiSearchService.
    /// Note that the Id generated from a AiAssetIdentifier is defined elsewhere and by the client.
    /// NOTE: this class is used as a base class for use with the extraction search service appliation, and is NOT extended by applications referencing this libary.</summary>
    public class AiAssetMetadataBase : IValidatable
    {
        /// <summary>
        /// Asset types are compared with case-sensitive ==. The static Is...Asset checks read only
        /// the first character of an ID, so each code must stay a single character.
        /// </summary>
        public const string AssetTypeDocument = "D";  //always upper case
        public const string AssetTypeContentItem = "I";  //always upper case
        /// <summary>
        /// L and F fail the AssetType check in Validate and are not counted by RequiresProcessing.
        /// Only IsListAsset and IsFolderAsset recognise them.
        /// </summary>
        public const string AssetTypeList = "L";  //always upper case
        public const string AssetTypeFolder = "F";  //always upper case
        public const string AssetTypePage = "P";  //zenlatro page always prefixed with P...viz. Page

        public string SiteIdWebId { get; set; } //each SharePoint site or web (depending on approach) has a unique Id

        public string ContentAppId { get; set; } //app id (e.g., Content Manager), if any, origination this asset (SharePoint or not).

        public string SiteUrl { get; set; }  //site URL (for domain value, SiteIdWebId could be used)

        /// <summary>Asset location in SPSite's SPWeb document library (corresponds to SharePoint list ID), content item list, or page folder if asset type is page.</summary>
        public string ListId { get; set; }

        /// <summary>SharePoint list item ID that identifies a supported asset type (does NOT refer to a SharePoint document ID if the asset type is a SharePoint document, but rather to the underlying list item ID).</summary>
        public string ItemId { get; set; }

        public string ItemTitle { get; set; }  //for page assets: used as name and for search

        public string ItemAkId { get; set; }

        public string ItemLanguageId {
            get; set;
        }

        /// <summary>Reference (not including path due to special characters and length limitations of ASP.NET; e.g., No.1.Jan.2020.pdf vs. /Clients/All%20Hands%20of%201%27s%20&quot;More%20Than%206%201%EF%BC%8F2.pdf) name of asset (SharePoint document name).</summary>
        public string FileName {
            get; set;
        }

        /// <summary>Fully qualified SharePoint path to asset from server root; set to Id by Validate when empty for assets that do not require processing.</summary>
        public string AssetPath {
            get;set;
        }

        /// <summary>Brief description of asset type ("D" = document, "I" = content item, "P" = page), set to Document by default.
        /// use AssetTypeDocument, AssetTypeContentItem, or AssetTypePage as values when initializing.</summary>
        public string AssetType { get; set; } = AssetTypeDocument;

        public string FolderId { get; set; } //if document asset type, and if documents are in folders

        /// <summary>Trigger for embedding process and value is only advanced by embedding process; see expected values under EmbeddingStatus.</summary>
        public EmbeddingStatus EmbeddingStatus { get; set; } = default(Enums.Ai.EmbeddingStatus);

        /// <summary>Embedding process failure details (filled in by embedding handler process).</summary>
        public string EmbeddingStatusMessage { get; set; }

        public AiAssetMetadataBase() { }

        /// <summary>
        /// Copies every property one by one. A new property must be added here too, or copies lose
        /// it, and a null src throws.
        /// </summary>
        public AiAssetMetadataBase(AiAssetMetadataBase src)
        {
            SiteIdWebId = src.SiteIdWebId;
            ContentAppId = src.ContentAppId;
            SiteUrl = src.SiteUrl;
            ListId = src.ListId;
            ItemId = src.ItemId;
            ItemTitle = src.ItemTitle;
            FileName = src.FileName;
            AssetType = src.AssetType;
            FolderId = src.FolderId;
            AssetPath = src.AssetPath;
            EmbeddingStatus = src.EmbeddingStatus;
            EmbeddingStatusMessage = src.EmbeddingStatusMessage;
            ItemAkId = src.ItemAkId;
            ItemLanguageId = src.ItemLanguageId;
        }

        /// <summary>
        /// Computed on each read, so changing AssetType, ListId or ItemId changes the Id. For
        /// example, "I", "list1" and "42" give "I-list1-42".
        /// </summary>
        public string Id { get => BuildAssetId(AssetType, ListId, ItemId); }

        /// <summary>
        /// Validate also changes the object. It may raise EmbeddingStatus to Pending, set it to
        /// NotApplicable, or fill an empty AssetPath, and these changes stay even when the response
        /// holds errors.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequired(prefix + "SiteIdWebId", SiteIdWebId, false);
            response.CheckRequired(prefix + "ListId", ListId, false);
            response.CheckRequired(prefix + "ItemId", ItemId, false);
            response.CheckIsTrue(AssetTypeDocument == AssetType || AssetTypeContentItem == AssetType || AssetTypePage == AssetType,
                prefix + "AssetType", AssetType + " is invalid; must be either: " + AssetTypeDocument + ", " + AssetTypeContentItem + " or " + AssetTypePage);
            if (RequiresProcessing())  //requires processing (document, content item or page)
            {
                response.CheckRequired(prefix + "AssetPath", AssetPath, false);
                // Relies on the enum's numeric order. A status below Pending is raised to Pending,
                // while one at or above it is left as is, so a later stage is not rewound.
                if (EmbeddingStatus < EmbeddingStatus.Pending)  //must be pending if an attempt to re-process document or content item
                    EmbeddingStatus = EmbeddingStatus.Pending;
            }
            else //does not require processing
            {
                // Since RequiresProcessing tests the same three types as the AssetType check
                // above, this branch runs only for other types such as L or F. Those types have
                // already added an AssetType error.
                EmbeddingStatus = EmbeddingStatus.NotApplicable;
                // Afterwards AssetPath is never empty; it falls back to the built Id, e.g.
                // "L-list1-5".
                if (Validator.IsNullOrEmpty(AssetPath, false))
                    AssetPath = Id;
            }
            return response;
        }

        /// <summary>Returns true if the asset is a Document, ContentItem or Page asset type; false otherwise. </summary>
        public bool RequiresProcessing()
        {
            return AssetTypeDocument == AssetType || AssetTypeContentItem == AssetType || AssetTypePage == AssetType;
        }

        /// <summary>Resets the embedding status to pending and clears the embedding status message.</summary>
        public void PendingEmbeddingProcess()
        {
            EmbeddingStatus = EmbeddingStatus.Pending;
            EmbeddingStatusMessage = null;
        }

        /// <summary>Returns true if the SharePoint IDs are not null and the item ID equals the item expression (item titlea) ID...viz. indicates this is a list item with no language variants.</summary>
        public bool IsListItemLanguageMaster()
        {
            // When ItemId is null this returns false, because Equals(null) is false. If ListId or
            // ItemAkId is null, both this and IsListItemLanguageVariant return false.
            return ListId != null && ItemAkId != null && ItemAkId.Equals(ItemId);  //item ID has not been manipulated in any way
        }

        /// <summary>Returns true if the SharePoint IDs are not null and the item ID is different from the item expression (item title) ID...viz. indicates this is a list item with different item and list IDs (i.e., item ID has been manipulated by some process.</summary>
        public bool IsListItemLanguageVariant()
        {
            return ListId != null && ItemAkId != null && !ItemAkId.Equals(ItemId);
        }

        /// <summary>Builds the asset ID from the asset type ("D" for document, "I" for content item, "P" for page), list ID and item ID.</summary>
        public static string BuildAssetId(string assetType, string listId, string itemId)
        {
            // Nothing is checked or escaped here. A null part becomes empty, so ("D", null, "5")
            // gives "D--5". A part that contains '-' makes the result impossible to split back
            // into its parts.
            return assetType + "-" + listId + "-" + itemId;
        }

        /// <summary>Returns true if assetId value is a document ID, content item ID or page ID, false otherwise.  Used as a basic check before a document or content item is sent for ingestion/embedding.</summary>
        public static bool IsDocumentOrContentItemIdOrPage(string assetId)
        {
            if (Validator.IsNullOrEmpty(assetId, false))
                return false;
            string assetType = assetId.Substring(0, 1);
            return AssetTypeDocument == assetType || AssetTypeContentItem == assetType || AssetTypePage == assetType;
        }

        /// <summary>Returns true if assetId value is a list asset ID, false otherwise. </summary>
        public static bool IsListAsset(string assetId)
        {
            if (Validator.IsNullOrEmpty(assetId, false))
                return false;
            string assetType = assetId.Substring(0, 1);
            return AssetTypeList == assetType;
        }

        public static bool IsFolderAsset(string assetId)
        {
            if (Validator.IsNullOrEmpty(assetId, false))
                return false;
            string assetType = assetId.Substring(0, 1);
            return AssetTypeFolder == assetType;
        }
    }
}
