/*
 * Stores and lists records of actions taken on items, and records of Cosmos writes that failed,
 * all in the shared other container through CosmosDbClient. Each list query starts from fixed
 * conditions, adds a clause only for each optional filter value that is given, ends with the ORDER
 * BY from CommentsRepository.OrderBy, and is paged within a single partition. A failure record can
 * be deleted outright or retried. A retry reads the failed document from its own container and
 * writes it back unchanged, and the record is removed only after that write returns.
 */
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// The action history of an item (one partition per item) and the records of failed Cosmos
    /// writes (one partition per site) in the other container.
    /// </summary>
    public class ActionHistoryRepository : IActionHistoryRepository
    {
        /// <summary>
        /// Both action history and failure records live in this one container; only their partition
        /// keys and EntityType values tell them apart.
        /// </summary>
        private static readonly ContainerExplorer Other = ContainerExplorer.OtherContainer;
        private readonly CosmosDbClient _cosmos;

        public ActionHistoryRepository(CosmosDbClient cosmos)
        {
            _cosmos = cosmos;
        }

        /// <summary>
        /// Action history rows carry the item's entity type with "AH" appended, so an item of type
        /// "Doc" is queried as "DocAH". Every parameter is bound even when its clause was left out
        /// of the SQL.
        /// </summary>
        public Task<Page<ActionHistory>> ListAsync(ActionHistoryFilter filter) =>
            _cosmos.QueryPageAsync<ActionHistory>(Other, new QueryDefinition("SELECT * FROM c WHERE c.EntityType = @type AND c.ItemId = @itemId AND c.TenantId = @tenantId"
                    + (string.IsNullOrEmpty(filter.Action) ? "" : " AND c.Action = @action")
                    + (string.IsNullOrEmpty(filter.Actor) ? "" : " AND c.Actor = @actor")
                    + (filter.WasSuccessful.HasValue ? " AND c.WasSuccessful = @wasSuccessful" : "") + CommentsRepository.OrderBy(filter.OrderBy))
                .WithParameter("@type", filter.ItemEntityType + "AH").WithParameter("@itemId", filter.ItemId).WithParameter("@tenantId", filter.TenantId)
                .WithParameter("@action", filter.Action).WithParameter("@actor", filter.Actor).WithParameter("@wasSuccessful", filter.WasSuccessful),
                filter, ActionHistory.BuildPartitionKey(filter.ItemEntityType, filter.ItemId, filter.SiteId));

        public async Task<ActionHistory> CreateAsync(ActionHistory actionHistory)
        {
            // A caller-supplied id is kept, so creating a record with an id that already exists in
            // the partition makes CreateItemAsync fail instead of overwriting it.
            actionHistory.Id = string.IsNullOrEmpty(actionHistory.Id) ? Guid.NewGuid().ToString() : actionHistory.Id;
            // The record returned is the Resource of the Cosmos response, not the object that was
            // passed in.
            return (await _cosmos.GetContainer(Other).CreateItemAsync(actionHistory, new PartitionKey(actionHistory.PartitionKey))).Resource;
        }

        /// <summary>
        /// Failure records are partitioned by site only, so the tenant, container and failed id are
        /// all plain WHERE conditions.
        /// </summary>
        public Task<Page<CosmosFailure>> ListCosmosFailuresAsync(CosmosFailureFilter filter) =>
            _cosmos.QueryPageAsync<CosmosFailure>(Other, new QueryDefinition("SELECT * FROM c WHERE c.EntityType = @type AND c.TenantId = @tenantId"
                    + (string.IsNullOrEmpty(filter.FailedContainerName) ? "" : " AND c.FailedContainerName = @container")
                    + (string.IsNullOrEmpty(filter.FailedId) ? "" : " AND c.FailedId = @failedId") + CommentsRepository.OrderBy(filter.OrderBy))
                .WithParameter("@type", CosmosFailure.Entity_Type).WithParameter("@tenantId", filter.TenantId)
                .WithParameter("@container", filter.FailedContainerName).WithParameter("@failedId", filter.FailedId),
                filter, CosmosFailure.BuildPartitionKey(filter.SiteId));

        public Task DeleteCosmosFailureAsync(string siteId, string id) => _cosmos.DeleteAsync(Other, id, CosmosFailure.BuildPartitionKey(siteId));

        /// <summary>
        /// Writes the failed document again as it is stored, so that the change feed sees it once
        /// more, then drops the failure record.
        /// </summary>
        public async Task RetryCosmosFailureAsync(CosmosFailure cf)
        {
            var container = ContainerExplorer.GetContainer(cf.FailedContainerName);
            // The document is read as a raw JObject so it can be written back field for field
            // without knowing its type. An unknown container name and a missing document both end
            // in the same NotFound error.
            var document = (container == null ? null : await _cosmos.ReadAsync<JObject>(container, cf.FailedId, cf.FailedPartitionKey))
                ?? throw new ApiException(ValidationResponse.NotFound(cf.FailedContainerName + "/" + cf.FailedId));
            // Writing the document back as the same document and id is what makes the change feed
            // pick it up again.
            await _cosmos.GetContainer(container).ReplaceItemAsync(document, cf.FailedId, new PartitionKey(cf.FailedPartitionKey));
            // The record is deleted only after the replace has returned. If the replace throws,
            // the record stays and the retry can be run again.
            await DeleteCosmosFailureAsync(cf.SiteId, cf.id);
        }
    }
}
