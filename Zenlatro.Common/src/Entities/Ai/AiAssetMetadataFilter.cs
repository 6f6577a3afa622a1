using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Ai;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Ai
{
    /// <summary>Describes the search filter used to retrive a pageable list of AiAssetMetadata objects.  Note that the search does not support a position marker, and therefore sets the SupportsPagePosition property value to false.</summary>
    public class AiAssetMetadataFilter : PageFilter, IValidatable
    {
        /// <summary>
        /// These are public static fields that are not readonly. Reassigning one changes the
        /// default order for every caller in the process.
        /// </summary>
        public static OrderBy PostedDateOrderBy = new OrderBy("PostedDate", true);  //documents sorted by posted date

        public static OrderBy ItemTitleOrderBy = new OrderBy("ItemTitle", true);  //documents sorted by item title

        /// <summary>Customer making the request (used to retrieve database pelased on customer string...if null, default database used (Zenlatro repo).</summary>
        public AzureCustomerIdentifier Customer { get; set; }

        /// <summary>Filter on search by siteId (should also/always match Customer property value).</summary>
        public string SiteIdWebId { get; set; }

        /// <summary>Content language (core must still add preferred language value as a prioritized (not required) string search term to the query, with all language values in this case).</summary>
        public LanguagePreference Language { get; set; }

        public string AssetType { get; set; } //document or content item

        /// <summary>Optional collection of knowledge bucket IDs to filter on (using exact match).</summary>
        public ISet<string> KnowledgeBucketIds { get; set; }

        /// <summary>Optional collection of SharePoint folder (item) IDs to filter on (using exact match).</summary>
        public ISet<string> FolderIds { get; set; }

        public string ItemTitle { get; set; }  //for page assets: used as name and for search

        /// <summary>Reference (not including path due to special characters and length limitations of ASP.NET name of document (SharePoint document name guaranteed unique for folder location).</summary>
        public string FileName { get; set; }

        public string UserId { get; set; }  //ID of user that updated/published the asset
        public string UserDisplayName { get; set; } //display name of user that updated /published the asset

        /// <summary>Date range to start searching (to end of current date); see format details under https://learn.microsoft.com/en-us/azure/search/search-query-odata-comparison-operators,
        /// for an example date range filter (by PostedDate value) of '2011-01-10T02:20:07Z' (notative quotes indicate part of filter specification and required; 'Z' suffix is required as-is). Example filter string: search for documents posted on AFTER May 12th, 2023 00:00:00.000 Zulu Time*, but in this case assuming Finland time is 1:30 PM: use "PostedDate - gt '2023-05-12T12:30:00.000Z'".</summary>
        public string PostedDateFromUtc { get; set; }

        /// <summary>Date to end searching; see format details under https://learn.microsoft.com/en-us/azure/search/search-query-odata-comparison-operators,
        /// for an example date range filter (by PostedDate value) of '2011-01-10T02:20:07Z' (note quotes are required as-is).</summary>
        public string PostedDateToUtc { get; set; }

        public string ContentAppId { get; set; } //app id (e.g., Content Manager), if any, origination assets  (value can be null to return any origin)

        /// <summary>
        /// Zero is the default when no status filter is given.
        /// </summary>
        public ushort EmbeddingStatus { get; set; } = 0;

        public AiAssetMetadataFilter() : base() { SupportsPagePosition = false;  }

        public AiAssetMetadataFilter(AzureCustomerIdentifier customer, LanguagePreference lang, ushort pageIndex, ushort pageSize, OrderBy orderBy, string siteIdWebId, string assetType = null, ISet<string> knowledgeBucketIds = null, ISet<string> folderIds = null, string itemTitle = null, string fileName = null,
            string userId = null, string userDisplayName = null, string postedDateFromUtc = null, string postedDateToUtc = null, string contentAppId = null, ushort embeddingStatus = 0)
            : base(pageIndex, pageSize, null, orderBy)
        {
            // This is set after the base constructor runs, so it overrides whatever default the
            // base sets. The parameterless constructor does the same.
            SupportsPagePosition = false;  //always set to false by default for this filter class...feature not supported
            Customer = customer;
            SiteIdWebId = siteIdWebId;
            Language = lang;
            AssetType = assetType;
            KnowledgeBucketIds = knowledgeBucketIds;
            FolderIds = folderIds;
            ItemTitle = itemTitle;
            FileName = fileName;
            // An empty user ID is normalised to null, so the line below treats it as absent.
            UserId = Validator.IsNullOrEmpty(userId, false) ? null : userId;
            // The display name is kept only when no user ID was given and the name is not empty.
            // With userId "u1" and any display name, UserDisplayName becomes null, so the two are
            // never both set.
            UserDisplayName = !(UserId == null && !Validator.IsNullOrEmpty(userDisplayName, false)) ? null : userDisplayName;
            PostedDateFromUtc = postedDateFromUtc;
            PostedDateToUtc = postedDateToUtc;
            ContentAppId = contentAppId;
            EmbeddingStatus = embeddingStatus;
        }

        /// <summary>
        /// Only the base checks, Customer and Language are validated here. SiteIdWebId, the asset
        /// filters and the date strings pass through unchecked.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = base.Validate(prefix);
            response.CheckRequiredAndValid(prefix + "Customer", Customer);
            response.CheckRequired(prefix + "Language", Language);  //required
            return response;
        }

        public override string ToString()
        {
            return "AiAssetMetadataFilter: SiteIdWebId = " + SiteIdWebId;
        }
    }
}
