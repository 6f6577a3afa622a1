using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json.Linq;

namespace Zenlatro.Common.Entities.SpBatching
{
	public class SpBatchRequest
	{
		/// <summary>
		/// At most 50 lines go into one request body. Larger sets need repeated BuildRequestBody
		/// calls until IsCompleted.
		/// </summary>
		private const int _requestPerBatchPageLimit = 50;
		private Guid _batchGuid;
		private Guid _changeSetGuid;
		private int _currentBatchPageIndex = 0;
		private string _siteUrl;
		private readonly List<SpBatchLine> _batches = new List<SpBatchLine>();

		public SpBatchRequest(String siteUrl)
		{
			Validator.AssertNotEmpty("siteUrl", siteUrl);
			_siteUrl = siteUrl;
			_batchGuid = Guid.NewGuid();
			_changeSetGuid = Guid.NewGuid();
		}

		public String BatchGuid => _batchGuid.ToString();
		public String ChangeSetGuid => _changeSetGuid.ToString();
		public string SiteUrl { get => _siteUrl; set => _siteUrl = value; }

		public String ListNameOrId { get; }

		public System.Net.HttpStatusCode StatusCode { get; set; }

		/// <summary>
		/// This is a ceiling division. 120 lines need 3 pages, and an empty request is already
		/// complete.
		/// </summary>
		public bool IsCompleted => _currentBatchPageIndex >= (_batches.Count + _requestPerBatchPageLimit - 1) / _requestPerBatchPageLimit;

		/// <summary>
		/// The list is returned read-only so callers cannot clear or change the queued lines.
		/// </summary>
		public IReadOnlyList<SpBatchLine> BatchLineResponse => this._batches.AsReadOnly();  //read-only is important because it prevents accidental clearing!

		/// <summary>
		/// Used to perform update Item request.
		/// </summary>
		/// <param name="itemId"></param>
		/// <param name="payload"></param>
		/// <param name="listNameOrId"></param>
		/// <param name="refId"></param>
		public void AddUpdateItemRequest(String itemId, Dictionary<string, object> payload, String listNameOrId, String refId = null)
		{
			Validator.AssertNotEmpty("listNameOrId", listNameOrId);
			Validator.AssertNotNull("payload", payload, ApiException.CODE_BAD_REQUEST);

			var req = new SpListItemBatchLine(listNameOrId, itemId) { Payload = payload, RefId = refId, Action = BatchLineAction.UpdateItem };
			_batches.Add(req);
		}

		/// <summary>
		/// Used to perform GET list items request
		/// </summary>
		/// <param name="odataQuery"></param>
		/// <param name="listNameOrId"></param>
		/// <param name="refId"></param>
		public void AddGetItemRequest(String odataQuery, String listNameOrId, String refId = null)
		{
			Validator.AssertNotEmpty("listNameOrId", listNameOrId);

			var req = new SpListItemBatchLine(listNameOrId) { ODataQuery = odataQuery, RefId = refId, Action = BatchLineAction.GetItems };
			_batches.Add(req);
		}

		/// <summary>
		/// Used to perform POST insert request.
		/// </summary>
		/// <param name="payload"></param>
		/// <param name="listNameOrId"></param>
		/// <param name="refId"></param>
		public void AddInsertItemRequest(Dictionary<string, object> payload, String listNameOrId, String refId = null)
		{
			Validator.AssertNotEmpty("listNameOrId", listNameOrId);
			Validator.AssertNotNull("payload", payload, ApiException.CODE_BAD_REQUEST);

			var req = new SpListItemBatchLine(listNameOrId) { Payload = payload, RefId = refId, Action = BatchLineAction.InsertItem };
			_batches.Add(req);
		}

