using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Represents a single line in a SharePoint batch request.
    /// </summary>
    public class SPBatchLine
    {
        private string _siteUrl;
        /// <summary>
        /// Gets or sets the action to perform for the batch line (e.g., Get, Add, Update, Delete, etc.).
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public BatchLineAction Action { get; set; } = BatchLineAction.Add;
        /// <summary>
        /// Gets the current status of the batch line request.
        /// </summary>
        public string Status { get; set; } = "Awaiting Execution";

        /// <summary>
        /// Initializes a new instance of the <see cref="SPBatchLine"/> class.
        /// </summary>
        /// <param name="siteUrl">The URL of the SharePoint site.</param>
        /// <param name="listNameOrId">The name or ID of the SharePoint list.</param>
        public SPBatchLine(string siteUrl, string listNameOrId)
        {
            _siteUrl = siteUrl;
            ListNameOrId = listNameOrId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SPBatchLine"/> class.
        /// </summary>
        /// <param name="siteUrl">The URL of the SharePoint site.</param>
        /// <param name="listNameOrId">The name or ID of the SharePoint list.</param>
        /// <param name="itemId">The ID of the item in the list.</param>
        public SPBatchLine(string siteUrl, string listNameOrId, string itemId) : this(siteUrl, listNameOrId)
        {
            ItemId = itemId;
        }

        /// <summary>
        /// Gets or sets the URL of the SharePoint site.
        /// </summary>
        public string SiteUrl
        {
            get { return _siteUrl; }
            set { _siteUrl = value; }
        }

        /// <summary>
        /// Gets the ID of the item in the SharePoint list.
        /// </summary>
        public string ItemId { get; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the name or ID of the SharePoint list.
        /// </summary>
        public string ListNameOrId { get; }

        /// <summary>
        /// Gets the endpoint URL for the batch line.
        /// </summary>
        [JsonIgnore]
        public string EndPoint
        {
            get
            {
                switch (Action)
                {
                    case BatchLineAction.Get:
                        {
                            // Reading the Get endpoint rewrites ODataQuery so that it has exactly
                            // one leading "?", e.g. "$top=5" becomes "?$top=5". Repeated reads
                            // give the same URL.
                            ODataQuery = string.IsNullOrEmpty(ODataQuery) ? string.Empty : $"?{ODataQuery.Trim('?')}";
                            return $"{_siteUrl.TrimEnd('/')}/_api/web/lists/{ResolveSpRestMethodForGetList()}/items{ODataQuery}";
                        }
                    case BatchLineAction.Add:
                        {
                            return $"{_siteUrl.TrimEnd('/')}/_api/web/lists/{ResolveSpRestMethodForGetList()}/items";
                        }
                    case BatchLineAction.Update:
                        {
                            return $"{_siteUrl.TrimEnd('/')}/_api/web/lists/{ResolveSpRestMethodForGetList()}/items({ItemId})";
                        }
                    case BatchLineAction.Delete:
                        {
                            return $"{_siteUrl.TrimEnd('/')}/_api/web/lists/{ResolveSpRestMethodForGetList()}/items({ItemId})";
                        }
                    case BatchLineAction.Recycle:
                        {
                            return $"{_siteUrl.TrimEnd('/')}/_api/web/lists/{ResolveSpRestMethodForGetList()}/items({ItemId})/recycle()";
                        }
                    case BatchLineAction.CheckIn:
                        {
                            // Unlike the other item endpoints, the item id is quoted here, and the
                            // comment is quoted and URL-encoded.
                            return $"{_siteUrl.TrimEnd('/')}/_api/web/lists/{ResolveSpRestMethodForGetList()}/items('{ItemId}')/file/CheckIn(comment='{Uri.EscapeDataString((CheckInComment ?? string.Empty).Replace("'", "''"))}',checkintype=1)";
                        }
                    case BatchLineAction.GetSiteGroupUsers:
                        {
                            ODataQuery = string.IsNullOrEmpty(ODataQuery) ? string.Empty : $"?{ODataQuery.Trim('?')}";
                            // Same normalisation of ODataQuery as for Get. The group name is
                            // inserted unescaped.
                            return $"{_siteUrl.TrimEnd('/')}/_api/web/sitegroups/getbyname('{Name}')/users{ODataQuery}";
                        }
                    default:
                        {
                            throw new InvalidOperationException($"Action: {Action.ToString()} is not supported.");
                        }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the batch line is in an error state.
        /// </summary>
        public bool IsErrored => !(Status == "Awaiting Execution" || Status.Contains("200") || Status.Contains("201") || Status.Contains("204"));

        /// <summary>
        /// Gets or sets the payload.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, object> Payload { get; set; }

        /// <summary>
        /// Gets or sets the OData query.
        /// </summary>
        [JsonIgnore]
        public string ODataQuery { get; set; }

        /// <summary>
        /// Gets or sets the check-in comment.
        /// </summary>
        [JsonIgnore]
        public string CheckInComment { get; set; }

        /// <summary>
        /// Gets or sets the reference.
        /// </summary>
        [JsonIgnore]
        public string RefId { get; set; }

        /// <summary>
        /// Gets the payload as JSON.
        /// </summary>
        [JsonIgnore]
        public string PayloadAsJson => JsonConvert.SerializeObject(Payload);

        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        public object Response { get; set; }

        /// <summary>
        /// Returns a string representation of the batch line.
        /// </summary>
        /// <returns>A string representation of the batch line.</returns>
        public override string ToString()
        {
            return $"ItemId: {ItemId}; List: {ListNameOrId} ;Action: {Action}; Status: {Status}";
        }

        private string ResolveSpRestMethodForGetList()
        {
            // A list given as a GUID is addressed by id, and any other value is addressed by
            // title.
            return Guid.TryParse(ListNameOrId, out Guid _) ? $"GetById('{ListNameOrId}')" : $"GetByTitle('{ListNameOrId?.Replace("'", "''")}')";
        }

    }

}
