/*
 * Declares the service contract for comments. It covers CRUD, bulk import with import task-state
 * lookups, per-item counts and enablement checks, moderation of concerns and concern types, and a
 * most-commented-items query. Every member returns its result inside an ApiResponse. Many members
 * mirror ICommentsRepository in their parameters. The service adds a userId on delete, a decision
 * call for concerns, and language-aware concern-type names.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.Comments
{
    public interface ICommentsService : IBaseService
    {
        #region Comment CRUD

        Task<ApiResponse<Page<Comment>>> ListAsync(CommentsFilter filter);

        Task<ApiResponse<Comment>> GetComment(string siteId, string commentId);

        Task<ApiResponse<Comment>> CreateAsync(Comment comment);

        /// <summary>
        /// Deletes the comment and all its decendents
        /// </summary>
        Task<ApiResponse<string>> DeleteAsync(string siteId, string commentId, string userId);

        Task<ApiResponse<Comment>> UpdateAsync(Comment comment);

        /// <summary>
        /// Takes the comments as a List together with the submitter, tenant, site and a default
        /// language id, and returns only a string rather than the imported comments.
        /// </summary>
        Task<ApiResponse<string>> ImportAsync(string submittedBy, string tenantId, string siteId, int defaultLanguageId, List<Comment> comments);

        Task<ApiResponse<CosmosTaskState>> FindImportTaskStateByIdAsync(string siteId, string id);

        /// <summary>
        /// Unlike the repository's FindTaskStatesByNameAsync, this takes no name, only the site id
        /// and the nullable isCompleted.
        /// </summary>
        Task<ApiResponse<List<CosmosTaskState>>> FindImportTaskStatesAsync(string siteId, bool? isCompleted);

        #region Counts

        Task<ApiResponse<uint>> GetItemCommentCount(string siteId, string itemId);

        #endregion Counts

        #region Features

        /// <summary>
        /// Takes a tenant id along with the site and item ids, and returns the answer as a bool
        /// inside ApiResponse.
        /// </summary>
        Task<ApiResponse<bool>> IsEnabledForItem(string tenantId, string siteId, string itemId);

        #endregion Features

        #endregion Comment CRUD

        #region Concerns

        /// <summary>
        /// Takes a UserConcern alongside the CommentConcern; the repository has no create call for
        /// concerns, only UpsertConcernAsync.
        /// </summary>
        Task<ApiResponse<CommentConcern>> CreateConcernAsync(CommentConcern concern, UserConcern userConcern);

        Task<ApiResponse<Page<CommentConcern>>> ListConcernsAsync(CommentConcernsFilter filter);

        /// <summary>
        /// A concern is decided by tenant, site and concern id, together with a
        /// CommentConcernDecision.
        /// </summary>
        Task<ApiResponse<CommentConcern>> DecideCommentConcern(string tenantId, string siteId, string concernId, CommentConcernDecision decision);

        Task<ApiResponse<List<CommentConcernType>>> CreateConcernTypeAsync(CommentConcernType cct);

        Task<ApiResponse<List<CommentConcernType>>> UpdateConcernTypeAsync(CommentConcernType cct);

        /// <summary>
        /// Takes an ISet of concern types and, like the other concern-type writes, returns the full
        /// List of CommentConcernType.
        /// </summary>
        Task<ApiResponse<List<CommentConcernType>>> ImportConcernTypesAsync(ISet<CommentConcernType> ccts);

        Task<ApiResponse<List<CommentConcernType>>> GetConcernTypesAsync(string tenantId, string siteId, bool useCache = true);

        /// <summary>
        /// Takes both a language id and a fallback language id, and returns IdName pairs instead of
        /// full CommentConcernType objects.
        /// </summary>
        Task<ApiResponse<List<IdName>>> GetConcernTypeIdNamesAsync(string tenantId, string siteId, int languageId, int fallbackLanguageId);

        Task<ApiResponse<List<CommentConcernType>>> DeleteConcernTypeAsync(string tenantId, string siteId, string cctId);

        #endregion Concerns

        #region Analytics

        Task<ApiResponse<List<ItemReferenceBaseCount>>> FindTopCommentedItemsAsync(string siteId, string startRangeUtc, string endRangeUtc, uint topN = 10);

        #endregion Analytics
    }
}
