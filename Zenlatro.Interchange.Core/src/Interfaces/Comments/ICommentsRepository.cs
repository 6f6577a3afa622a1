/*
 * Declares persistence for comments within a site and for the records attached to them: concerns
 * raised about comments, per-site concern types, task-state records and a most-commented-items
 * query. Results come back as plain entities, pages, lists or sets, with no ApiResponse wrapper.
 * Comments and concerns are addressed by site id plus their own id, while concern-type lookups and
 * deletes also take a tenant id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.Comments
{
    public interface ICommentsRepository
    {
        #region Comment CRUD

        Task<Page<Comment>> ListAsync(CommentsFilter filter);

        Task<Comment> FindById(string siteId, string commentId);

        Task<Comment> CreateAsync(Comment Comment);

        /// <summary>
        /// Deletes the comment and all its decendents
        /// </summary>
        Task<bool> DeleteAsync(string siteId, string commentId);

        Task<Comment> UpdateAsync(Comment comment);

        #region Counts

        /// <summary>
        /// The count is a uint, so it can be zero but never negative.
        /// </summary>
        Task<uint> GetItemCommentCount(string siteId, string itemId);

        #endregion Counts

        #region Users

        /// <summary>
        /// Returned as an ISet, so duplicate authors are collapsed according to the set's equality
        /// rules for UserId.
        /// </summary>
        Task<ISet<UserId>> GetItemCommentAuthors(string siteId, string itemId);

        #endregion Users

        #endregion Comment CRUD

        #region Concerns

        Task<CommentConcern> GetConcernAsync(string siteId, string concernId);

        Task<CommentConcern> UpsertConcernAsync(CommentConcern cc);

        Task<Page<CommentConcern>> ListConcernsAsync(CommentConcernsFilter filter);

        #endregion Concerns

        #region Concern Types

        Task<List<CommentConcernType>> GetCommentConcernTypesAsync(string tenantId, string siteId, bool useCache = true);

        /// <summary>
        /// Each concern-type write returns a List of CommentConcernType rather than only the single
        /// entry written.
        /// </summary>
        Task<List<CommentConcernType>> CreateCommentConcernTypeAsync(CommentConcernType cct);

        /// <summary>
        /// fetchAndUpdateCache defaults to true, so callers that omit it always get true.
        /// </summary>
        Task<List<CommentConcernType>> UpdateCommentConcernTypeAsync(CommentConcernType cct, bool fetchAndUpdateCache = true);

        Task<List<CommentConcernType>> DeleteCommentConcernTypeAsync(string tenantId, string siteId, string cctId);

        #endregion Concern Types

        #region TaskState

        Task<CosmosTaskState> FindTaskStateByIdAsync(string siteId, string id);

        /// <summary>
        /// isCompleted is a nullable bool, so callers can pass null as well as true or false.
        /// </summary>
        Task<List<CosmosTaskState>> FindTaskStatesByNameAsync(string siteId, string name, bool? isCompleted);

        Task<CosmosTaskState> CreateTaskStateAsync(CosmosTaskState taskState);

        #endregion TaskState

        #region Analytics

        /// <summary>
        /// The range bounds are passed as strings, not DateTime values, and topN defaults to 10.
        /// </summary>
        Task<List<ItemReferenceBaseCount>> FindTopCommentedItemsAsync(string siteId, string startRangeUtc, string endRangeUtc, uint topN = 10);

        #endregion Analytics
    }
}
