/*
 * Queries Azure Search indexes over REST with RestSharp, sending the configured api-key on every
 * request. SearchAsync first narrows the caller's filter to the current tenant's partition key. It
 * then reads the index definition through IncludeSearchFields to choose which fields to search.
 * After that it POSTs search requests in a loop, following the service's continuation data until
 * no nextLink comes back, and gathers every row. GetFacetsAsync posts a single facet query scoped
 * to the tenant. ValidateSearchSettings fetches the index definition and throws unless the
 * response is usable. Errors are logged and rethrown, except in IncludeSearchFields, which logs
 * and falls back to an empty field list.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.AzureSearch;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Services.Directory;
using Zenlatro.Logging;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Diagnostics;
using RestSharp;
using Zenlatro.Interchange.Services.OAuth2;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Services
{
    public class AzureSearchService : ICloudSearchService
    {
        /// <summary>
        /// One factory per service instance. All methods use it to create a fresh client and
        /// request for each call.
        /// </summary>
        private readonly IRequestFactory _factory = new RequestFactory();

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> SearchAsync(GenericPropertyQueryCriteria criteria)
        {
            try
            {
                // The caller's filter is ANDed with PartitionKey equal to the tenant id, so
                // results cannot cross tenants. The assignment replaces criteria.Filter on the
                // caller's own object.
                criteria.Filter = ExpressionUtility.BuildAndExpression(criteria.Filter,
                    LogicalUtility.BuildAnd(
                        AppSettings.GetPeopleDataKeyFields().PartitionKey,
                        new[] { AppSettings.GetTenantId() },
                        FilterOperator.Equals)
                    );

                var sw = new Stopwatch();
                sw.Start();
                var relevantResults = new List<Dictionary<string, object>>();
                // PageIndex is treated as 1-based. Page 3 with size 20 gives skip 40, and a
                // PageIndex of 0 or less gives a negative value that is clamped to 0.
                var skip = (criteria.Paging.PageIndex - 1) * criteria.Paging.PageSize;

                if (skip < 0)
                    skip = 0;

                var client = _factory.CreateClient();
                // The URI format takes the search service name and the index, with
                // criteria.SourceName used as the index name.
                client.BaseUrl = new Uri(string.Format(AppSettings.AzureSearchServiceUri,
                    AppSettings.AzureSearchServiceName, criteria.SourceName));

                TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl = {client.BaseUrl}");
                int count; // will be updated from response
                string nextLink;// will be updated from response
                var top = criteria.Paging.PageSize;

                IQueryRequestBuilder<AzureSearchQueryRequest> qBuilder = new AzureSearchQueryRequestBuilder(criteria);
                // The builder's out value is discarded, and only its QueryText is sent as the
                // search text.
                var builder = qBuilder.Build(out _);


                TraceEvents.Log.Debug("AzureSearchService => SearchAsync() => client.BaseUrl(builder.QueryText) = " + builder.QueryText);
                // Read once, before the paging loop. An empty result means no searchFields entry
                // is sent, so the service searches its default fields.
                var searchFields = await IncludeSearchFields(criteria.SourceName);
                // explicitly excluding fields that are not secure or not required
                do
                {
                    // A new request and body are built on each pass because skip and top can
                    // change after every response.
                    var request = _factory.CreateRequest();
                    request.RequestFormat = DataFormat.Json;
                    request.Method = Method.POST;
                    request.AddHeader("Content-Type", "application/json");
                    request.AddHeader("api-key", AppSettings.AzureSearchServiceApiKey);
                    dynamic body = new ExpandoObject();
                    IDictionary<string, Object> map = body;
                    map.Add("search", builder.QueryText);
                    TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl(map[search]) = {map["search"]}");
                    if (criteria.SelectFields != null && criteria.SelectFields.Count > 0)
                    {
                        map.Add("select", string.Join(",", criteria.SelectFields));
                        TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl(map[select]) = {map["select"]}");
                    }

                    map.Add("skip", skip);
                    TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl(map[skip]) = {map["skip"]}");
                    map.Add("top", top);
                    TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl(map[top]) = {map["top"]}");

                    // "full" makes the service parse the search text with Lucene query syntax
                    // rather than the simple syntax.
                    map.Add("queryType", "full");
                    TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl(map[queryType]) = {map["queryType"]}");
                    // Asks the service to return @odata.count, the total number of matches, which
                    // is read from each response below.
                    map.Add("count", true);
                    TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl(map[count]) = {map["count"]}");
                    if (criteria.OrderBy != null && criteria.OrderBy.Count > 0)
                    {
                        // Only the first OrderBy entry is used, and everything after a colon is
                        // dropped: "createdDateTime:DateTime" becomes "createdDateTime". For
                        // indexes whose name ends in "groups", that field is renamed to
                        // "creationdate".
                        var orderBy = criteria.OrderBy[0].Property.Name.Split(':')[0]; // removing datatype in sorting
                        if (orderBy.ToLower() == "createddatetime" && criteria.SourceName.EndsWith("groups"))
                            orderBy = "creationdate";
                        // Produces, for example, "creationdate desc", in the "field direction"
                        // form the orderby parameter expects.
                        string sortOrder = criteria.OrderBy[0].Direction == SortDirection.Descending ? " desc" : " asc";
                        map.Add("orderby", orderBy + sortOrder);
                        TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl(map[orderby]) = {map["orderby"]}");

                    }

                    if (!string.IsNullOrEmpty(searchFields))
                    {
                        map.Add("searchFields", searchFields??""); // search to be performed only on after excluding some fields
                        TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => client.BaseUrl(map[searchFields]) = {map["searchFields"]}");
                    }
                    request.AddJsonBody(map);
                    var response = await client.ExecuteAndVerify(request);
                    var content = JObject.Parse(response.Content);
                    TraceEvents.Log.Debug($"AzureSearchService => SearchAsync() => response.content = {content}");
                    // A missing nextLink becomes null, which ends the do-while after this page has
                    // been added.
                    nextLink = (string)content["@odata.nextLink"];
                    // Overwritten on every pass, so the returned count is the one from the last
                    // response.
                    count = (int)content["@odata.count"];
                    // When the service stops early, it supplies the skip and top for the
                    // remainder. These replace the local values, so the next POST continues where
                    // this one ended.
                    if (content["@search.nextPageParameters"] != null)
                    {
                        var pageObject = (JObject)content["@search.nextPageParameters"];
                        top = Convert.ToInt32(pageObject["top"].ToString());
                        skip = Convert.ToInt32(pageObject["skip"].ToString());
                    }

                    var rows = (JArray)content["value"];
                    foreach (var row in rows)
                    {
                        // Each row is copied into a dictionary whose keys ignore case, so callers
                        // can look up fields in any case. Two field names that differ only in case
                        // would make this constructor throw.
                        relevantResults.Add(new Dictionary<string, object>(
                                row.ToObject<Dictionary<string, object>>(),
                                StringComparer.OrdinalIgnoreCase
                        ));
                    }
                } while (!string.IsNullOrEmpty(nextLink));

                sw.Stop();

                // Holds the rows from every page, the last reported total, and the elapsed time
                // across all requests in milliseconds.
                return new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(
                    relevantResults,
                    count,
                    (int)sw.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                // A bare throw rethrows the original exception with its stack trace after logging
                // it.
                throw;
            }
        }

        public async Task<Dictionary<string, List<string>>> GetFacetsAsync(string indexName, string[] facets, int count = 1000)
        {
            try
            {
                var sw = new Stopwatch();
                sw.Start();
                var searchResponse = new Dictionary<string, List<string>>();
                // Each facet name is given the same bucket limit: facets ["dept","city"] with
                // count 1000 become "dept,count:1000" and "city,count:1000".
                var facetPayload = facets.Select(facet => $"{facet},count:{count}").ToList();
                var client = _factory.CreateClient();
                client.BaseUrl = new Uri(string.Format(AppSettings.AzureSearchServiceUri,
                    AppSettings.AzureSearchServiceName, indexName));

                var request = _factory.CreateRequest();
                request.RequestFormat = DataFormat.Json;
                request.Method = Method.POST;
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("api-key", AppSettings.AzureSearchServiceApiKey);
                dynamic content = new ExpandoObject();
                IDictionary<string, Object> map = content;
                // The search text is a Lucene field query on PartitionKey, so the facet buckets
                // only cover the current tenant's documents.
                map.Add("search", $"PartitionKey:'{AppSettings.GetTenantId()}'");
                map.Add("queryType", "full");
                map.Add("facets", facetPayload);
                request.AddJsonBody(map);
                var response = await client.ExecuteAndVerify(request);
                var result = JObject.Parse(response.Content);
                // Without a facets section in the response, an empty dictionary is returned.
                if (result["@search.facets"] != null)
                {
                    var facetsResponse = (JObject)result["@search.facets"];
                    foreach (var facet in facets)
                    {
                        // Each requested facet is looked up by its exact name, and only the
                        // "value" of each bucket is kept, not its count.
                        var rows = (JArray)facetsResponse[facet];
                        var list = new List<string>();
                        foreach (var row in rows)
                        {
                            list.Add(row["value"].ToString());
                        }
                        // Add throws if the same facet name appears twice in the input array.
                        searchResponse.Add(facet,list);
                    }
                }

                sw.Stop();

                return searchResponse;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Returns normally only when the index-information GET yields non-blank content with
        /// status 200 or 201. Otherwise an UnexpectedResponseException is thrown.
        /// </summary>
        public void ValidateSearchSettings(string indexName)
        {
            try
            {

                var client = _factory.CreateClient();
                client.BaseUrl = new Uri(string.Format(AppSettings.AzureSearchIndexInfoUri,
                    AppSettings.AzureSearchServiceName, indexName));
                TraceEvents.Log.Debug($"AzureSearchService => ExcludeSearchFields() => client.BaseUrl = {client.BaseUrl}");
                var request = _factory.CreateRequest();
                request.RequestFormat = DataFormat.Json;
                request.Method = Method.GET;
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("api-key", AppSettings.AzureSearchServiceApiKey);
                // Runs synchronously and checks the status here rather than through
                // ExecuteAndVerify.
                var response = client.Execute(request);
                if (string.IsNullOrWhiteSpace(response.Content) ||
                (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created))
                {
                    throw new UnexpectedResponseException(response, response.StatusCode);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Added to include searchable fields in the search based on settings <see cref="AppSettings.AzureSearchExcludeFieldsFromSearch"/> <br/>
        /// and excludes fields that are not required <br/>
        /// If searchable string is empty, it searches all searchable fileds in the Azure search index
        /// </summary>
        /// <param name="indexName">Name of the index translates to the source of data</param>
        /// <returns>search fields list if searchable (IS Searchable Yes) in azure index</returns>
        private async Task<string> IncludeSearchFields(string indexName)
        {
            // Starts empty, so any failure below leaves it empty and SearchAsync then sends no
            // searchFields.
            string searchFields = "";
            try
            {

            var client = _factory.CreateClient();
            client.BaseUrl = new Uri(string.Format(AppSettings.AzureSearchIndexInfoUri,
                AppSettings.AzureSearchServiceName, indexName));
            TraceEvents.Log.Debug($"AzureSearchService => ExcludeSearchFields() => client.BaseUrl = {client.BaseUrl}");
            var request = _factory.CreateRequest();
            request.RequestFormat = DataFormat.Json;
            request.Method = Method.GET;
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("api-key", AppSettings.AzureSearchServiceApiKey);
            var response = await client.ExecuteAndVerify(request);
            // The setting is lowercased and split on commas without trimming. Entries must
            // therefore be listed without spaces to match field names.
            var excludeFieldsSettings = AppSettings.AzureSearchExcludeFieldsFromSearch.ToLower();
                string[] fieldsToExclude = excludeFieldsSettings.Split(',');
                var indexInfo = JsonConvert.DeserializeObject<IndexInfo>(response.Content);
                // Every field in the index definition is considered. A field is dropped if its
                // lowercased name, or the part before its first underscore, is in the exclusion
                // list, or if it is "akkey". Excluding "phone" drops "phone" and "phone_home" but
                // keeps "homephone".
                searchFields = string.Join(",", indexInfo.fields.Where(f => !fieldsToExclude.Contains(f.name.ToLower()) && !fieldsToExclude.Contains(f.name.ToLower().Split('_')[0]) && f.name.ToLower() != "akkey")
                            .Select(f => f.name));
            
            }
            catch(Exception e)
            {
                // The error is logged and swallowed, so a failed lookup only widens the search
                // rather than failing it.
                TraceEvents.Log.Debug($"AzureSearchService => ExcludeSearchFields() => NOT EXCLUDING FIELDS DUE TO ERROR =>");
                TraceEvents.Log.Error(e);
            }
            return searchFields;
        }
    }

    /// <summary>
    /// Mirrors one entry of the "fields" array in the index-definition JSON returned by the
    /// service.
    /// </summary>
    class IndexFieldInfo
    {
        public string name { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Root of the index-definition JSON. Only the "fields" array is read from it.
    /// </summary>
    class IndexInfo
    {
        public List<IndexFieldInfo> fields { get; set; }
    }
}
