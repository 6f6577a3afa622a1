/*
 * Calls the SharePoint REST API. Most public methods build an _api path, often through ListPath or
 * a server-relative folder or file path, send it through SendToSharePoint and unwrap the JSON with
 * Results. The folder delete, folder rename and file copy methods return the raw response instead.
 * SendToSharePoint adjusts the token for the site, adds a request digest to non-GET calls, and
 * logs then rethrows any failure. Batches use their own loop against $batch with the same token
 * and digest steps.
 */
namespace Zenlatro.Interchange.Services.OAuth2
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RestSharp;
    using Zenlatro.Common.Entities;
    using Zenlatro.Common.Entities.Services.Request;
    using Zenlatro.Common.Entities.SpBatching;
    using Zenlatro.Logging;

    /// <summary>
    /// The SharePoint REST calls on lists, folders, files, groups and batches.
    /// </summary>
    public partial class OAuth2Client
    {
        /// <summary>
        /// Sends a request to the site's REST API (the tenant's SharePoint site when none is
        /// given); writes carry the request digest and any extra headers.
        /// </summary>
        private async Task<IRestResponse> SendToSharePoint(string token, string siteUrl, string path, Method method, string body = null, Dictionary<string, string> headers = null)
        {
            if (string.IsNullOrEmpty(siteUrl))
            {
                // With no site given, the call goes to the tenant's configured SharePoint site.
                siteUrl = AuthConfiguration.SharePointUri;
            }
            // The adjusted token is used both for the request and for fetching the digest.
            token = GetActualAccessTokenWhenADIsFalse(token, siteUrl);
            // Trimming the slash keeps a single separator: siteUrl "/sites/a/" with path
            // "web/lists" becomes "/sites/a/_api/web/lists".
            var endpoint = new Endpoint($"{siteUrl.TrimEnd('/')}/_api/{path}");
            var client = CreateDefaultClient(endpoint, token);
            // GET requests skip the digest. Every other method, including DELETE or MERGE sent as
            // POST, needs one.
            if (method != Method.GET)
            {
                await this.AddRequestDigestHeader(client, siteUrl, token);
            }
            var request = _factory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = method;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.AddHeader(header.Key, header.Value);
            }
            if (body != null)
            {
                // Bodies are sent as verbose OData JSON, so entity bodies must carry __metadata
                // where SharePoint expects it.
                request.AddParameter("application/json;odata=verbose", body, ParameterType.RequestBody);
            }
            try
            {
                return await client.ExecuteAndVerify(request);
            }
            catch (Exception e)
            {
                // The error is logged and rethrown with its original stack, so callers still see
                // it.
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        /// <summary>The rows of a verbose or light OData answer (the entity itself for a single one).</summary>
        private static object Results(IRestResponse response)
        {
            var raw = JsonConvert.DeserializeObject<SharePointRawResponse>(response.Content);
            // A light answer carries "value". A verbose answer carries "d", whose "results" holds
            // a collection; a single entity such as {"d":{"Title":"X"}} returns d itself.
            return raw.value ?? (raw.d is JObject d && d["results"] != null ? d["results"] : raw.d);
        }

        /// <summary>
        /// A GUID string is addressed by id, anything else by title. For example, "Tasks" becomes
        /// web/lists/GetByTitle('Tasks').
        /// </summary>
        private static string ListPath(string listIdOrName) =>
            Guid.TryParse(listIdOrName, out var id) ? $"web/lists(guid'{id}')" : $"web/lists/GetByTitle('{listIdOrName}')";

        /// <summary>
        /// X-HTTP-Method turns the POST into a DELETE, and IF-MATCH * applies it whatever the
        /// item's current version.
        /// </summary>
        private static readonly Dictionary<string, string> DeleteHeaders = new Dictionary<string, string> { { "X-HTTP-Method", "DELETE" }, { "IF-MATCH", "*" } };

        public async Task<object> RecycleSharePointListItem(string token, string siteUrl, string listName, string itemId)
        {
            // recycle() moves the item to the recycle bin instead of deleting it outright.
            return Results(await SendToSharePoint(token, siteUrl, $"{ListPath(listName)}/items({itemId})/recycle()", Method.POST));
        }

        public async Task<object> GetAllSharePointList(string token, string siteUrl)
        {
            return Results(await SendToSharePoint(token, siteUrl, "web/lists", Method.GET));
        }

        public async Task<object> AddSharePointFolder(string token, string siteUrl, string folderPath)
        {
            return Results(await SendToSharePoint(token, siteUrl, $"web/folders/add('{folderPath}')", Method.POST));
        }

        public async Task<object> DeleteSharePointFolder(string token, string siteUrl, string folderPath)
        {
            return await SendToSharePoint(token, siteUrl, $"web/getfolderbyserverrelativepath(decodedurl='{folderPath}')", Method.POST, headers: DeleteHeaders);
        }

        /// <summary>Renames the folder through its list item (its name and title).</summary>
        public async Task<object> RenameSharePointFolder(string token, string siteUrl, string folderPath, string folderNewName, string folderODataType)
        {
            // folderODataType must be the list item entity type of the folder's list, which a
            // verbose MERGE needs in __metadata.
            var body = new JObject
            {
                ["__metadata"] = new JObject { ["type"] = folderODataType },
                ["Title"] = folderNewName,
                ["FileLeafRef"] = folderNewName
            };
            return await SendToSharePoint(token, siteUrl, $"web/getfolderbyserverrelativepath(decodedurl='{folderPath}')/ListItemAllFields", Method.POST,
                body.ToString(Formatting.None), new Dictionary<string, string> { { "X-HTTP-Method", "MERGE" }, { "IF-MATCH", "*" } });
        }

        /// <summary>The site's lists by OData parameters, from the page after skipToken when one is given.</summary>
        public async Task<object> QuerySharePointLists(string token, string siteUrl, string skipToken, Dictionary<string, string> oDataParams)
        {
            // The trailing '&' is trimmed: "?$top=10&" becomes "?$top=10" before the skip token is
            // appended.
            var query = GetQueryString(oDataParams ?? new Dictionary<string, string>()).TrimEnd('&');
            if (!string.IsNullOrEmpty(skipToken))
            {
                // The token is escaped, and follows directly when the query ends with '?'.
                query += (query.EndsWith("?") ? "" : "&") + "$skiptoken=" + Uri.EscapeDataString(skipToken);
            }
            return Results(await SendToSharePoint(token, siteUrl, "web/lists" + query, Method.GET));
        }

        /// <summary>Creates a folder in the list, below the given parent folder.</summary>
        public async Task<object> AddSharePointListFolder(string token, string siteUrl, string listName, string folderName, string parentFolderPath)
        {
            var body = new JObject
            {
                ["listItemCreateInfo"] = new JObject
                {
                    ["FolderPath"] = new JObject { ["DecodedUrl"] = parentFolderPath },
                    ["UnderlyingObjectType"] = 1
                },
                ["formValues"] = new JArray(new JObject { ["FieldName"] = "Title", ["FieldValue"] = folderName }),
                ["bNewDocumentUpdate"] = false
            };
            return Results(await SendToSharePoint(token, siteUrl, $"{ListPath(listName)}/AddValidateUpdateItemUsingPath", Method.POST, body.ToString(Formatting.None)));
        }

        public async Task<object> GetListItemVersionHistory(string token, string siteUrl, Dictionary<string, string> queryParams, string listName, string itemId)
        {
            // Null queryParams are treated as an empty set.
            return Results(await SendToSharePoint(token, siteUrl, $"{ListPath(listName)}/items({itemId})/versions{GetQueryString(queryParams ?? new Dictionary<string, string>())}", Method.GET));
        }

        public async Task<object> QueryListFieldSchemaXml(string token, string listName, string siteUrl)
        {
            // $select limits each field to its internal name, title and schema XML.
            return Results(await SendToSharePoint(token, siteUrl, $"{ListPath(listName)}/fields?$select=InternalName,Title,SchemaXml", Method.GET));
        }

        /// <summary>Copies the file to the target folder's URL (overwriting as the target says).</summary>
        public async Task<object> CopyToTargetFolder(string token, string siteUrl, string sourceRelativeUrl, TargetFolder targetFolder)
        {
            // Only "true" in any letter case overwrites; "True" gives true, while "yes" or null
            // gives false.
            var overwrite = string.Equals(targetFolder.OverWrite, "true", StringComparison.OrdinalIgnoreCase) ? "true" : "false";
            return await SendToSharePoint(token, siteUrl,
                $"web/getfilebyserverrelativeurl('{sourceRelativeUrl}')/copyto(strnewurl='{targetFolder.TargetRelativeUrl}',boverwrite={overwrite})", Method.POST);
        }

        public async Task<List<SpPrincipalGroup>> GetCurrentUserSpGroups(string token, string siteUrl)
        {
            // An answer that is not an array gives an empty list. Each group is built with an
            // empty member list.
            var groups = Results(await SendToSharePoint(token, siteUrl, "web/currentuser/groups", Method.GET)) as JArray ?? new JArray();
            return groups.Select(g => new SpPrincipalGroup((string)g["Id"], (string)g["Title"], new List<string>())).ToList();
        }

        /// <summary>Sends the batch's requests a page at a time to the site's $batch endpoint and reads the answers.</summary>
        public async Task<SpBatchRequest> SharePointBatchExecute(string token, SpBatchRequest batchRequest)
        {
            // Each pass posts the body the batch builds next. The loop ends when the batch reports
            // completion or builds an empty body.
            while (!batchRequest.IsCompleted)
            {
                var body = batchRequest.BuildRequestBody();
                if (string.IsNullOrEmpty(body))
                {
                    break;
                }
                // The token and the digest are fetched again on every pass.
                var accessToken = GetActualAccessTokenWhenADIsFalse(token, batchRequest.SiteUrl);
                var endpoint = new Endpoint($"{batchRequest.SiteUrl.TrimEnd('/')}/_api/$batch");
                var client = CreateDefaultClient(endpoint, accessToken);
                await this.AddRequestDigestHeader(client, batchRequest.SiteUrl, accessToken);
                var request = _factory.CreateRequest();
                request.Resource = endpoint.Resource;
                request.Method = Method.POST;
                // The content-type boundary is "batch_" plus BatchGuid, and it must match the
                // boundary used inside the body.
                request.AddParameter("multipart/mixed; boundary=batch_" + batchRequest.BatchGuid, body, ParameterType.RequestBody);
                var response = await client.ExecuteAndVerify(request);
                // Only the last pass's status code is kept on the batch.
                batchRequest.StatusCode = response.StatusCode;
                batchRequest.ParseResponse(response.Content);
            }
            return batchRequest;
        }

        public async Task<object> GetFileByUniqueId(string token, string siteUrl, string uniqueId, string odataQuery, string additionalPath = null, bool includeMetadata = true)
        {
            // For example, uniqueId "abc", additionalPath "ListItemAllFields" and odataQuery
            // "$select=Id" give web/GetFileById('abc')/ListItemAllFields?$select=Id.
            var path = $"web/GetFileById('{uniqueId}')" + (string.IsNullOrEmpty(additionalPath) ? "" : "/" + additionalPath) + (string.IsNullOrEmpty(odataQuery) ? "" : "?" + odataQuery);
            // With includeMetadata false, nometadata asks SharePoint to leave out the OData
            // metadata; otherwise the client's default Accept header applies.
            var response = await SendToSharePoint(token, siteUrl, path, Method.GET, headers: includeMetadata ? null : new Dictionary<string, string> { { "Accept", "application/json;odata=nometadata" } });
            return Results(response);
        }

        public async Task<bool> DoesSharePointFolderExist(string token, string siteUrl, string folderRelativePath)
        {
            try
            {
                var exists = Results(await SendToSharePoint(token, siteUrl, $"web/getfolderbyserverrelativepath(decodedurl='{folderRelativePath}')/Exists", Method.GET)) as JObject;
                // A missing or non-boolean Exists value is read as false.
                return (bool?)exists?["Exists"] ?? false;
            }
            catch (UnexpectedResponseException e) when ((HttpStatusCode)e.Data["httpstatuscode"] == HttpStatusCode.NotFound)
            {
                // A 404 means the folder is absent, so false is returned; any other failure
                // propagates.
                return false;
            }
        }

        /// <summary>
        /// A Graph query; honorNonIndexedFields lets Graph filter list items on fields that are not
        /// indexed.
        /// </summary>
        public async Task<object> QueryGraphData(string uri, Dictionary<string, string> headers, string token, bool honorNonIndexedFields = false)
        {
            // The headers are copied so that adding Prefer never changes the caller's dictionary.
            headers = new Dictionary<string, string>(headers ?? new Dictionary<string, string>());
            if (honorNonIndexedFields)
            {
                headers["Prefer"] = "HonorNonIndexedQueriesWarningMayFailRandomly";
            }
            var content = await GetData(uri, headers, token) as string;
            // Empty or non-string content gives null; anything else is parsed as JSON.
            return string.IsNullOrEmpty(content) ? null : JToken.Parse(content);
        }
    }
}
