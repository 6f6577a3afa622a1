/*
 * Builds the text of one GET request inside a SharePoint REST batch that lists the users of a
 * named site group; SpBatchRequest writes this text between its batch boundaries. Only the
 * GetSiteGroupUsers action is handled, and any other action throws InvalidOperationException.
 */
using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;
using System;
using System.Text;

namespace Zenlatro.Common.Entities.SpBatching
{
	public class SpGroupBatchLine : SpBatchLine
	{
		public SpGroupBatchLine()
		{
		}

		[JsonIgnore] public String ODataQuery { get; set; }
		[JsonIgnore] public String GroupName { get; set; }

		/// <summary>
		/// Gets a full batch line string that corresponds to a single nested GET request.
		/// </summary>
		/// <returns></returns>
		public override string BuildBatchLineRequest(String siteUrl)
		{
			Validator.AssertNotEmpty("siteUrl", siteUrl);
			switch (Action) {
				case BatchLineAction.GetSiteGroupUsers: return BuildBatchLineRequestForGetSiteGroupUsers(siteUrl);
				default: throw new InvalidOperationException("Action: " + Action.ToString() + " is not supported by " + nameof(SpGroupBatchLine) + ".");
			}
		}

		private String BuildBatchLineRequestForGetSiteGroupUsers(String siteUrl)
		{
			// Normalises the query to start with exactly one '?': "$select=Id" and "?$select=Id"
			// both become "?$select=Id". The property itself is overwritten, and a repeat call
			// yields the same string.
			ODataQuery = string.IsNullOrEmpty(ODataQuery) ? string.Empty : "?" + ODataQuery.Trim('?');
			// Doubling single quotes escapes the name inside the OData string literal, e.g. Team's
			// becomes 'Team''s'; TrimEnd stops a trailing slash on siteUrl from producing
			// "//_api".
			var url = siteUrl.TrimEnd('/') + "/_api/web/sitegroups/getbyname('" + GroupName?.Replace("'", "''") + "')/users" + ODataQuery;

			var content = new StringBuilder();
			content.AppendLine("GET " + url + " HTTP/1.1");
			content.AppendLine("Accept: application/json;odata=nometadata");
			return content.ToString();
		}
	}
}
