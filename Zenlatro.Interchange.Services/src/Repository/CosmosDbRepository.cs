/*
 * Backs the database explorer on the shared CosmosDbClient: ad hoc queries described by a
 * ContainerExplorerQuery, replacement of any document by id, and the task states and saved queries
 * kept in the other container, one partition per site. Reads go through the CosmosEntityRepository
 * helpers, where a missing document comes back as null, so the methods that need a document turn
 * that into a not-found ApiException. Saved-query listings merge the site's stored queries with
 * ContainerExplorer's defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.CosmosDb;
using static Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// The database explorer: the SQL a ContainerExplorerQuery builds, run on the container it names (in its partition when
    /// it has one), a document replaced by id and partition key, and the task states and saved queries in the other
    /// container (partitions "TS" + site and "CEQ" + site). A site's saved queries come with ContainerExplorer's defaults.
    /// </summary>
    internal class CosmosDbRepository : CosmosEntityRepository, ICosmosDbRepository
    {
        private static readonly ContainerExplorer Other = ContainerExplorer.OtherContainer;

        public CosmosDbRepository(CosmosDbClient cosmos) : base(cosmos)
        {
        }

        public async Task<Page<Dictionary<string, object>>> QueryAsync(ContainerExplorerQuery query)
        {
            var request = new QueryRequest(query);
            Log.Debug($"CosmosDbRepository.QueryAsync: {request}");
            // Every row the SQL yields is read, following all continuation pages, and is wrapped
            // in one page whose metadata is built from the query itself.
            var rows = await QueryAsync<Dictionary<string, object>>(ContainerExplorer.GetContainer(request.ContainerName), request.Sql, request.BindParams, request.PartitionKey);
            return new Page<Dictionary<string, object>>(rows, new PageMetadata(query));
        }

        public async Task<string> UpdateAsync(UpdateRequest updateRequest)
        {
            Log.Debug($"CosmosDbRepository.UpdateAsync: {updateRequest}");
            Validator.AssertNotNullAndValid(nameof(updateRequest), updateRequest);
            // The assertion after this rejects a container name that finds no ContainerExplorer.
            ContainerExplorer container = ContainerExplorer.GetContainer(updateRequest.ContainerName);
            Validator.AssertNotNull("ContainerName", container);
            JObject document = JObject.Parse(updateRequest.JsonObject);
            // The replace is addressed by Id, so a body whose own id differs or is missing is
            // rejected before anything is read.
            Validator.AssertIsTrue((string)document["id"] == updateRequest.Id, "JsonObject.id", "must be the Id");
            // Reading first turns a missing document into a not-found ApiException before
            // ReplaceAsync is tried.
            if (await ReadAsync<JObject>(container, updateRequest.Id, updateRequest.PartitionKey) == null)
            {
                throw new ApiException(ValidationResponse.NotFound("Document " + updateRequest.Id));
            }
            await ReplaceAsync(container, document, updateRequest.Id, updateRequest.PartitionKey);
            return $"Updated {updateRequest.Id} in {container.Name}";
        }

        public async Task<CosmosTaskState> FindTaskStateByIdAsync(string siteId, string id)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(id), id);
            // Unlike the CommentsRepository lookup, a missing task state throws not found instead
            // of giving null.
            return await ReadAsync<CosmosTaskState>(Other, id, CosmosTaskState.BuildPartitionKey(siteId))
                ?? throw new ApiException(ValidationResponse.NotFound("Task " + id));
        }

        public async Task<List<CosmosTaskState>> FindTaskStatesByNameAsync(string siteId, string name, bool? isCompleted)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            var parameters = new Dictionary<string, object> { { "@et", CosmosTaskState.Entity_Type }, { "@name", name } };
            var sql = "SELECT * FROM c WHERE c.EntityType = @et AND c.Name = @name";
            // Completed means CompletedDate is present and not null; not completed covers both a
            // missing and a null CompletedDate; a null isCompleted adds neither, so every task
            // state of that name comes back, latest StartDate first.
            if (isCompleted != null)
            {
                sql += isCompleted.Value ? " AND IS_DEFINED(c.CompletedDate) AND NOT IS_NULL(c.CompletedDate)" : " AND (NOT IS_DEFINED(c.CompletedDate) OR IS_NULL(c.CompletedDate))";
            }
            return await QueryAsync<CosmosTaskState>(Other, sql + " ORDER BY c.StartDate DESC", parameters, CosmosTaskState.BuildPartitionKey(siteId));
        }

        public async Task<CosmosTaskState> CreateTaskStateAsync(CosmosTaskState taskState)
        {
            Log.Debug($"CosmosDbRepository.CreateTaskStateAsync: {taskState}");
            Validator.AssertNotNull(nameof(taskState), taskState);
            // Validate here returns a ValidationResponse, and AssertValid throws when it is an
            // error.
            AssertValid(taskState.Validate());
            // An id already in the partition ends in an invalid-state ApiException from
            // CreateAsync.
            return await CreateAsync(Other, taskState, taskState.PartitionKey);
        }

        public async Task<List<ContainerExplorerQuery>> ListQueriesAsync(string siteId)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            var queries = await QueryAsync<ContainerExplorerQuery>(Other, "SELECT * FROM c WHERE c.EntityType = @et",
                new Dictionary<string, object> { { "@et", ContainerExplorerQuery.Entity_Type } }, ContainerExplorerQuery.BuildPartitionKey(siteId));
            // Defaults come after the stored queries and only where no stored query has the same
            // id, so saving a query under a default's id replaces that default for the site.
            queries.AddRange(ContainerExplorer.DefaultQueries.Where(d => queries.All(q => q.id != d.id)));
            return queries;
        }

        public async Task<ContainerExplorerQuery> UpsertQueryAsync(ContainerExplorerQuery query)
        {
            Log.Debug($"CosmosDbRepository.UpsertQueryAsync: {query}");
            Validator.AssertNotNullAndValid(nameof(query), query);
            // The id must be set, since the upsert writes to that id in the query's partition.
            Validator.AssertNotEmpty(nameof(query.id), query.id);
            return await UpsertAsync(Other, query, query.PartitionKey);
        }

        public async Task DeleteQueryAsync(string siteId, string queryId)
        {
            Log.Debug($"CosmosDbRepository.DeleteQueryAsync: siteId = {siteId}, queryId = {queryId}");
            // A missing query is a not-found ApiException, not a silent no-op.
            await DeleteExistingAsync(Other, queryId, ContainerExplorerQuery.BuildPartitionKey(siteId), "Query");
        }
    }
}