		/// <summary>
		/// Used to perform delete item request.
		/// </summary>
		/// <param name="itemId"></param>
		/// <param name="listNameOrId"></param>
		/// <param name="refId"></param>
		public void AddRecycleItemRequest(String itemId, String listNameOrId, String refId = null)
		{
			Validator.AssertNotEmpty("listNameOrId", listNameOrId);
			Validator.AssertNotEmpty("itemId", itemId);
			var req = new SpListItemBatchLine(listNameOrId, itemId) { RefId = refId, Action = BatchLineAction.RecycleItem };
			_batches.Add(req);
		}

		/// <summary>
		/// Used to perform Document Check In operations.
		/// </summary>
		/// <param name="itemId"></param>
		/// <param name="listNameOrId"></param>
		/// <param name="refId"></param>
		public void AddCheckInDocumentRequest(String itemId, String listNameOrId, String comment = null, String refId = null)
		{
			Validator.AssertNotEmpty("listNameOrId", listNameOrId);
			Validator.AssertNotEmpty("itemId", itemId);
			var req = new SpDocumentBatchLine(listNameOrId, itemId) { CheckInComment = comment, RefId = refId, Action = BatchLineAction.CheckInDocument };
			_batches.Add(req);
		}

		/// <summary>
		/// Used to Issue a Get Site Group Users request.  Please pass OData or Sp.Data filters (odataQuery) so that only User ID, Title, and Email fields are returned.
		/// </summary>
		/// <param name="siteGroupName"></param>
		/// <param name="odataQuery"></param>
		/// <param name="refId"></param>
		public void AddGetSiteGroupUsersRequest(String siteGroupName, String odataQuery, String refId = null)
		{
			Validator.AssertNotEmpty("siteGroupName", siteGroupName);
			var req = new SpGroupBatchLine() { ODataQuery = odataQuery, GroupName = siteGroupName, RefId = refId, Action = BatchLineAction.GetSiteGroupUsers };
			_batches.Add(req);
		}

		public string BuildRequestBody()
		{
			// With no lines queued, the page index does not advance and nothing is sent.
			if (_batches == null || _batches.Count <= 0) {
				return String.Empty;
			}
			return BuildRequestBodyHeader(BuildRequestBodyInternal());
		}

		/// <summary>
		/// Parses typed (is typed using Http of type HttpStatusCode) response to each batch request line item.
		/// </summary>
		/// <param name="batchResponseContent">Raw Request Response</param>
		public void ParseResponse(string batchResponseContent)
		{
			ParseResponseContent(batchResponseContent);
		}

		/// <summary>
		/// Applies one status to every line of the page built last, since the page index has
		/// already been advanced. At index 1 that is lines 0 to 49.
		/// </summary>
		public void SetBatchLineStatus(String status, String response = "")
		{
			if (String.IsNullOrEmpty(status)) return;
			var endIndex = _currentBatchPageIndex * _requestPerBatchPageLimit;
			var startIndex = endIndex - _requestPerBatchPageLimit;

			for (var i = startIndex; i < endIndex && i < _batches.Count; i++) {
				_batches[i].Status = status;
				_batches[i].Response = response;
				if (!string.IsNullOrEmpty(response))
					_batches[i].Response = response;
			}
		}

		/// <summary>
		/// Reset should anyone decide to re-use the request class.
		/// </summary>
		/// <returns></returns>
		public SpBatchRequest Reset()
		{
			_batchGuid = Guid.NewGuid();
			_changeSetGuid = Guid.NewGuid();
			_currentBatchPageIndex = 0;
			_batches.Clear();
			return this;
		}

		/// <summary>
		/// Builds Outer batch header for the Body - using multipart.  
		/// Important: Do not create unique constraints if ids are used, this action is performed by SP.
		/// </summary>
		/// <param name="batchBody"></param>
		/// <returns></returns>
		private String BuildRequestBodyHeader(String batchBody)
		{
			var request = new StringBuilder();
			request.AppendLine("--batch_" + BatchGuid);
			request.AppendLine("Content-Type: multipart/mixed; boundary=\"changeset_" + ChangeSetGuid + "\"");
			// The length counts characters, not bytes.
			request.AppendLine($"Content-Length: {batchBody.Length}");
			request.AppendLine("Content-Transfer-Encoding: binary");

			// A blank line has to separate the part headers from the body.
			request.AppendLine("");  //intentional/required

			request.AppendLine(batchBody);
			//closing tag
			request.AppendLine("--batch_" + BatchGuid + "--");
			return request.ToString();
		}

