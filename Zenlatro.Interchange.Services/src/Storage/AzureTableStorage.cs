/*
 * Reads and writes rows of Azure tables named by the caller, handling every property as text.
 * SearchAsync turns query criteria into a filter string through AzureTableQueryRequestBuilder,
 * pages through all matching rows and caches the result under a hash of the criteria.
 * InsertOrMergeDataAsync writes dictionaries as entities, in batches grouped by partition. Both
 * methods reassign the instance field _table to the table they work on, while the table client is
 * static and shared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.NoSql;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.Azure.Cosmos.Table;
using Zenlatro.Common.Entities.Query.AzureTable;

namespace Zenlatro.Interchange.Services.Storage
{
    public class AzureTableStorage : IEntityStorage
    {
        private static readonly CloudTableClient TableClient;
        /// <summary>
        /// Set at the start of each public method to that call's table, so it holds whichever table
        /// was used last.
        /// </summary>
        private CloudTable _table;

        static AzureTableStorage()
        {
            TableClient = CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection).CreateCloudTableClient();
            // Runs once per type. Only the people-data distribution table is created here; other
            // tables named by callers aren't created.
            TableClient.GetTableReference(AppSettings.GetPeopleDataEntity().Distribution).CreateIfNotExists();
        }

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> SearchAsync(
            GenericPropertyQueryCriteria genericPropertyQueryCriteria, bool useCache = true)
        {
            try
            {
                // The hash of the whole criteria is the cache key, so identical criteria share one
                // cached entry.
                var key = CommonUtility.GetHash(genericPropertyQueryCriteria);
                _table = TableClient.GetTableReference(genericPropertyQueryCriteria.SourceName);
                // When useCache is false, only the cache read is skipped; the fresh result is
                // still stored at the end.
                var response = !useCache ? null :
                    AppManager.Caching.Get<GenericPropertyQueryResponse<List<Dictionary<string, object>>>>(key);
                // A clone is returned rather than the cached object itself.
                if (response != null) return response.Clone() as GenericPropertyQueryResponse<List<Dictionary<string, object>>>;
                var relevantResult = new List<Dictionary<string, object>>();

                IQueryRequestBuilder<AzureTableQueryRequest> qBuilder =
                    new AzureTableQueryRequestBuilder(genericPropertyQueryCriteria);
                // Only the generated filter text is used; the out value is discarded.
                var builder = qBuilder.Build(out _);

                var query = new TableQuery<DynamicTableEntity> {FilterString = builder.QueryText};
                // With no SelectFields every column comes back; otherwise only the named ones do.
                if (genericPropertyQueryCriteria.SelectFields.Count > 0)
                {
                    query.SelectColumns = new List<string>();
                    foreach (var field in genericPropertyQueryCriteria.SelectFields) query.SelectColumns.Add(field.Name);
                }

                TableContinuationToken continuationToken = null;
                // Azure returns results in segments. The loop keeps requesting with the last
                // continuation token until none comes back, so every matching row is read before
                // the method returns.
                do
                {
                    var rows = await _table.ExecuteQuerySegmentedAsync(query, continuationToken);
                    foreach (var row in rows)
                    {
                        var dict = new Dictionary<string, object>();
                        foreach (var field in row.Properties)
                        {
                            // Each property is read through StringValue, so the dictionary holds
                            // strings whatever the stored type.
                            dict.Add(field.Key, field.Value.StringValue);
                        }
                        relevantResult.Add(dict);
                    }

                    continuationToken = rows.ContinuationToken;
                } while (continuationToken != null);

                // The total count is the number of rows read; the third argument is passed as 0.
                response = new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(relevantResult, relevantResult.Count, 0);
                AppManager.Caching.Add(key, response);
                return response.Clone() as GenericPropertyQueryResponse<List<Dictionary<string, object>>>;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Each dictionary must hold PartitionKey and RowKey, or the indexer throws
        /// KeyNotFoundException. Both keys are removed from the caller's dictionaries, and every
        /// other value is stored as a string, with null becoming an empty string.
        /// </summary>
        public async Task InsertOrMergeDataAsync(string tableName, List<Dictionary<string, object>> contents)
        {
            var batch = new TableBatchOperation();
            _table = TableClient.GetTableReference(tableName);
            foreach (var content in contents)
            {
                var map = new DynamicTableEntity();
                IDictionary<string, EntityProperty> properties = new ConcurrentDictionary<string, EntityProperty>();
                var partitionKey = content["PartitionKey"].ToString();
                map.PartitionKey = partitionKey;
                map.RowKey = content["RowKey"].ToString();
                content.Remove("PartitionKey");
                content.Remove("RowKey");
                foreach (var key in content.Keys) properties.Add(key, new EntityProperty(content[key] == null ? "" : content[key].ToString()));
                map.Properties = properties;
                // An Azure batch may hold only one partition, so a change of partition sends the
                // pending batch first. Example: keys A, A, B send [A, A] when B arrives and [B]
                // after the loop; interleaved A, B, A sends three batches.
                if (batch.Count > 0 && batch[0].Entity.PartitionKey != partitionKey)
                {
                    await _table.ExecuteBatchAsync(batch);
                    batch = new TableBatchOperation();
                }
                batch.InsertOrMerge(map);
                // A batch is also sent as soon as it reaches 100 operations, the Azure limit for
                // one batch.
                if (batch.Count != 100) continue;
                await _table.ExecuteBatchAsync(batch);
                batch = new TableBatchOperation();
            }

            // Sends the remainder; an empty contents list executes nothing.
            if (batch.Count > 0)
            {
                await _table.ExecuteBatchAsync(batch);
            }
        }
    }
}
