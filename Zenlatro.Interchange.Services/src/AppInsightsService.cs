/*
 * Runs stored log queries against the Application Insights REST query API and manages the saved
 * query definitions. QueryAsync builds a request path from an AITableQuery, fetches the raw JSON
 * through GetAppInsightsMetrics, and turns the rows of the first result table into AILogEntry
 * objects. The list, upsert and delete methods hand straight off to AppInsightsRepository.
 * LoadDefaultQueriesAsync seeds a site from the built-in JSON query templates, stamping each with
 * tenant, site and DNS before upserting it through UpsertQueryAsync.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.AppInsights;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.AppInsights;
using Zenlatro.Interchange.Services.OAuth2;
using Zenlatro.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using static Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Gets AppSettings, Log, Validator and AppInsightsRepository from BaseService; this class
    /// itself holds only static state.
    /// </summary>
    public class AppInsightsService : BaseService, IAppInsightsService
    {
        #region Static

        /// <summary>
        /// Shared by every instance; each GetAppInsightsMetrics call takes a fresh client and
        /// request from it, so the base URL and key header set there belong to that call alone.
        /// </summary>
        private static readonly IRequestFactory RestFactory = new RequestFactory();

        #region Table Queries

        // Warning: Because the definition of the $default view calculates _ResourceId, and aggregations make Application Insights forget the _ResourceId, only include one of the "project customDimensions" or "summarize by" operators in your query.
        // APM ----------------------------
        private static readonly List<string> DefaultAppMgrQueries = new List<string> {
            "{\"LogLocation\":\"AM\",\"TableId\":\"AppMgrTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.Dns\",\"CustomPredicate\":\"customDimensions.Spill == 'True'\",\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"AppMgr Spills\"}",
            "{\"LogLocation\":\"AM\",\"TableId\":\"AppMgrTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.Dns\",\"CustomPredicate\":\"todouble(customDimensions.RUCost) >= 10\",\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"AppMgr Expensive Cosmos Operations\"}",
            "{\"LogLocation\":\"AM\",\"TableId\":\"AppMgrTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.Dns\",\"CustomPredicate\":\"todouble(customDimensions.RUCost) >= 0\",\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"AppMgr Cosmos RU Cost\"}",
            "{\"LogLocation\":\"AM\",\"TableId\":\"AppMgrTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.Dns\",\"DimensionValues\":[{\"ColumnName\":\"toint(customDimensions.ElapsedMs)\",\"Operator\":\">=\",\"Value\":\"5000\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"AppMgr Long Running Thread\"}",
            "{\"LogLocation\":\"AM\",\"TableId\":\"AppMgrTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.Dns\",\"DimensionValues\":[{\"ColumnName\":\"severityLevel\",\"Operator\":\">=\",\"Value\":\"3\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"AppMgr Errors\"}"
        };

        // Social ----------------------------
        private static readonly List<string> DefaultSocialQueries = new List<string>
        {
            "{\"LogLocation\":\"AF\",\"TableId\":\"SocialFunctionTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.prop__Customer\",\"DimensionValues\":[{\"ColumnName\":\"customDimensions.prop__Spill\",\"Operator\":\"==\",\"Value\":\"True\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"Social Function Spills\"}",
            "{\"LogLocation\":\"AF\",\"TableId\":\"SocialFunctionTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.prop__Customer\",\"DimensionValues\":[{\"ColumnName\":\"todouble(customDimensions.prop__RUCost)\",\"Operator\":\">=\",\"Value\":\"10\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"Social Function Expensive Cosmos Operations\"}",
            "{\"LogLocation\":\"AF\",\"TableId\":\"SocialFunctionTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.prop__Customer\",\"DimensionValues\":[{\"ColumnName\":\"todouble(customDimensions.prop__RUCost)\",\"Operator\":\">=\",\"Value\":\"0\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"Social Cosmos RU Cost\"}",
            "{\"LogLocation\":\"AF\",\"TableId\":\"SocialFunctionTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.prop__Customer\",\"DimensionValues\":[{\"ColumnName\":\"severityLevel\",\"Operator\":\">=\",\"Value\":\"3\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"Social Function Errors\"}"
        };

        // Activity Streams ----------------------------
        private static readonly List<string> DefaultActivityStreamQueries = new List<string>
        {
            "{\"LogLocation\":\"AF\",\"TableId\":\"ActivityStreamFunctionTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.prop__Customer\",\"DimensionValues\":[{\"ColumnName\":\"customDimensions.prop__Spill\",\"Operator\":\"==\",\"Value\":\"True\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"Activity Streams Function Spills\"}",
            "{\"LogLocation\":\"AF\",\"TableId\":\"ActivityStreamFunctionTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.prop__Customer\",\"DimensionValues\":[{\"ColumnName\":\"todouble(customDimensions.prop__RUCost)\",\"Operator\":\">=\",\"Value\":\"10\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"Activity Streams Function Expensive Cosmos Operations\"}",
            "{\"LogLocation\":\"AF\",\"TableId\":\"ActivityStreamFunctionTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.prop__Customer\",\"DimensionValues\":[{\"ColumnName\":\"todouble(customDimensions.prop__RUCost)\",\"Operator\":\">=\",\"Value\":\"0\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"Activity Streams Cosmos RU Cost\"}",
            "{\"LogLocation\":\"AF\",\"TableId\":\"ActivityStreamFunctionTraces\",\"TableName\":\"traces\",\"Project\":\"timestamp,message,severityLevel,operation_Name,customDimensions\",\"TimestampValue\":\"ago(24hour)\",\"CustomerCol\":\"customDimensions.prop__Customer\",\"DimensionValues\":[{\"ColumnName\":\"severityLevel\",\"Operator\":\">=\",\"Value\":\"3\"}],\"OrderBy\":{\"PropertyName\":\"timestamp\",\"Ascending\":false},\"Limit\":300,\"id\":\"Activity Streams Function Errors\"}"
        };

        #endregion Table Queries

        #endregion Static

        /// <summary>
        /// Runs one query and maps its rows to log entries; fetch and parse failures are logged
        /// rather than thrown, so the caller gets whatever entries were mapped before the failure,
        /// possibly an empty list.
        /// </summary>
        public async Task<ApiResponse<List<AILogEntry>>> QueryAsync(AITableQuery query)
        {
            var response = new ApiResponse<List<AILogEntry>>();
            Log.Debug($"AppInsightsService.QueryAsync: query = {query}");
            // These checks sit outside the try block, so a null or invalid query throws to the
            // caller instead of yielding an empty result.
            Validator.AssertNotNull(nameof(query), query);
            Validator.AssertValid(nameof(query), query);
            var logs = new List<AILogEntry>();

            try
            {
                // Only "AM" selects the app manager Application Insights resource; any other
                // LogLocation, such as the templates' "AF", selects the function resource. The app
                // id and API key must come from the same resource.
                string appId = query.LogLocation == "AM" ? AppSettings.AppInsightAppId : AppSettings.FuncAppInsightAppId;
                string baseUrl = AppSettings.AppInsightsUrl;
                string apiKey = query.LogLocation == "AM" ? AppSettings.AppInsightApiKey : AppSettings.FuncAppInsightApiKey;
                // The built query text goes into the query string; its encoding is left to
                // BuildQuery and the REST layer.
                string uri = $"{appId}/query?query={query.BuildQuery()}";

                Log.Debug($"AppInsights Query: {uri}");

                // The base URL and the path are joined with no separator, so AppInsightsUrl must
                // end with the slash that comes before the app id.
                string content = (string)await GetAppInsightsMetrics(baseUrl + uri, apiKey);
                JObject appInsightsData = JObject.Parse(content);
                JArray table = (JArray)appInsightsData["tables"];
                // Only the first table of the response is read; any further tables are ignored.
                JArray rows = (JArray)table[0]["rows"];
                foreach (JToken r in rows)
                {
                    // Columns are mapped by position, so the query must project timestamp,
                    // message, severityLevel, operation_Name, customDimensions in that order, as
                    // every default template's Project field does. A non-numeric severity makes
                    // int.Parse throw, which ends the loop and lands in the catch below.
                    List<string> values = JsonConvert.DeserializeObject<List<string>>(r.ToString());
                    var log = new AILogEntry
                    {
                        Timestamp = values[0],
                        Message = values[1],
                        SeverityLevel = int.Parse(values[2]),
                        OperationName = values[3],
                        Contents = values[4]
                    };
                    logs.Add(log);
                }
            }
            catch (Exception ex)
            {
                // Swallowed here: rows added before the failure are kept, and later rows are
                // dropped.
                Log.Error("Get AppInsight Log API error", ex);
            }
            // Reached both on success and after a logged failure, so an empty list can mean either
            // no matching rows or a failed call.
            return response.SetReturn(logs);
        }

        public async Task<ApiResponse<List<AITableQuery>>> ListQueriesAsync(string siteId, ISet<string> tableIds)
        {
            var response = new ApiResponse<List<AITableQuery>>();
            Log.Debug($"AppInsightsService.ListQueriesAsync: siteId = {siteId}");            
            // No validation here; siteId and tableIds go to the repository unchanged, and
            // filtering by table ids happens there.
            return response.SetReturn(await AppInsightsRepository.ListQueriesAsync(siteId, tableIds));
        }

        public async Task<ApiResponse<AITableQuery>> UpsertQueryAsync(AITableQuery query)
        {
            var response = new ApiResponse<AITableQuery>();
            Log.Debug($"AppInsightsService.UpsertQueryAsync: query = {query}");            
            // Stored as given, with no Validator check, unlike QueryAsync.
            return response.SetReturn(await AppInsightsRepository.UpsertQueryAsync(query));
        }

        public async Task<ApiResponse<string>> DeleteQueryAsync(string siteId, string queryId)
        {
            var response = new ApiResponse<string>();
            Log.Debug($"AppInsightsService.DeleteQueryAsync: siteId = {siteId}, queryId = {queryId}");
            // Any repository failure propagates; "Deleted" is returned only after the awaited call
            // completes.
            await AppInsightsRepository.DeleteQueryAsync(siteId, queryId);
            return response.SetReturn("Deleted");
        }

        /// <summary>
        /// Issues a single GET with the key in the x-api-key header and returns the response body
        /// as a string typed as object, which QueryAsync casts back. Endpoint splits the full URI
        /// into the base URI for the client and the resource for the request.
        /// </summary>
        public async Task<object> GetAppInsightsMetrics(string uri, string apiKey)
        {
            var endpoint = new Endpoint(uri);
            IRestClient client = RestFactory.CreateClient();
            client.BaseUrl = new Uri(endpoint.BaseUri);
            // A null key is sent as an empty header value rather than leaving the header out.
            client.AddDefaultHeader("x-api-key", apiKey ?? "");
            IRestRequest request = RestFactory.CreateRequest();
            request.Resource = endpoint.Resource;
            request.Method = Method.GET;

            IRestResponse response;
            try
            {
                response = await client.ExecuteAndVerify(request);
            }
            catch (System.Exception e)
            {
                Log.Error("AppInsightsService.GetAppInsightsMetrics REST called failed", e);
                // Logged and rethrown, so QueryAsync's own catch still sees the failure.
                throw;
            }
            return response.Content;
        }

        /// <summary>
        /// Seeds a site with the built-in queries, one awaited upsert at a time. The five app
        /// manager templates are always loaded; the four social and four activity stream templates
        /// are added only when their flags are set. The templates differ by table id, customer
        /// column and filter (spill flag, RU cost of at least 10 or 0, elapsed time of at least
        /// 5000 ms, severity of at least 3), and all share a 24-hour window, newest-first order and
        /// a limit of 300. A failed upsert stops the method, and the queries stored before it stay
        /// in place.
        /// </summary>
        public async Task<ApiResponse<string>> LoadDefaultQueriesAsync(string tenantId, string siteId, string dns, bool loadSocial, bool loadActivityStreams)
        {
            var response = new ApiResponse<string>();
            Log.Debug("AppInsightsService.LoadDefaultQueriesAsync");
            var count = 0;

            foreach(var q in DefaultAppMgrQueries)
            {
                // Each template is deserialized into a new object, so stamping tenant, site and
                // DNS never changes the shared static strings.
                AITableQuery query = JsonConvert.DeserializeObject<AITableQuery>(q);
                query.TenantId = tenantId;
                query.SiteId = siteId;
                query.Dns = dns;
                await UpsertQueryAsync(query);
                count++;
            }

            if (loadSocial)
            {
                foreach (var q in DefaultSocialQueries)
                {
                    AITableQuery query = JsonConvert.DeserializeObject<AITableQuery>(q);
                    query.TenantId = tenantId;
                    query.SiteId = siteId;
                    query.Dns = dns;
                    await UpsertQueryAsync(query);
                    count++;
                }
            }

            if (loadActivityStreams)
            {
                foreach (var q in DefaultActivityStreamQueries)
                {
                    AITableQuery query = JsonConvert.DeserializeObject<AITableQuery>(q);
                    query.TenantId = tenantId;
                    query.SiteId = siteId;
                    query.Dns = dns;
                    await UpsertQueryAsync(query);
                    count++;
                }
            }

            // For example, with both flags true the count is 5 + 4 + 4 = 13, giving "13 default
            // queries loaded"; with both false it is 5.
            return response.SetReturn($"{count} default queries loaded");
        }

        /// <summary>
        /// Turns a severity string into an int and falls back to 5 when parsing fails, for example
        /// on null or "warn".
        /// </summary>
        private int ToSeverityLevel(string severityLevel)
        {
            try
            {
                return int.Parse(severityLevel);
            }
            catch (Exception)
            {
                return 5;
            }
        }
    }
}
