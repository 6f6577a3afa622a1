/*
 * Keeps a site's reaction types and users' reactions to items in the comments container. Inserting
 * a type fails on a duplicate id, and updating one fails on a missing id. Both failures come back
 * as ApiException validation responses, not raw Cosmos errors. A user's reaction to an item has an
 * id built from item and user, so upserting it replaces that user's earlier reaction. Counts,
 * author pages and top items are all read from the reaction documents, using the shared
 * ItemReactions query builder or CommentsRepository's ranking.
 */
using Microsoft.Azure.Cosmos;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Reactions;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.Reactions;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// Reaction types and the users' reactions (one per user and item) in the comments container,
    /// one partition per site and entity type.
    /// </summary>
    public class ReactionsRepository : IReactionsRepository
    {
        /// <summary>
        /// The static container reference is shared by all instances.
        /// </summary>
        private static readonly ContainerExplorer Comments = ContainerExplorer.CommentsContainer;
        private readonly CosmosDbClient _cosmos;

        public ReactionsRepository(CosmosDbClient cosmos)
        {
            _cosmos = cosmos;
        }

        /// <summary>
        /// Types are read from the site's partition and further filtered by tenant.
        /// </summary>
        public Task<List<ReactionType>> GetReactionTypesAsync(string tenantId, string siteId, bool useCache = true) =>
            _cosmos.QueryAsync<ReactionType>(Comments, new QueryDefinition("SELECT * FROM c WHERE c.EntityType = @type AND c.TenantId = @tenantId")
                .WithParameter("@type", ReactionType.Entity_Type).WithParameter("@tenantId", tenantId), ReactionType.BuildPartitionKey(siteId));

        public async Task<ReactionType> InsertReactionTypeAsync(ReactionType reactionType)
        {
            try
            {
                // CreateItemAsync fails with a conflict when the id already exists in the
                // partition, which the handler below maps to a validation error.
                return (await _cosmos.GetContainer(Comments).CreateItemAsync(reactionType, new PartitionKey(reactionType.PartitionKey))).Resource;
            }
            catch (CosmosException e) when (e.StatusCode == HttpStatusCode.Conflict)
            {
                throw new ApiException(ValidationResponse.InvalidState("Id", reactionType.Id + " already exists"));
            }
        }

        public Task<ReactionType> UpsertReactionTypeAsync(ReactionType reactionType) => _cosmos.UpsertAsync(Comments, reactionType, reactionType.PartitionKey);

        public async Task<ReactionType> UpdateReactionTypeAsync(ReactionType reactionType)
        {
            try
            {
                // ReplaceItemAsync requires an existing document with this id in the partition; a
                // missing one surfaces as NotFound.
                return (await _cosmos.GetContainer(Comments).ReplaceItemAsync(reactionType, reactionType.Id, new PartitionKey(reactionType.PartitionKey))).Resource;
            }
            catch (CosmosException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                throw new ApiException(ValidationResponse.NotFound(nameof(ReactionType)));
            }
        }

        public Task<bool> DeleteReactionTypeAsync(string tenantId, string siteID, string reactionTypeId) =>
            _cosmos.DeleteAsync(Comments, reactionTypeId, ReactionType.BuildPartitionKey(siteID));

        /// <summary>
        /// The reaction's id, built from item and user, makes this replace any earlier reaction by
        /// the same user on the item.
        /// </summary>
        public Task<Reaction> UpsertItemReactionAsync(Reaction reaction) => _cosmos.UpsertAsync(Comments, reaction, reaction.PartitionKey);

        public async Task<List<ReactionCount>> GetReactionCounts(string tenantId, string siteId, string itemId)
        {
            // Types are keyed by id so each counted reaction type id can be joined to its full
            // type.
            var types = (await GetReactionTypesAsync(tenantId, siteId)).ToDictionary(t => t.Id);
            // Only the type id of each reaction on the item is fetched.
            var reactions = await _cosmos.QueryAsync<string>(Comments, ItemReactions("SELECT VALUE c.ReactionTypeId", itemId), Reaction.BuildPartitionKey(siteId));
            // Reactions without a type id are dropped, and ids with no stored type get a
            // placeholder holding only the id: ids like, like, wow and null give like 2 and wow 1,
            // with wow a placeholder if no such type is stored.
            return reactions.Where(r => r != null).GroupBy(r => r)
                .Select(g => new ReactionCount { ReactionType = types.TryGetValue(g.Key, out var type) ? type : new ReactionType { Id = g.Key }, Total = (uint)g.Count() }).ToList();
        }

        /// <summary>
        /// The reaction is read by its composite id, and the result is null when the user has not
        /// reacted.
        /// </summary>
        public async Task<string> GetUserReaction(string siteId, string itemId, string userId) =>
            (await _cosmos.ReadAsync<Reaction>(Comments, Reaction.BuildId(itemId, userId), Reaction.BuildPartitionKey(siteId)))?.ReactionTypeId;

        /// <summary>
        /// The extra text goes after the item condition, so the ORDER BY must come last in it;
        /// authors are returned newest reaction first.
        /// </summary>
        public Task<Page<UserId>> GetItemReactionAuthorsAsync(string siteId, string itemId, string reactionTypeId, ushort pageIndex, ushort pageSize) =>
            _cosmos.QueryPageAsync<UserId>(Comments, ItemReactions("SELECT VALUE c.Author", itemId, " AND c.ReactionTypeId = @reactionTypeId ORDER BY c.LastModifiedDate DESC")
                .WithParameter("@reactionTypeId", reactionTypeId), new PageFilter(pageIndex, pageSize), Reaction.BuildPartitionKey(siteId));

        /// <summary>
        /// The optional suffix is appended verbatim after the item condition, so it may add further
        /// AND clauses and then an ORDER BY.
        /// </summary>
        private static QueryDefinition ItemReactions(string select, string itemId, string more = "") =>
            new QueryDefinition(select + " FROM c WHERE c.EntityType = @type AND c.Item.Id = @itemId" + more)
                .WithParameter("@type", Reaction.Entity_Type).WithParameter("@itemId", itemId);

        /// <summary>
        /// Both range bounds are inclusive and are bound as the strings given; each reaction in
        /// range contributes its item once, and CommentsRepository.TopItems ranks them.
        /// </summary>
        public async Task<List<ItemReferenceBaseCount>> FindTopReactedItemsAsync(string siteId, string startRangeUtc, string endRangeUtc, uint topN = 10) =>
            CommentsRepository.TopItems(await _cosmos.QueryAsync<ItemReferenceBase>(Comments, new QueryDefinition(
                    "SELECT VALUE c.Item FROM c WHERE c.EntityType = @type AND c.LastModifiedDate >= @start AND c.LastModifiedDate <= @end")
                .WithParameter("@type", Reaction.Entity_Type).WithParameter("@start", startRangeUtc).WithParameter("@end", endRangeUtc), Reaction.BuildPartitionKey(siteId)),
                topN, nameof(Reaction));
    }
}
