namespace Zenlatro.Common.Entities.SpBatching
{
    using Zenlatro.Common.Entities.Rest;
    using Newtonsoft.Json;
    using System;
    using System.Text;

    /// <summary>
    /// Batch line for document file operations; only the check-in action is supported, and any
    /// other action throws when the request text is built.
    /// </summary>
    public class SpDocumentBatchLine : SpBatchLine
    {
        public SpDocumentBatchLine(string listNameOrId) : base(listNameOrId) { }

        public SpDocumentBatchLine(string listNameOrId, string itemId) : base(listNameOrId, itemId) { }

        [JsonIgnore]
        public string CheckInComment { get; set; }

        /// <summary>
        /// Builds the value to include in the request part of a batch line item.
        /// </summary>
        public override string BuildBatchLineRequest(string siteUrl)
        {
            Validator.AssertNotEmpty("siteUrl", siteUrl);

            switch (this.Action)
            {
                case BatchLineAction.CheckInDocument:
                    return this.BuildBatchLineRequestForCheckInDocument(siteUrl);
            }

            throw new InvalidOperationException("Action: " + this.Action.ToString() + " is not supported by " + nameof(SpDocumentBatchLine) + ".");
        }

        private string BuildBatchLineRequestForCheckInDocument(string siteUrl)
        {
            // Single quotes in the comment are doubled so they cannot end the quoted literal
            // early, e.g. it's becomes it''s, and the result is URL-encoded. A null comment adds
            // nothing, giving comment=''.
            string url = siteUrl.TrimEnd(new char[] { '/' }) + "/_api/web/lists/" + this.ResolveRestMethodForGetList() + "/items('" + this.ItemId + "')/file/CheckIn(comment='" + Uri.EscapeDataString(this.CheckInComment?.Replace("'", "''") ?? string.Empty) + "',checkintype=1)";
            string method = "POST";

            var sb = new StringBuilder();
            // The trailing slash is trimmed from the site URL first so the path never holds a
            // double slash.
            sb.AppendLine(method + " " + url + " HTTP/1.1");
            sb.AppendLine("Content-Type: application/json;odata=verbose");
            sb.AppendLine("Accept: application/json;odata=verbose");
            return sb.ToString();
        }

    }
}
