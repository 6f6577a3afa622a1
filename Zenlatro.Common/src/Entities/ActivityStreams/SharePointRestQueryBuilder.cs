/*
 * Builds SharePoint REST requests for one list from a SharePoint event subscription. The
 * constructor reads the site URL, list id, name, type and optional filter from the subscription's
 * monitored-resource properties. It turns the subscription's activity property names into the
 * $select field list (ViewFields) and the $expand entity set. ChangeQuery then produces the JSON
 * body asking for changed items from a change token. ItemsQuery produces the OData query string
 * fetching those items by ID, and records which IDs it included. The state is marked for Json.NET,
 * so a built instance can be stored and restored, and Upgrade adds a field to stored instances.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class SharePointRestQueryBuilder
    {
        /// <summary>
        /// With {Link}, document libraries fetch both this preview URL and the encoded absolute URL
        /// below.
        /// </summary>
        public const string DocumentLibraryPreviewUrlFieldName = "ServerRedirectedEmbedUrl";
        public const string DocumentLibraryLinkUrlFieldName = "EncodedAbsUrl";
        public const string ApprovalStatusColName = "OData__ModerationStatus";

        /// <summary>
        /// Field requested for {ParentId}, and added by Upgrade.
        /// </summary>
        public const string ParentIdFieldName = "AkId";
        public const string LanguageIdFieldname = "AkLanguageId";

        public SharePointRestQueryBuilder() : base()
        {

        }

        public SharePointRestQueryBuilder(EventSubscription es)
        {
            // Only SharePoint subscriptions are accepted; a null subscription or another resource
            // type throws ArgumentException.
            if (es == null || !MonitoredResourceType.SharePoint.Id.Equals(es.MonitoredResourceType.Id))
            {
                throw new ArgumentException("es must be a SharePoint event subscription");
            }
            SiteUrl = es.MonitoredResource.Properties["Dataset"];
            ListId = es.MonitoredResource.Properties["Table"];
            ListName = es.MonitoredResource.Properties["TableName"];
            ListType = es.MonitoredResource.Properties["TableType"];
            QueryFilter = es.MonitoredResource.Properties.ContainsKey("Filter") ? es.MonitoredResource.Properties["Filter"] : null;

            // The approval status column is always selected first, so ViewFields never starts with
            // a comma.
            ViewFields = ApprovalStatusColName;
            ExpandEntities = new HashSet<string>();
            
            foreach (var propAttr in es.ActivityPropertyNames)
            {
                string val = propAttr.Value;
                // Values that are empty or begin with a double quote are skipped and add no field.
                if (!string.IsNullOrEmpty(val) && val[0] != '"')
                {
                    if ("{Link}".Equals(val))
                    {
                        // Outside document libraries {Link} adds no field at all.
                        if (IsDocumentLibrary)
                        {
                            ViewFields += "," + DocumentLibraryLinkUrlFieldName;
                            val = DocumentLibraryPreviewUrlFieldName;
                        } else
                        {
                            continue;
                        }
                    } else if ("{ParentId}".Equals(val))
                    {
                        val = ParentIdFieldName;
                    }

                    // ViewFields can repeat a name if two properties map to it; ExpandEntities,
                    // being a set, holds each entity once.
                    ViewFields += "," + val;
                    // A lookup path such as "Author/Title" also puts "Author" into the expand set.
                    // A leading slash (idx 0) is not expanded.
                    int idx = val.IndexOf('/');
                    if (idx > 0)
                    {
                        ExpandEntities.Add(val.Substring(0, idx));
                    }
                }
            }
        }
        /// <summary>
        /// [JsonProperty] lets Json.NET restore the private setters when a stored builder is read
        /// back.
        /// </summary>
        [JsonProperty]
        public string SiteUrl { get; private set; }
        [JsonProperty]
        public string ListId { get; private set; }
        [JsonProperty]
        public string ListName { get; private set; }
        [JsonProperty]
        public string ListType { get; private set; }
        public bool IsDocumentLibrary
        {
            get => ListType != null && "DocumentLibrary".Equals(ListType) ;
        }
        [JsonProperty]
        public string ViewFields { get; private set; }
        [JsonProperty]
        public string QueryFilter { get; private set; }
        [JsonProperty]
        public uint ChangeQuerySize { get; private set; }
        [JsonProperty]
        public uint ItemQuerySize { get; private set; }
        [JsonProperty]
        public ISet<string> ExpandEntities { get; private set; }
        /// <summary>
        /// Not marked for Json.NET, so a deserialized builder does not get this set restored; it is
        /// refilled by each ItemsQuery call.
        /// </summary>
        public ISet<int> IdsInItemsQuery { get; private set; }

        public string BaseApiUrl()
        {
            return SiteUrl + "/_api/web/lists(guid'" + ListId + "')";
        }

        public string ItemsQueryUrl(string query)
        {
            return BaseApiUrl() + "/items?" + query;
        }

        /// <summary>
        /// Records the fetch limit and returns a JSON body for an SP.ChangeQuery asking for added
        /// and updated items, starting after the given change token.
        /// </summary>
        public string ChangeQuery(string changeTokenStringValue, uint querySize = 1000)
        {
            ChangeQuerySize = querySize;
            return "{" +
                "\"query\": {" +
                    "\"__metadata\": {" +
                        "\"type\": \"SP.ChangeQuery\"" +
                    "}," +
                    "\"FetchLimit\": \"" + querySize + "\"" +
                    ",\"Add\":\"true\"" +
                    ",\"Update\":\"true\"" +
                    ",\"ContentType\":\"false\"" +
                    ",\"Item\":\"true\"" +
                    ",\"ChangeTokenStart\""+
                    ":{\"__metadata\":{\"type\":\"SP.ChangeToken\"}, \"StringValue\":\"" + changeTokenStringValue + "\"}" +
                "}" +
            "}";
        }
        /// <summary>
        /// Example with IDs {5, 9} and filter "Status eq 1":
        /// "$select=OData__ModerationStatus,…&amp;$filter=(Status eq 1) and (ID eq 5 or ID eq
        /// 9)&amp;$top=100". With no IDs, "&amp;$filter=" is left with no expression.
        /// </summary>
        public string ItemsQuery(ICollection<int> itemIds, uint querySize = 100)
        {
            ItemQuerySize = querySize;
            IdsInItemsQuery = new HashSet<int>();

            string selectString = "$select=" + ViewFields;
            string expandString = ExpandEntities != null && ExpandEntities.Count > 0 ? "&$expand=" + string.Join(",", ExpandEntities) : "";
            var filterString = new StringBuilder("&$filter=");
            if (itemIds != null && itemIds.Count > 0)
            {
                int count = 0;
                bool hasOptionalFilter = !string.IsNullOrEmpty(QueryFilter);
                if (hasOptionalFilter)
                {
                    filterString.Append("(" + QueryFilter + ")");
                    filterString.Append(" and (");
                }
                foreach (int itemId in itemIds)
                {
                    if (count++ > 0)
                    {
                        filterString.Append(" or ");
                    }
                    filterString.Append("ID eq " + itemId.ToString());
                    // IdsInItemsQuery lists exactly the IDs placed in the filter, so a caller can
                    // tell which ones this request left out.
                    IdsInItemsQuery.Add(itemId);
                    // At most querySize IDs go into one filter; with 250 IDs and the default 100,
                    // the first 100 in enumeration order are used.
                    if (count >= querySize)
                    {
                        break;
                    }
                }
                if (hasOptionalFilter)
                {
                    filterString.Append(")");
                }
            }

            return selectString + expandString + filterString + $"&$top={querySize}"; 
        }

        /// <summary>
        /// Saved for possibable FilterSchema.QueryFilter functionality
        /// </summary>
        /// <param name="itemId"></param>
        /// <returns></returns>
        public string ItemQuery(int itemId)
        {
            string selectString = "$select=" + ViewFields;
            string expandString = ExpandEntities != null && ExpandEntities.Count > 0 ? "&$expand=" + string.Join(",", ExpandEntities) : "";
            string filterString = "&$filter=ID eq " + itemId.ToString();
            if (!string.IsNullOrEmpty(QueryFilter))
            {
                // The parentheses keep an 'or' in the optional filter bound to the single ID.
                filterString += " and (" + QueryFilter + ")";
            }

            return selectString + expandString + filterString;
        }
        /// <summary>
        /// Changing query fields for upgrade reasons
        /// </summary>
        /// <returns></returns>
        public bool Upgrade()
        {
            // Stored builders that select the language field but not the parent field get AkId
            // appended; the return value reports whether ViewFields changed.
            if (ViewFields.Contains(LanguageIdFieldname) && !ViewFields.Contains(ParentIdFieldName))
            {
                ViewFields += ",AkId";
                return true;
            }
            return false;
        }
        public static string ListsQuery(string siteUrl)
        {
            return siteUrl + "/_api/web/lists";
        }

    }
}
