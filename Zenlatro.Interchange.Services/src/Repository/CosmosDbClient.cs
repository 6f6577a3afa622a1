using Microsoft.Azure.Cosmos;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// The one Cosmos DB client of the Interchange repositories, from the CosmosDb settings
    /// (AppSettings.CosmosDb): a connection string, or an endpoint with its key; the database; the
    /// connection mode; whether it keeps to the endpoint rather than the account's regional ones. Registered once (a singleton) and handed to each repository.
    /// </summary>
    public class CosmosDbClient
    {
        public CosmosDbClient()
        {
            var options = new CosmosClientOptions
            {
                ConnectionMode = (ConnectionMode)Enum.Parse(typeof(ConnectionMode), AppSettings.CosmosDb.ConnectionMode, true),
                LimitToEndpoint = AppSettings.CosmosDb.LimitToEndpoint
            };
            Client = string.IsNullOrEmpty(AppSettings.CosmosDb.ConnectionString)
                ? new CosmosClient(AppSettings.CosmosDb.EndpointUrl, AppSettings.CosmosDb.AuthKey, options)
                : new CosmosClient(AppSettings.CosmosDb.ConnectionString, options);
            Database = Client.GetDatabase(AppSettings.CosmosDb.DatabaseName);
        }

        public CosmosClient Client { get; }

        public Database Database { get; }

        /// <summary>The container that a ContainerExplorer names.</summary>
        public Container GetContainer(ContainerExplorer container) => Database.GetContainer(container.Name);

        /// <summary>The document with this id in this partition, default(T) when there is none.</summary>
        public async Task<T> ReadAsync<T>(ContainerExplorer container, string id, string partitionKey)
        {
            try
            {
                return (await GetContainer(container).ReadItemAsync<T>(id, new PartitionKey(partitionKey))).Resource;
            }
            catch (CosmosException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return default(T);
            }
        }

        public async Task<T> UpsertAsync<T>(ContainerExplorer container, T item, string partitionKey) =>
            (await GetContainer(container).UpsertItemAsync(item, new PartitionKey(partitionKey))).Resource;

        /// <summary>Deletes the document; false when there was none.</summary>
        public async Task<bool> DeleteAsync(ContainerExplorer container, string id, string partitionKey)
        {
            try
            {
                await GetContainer(container).DeleteItemAsync<object>(id, new PartitionKey(partitionKey));
                return true;
            }
            catch (CosmosException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        /// <summary>Every result of the query, within one partition when partitionKey is given.</summary>
        public async Task<List<T>> QueryAsync<T>(ContainerExplorer container, QueryDefinition query, string partitionKey = null)
        {
            var results = new List<T>();
            using (var iterator = GetContainer(container).GetItemQueryIterator<T>(query, null, Options(partitionKey, null)))
            {
                while (iterator.HasMoreResults)
                {
                    results.AddRange(await iterator.ReadNextAsync());
                }
            }
            return results;
        }

        /// <summary>
        /// One page of the query: it starts at the filter's PagePosition (a continuation token), or
        /// without one at page PageIndex; NextPagePosition carries the token of the page after it.
        /// A page size of 0 reads all.
        /// </summary>
        public async Task<Page<T>> QueryPageAsync<T>(ContainerExplorer container, QueryDefinition query, PageFilter filter, string partitionKey = null)
        {
            var paging = new PageMetadata(filter);
            if (filter.PageSize == 0)
            {
                return new Page<T>(await QueryAsync<T>(container, query, partitionKey), paging);
            }
            var position = filter.PagePosition;
            var skip = string.IsNullOrEmpty(position) ? filter.PageIndex - 1 : 0;
            using (var iterator = GetContainer(container).GetItemQueryIterator<T>(query, string.IsNullOrEmpty(position) ? null : position, Options(partitionKey, filter.PageSize)))
            {
                var contents = new List<T>();
                while (iterator.HasMoreResults)
                {
                    var response = await iterator.ReadNextAsync();
                    if (skip-- > 0)
                    {
                        continue;
                    }
                    contents.AddRange(response);
                    paging.NextPagePosition = response.ContinuationToken;
                    break;
                }
                return new Page<T>(contents, paging);
            }
        }

        private static QueryRequestOptions Options(string partitionKey, int? maxItemCount) => new QueryRequestOptions
        {
            PartitionKey = partitionKey == null ? null : new PartitionKey(partitionKey),
            MaxItemCount = maxItemCount
        };
    }
}
