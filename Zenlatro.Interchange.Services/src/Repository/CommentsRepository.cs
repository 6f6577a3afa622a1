/*
 * Reads and writes comments, comment concerns and concern types in the comments container, each
 * kind in its own partition per site built by its BuildPartitionKey, calling CosmosDbClient
 * directly rather than the CosmosEntityRepository helpers. Listing builds its SQL step by step
 * from the filter, binding each value as a parameter, and then counts the replies of every
 * top-level comment on the page. Deleting a comment removes its whole reply tree first. Task
 * states are read by id here, but found by name and created through a CosmosDbRepository on the
 * same client.
 */
using Microsoft.Azure.Cosmos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.Comments;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// Comments, their concerns and concern types in the comments container, one partition per
    /// site and entity type; the task states in the other container.
    /// </summary>
    public class CommentsRepository : ICommentsRepository
    {
        private static readonly ContainerExplorer Comments = ContainerExplorer.CommentsContainer;
        /// <summary>
        /// The order property is written into the SQL text, not bound, so only names that start
        /// with a letter and go on with letters, digits and dots pass; for example "Author.Name"
        /// with Ascending false gives " ORDER BY c.Author.Name DESC", while "Name; x", a null name
        /// or a null OrderBy give no ORDER BY at all.
        /// </summary>
        private static readonly Regex PropertyName = new Regex(@"^[A-Za-z][A-Za-z0-9.]*$");
        private readonly CosmosDbClient _cosmos;
        /// <summary>The database explorer's task states, which the comment imports are too.</summary>
        private readonly CosmosDbRepository _taskStates;

        public CommentsRepository(CosmosDbClient cosmos)
        {
            _cosmos = cosmos;
            // The CosmosDbRepository shares this client, so task states found by name or created
            // here get its checks and errors.
            _taskStates = new CosmosDbRepository(cosmos);
        }

        /// <summary>"ORDER BY c.Name ASC|DESC" for a plain property name, else nothing.</summary>
        internal static string OrderBy(OrderBy orderBy) =>
            orderBy != null && PropertyName.IsMatch(orderBy.PropertyName ?? "") ? $" ORDER BY c.{orderBy.PropertyName} {(orderBy.Ascending ? "ASC" : "DESC")}" : "";

        public async Task<Page<Comment>> ListAsync(CommentsFilter filter)
        {
            var sql = "SELECT * FROM c WHERE c.EntityType = @type AND c.TenantId = @tenantId";
            var query = new Dictionary<string, object> { { "@type", Comment.Entity_Type }, { "@tenantId", filter.TenantId } };
            // Appends one AND condition and binds its value under the given name; the local
            // function captures sql and query, so every call adds to the same text and parameters.
            void Where(string condition, string name, object value)
            {
                sql += " AND " + condition;
                query[name] = value;
            }
            // With IncludeItemChildren, comments on the item's children, matched by Item.ParentId,
            // are listed along with the item's own.
            if (!string.IsNullOrEmpty(filter.ItemId)) Where(filter.IncludeItemChildren ? "(c.Item.Id = @itemId OR c.Item.ParentId = @itemId)" : "c.Item.Id = @itemId", "@itemId", filter.ItemId);
            if (!string.IsNullOrEmpty(filter.UserId)) Where("c.Author.Id = @userId", "@userId", filter.UserId);
            if (!string.IsNullOrEmpty(filter.ItemSource)) Where("c.Item.Source = @source", "@source", filter.ItemSource);
            if (filter.IsHidden.HasValue) Where("c.IsHidden = @hidden", "@hidden", filter.IsHidden.Value);
            // A ParentId filter wins over IsNested: IsNested only chooses replies (ParentId set)
            // or top-level comments (ParentId null) when no ParentId is given.
            if (!string.IsNullOrEmpty(filter.ParentId)) Where("c.ParentId = @parentId", "@parentId", filter.ParentId);
            else if (filter.IsNested.HasValue) sql += filter.IsNested.Value ? " AND c.ParentId != null" : " AND c.ParentId = null";
            if (filter.LanguageIds?.Count > 0) Where("ARRAY_CONTAINS(@languageIds, c.Message.LanguageId)", "@languageIds", filter.LanguageIds.ToArray());
            // Approved means reviewed at any time; in review means hidden and not yet reviewed.
            // Any other ReviewMode adds nothing.
            if (filter.ReviewMode == CommentsFilter.ReviewModeApproved) sql += " AND c.ReviewedDate != null";
            if (filter.ReviewMode == CommentsFilter.ReviewModeInReview) sql += " AND c.IsHidden = true AND c.ReviewedDate = null";
            // Paged by the filter in the site's partition; a page size of 0 reads every match.
            var page = await _cosmos.QueryPageAsync<Comment>(Comments, CosmosEntityRepository.Definition(sql + OrderBy(filter.OrderBy), query), filter, Comment.BuildPartitionKey(filter.SiteId));
            // The thread sizes are counted at query time.
            foreach (var comment in page.Contents.Where(c => string.IsNullOrEmpty(c.ParentId)))
            {
                // One COUNT query per top-level comment on the page, awaited one after another;
                // replies on the page keep the ChildCount they were read with.
                comment.ChildCount = (int)await CountAsync(comment.SiteId, "c.ParentId = @value", comment.Id);
            }
            return page;
        }

        public Task<Comment> FindById(string siteId, string commentId) =>
            _cosmos.ReadAsync<Comment>(Comments, commentId, Comment.BuildPartitionKey(siteId));

        public async Task<Comment> CreateAsync(Comment comment)
        {
            // A caller-given Id is kept; only a missing or empty one gets a new GUID.
            comment.Id = string.IsNullOrEmpty(comment.Id) ? Guid.NewGuid().ToString() : comment.Id;
            // Create, not upsert: an id already in the partition makes the Cosmos SDK throw a
            // conflict CosmosException, which is not caught here.
            return (await _cosmos.GetContainer(Comments).CreateItemAsync(comment, new PartitionKey(comment.PartitionKey))).Resource;
        }

        public async Task<bool> DeleteAsync(string siteId, string commentId)
        {
            // Replies are found by ParentId and deleted depth-first through this same method, so a
            // whole thread goes before its root.
            var replies = await _cosmos.QueryAsync<string>(Comments, new QueryDefinition("SELECT VALUE c.Id FROM c WHERE c.EntityType = @type AND c.ParentId = @parentId")
                .WithParameter("@type", Comment.Entity_Type).WithParameter("@parentId", commentId), Comment.BuildPartitionKey(siteId));
            foreach (var reply in replies)
            {
                await DeleteAsync(siteId, reply);
            }
            // The comment itself must exist; if it does not, the not-found ApiException comes
            // after its replies have already been removed.
            if (!await _cosmos.DeleteAsync(Comments, commentId, Comment.BuildPartitionKey(siteId)))
            {
                throw new ApiException(ValidationResponse.NotFound(nameof(Comment)));
            }
            return true;
        }

        /// <summary>
        /// ReplaceItemAsync needs an existing document with this id in the comment's partition; an
        /// unknown id makes the SDK throw a not-found CosmosException rather than creating the
        /// comment.
        /// </summary>
        public async Task<Comment> UpdateAsync(Comment comment) =>
            (await _cosmos.GetContainer(Comments).ReplaceItemAsync(comment, comment.Id, new PartitionKey(comment.PartitionKey))).Resource;

        public Task<uint> GetItemCommentCount(string siteId, string itemId) => CountAsync(siteId, "c.Item.Id = @value", itemId);

        private async Task<uint> CountAsync(string siteId, string condition, string value) =>
            (await _cosmos.QueryAsync<uint>(Comments, new QueryDefinition("SELECT VALUE COUNT(1) FROM c WHERE c.EntityType = @type AND " + condition)
                .WithParameter("@type", Comment.Entity_Type).WithParameter("@value", value), Comment.BuildPartitionKey(siteId))).FirstOrDefault();

        public async Task<ISet<UserId>> GetItemCommentAuthors(string siteId, string itemId)
        {
            var authors = await _cosmos.QueryAsync<UserId>(Comments, new QueryDefinition("SELECT VALUE c.Author FROM c WHERE c.EntityType = @type AND c.Item.Id = @itemId")
                .WithParameter("@type", Comment.Entity_Type).WithParameter("@itemId", itemId), Comment.BuildPartitionKey(siteId));
            // An author of several comments on the item appears once, as far as UserId's own
            // equality goes.
            return new HashSet<UserId>(authors);
        }

        public Task<CommentConcern> GetConcernAsync(string siteId, string concernId) =>
            _cosmos.ReadAsync<CommentConcern>(Comments, concernId, CommentConcern.BuildPartitionKey(siteId));

        public Task<CommentConcern> UpsertConcernAsync(CommentConcern cc)
        {
            // As in CreateAsync, a new GUID only when Id is empty; the upsert then creates or
            // overwrites.
            cc.Id = string.IsNullOrEmpty(cc.Id) ? Guid.NewGuid().ToString() : cc.Id;
            return _cosmos.UpsertAsync(Comments, cc, cc.PartitionKey);
        }

        public Task<Page<CommentConcern>> ListConcernsAsync(CommentConcernsFilter filter)
        {
            // Each optional condition is added only for a non-empty filter value, and ordering
            // follows OrderBy's checked property name.
            var definition = new QueryDefinition("SELECT * FROM c WHERE c.EntityType = @type AND c.TenantId = @tenantId"
                    + (string.IsNullOrEmpty(filter.DecisionStatus) ? "" : " AND c.Decision.Status = @status")
                    + (string.IsNullOrEmpty(filter.ProcessorId) ? "" : " AND c.Decision.Processor.Id = @processorId")
                    + (string.IsNullOrEmpty(filter.CommentId) ? "" : " AND c.CommentId = @commentId") + OrderBy(filter.OrderBy))
                .WithParameter("@type", CommentConcern.Entity_Type).WithParameter("@tenantId", filter.TenantId)
                .WithParameter("@status", filter.DecisionStatus).WithParameter("@processorId", filter.ProcessorId).WithParameter("@commentId", filter.CommentId);
            return _cosmos.QueryPageAsync<CommentConcern>(Comments, definition, filter, CommentConcern.BuildPartitionKey(filter.SiteId));
        }

        public async Task<List<CommentConcernType>> GetCommentConcernTypesAsync(string tenantId, string siteId, bool useCache = true) =>
            await _cosmos.QueryAsync<CommentConcernType>(Comments, new QueryDefinition("SELECT * FROM c WHERE c.EntityType = @type AND c.TenantId = @tenantId")
                .WithParameter("@type", CommentConcernType.Entity_Type).WithParameter("@tenantId", tenantId), CommentConcernType.BuildPartitionKey(siteId));

        public async Task<List<CommentConcernType>> CreateCommentConcernTypeAsync(CommentConcernType cct)
        {
            try
            {
                // The create result is dropped: the method answers with the tenant's whole list of
                // concern types, read again after the write.
                await _cosmos.GetContainer(Comments).CreateItemAsync(cct, new PartitionKey(cct.PartitionKey));
            }
            catch (CosmosException e) when (e.StatusCode == HttpStatusCode.Conflict)
            {
                // A conflict, meaning the id is already in the partition, becomes an invalid-state
                // ApiException on Id.
                throw new ApiException(ValidationResponse.InvalidState("Id", cct.Id + " already exists"));
            }
            return await GetCommentConcernTypesAsync(cct.TenantId, cct.SiteId, false);
        }

        public async Task<List<CommentConcernType>> UpdateCommentConcernTypeAsync(CommentConcernType cct, bool fetchAndUpdateCache = true)
        {
            await _cosmos.UpsertAsync(Comments, cct, cct.PartitionKey);
            return await GetCommentConcernTypesAsync(cct.TenantId, cct.SiteId, false);
        }

        public async Task<List<CommentConcernType>> DeleteCommentConcernTypeAsync(string tenantId, string siteId, string cctId)
        {
            // A missing type is reported as not found; otherwise the remaining list is read back.
            if (!await _cosmos.DeleteAsync(Comments, cctId, CommentConcernType.BuildPartitionKey(siteId)))
            {
                throw new ApiException(ValidationResponse.NotFound(nameof(CommentConcernType)));
            }
            return await GetCommentConcernTypesAsync(tenantId, siteId, false);
        }

        /// <summary>
        /// Read straight from the other container, so a missing task state gives null here, not an
        /// exception.
        /// </summary>
        public Task<CosmosTaskState> FindTaskStateByIdAsync(string siteId, string id) =>
            _cosmos.ReadAsync<CosmosTaskState>(ContainerExplorer.OtherContainer, id, CosmosTaskState.BuildPartitionKey(siteId));

        public Task<List<CosmosTaskState>> FindTaskStatesByNameAsync(string siteId, string name, bool? isCompleted) =>
            _taskStates.FindTaskStatesByNameAsync(siteId, name, isCompleted);

        public Task<CosmosTaskState> CreateTaskStateAsync(CosmosTaskState taskState) => _taskStates.CreateTaskStateAsync(taskState);

        /// <summary>
        /// Only the Item of each comment created between start and end, both ends included, is
        /// read; TopItems then groups them by item id in memory, keeps the first reference of each
        /// group and takes the topN largest totals. Example: ids A, B, A, C, A, B with topN 2 give
        /// A with 3, then B with 2.
        /// </summary>
        public async Task<List<ItemReferenceBaseCount>> FindTopCommentedItemsAsync(string siteId, string startRangeUtc, string endRangeUtc, uint topN = 10) =>
            TopItems(await _cosmos.QueryAsync<ItemReferenceBase>(Comments, new QueryDefinition(
                    "SELECT VALUE c.Item FROM c WHERE c.EntityType = @type AND c.CreatedDate >= @start AND c.CreatedDate <= @end")
                .WithParameter("@type", Comment.Entity_Type).WithParameter("@start", startRangeUtc).WithParameter("@end", endRangeUtc), Comment.BuildPartitionKey(siteId)),
                topN, nameof(Comment));

        /// <summary>The topN items most often in the list, most first, each counted.</summary>
        internal static List<ItemReferenceBaseCount> TopItems(IEnumerable<ItemReferenceBase> items, uint topN, string countOf) =>
            items.GroupBy(i => i.Id).Select(g => new ItemReferenceBaseCount { Item = g.First(), Total = (uint)g.Count(), CountOf = countOf })
                .OrderByDescending(c => c.Total).Take((int)topN).ToList();
    }
}
