/*
 * Wraps one Cosmos DB container for queries and writes. The constructor checks the connection,
 * builds a CosmosClient and resolves the container once, and every method then works through that
 * single Container handle. Reads either page through results with a continuation token or read the
 * whole query, adding up request charges as they go. Writes come either as a bulk upsert of a JSON
 * array, run as concurrent point upserts awaited in groups of maxRows, or as one typed upsert with
 * an explicit partition key. A probe method reports whether the container can be reached as a
 * message instead of throwing.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Utilities;
using Zenlatro.Portal.Common.Entities;
using Azure.Identity;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Zenlatro.Portal.Common.Utilities
{
    /// <summary>
    /// A class to manage CosmosDB operations
    /// </summary>
    public class CosmosManager
    {
        /// <summary>
        /// Name of the container on which operations will performed
        /// </summary>
        private readonly string _containerName;
        /// <summary>
        /// Container object
        /// </summary>
        private readonly Container _cosmos;
        /// <summary>
        /// Constructor to initialize source connection
        /// </summary>
        /// <param name="cosmos">Source connection object</param>
        /// <param name="container">Container name</param>
        public CosmosManager(ExternalConnection cosmos, string container)
        {
            // Only the connection object, its endpoint and its database are checked; a null or
            // empty container name is passed on to GetContainer as is.
            if (cosmos == null)
            {
                throw new ArgumentNullException(nameof(cosmos));
            }
            if (string.IsNullOrEmpty(cosmos.EndpointUrl))
            {
                throw new ArgumentNullException(nameof(cosmos.EndpointUrl), "Source Connection Endpoint can't be empty");
            }
            if (string.IsNullOrEmpty(cosmos.Database))
            {
                throw new ArgumentNullException(nameof(cosmos.Database), "Source Database name can't be empty");
            }
            // The name must be stored before GetContainer runs, because GetContainer reads
            // _containerName instead of taking it as an argument.
            _containerName = container;
            _cosmos = GetContainer(cosmos);
        }

        /// <summary>
        /// Function to create cosmos client and container
        /// </summary>
        /// <param name="connection">External connection object</param>
        /// <returns>Cosmos Container</returns>
        private Container GetContainer(ExternalConnection connection)
        {
            // A null ConnectionMode falls back to Direct; any other text is matched to the enum
            // ignoring case, so "gateway" selects Gateway, while an unknown name makes Enum.Parse
            // throw ArgumentException.
            var mode = Enum.Parse<ConnectionMode>(connection.ConnectionMode ?? nameof(ConnectionMode.Direct), true);
            // When the ';'-separated EndpointUrl has an AccountKey entry it is used as a key-based
            // connection string; otherwise it is an endpoint URI authenticated through
            // DefaultAzureCredential. Both clients enable bulk execution, which lets the SDK group
            // the many concurrent upserts that UpsertDataAsync issues.
            var client = !CommonUtility.TryGetValueByKey(connection.EndpointUrl, ';', "AccountKey", out _) ? new CosmosClient(connection.EndpointUrl, new DefaultAzureCredential(), new CosmosClientOptions { AllowBulkExecution = true, ConnectionMode = mode }) : new CosmosClient(connection.EndpointUrl, new CosmosClientOptions { AllowBulkExecution = true, ConnectionMode = mode });
            return client.GetContainer(connection.Database, _containerName);
        }

        /// <summary>
        /// Api to get data from cosmos based on the query
        /// </summary>
        /// <param name="query">SQL Query</param>
        /// <param name="continuationToken">Pagination token</param>
        /// <param name="batchSize">No. of entries</param>
        /// <returns>List of dictionary objects with result</returns>
        public async Task<CosmosOutput> GetDataAsync(string query, string continuationToken = null, int batchSize = 0)
        {
            // batchCount counts pages, not items, and batchSize 0 means read every page: batchSize
            // 2 stops after two ReadNextAsync calls even if more pages exist, while a negative
            // batchSize reads nothing and returns the incoming token.
            int batchCount = 0;
            double charge = 0;
            QueryDefinition queryDefinition = new(query);
            List<Dictionary<string, object>> results = new();
            FeedIterator<Dictionary<string, object>> queryResponseIterator = _cosmos.GetItemQueryIterator<Dictionary<string, object>>(queryDefinition, continuationToken);
            while (queryResponseIterator.HasMoreResults && (batchCount < batchSize || batchSize == 0))
            {
                batchCount++;
                FeedResponse<Dictionary<string, object>> currentResultSet = await queryResponseIterator.ReadNextAsync();
                // Each page overwrites the token, so the returned token points just past the last
                // page read and can be passed back in to resume; it is null once the query is
                // exhausted.
                continuationToken = currentResultSet.ContinuationToken;
                charge += currentResultSet.RequestCharge;
                results.AddRange(currentResultSet);
            }
            return new CosmosOutput() { Data = results, RequestCharge = charge, ContinuationToken = continuationToken };
        }

        /// <summary>
        /// Api to get data from cosmos based on the query
        /// </summary>
        /// <param name="query">SQL Query</param>
        /// <returns>List of dictionary objects with result</returns>
        public async Task<CosmosOutput> GetDataAsync(string query)
        {
            // Unlike the paged overload, this reads every page into memory and leaves
            // ContinuationToken unset, so it suits only result sets small enough to hold at once.
            double charge = 0;
            QueryDefinition queryDefinition = new(query);
            List<Dictionary<string, object>> results = new();
            FeedIterator<Dictionary<string, object>> queryResponseIterator = _cosmos.GetItemQueryIterator<Dictionary<string, object>>(queryDefinition);
            while (queryResponseIterator.HasMoreResults)
            {
                FeedResponse<Dictionary<string, object>> currentResultSet = await queryResponseIterator.ReadNextAsync();
                charge += currentResultSet.RequestCharge;
                results.AddRange(currentResultSet);
            }
            return new CosmosOutput() { Data = results, RequestCharge = charge };
        }

        /// <summary>
        /// Api to get data from cosmos based on the query
        /// </summary>
        /// <param name="sql">SQL Query</param>
        /// <param name="bindParams">Query parameters</param>
        /// <param name="maxItemCount">No. of entries per page</param>
        /// <returns>List of objects with result</returns>
        public async Task<List<T>> ExecuteQueryWithParametersAsync<T>(string sql, IDictionary<string, object> bindParams, int maxItemCount = 1)
        {
            double charge = 0;
            List<T> results = new();

            QueryDefinition queryDefinition = new(sql);
            // Each key becomes a query parameter name and must match a placeholder in sql such as
            // @id; a null bindParams throws at the foreach.
            foreach (var param in bindParams)
            {
                queryDefinition.WithParameter(param.Key, param.Value);
            }

            // MaxItemCount sets only the page size; the loop below reads every page, so the
            // default of 1 costs one round trip per result item.
            var queryRequestOptions = new QueryRequestOptions
            {
                MaxItemCount = maxItemCount
            };

            FeedIterator<T> queryResponseIterator =
                _cosmos.GetItemQueryIterator<T>(queryDefinition, requestOptions: queryRequestOptions);

            while (queryResponseIterator.HasMoreResults)
            {
                FeedResponse<T> currentResultSet = await queryResponseIterator.ReadNextAsync();
                results.AddRange(currentResultSet);
                charge += currentResultSet.RequestCharge; 
            }

            return results;
        }

        /// <summary>
        /// Api to upsert data from into cosmos
        /// </summary>
        /// <param name="contents">Data in JSON format</param>
        /// <param name="maxRows">No. of rows to be inserted in one batch</param>
        public async Task UpsertDataAsync(string contents, int maxRows)
        {
            List<Task> concurrentTasks = new();
            // contents must be a JSON array of objects; the JSON literal null or an empty array
            // returns without writing anything, while other JSON shapes make DeserializeObject
            // throw.
            List<Dictionary<string, object>> collection = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(contents);
            if (collection == null || collection.Count == 0)
            {
                return;
            }
            int current = 0;
            int currentBatch = 1;
            // Used only in progress messages: 250 items with maxRows 100 give ceiling(2.5) = 3
            // batches. maxRows 0 makes the decimal division throw DivideByZeroException before any
            // upsert starts.
            int maxBatch = (int)Math.Ceiling(Convert.ToDecimal(collection.Count) / Convert.ToDecimal(maxRows));
            foreach (var item in collection)
            {
                current++;
                // No partition key is passed, so the SDK takes it from the item. A failed upsert
                // is logged with its first CosmosException status, or its first inner exception,
                // and then replaced by a new generic Exception, so the original details appear
                // only in the console.
                concurrentTasks.Add(
                    _cosmos.UpsertItemAsync(item).ContinueWith(itemResponse =>
                    {
                        if (!itemResponse.IsCompletedSuccessfully)
                        {
                            if (itemResponse.Exception != null)
                            {
                                AggregateException innerExceptions = itemResponse.Exception.Flatten();
                                if (innerExceptions.InnerExceptions.FirstOrDefault(innerEx => innerEx is CosmosException) is CosmosException cosmosException)
                                {
                                    Console.WriteLine($"Received {cosmosException.StatusCode} ({cosmosException.Message}).");
                                }
                                else
                                {
                                    Console.WriteLine($"Exception {innerExceptions.InnerExceptions.FirstOrDefault()}.");
                                }
                            }
                            throw new Exception("Error while processing Importing documents");
                        }
                    }));
                // Once maxRows upserts are in flight they are awaited together before the next
                // item starts, which keeps concurrency at maxRows; if any failed, WhenAll rethrows
                // and the remaining items are never sent.
                if (current == maxRows)
                {
                    await Task.WhenAll(concurrentTasks);
                    concurrentTasks = new List<Task>();
                    current = 0;
                    Console.WriteLine($"Processed {maxRows} items => batch {currentBatch} of {maxBatch}");
                    currentBatch++;
                }
            }
            // Awaits the last partial group, such as the final 50 of 250 items with maxRows 100;
            // when the count is an exact multiple of maxRows the list is already empty and nothing
            // is logged.
            if (concurrentTasks.Count > 0 && current < maxRows)
            {
                await Task.WhenAll(concurrentTasks);
                Console.WriteLine($"Processed {current} items => batch {currentBatch} of {maxBatch}");
            }
        }

        /// <summary>
        /// Api to upsert(concurrency) data from into cosmos
        /// </summary>
        /// <param name="item">Item to be upserted</param>
        /// <param name="partitionKey">Partition key of the item</param>
        public async Task<T> UpsertItem<T>(T item, string partitionKey)
        {
            // The caller supplies the partition key value, which has to match the item's partition
            // key property; Resource is the item as the service stored it.
            ItemResponse<T> itemResponse = await _cosmos.UpsertItemAsync(item, new PartitionKey(partitionKey));
            return itemResponse.Resource;
        }

        public async Task<string> ValidateCosmosDbConnectionAsync()
        {
            try
            {
                // Reading the container's properties tests the endpoint, the credentials and
                // whether the container exists in one call; any failure becomes a message, so this
                // method does not throw.
                await _cosmos.ReadContainerAsync();
                return "Cosmos DB connection successful.";
            }
            catch (Exception ex)
            {
                return $"Cosmos DB connection failed: {ex.Message}";
            }
        }
    }
}