		/// <summary>
		///     Builds Inner Changeset for the Http Batch request.
		/// </summary>
		/// <returns></returns>
		private String BuildRequestBodyInternal()
		{

			var request = new StringBuilder();
			var hasChanges = false;

			// The counter i is one-based, so the break at multiples of 50 ends each page. Page
			// index 1 covers lines 51 to 100.
			for (var i = (_currentBatchPageIndex * _requestPerBatchPageLimit) + 1; i <= _batches.Count; i++) {
				var batchLine = _batches[i - 1];



				// Writes go into the changeset. Reads are written as separate batch parts.
				if (batchLine.Action != BatchLineAction.GetItems && batchLine.Action != BatchLineAction.GetSiteGroupUsers) {
					request.AppendLine("--changeset_" + ChangeSetGuid);
					hasChanges = true;
				}
				else {
					request.AppendLine("--batch_" + BatchGuid);
				}

				request.AppendLine("Content-Type: application/http");
				request.AppendLine("Content-Transfer-Encoding: binary");

				request.AppendLine("");  //intentional/required

				request.AppendLine(batchLine.BuildBatchLineRequest(_siteUrl));

				request.AppendLine("");  //intentional/required

				if (i % _requestPerBatchPageLimit == 0) {
					break;
				}
			}
			// The index is advanced after building, so the status and parse calls that follow
			// refer to this page through index - 1.
			_currentBatchPageIndex++;

			// The closing changeset boundary is written only when the page contains at least one
			// write.
			if (hasChanges)
				request.AppendLine("--changeset_" + ChangeSetGuid + "--");   //needs to be properly closed if changeset has changes

			return request.ToString();
		}

		private void ParseResponseContent(String batchResponseContent)
		{
			if (String.IsNullOrEmpty(batchResponseContent)) return;
			// This starts one before the page's first line, because each "--batchresponse_" marker
			// advances it. At index 2 it starts at 49, so the first marker lands on line 50.
			var batchIndex = (_currentBatchPageIndex - 1) * _requestPerBatchPageLimit - 1;

			var lines = batchResponseContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
			foreach (var t in lines) {
				if (string.IsNullOrEmpty(t)) { continue; }

				if (t.StartsWith("--batchresponse_")) {
					batchIndex++;
				}
				else if (t.StartsWith("HTTP/1.1")) {
					_batches[batchIndex].Status = t.Replace("HTTP/1.1", "").Trim();
				}
				else if (CommonUtility.TryParseJson(t, out JObject jResult)) {
					// Note: This ensures we only update with contents that are json otherwise continues, there should only be one of these per response, so it "should" should be fine.
					_batches[batchIndex].Response = jResult;
				}
			}
		}

		/// <summary>
		/// For example, 25 items with size 10 give {1:10 items, 2:10 items, 3:5 items}. Empty input
		/// gives an empty dictionary, and a size of 0 throws when dividing.
		/// </summary>
		public static Dictionary<int, List<T>> SplitInBatchesOf<T>(List<T> itemsToFetch, int batchSize = 10)
		{
			var batches = new Dictionary<int, List<T>>();

			var groupedItems = new List<T>();
			var batchNumber = 1;
			foreach (var t in itemsToFetch) {
				groupedItems.Add(t);

				if (groupedItems.Count % batchSize == 0) {
					batches.Add(batchNumber, groupedItems);
					groupedItems = new List<T>();
					batchNumber++;
				}
			}

			if (groupedItems.Count > 0) batches.Add(batchNumber, groupedItems);


			return batches;
		}
	}
}
