/*
 * Stores persona definitions and text files as blobs in one container, and finds which objects
 * match a persona's query criteria. The constructor binds a blob container and a table from the
 * SyncRequest settings, and each blob method addresses files by name within that container.
 * GetMatchedObjects hands off to the search path. That path turns the criteria into a filter with
 * a query builder, pages through search results over REST, and stamps each hit with keys taken
 * from the persona name. A table-based path builds its filter the same way and pages through table
 * entities, keeping only objectId.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.AzureTable;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Query.AzureSearch;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Zenlatro.PeopleSync.Core.Rest;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    public class PersonaStorageClient : IPersonaClient
    {
        private readonly SyncRequest _syncRequest;
        private readonly IRequestFactory _factory = new RequestFactory();
        private readonly CloudBlobContainer _blobContainer;
        private readonly CloudTable _table;

        /// <summary>
        /// Filled with the search service name and an index name; the code passes UserTableName as
        /// the index, so the search index and the table share one name.
        /// </summary>
        private const string AzureSearchServiceUrl =
            "https://{0}.search.windows.net/indexes/{1}/docs/search?api-version=2017-11-11";

        public PersonaStorageClient(SyncRequest syncRequest)
        {
            _syncRequest = syncRequest;

            //BlobContainer
            CloudBlobClient cloudBlobClient = CloudStorageAccount.Parse(_syncRequest.AzureCosmosDbConnectionString).CreateCloudBlobClient();
            // Asks the storage service to create the root container when it does not exist yet;
            // the field below holds a separate reference to the same container name.
            cloudBlobClient.GetContainerReference(_syncRequest.RootBlobContainer).CreateIfNotExistsAsync();
            _blobContainer = cloudBlobClient.GetContainerReference(_syncRequest.RootBlobContainer);

            // Table
            CloudTableClient tableClient = CloudStorageAccount.Parse(_syncRequest.AzureCosmosDbConnectionString).CreateCloudTableClient();
            _table = tableClient.GetTableReference(_syncRequest.UserTableName);
        }

        public async Task<List<string>> ListPersonas(string blobPrefix)
        {
            // Listing is paged and flat, so names nested under the prefix are included. Each call
            // returns up to 1000 blobs plus a continuation token, and the loop ends when the
            // service returns no token.
            BlobContinuationToken token = null;
            var blobOptions=new BlobRequestOptions();
            CancellationToken cancellationToken = default(CancellationToken);
            var blobLists = new List<string>();
            do
            {
                var response = await _blobContainer.ListBlobsSegmentedAsync(blobPrefix, true, BlobListingDetails.None, 1000,
                    token, blobOptions, null,cancellationToken);
                // Turns each blob URI into a name relative to the container: for container
                // personas, the path /personas/s1/Sales%20Team loses its prefix and is URL-decoded
                // to s1/Sales Team.
                blobLists.AddRange(response.Results.Select(item => WebUtility.UrlDecode(item.Uri.AbsolutePath.Replace("/" + _syncRequest.RootBlobContainer + "/", ""))));
                token = response.ContinuationToken;
            } while (token != null);

            return blobLists;
        }
      
        public async Task<GenericPropertyQueryCriteria> GetPersona(string personaName)
        {
            CloudBlockBlob blob = _blobContainer.GetBlockBlobReference(personaName);
            string content = "";
            // A missing blob leaves content empty instead of failing at download.
            if (await blob.ExistsAsync())
            {
                content = await blob.DownloadTextAsync();
            }

            // The blob text is read as Base64 of the serialized criteria, so it is decoded to
            // bytes before deserialization.
            var argument = Convert.FromBase64String(content);

            GenericPropertyQueryCriteria request = Serializer.Deserialize<GenericPropertyQueryCriteria>(argument);

            return request;
        }
        public async Task WriteText(string fileName, string content)
        {
            await _blobContainer.GetBlockBlobReference(fileName).UploadTextAsync(content);
        }

        public async Task<string> ReadText(string fileName)
        {
            CloudBlockBlob blob = _blobContainer.GetBlockBlobReference(fileName);
            string content = "";
            // Returns an empty string for a missing blob rather than throwing.
            if (await blob.ExistsAsync())
            {
                content = await blob.DownloadTextAsync();
            }

            return content;
        }

        public async Task DeleteFile(string fileName)
        {
            // Deleting a name that does not exist is not treated as an error.
            await _blobContainer.GetBlockBlobReference(fileName).DeleteIfExistsAsync();
        }
        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string personaName, GenericPropertyQueryCriteria queryCriteria)
        {
            // Matching goes through the search service; the table-based method below is not called
            // from here.
            return await ProcessQueryUsingSearch(personaName, queryCriteria);
        }

        #region Private Methods
        private async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> ProcessQueryUsingTable(string personaName, GenericPropertyQueryCriteria queryCriteria)
        {
            var sw = new Stopwatch();
            sw.Start();

            //get query text using query builder
            IQueryRequestBuilder<AzureTableQueryRequest> queryBuilder = new AzureTableQueryRequestBuilder(queryCriteria);
            // The out value is the parsed expression and is discarded; only the generated query
            // text becomes the table filter.
            var queryRequest = queryBuilder.Build(out Expression _);

            //process the API using generated query text
            var query = new TableQuery<DynamicTableEntity>
            {
                FilterString = queryRequest.QueryText, 
                //this has been added manually to avoid parsing entire property classes
                SelectColumns = new List<string>{"objectId"}
            };

            TableContinuationToken token = null;
            var entities = new List<Dictionary<string, object>>();
            do
            {
                var queryResult = await _table.ExecuteQuerySegmentedAsync(query, token);
                foreach (var entity in queryResult)
                {
                    // Each returned entity yields one record built from its objectId. For the
                    // persona path sites/s1/Sales Team, PartitionKey is salesteam, RowKey and
                    // objectId are the id, and personaname is Sales Team.
                    entities.AddRange(entity.Properties.Where(prop => prop.Key == "objectId").Select(prop => new Dictionary<string, object>
                        {
                            {"PartitionKey", personaName.Split('/').Last().ToLower().Replace(" ","")},
                            {"RowKey", prop.Value.StringValue},
                            {"objectId", prop.Value.StringValue},
                            {"personaname", personaName.Split('/').Last()}
                        }
                    ));
                }

                token = queryResult.ContinuationToken;
            } while (token != null);
            sw.Stop();

            // The total count is reported as 0 on this path, and the elapsed time covers every
            // page of the query.
            return new GenericPropertyQueryResponse<List<Dictionary<string, object>>>
                (entities, 0, (int)sw.ElapsedMilliseconds);
        }
        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> ProcessQueryUsingSearch
            (string personaName, GenericPropertyQueryCriteria criteria)
        {
            var sw = new Stopwatch();
            // The persona name needs at least two slash-separated segments, and the second one is
            // taken as the site id; personas/s1/Sales Team gives s1.
            var siteId = personaName.Split('/')[1];
            sw.Start();
            //process the API using generated query text
            var relevantResults = new List<Dictionary<string, object>>();
            // PageIndex is 1-based, so page 3 of size 50 skips 100 results. A page index of 0 or
            // less gives a negative value, which is clamped to 0 below.
            int skip = (criteria.Paging.PageIndex - 1) * criteria.Paging.PageSize;

            if (skip < 0)
            {
                skip = 0;
            }

            IRestClient client = _factory.CreateClient();
            client.BaseUrl = new Uri(string.Format(AzureSearchServiceUrl, _syncRequest.AzureSearchServiceName, _syncRequest.UserTableName));


            // The first request asks for every result; the service limits the page and supplies
            // the next top and skip in @search.nextPageParameters.
            var top = int.MaxValue;
            int count;
            string nextLink;
            //get query text using query builder
            IQueryRequestBuilder<AzureSearchQueryRequest> queryBuilder = new AzureSearchQueryFilterRequestBuilder(criteria);
            var builder = queryBuilder.Build(out Expression _);
            do
            {
                // Each pass builds a new request that carries the current skip and top values.
                IRestRequest request = _factory.CreateRequest();
                request.RequestFormat = DataFormat.Json;
                request.Method = Method.POST;
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("api-key", _syncRequest.AzureSearchServiceApiKey);
                IDictionary<string, object> map = new ExpandoObject();
                map.Add("search", "*");
                map.Add("select", "objectId");
                map.Add("skip", skip);
                map.Add("top", top);
                map.Add("queryType", "full");
                map.Add("count", true);
                map.Add("filter", builder.QueryText);



                ConsoleLogger.ShowInfo($"map[search]) = {map["search"]}");
                ConsoleLogger.ShowInfo($"map[select]) = {map["select"]}");
                ConsoleLogger.ShowInfo($"map[skip]) = {map["skip"]}");
                ConsoleLogger.ShowInfo($"map[top]) = {map["top"]}");
                ConsoleLogger.ShowInfo($"map[queryType]) = {map["queryType"]}");
                ConsoleLogger.ShowInfo($"map[count]) = {map["count"]}");
                ConsoleLogger.ShowInfo($"map[filter]) = {map["filter"]}");

                request.AddJsonBody(map);

                // The response body is parsed as JSON that carries OData annotations alongside the
                // value array.
                IRestResponse queryResult = await client.ExecuteAndVerify(request);
                var content = JObject.Parse(queryResult.Content);
                // The loop keeps going while the response carries @odata.nextLink. Count is
                // overwritten on every page, and the last value read is the one returned.
                nextLink = (string)content["@odata.nextLink"];
                count = (int)content["@odata.count"];
                // When these parameters are present, their top and skip replace the current values
                // for the next request.
                if (content["@search.nextPageParameters"] != null)
                {
                    var nextPageParameters = (JObject)content["@search.nextPageParameters"];

                    top = Convert.ToInt32(nextPageParameters["top"].ToString());
                    skip = Convert.ToInt32(nextPageParameters["skip"].ToString());
                }

                foreach (var searchResult in (JArray)content["value"])
                {
                    var item = searchResult.ToObject<Dictionary<string, object>>();

                    // Key fields that came from the index are removed and rebuilt, so each record
                    // carries keys derived from the persona name and the site id.
                    item.Remove("Partitionkey");
                    item.Remove("RowKey");
                    item.Remove("personaname");
                    item.Remove("siteid");

                    // For s1 and Sales Team this gives PartitionKey s1-salesteam. RowKey repeats
                    // objectId, the field the select clause asks the service to return.
                    item.Add("PartitionKey", siteId + "-" + personaName.Split('/').Last().ToLower().Replace(" ",""));
                    item.Add("RowKey", item["objectId"]);
                    item.Add("siteid", siteId);
                    item.Add("personaname", personaName.Split('/').Last());
 
                    relevantResults.Add(item);

                }

            } while (!string.IsNullOrEmpty(nextLink));

            sw.Stop();

            // Returns the records gathered from all pages, together with the service-reported
            // total and the elapsed milliseconds.
            return new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(relevantResults, count, (int)sw.ElapsedMilliseconds);
        }

        #endregion

    }
}
