/*
 * Declares persistence for reactions: per-site reaction types with insert, upsert, update and
 * delete, per-item user reactions with counts and author paging, and a most-reacted-items query.
 * Results are plain values with no ApiResponse wrapper.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Reactions;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.Reactions
{
    public interface IReactionsRepository
    {
        #region Reaction Type

        Task<List<ReactionType>> GetReactionTypesAsync(string tenantId, string siteId, bool useCache = true);

        Task<ReactionType> InsertReactionTypeAsync(ReactionType reactionType);

        Task<ReactionType> UpsertReactionTypeAsync(ReactionType reactionType);

        Task<ReactionType> UpdateReactionTypeAsync(ReactionType reactionType);

        Task<bool> DeleteReactionTypeAsync(string tenantId, string siteID, string reactionTypeId);

        #endregion Reaction Type

        #region Reactions

        Task<Reaction> UpsertItemReactionAsync(Reaction reaction);

        /// <summary>
        /// Counts are requested for one item by tenant, site and item id, and come back as a list
        /// of ReactionCount.
        /// </summary>
        Task<List<ReactionCount>> GetReactionCounts(string tenantId, string siteId, string itemId);

        /// <summary>
        /// Get userId Reaction
        /// </summary>
        Task<string> GetUserReaction(string siteId, string itemId, string userId);

        /// <summary>
        /// Paging uses ushort pageIndex and pageSize, so each is limited to the range 0 through
        /// 65535.
        /// </summary>
        Task<Page<UserId>> GetItemReactionAuthorsAsync(string siteId, string itemId, string reactionTypeId, ushort pageIndex, ushort pageSize);

        #endregion Reactions

        #region Analytics

        /// <summary>
        /// Same shape as the comments repository's FindTopCommentedItemsAsync: string range bounds,
        /// and topN defaulting to 10.
        /// </summary>
        Task<List<ItemReferenceBaseCount>> FindTopReactedItemsAsync(string siteId, string startRangeUtc, string endRangeUtc, uint topN = 10);

        #endregion Analytics
    }
}
