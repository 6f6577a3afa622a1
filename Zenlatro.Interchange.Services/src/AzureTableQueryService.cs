/*
 * Runs a generic property query against the Azure table named by the criteria's source name and
 * returns each matching row as a dictionary of property names to values. A hash of the criteria
 * keys a shared cache. On a hit, a clone of the cached response is returned. On a miss,
 * AzureTableQueryRequestBuilder turns the criteria into a filter string, every result segment is
 * read, and the full list is cached before a clone is returned. Any exception is logged and
 * rethrown.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.NoSql;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using Microsoft.Azure.Cosmos.Table;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Query.AzureTable;

namespace Zenlatro.Interchange.Services
{
    public class AzureTableQueryService : IGenericPropertyQuery
    {
        /// <summary>
        /// Created once per process from the remote storage connection setting and shared by all
        /// instances and searches; if that setting fails to parse, the static constructor throws
        /// and the type cannot be used.
        /// </summary>
        private static readonly CloudTableClient TableClient;

        static AzureTableQueryService()
        {
            TableClient = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudTableClient();
        }

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> SearchAsync(GenericPropertyQueryCriteria genericPropertyQueryCriteria, bool useCache = true)
        {
            try
            {
                // The same key is used for the cache read and the cache write, so criteria that
                // hash alike share one cached result.
                var key = CommonUtility.GetHash(genericPropertyQueryCriteria);
                // The table reference is local to this search, so concurrent searches on one
                // instance each read their own table.
                var table = TableClient.GetTableReference(genericPropertyQueryCriteria.SourceName);

                // Passing useCache as false skips only this read; the fresh result is still added
                // to the cache below.
                var response = !useCache ? null : AppManager.Caching.Get<GenericPropertyQueryResponse<List<Dictionary<string, object>>>>(key, false);

                // The caller gets the Clone of the cached response, not the cached object itself.
                if (response != null) return response.Clone() as GenericPropertyQueryResponse<List<Dictionary<string, object>>>;
                var relevantResult = new List<Dictionary<string, object>>();

                IQueryRequestBuilder<AzureTableQueryRequest> qBuilder = new AzureTableQueryRequestBuilder(genericPropertyQueryCriteria);
                Expression e;
                // Only the built request's QueryText is used, as the table filter.
                var builder = qBuilder.Build(out e);

                var query = new TableQuery<DynamicTableEntity>
                {
                    FilterString = builder.QueryText
                };

                // With no select fields, SelectColumns stays unset and each row comes back with
                // all its properties.
                if (genericPropertyQueryCriteria.SelectFields.Count > 0) {
                    query.SelectColumns = new List<string>();
                    foreach (var field in genericPropertyQueryCriteria.SelectFields)
                        query.SelectColumns.Add(field.Name);
                }

                TableContinuationToken token = null;
                // The first call passes a null token to start at the beginning; each later call
                // resumes from the previous segment's token until the service returns none.
                do
                {
                    var resultSegment = await table.ExecuteQuerySegmentedAsync(query, token);
                    foreach (var row in resultSegment)
                    {
                        var dict = new Dictionary<string, object>();
                        foreach (var field in row.Properties)
                        {
                            // Each property keeps its value as an object of its own type.
                            dict.Add(field.Key, field.Value.PropertyAsObject);
                        }
                        relevantResult.Add(dict);
                    }

                    token = resultSegment.ContinuationToken;
                } while (token != null);

                response = new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(relevantResult, 0, 0);

                // The cached entry is the same object that is cloned for this return.
                AppManager.Caching.Add(key, response, false);
                return response.Clone() as GenericPropertyQueryResponse<List<Dictionary<string, object>>>;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }
    }
}
