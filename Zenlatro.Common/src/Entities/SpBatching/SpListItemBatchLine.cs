/*
 * Turns one list-item batch line into the raw HTTP request text for a SharePoint REST batch.
 * BuildBatchLineRequest checks that the site URL is not empty, then picks a builder from Action.
 * Each builder joins the site URL, the list segment from ResolveRestMethodForGetList and an item
 * path, then writes the request line and headers. Insert and update also write a blank line and
 * PayloadAsJson as the body.
 */
namespace Zenlatro.Common.Entities.SpBatching
{
    using Zenlatro.Common.Entities.Rest;
    using Newtonsoft.Json;
    using System;
    using System.Text;

    public class SpListItemBatchLine : SpBatchLine
    {
        /// <summary>
        /// Newtonsoft leaves this property out of serialized JSON, so the query never leaks into
        /// the payload.
        /// </summary>
        [JsonIgnore]
        public string ODataQuery { get; set; }

        public SpListItemBatchLine(string listNameOrId) : base(listNameOrId) { }

        public SpListItemBatchLine(string listNameOrId, string itemId) : base(listNameOrId, itemId) { }

        /// <summary>
        /// Builds the value to include in the request part of a batch line item.
        /// </summary>
        public override string BuildBatchLineRequest(string siteUrl)
        {
            Validator.AssertNotEmpty("siteUrl", siteUrl);

            switch (this.Action)
            {
                case BatchLineAction.GetItems:
                    return this.BuildBatchLineRequestForGetItems(siteUrl);
                case BatchLineAction.InsertItem:
                    return this.BuildBatchLineRequestForInsertItem(siteUrl);
                case BatchLineAction.UpdateItem:
                    return this.BuildBatchLineRequestForUpdateItem(siteUrl);
                case BatchLineAction.DeleteItem:
                    return this.BuildBatchLineRequestForDeleteItem(siteUrl);
                case BatchLineAction.RecycleItem:
                    return this.BuildBatchLineRequestForRecycleItem(siteUrl);
            }

            // Any action without a case above ends here, for example CheckInDocument.
            throw new InvalidOperationException("Action: " + this.Action.ToString() + " is not supported by " + nameof(SpListItemBatchLine) + ".");
        }

        private string BuildBatchLineRequestForGetItems(string siteUrl)
        {
            // Writes the normalized query back to the property: '?' is trimmed from both ends and
            // one is prepended, so "$top=5" and "?$top=5" both give "?$top=5". A second build
            // gives the same value, and null or empty gives no query at all.
            this.ODataQuery = string.IsNullOrEmpty(this.ODataQuery) ? string.Empty : "?" + this.ODataQuery.Trim(new char[] { '?' });
            string url = siteUrl.TrimEnd(new char[] { '/' }) + "/_api/web/lists/" + this.ResolveRestMethodForGetList() + "/items" + this.ODataQuery;
            string method = "GET";

            var sb = new StringBuilder();
            sb.AppendLine(method + " " + url + " HTTP/1.1");
            sb.AppendLine("Accept: application/json;odata=nometadata");
            return sb.ToString();
        }

        private string BuildBatchLineRequestForInsertItem(string siteUrl)
        {
            string url = siteUrl.TrimEnd(new char[] { '/' }) + "/_api/web/lists/" + this.ResolveRestMethodForGetList() + "/items";
            string method = "POST";

            var sb = new StringBuilder();
            sb.AppendLine(method + " " + url + " HTTP/1.1");
            sb.AppendLine("Content-Type: application/json;odata=verbose");
            // The empty line ends the headers, so everything after it is read as the JSON body.
            sb.AppendLine("");
            sb.AppendLine(this.PayloadAsJson);
            return sb.ToString();
        }

        private string BuildBatchLineRequestForUpdateItem(string siteUrl)
        {
            // ItemId goes into the parentheses as written, with no quotes.
            string url = siteUrl.TrimEnd(new char[] { '/' }) + "/_api/web/lists/" + this.ResolveRestMethodForGetList() + "/items(" + this.ItemId + ")";
            // MERGE changes only the fields sent in the payload, and "If-Match: *" matches any
            // ETag, so the update goes ahead whatever the item's current version.
            string method = "MERGE";

            var sb = new StringBuilder();
            sb.AppendLine(method + " " + url + " HTTP/1.1");
            sb.AppendLine("Content-Type: application/json;odata=verbose");
            sb.AppendLine("Accept: application/json;odata=verbose");
            sb.AppendLine("If-Match: *");
            sb.AppendLine("");
            sb.AppendLine(this.PayloadAsJson);
            return sb.ToString();
        }

        /// <summary>
        /// Delete sends no body, so unlike insert and update no blank line or payload follows the
        /// headers.
        /// </summary>
        private string BuildBatchLineRequestForDeleteItem(string siteUrl)
        {
            string url = siteUrl.TrimEnd(new char[] { '/' }) + "/_api/web/lists/" + this.ResolveRestMethodForGetList() + "/items(" + this.ItemId + ")";
            string method = "DELETE";

            var sb = new StringBuilder();
            sb.AppendLine(method + " " + url + " HTTP/1.1");
            sb.AppendLine("Content-Type: application/json;odata=verbose");
            sb.AppendLine("Accept: application/json;odata=verbose");
            sb.AppendLine("If-Match: *");
            return sb.ToString();
        }

        private string BuildBatchLineRequestForRecycleItem(string siteUrl)
        {
            // The recycle() call moves the item to the recycle bin rather than deleting it
            // outright.
            string url = siteUrl.TrimEnd(new char[] { '/' }) + "/_api/web/lists/" + this.ResolveRestMethodForGetList() + "/items(" + this.ItemId + ")/recycle()";
            string method = "POST";

            var sb = new StringBuilder();
            sb.AppendLine(method + " " + url + " HTTP/1.1");
            sb.AppendLine("Content-Type: application/json;odata=verbose");
            sb.AppendLine("Accept: application/json;odata=verbose");
            sb.AppendLine("If-Match: *");
            return sb.ToString();
        }

    }
}
