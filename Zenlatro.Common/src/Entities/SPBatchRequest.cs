using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Represents a batch request to be processed in a SharePoint REST API.
    /// </summary>
    public class SPBatchRequest
    {
        // SharePoint's server-side limit is 100 but we make it 50 to stay on the safe side
        private const int _requestPerBatchPageLimit = 50;

        private Guid _batchGuid;
        private Guid _changeSetGuid;
        /// <summary>
        /// This counts the pages already built. After a build it is one past the page in flight,
        /// which is why parsing and status setting step back by one page.
        /// </summary>
        private int _currentBatchPageIndex;
        private readonly List<SPBatchLine> _batches = new List<SPBatchLine>();
        private string _siteUrl;

        /// <summary>
        /// Initializes a new instance of the <see cref="SPBatchRequest"/> class.
        /// </summary>
        /// <param name="siteUrl">The URL of the SharePoint site.</param>
        public SPBatchRequest(string siteUrl)
        {
            Validator.AssertNotEmpty(nameof(siteUrl), siteUrl);
            _siteUrl = siteUrl;
            _batchGuid = Guid.NewGuid();
            _changeSetGuid = Guid.NewGuid();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SPBatchRequest"/> class.
        /// </summary>
        /// <param name="siteUrl">The URL of the SharePoint site.</param>
        /// <param name="listNameOrId">The name or ID of the list.</param>
        public SPBatchRequest(string siteUrl, string listNameOrId)
        {
            Validator.AssertNotEmpty(nameof(siteUrl), siteUrl);
            Validator.AssertNotEmpty(nameof(listNameOrId), listNameOrId);
            _siteUrl = siteUrl;
            ListNameOrId = listNameOrId;
            _batchGuid = Guid.NewGuid();
            _changeSetGuid = Guid.NewGuid();
        }

        /// <summary>
        /// Gets the batch GUID.
        /// </summary>
        public string BatchGuid => _batchGuid.ToString();

        /// <summary>
        /// Gets the changeset GUID.
        /// </summary>
        public string ChangeSetGuid => _changeSetGuid.ToString();

        /// <summary>
        /// Gets or sets the site URL.
        /// </summary>
        public string SiteUrl
        {
            get { return _siteUrl; }
            set
            {
                _siteUrl = value;
                // Pushes the new URL into every queued line so their endpoints follow it.
                _batches.ForEach(b => b.SiteUrl = value);
            }
        }

        /// <summary>
        /// Gets the list name or ID.
        /// </summary>
        public string ListNameOrId { get; }

        /// <summary>
        /// Gets or sets the HTTP status code.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Gets a value indicating whether the batch is completed.
        /// </summary>
        public bool IsCompleted => _currentBatchPageIndex >= (_batches.Count + _requestPerBatchPageLimit - 1) / _requestPerBatchPageLimit;

        /// <summary>
        /// Gets the batch line responses.
        /// </summary>
        public IReadOnlyList<SPBatchLine> BatchLineResponse => _batches.AsReadOnly();

        #region Public Methods

        /// <summary>
        /// Adds a batch request to retrieve list items.
        /// </summary>
        /// <param name="odataQuery">The OData query.</param>
        /// <param name="listNameOrId">The name or ID of the list.</param>
        /// <param name="refId">The reference ID.</param>
        /// <returns>The current instance of <see cref="SPBatchRequest"/>.</returns>
        public SPBatchRequest BatchGetItemRequest(string odataQuery, string listNameOrId = null, string refId = null)
        {
            listNameOrId = listNameOrId ?? ListNameOrId;
            Validator.AssertNotEmpty(nameof(listNameOrId), listNameOrId);
            _batches.Add(new SPBatchLine(SiteUrl, listNameOrId)
            {
                Action = BatchLineAction.Get,
                ODataQuery = odataQuery,
                RefId = refId
            });
            return this;
        }

        /// <summary>
        /// Adds a batch request to add a new list item.
        /// </summary>
        /// <param name="payload">The payload containing item details.</param>
        /// <param name="listNameOrId">The name or ID of the list.</param>
        /// <param name="refId">The reference ID.</param>
        /// <returns>The current instance of <see cref="SPBatchRequest"/>.</returns>
        public SPBatchRequest BatchAddItemRequest(Dictionary<string, object> payload, string listNameOrId = null, string refId = null)
        {
            listNameOrId = listNameOrId ?? ListNameOrId;
            Validator.AssertNotEmpty(nameof(listNameOrId), listNameOrId);
            _batches.Add(new SPBatchLine(SiteUrl, listNameOrId)
            {
                Action = BatchLineAction.Add,
                Payload = payload,
                RefId = refId
            });
            return this;
        }

        /// <summary>
        /// Adds a batch request to update an existing list item.
        /// </summary>
        /// <param name="itemId">The ID of the item to update.</param>
        /// <param name="payload">The payload containing updated item details.</param>
        /// <param name="listNameOrId">The name or ID of the list.</param>
        /// <param name="refId">The reference ID.</param>
        /// <returns>The current instance of <see cref="SPBatchRequest"/>.</returns>
        public SPBatchRequest BatchUpdateItemRequest(string itemId, Dictionary<string, object> payload, string listNameOrId = null, string refId = null)
        {
            listNameOrId = listNameOrId ?? ListNameOrId;
            Validator.AssertNotEmpty(nameof(listNameOrId), listNameOrId);
            _batches.Add(new SPBatchLine(SiteUrl, listNameOrId, itemId)
            {
                Action = BatchLineAction.Update,
                Payload = payload,
                RefId = refId
            });
            return this;
        }

        /// <summary>
        /// Adds a batch request to recycle (delete) a list item.
        /// </summary>
        /// <param name="itemId">The ID of the item to recycle.</param>
        /// <param name="listNameOrId">The name or ID of the list.</param>
        /// <param name="refId">The reference ID.</param>
        /// <returns>The current instance of <see cref="SPBatchRequest"/>.</returns>
        public SPBatchRequest BatchRecycleItemRequest(string itemId, string listNameOrId = null, string refId = null)
        {
            listNameOrId = listNameOrId ?? ListNameOrId;
            Validator.AssertNotEmpty(nameof(listNameOrId), listNameOrId);
            _batches.Add(new SPBatchLine(SiteUrl, listNameOrId, itemId)
            {
                Action = BatchLineAction.Recycle,
                RefId = refId
            });
            return this;
        }

        /// <summary>
        /// Adds a batch request to check in a document.
        /// </summary>
        /// <param name="itemId">The ID of the item to check in.</param>
        /// <param name="comment">The check-in comment.</param>
        /// <param name="listNameOrId">The name or ID of the list.</param>
        /// <param name="refId">The reference ID.</param>
        /// <returns>The current instance of <see cref="SPBatchRequest"/>.</returns>
        public SPBatchRequest BatchCheckInDocumentRequest(string itemId, string comment = null, string listNameOrId = null, string refId = null)
        {
            listNameOrId = listNameOrId ?? ListNameOrId;
            Validator.AssertNotEmpty(nameof(listNameOrId), listNameOrId);
            Validator.AssertNotEmpty(nameof(itemId), itemId);
            _batches.Add(new SPBatchLine(SiteUrl, listNameOrId, itemId)
            {
                Action = BatchLineAction.CheckIn,
                CheckInComment = comment,
                RefId = refId
            });
            return this;
        }

        /// <summary>
        /// Adds a batch request to get users from a site group.
        /// </summary>
        /// <param name="siteGroupName">The name of the site group.</param>
        /// <param name="odataQuery">The OData query.</param>
        /// <param name="refId">The reference ID.</param>
        /// <returns>The current instance of <see cref="SPBatchRequest"/>.</returns>
        public SPBatchRequest BatchGetSiteGroupUsers(string siteGroupName, string odataQuery, string refId = null)
        {
            Validator.AssertNotEmpty(nameof(siteGroupName), siteGroupName);
            // Site group lines need no list, so an empty list name is passed and Name carries the
            // group.
            _batches.Add(new SPBatchLine(SiteUrl, string.Empty)
            {
                Action = BatchLineAction.GetSiteGroupUsers,
                Name = siteGroupName,
                ODataQuery = odataQuery,
                RefId = refId
            });
            return this;
        }

        /// <summary>
        /// Builds the batch request body.
        /// </summary>
        /// <returns>The batch request body.</returns>
        public string BuildBatchRequestBody()
        {
            // An empty request yields an empty body and does not advance the page index.
            return (_batches == null || _batches.Count <= 0) ? string.Empty : BuildRequestHeader(BuildRequestBody());
        }

        /// <summary>
        /// Parses the batch response content.
        /// </summary>
        /// <param name="batchResponseContent">The batch response content.</param>
        public void ParseBatchResponse(string batchResponseContent)
        {
            ParseResponseContent(batchResponseContent);
        }

        /// <summary>
        /// Sets the status of the batch lines.
        /// </summary>
        /// <param name="status">The status to set.</param>
        /// <param name="response">The response to set.</param>
        public void SetBatchLineStatus(string status, string response = "")
        {
            if (string.IsNullOrEmpty(status)) return;
            // Covers the page built most recently, e.g. index 2 covers lines 50 to 99, and stops
            // at the end of the list for a short last page.
            for (int i = (_currentBatchPageIndex - 1) * _requestPerBatchPageLimit; i < _currentBatchPageIndex * _requestPerBatchPageLimit && i < _batches.Count; i++)
            {
                _batches[i].Status = status;
                _batches[i].Response = response;
                if (!string.IsNullOrEmpty(response)) _batches[i].Response = response;
            }
        }

        /// <summary>
        /// Resets the batch request.
        /// </summary>
        /// <returns>The current instance of <see cref="SPBatchRequest"/>.</returns>
        public SPBatchRequest Reset()
        {
            _batchGuid = Guid.NewGuid();
            _changeSetGuid = Guid.NewGuid();
            // The page index is reset here, so lines added after a Reset are paged from the first
            // page.
            _currentBatchPageIndex = 0;
            _batches.Clear();
            return this;
        }

        private string BuildRequestHeader(string batchBody)
        {
            var sb = new StringBuilder();
            sb.AppendLine("--batch_" + BatchGuid);
            sb.AppendLine("Content-Type: multipart/mixed; boundary=\"changeset_" + ChangeSetGuid + "\"");
            // The length counts characters, not encoded bytes.
            sb.AppendLine($"Content-Length: {batchBody.Length}");
            sb.AppendLine("Content-Transfer-Encoding: binary");
            sb.AppendLine("");
            sb.AppendLine(batchBody);
            sb.AppendLine("--batch_" + BatchGuid + "--");
            return sb.ToString();
        }

        private string BuildRequestBody()
        {
            var sb = new StringBuilder();
            var isMultiCallRequest = false;

            // The loop counts from 1, so i matches the position within the whole request, and the
            // modulo test below ends the page after every 50th line.
            for (var i = _currentBatchPageIndex * _requestPerBatchPageLimit + 1; i <= _batches.Count; i++)
            {
                var batchLine = _batches[i - 1];
                // Write operations are framed by the changeset boundary and reads by the batch
                // boundary.
                if (batchLine.Action != BatchLineAction.Get && batchLine.Action != BatchLineAction.GetSiteGroupUsers)
                {
                    sb.AppendLine("--changeset_" + ChangeSetGuid);
                    isMultiCallRequest = true;
                }
                else
                {
                    sb.AppendLine("--batch_" + BatchGuid);
                }
                sb.AppendLine("Content-Type: application/http");
                sb.AppendLine("Content-Transfer-Encoding: binary");
                sb.AppendLine("");
                if (batchLine.Action == BatchLineAction.Get || batchLine.Action == BatchLineAction.GetSiteGroupUsers)
                {
                    sb.AppendLine("GET " + batchLine.EndPoint + " HTTP/1.1");
                    sb.AppendLine("Accept: application/json;odata=nometadata");
                }
                else if (batchLine.Action == BatchLineAction.Add)
                {
                    sb.AppendLine("POST " + batchLine.EndPoint + " HTTP/1.1");
                    sb.AppendLine("Content-Type: application/json;odata=verbose");
                    sb.AppendLine("");
                    sb.AppendLine(batchLine.PayloadAsJson);
                }
                else if (batchLine.Action == BatchLineAction.Update)
                {
                    sb.AppendLine("MERGE " + batchLine.EndPoint + " HTTP/1.1");
                    sb.AppendLine("Content-Type: application/json;odata=verbose");
                    sb.AppendLine("Accept: application/json;odata=verbose");
                    sb.AppendLine("If-Match: *");
                    sb.AppendLine("");
                    sb.AppendLine(batchLine.PayloadAsJson);
                }
                else if (batchLine.Action == BatchLineAction.Delete)
                {
                    sb.AppendLine("DELETE " + batchLine.EndPoint + " HTTP/1.1");
                    sb.AppendLine("Content-Type: application/json;odata=verbose");
                    sb.AppendLine("Accept: application/json;odata=verbose");
                    sb.AppendLine("If-Match: *");
                }
                else if (batchLine.Action == BatchLineAction.Recycle)
                {
                    sb.AppendLine("POST " + batchLine.EndPoint + " HTTP/1.1");
                    sb.AppendLine("Content-Type: application/json;odata=verbose");
                    sb.AppendLine("Accept: application/json;odata=verbose");
                    sb.AppendLine("If-Match: *");
                }
                else if (batchLine.Action == BatchLineAction.CheckIn)
                {
                    sb.AppendLine("POST " + batchLine.EndPoint + " HTTP/1.1");
                    sb.AppendLine("Content-Type: application/json;odata=verbose");
                    sb.AppendLine("Accept: application/json;odata=verbose");
                }
                sb.AppendLine("");
                if (i % _requestPerBatchPageLimit == 0) // break the request into multiple batches of size _requestPerBatchPageLimit
                {
                    break;
                }
            }
            // Moving to the next page here is what lets IsCompleted, SetBatchLineStatus and
            // ParseResponseContent address the page just built.
            _currentBatchPageIndex++;

            // The changeset is closed only when at least one write line was written into this
            // page.
            if (isMultiCallRequest)
                sb.AppendLine("--changeset_" + ChangeSetGuid + "--");

            return sb.ToString();
        }

        private void ParseResponseContent(string batchResponseContent)
        {
            if (string.IsNullOrEmpty(batchResponseContent)) return;

            var responseContent = batchResponseContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            // Starts one before the first line of the current page, because each
            // "--batchresponse_" marker advances the index before its status and body lines are
            // read.
            int i = (_currentBatchPageIndex - 1) * _requestPerBatchPageLimit - 1;
            foreach (var responseLine in responseContent)
            {
                if (string.IsNullOrEmpty(responseLine))
                {
                    continue;
                }
                else if (responseLine.StartsWith("--batchresponse_")) // Batch GUID
                {
                    i++;
                }
                else if (responseLine.StartsWith("HTTP/1.1")) // HTTP Status Code
                {
                    // Stores the status text after the protocol token, e.g. "200 OK".
                    _batches[i].Status = responseLine.Replace("HTTP/1.1", "").Trim();
                }
                else // Response
                {
                    JObject jsonResponse;
                    // Only lines that parse as JSON are kept as the response, and a later JSON
                    // line for the same part overwrites an earlier one.
                    if (CommonUtility.TryParseJson(responseLine, out jsonResponse))
                        _batches[i].Response = jsonResponse;
                }
            }
        }

        /// <summary>
        /// Splits a list of items into batches of a specified size.
        /// </summary>
        /// <typeparam name="T">The type of the items.</typeparam>
        /// <param name="itemsToFetch">The list of items to split.</param>
        /// <param name="batchSize">The batch size.</param>
        /// <returns>A dictionary containing the batches.</returns>
        public static Dictionary<int, List<T>> SplitInBatchesOf<T>(List<T> itemsToFetch, int batchSize = 10)
        {
            var retObj = new Dictionary<int, List<T>>();

            var tBatch = new List<T>();

            var iBatchIndex = 1;
            foreach (var itemToFetch in itemsToFetch)
            {
                tBatch.Add(itemToFetch);
                // Groups are keyed from 1 and hold batchSize items, with any remainder in a final
                // smaller group, e.g. 25 items in groups of 10 give keys 1, 2 and 3 holding 10, 10
                // and 5. A batchSize of 0 makes the modulo throw.
                if (tBatch.Count % batchSize == 0)
                {
                    retObj.Add(iBatchIndex, tBatch);
                    tBatch = new List<T>();
                    iBatchIndex++;
                }
            }

            if (tBatch.Count > 0)
                retObj.Add(iBatchIndex, tBatch);

            return retObj;
        }

        #endregion Public Methods
    }
}
