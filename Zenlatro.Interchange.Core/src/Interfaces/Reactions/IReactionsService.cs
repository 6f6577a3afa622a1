/*
 * Declares the reaction contract. Reaction types are scoped by tenant and site, and can be listed,
 * inserted, imported in bulk, updated and deleted. Item reactions can be upserted, counted, listed
 * by author page and ranked. Every member is asynchronous and wraps its result in ApiResponse.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Reactions;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.Reactions
{
    public interface IReactionsService : IBaseService
    {
        Task<ApiResponse<List<ReactionType>>> GetReactionTypesAsync(string tenantId, string siteId, bool useCache = true);

        Task<ApiResponse<ReactionType>> InsertReactionTypeAsync(ReactionType reactionType);

        Task<ApiResponse<string>> ImportReactionTypesAsync(IList<ReactionType> reactionTypes);

        Task<ApiResponse<ReactionType>> UpdateReactionTypeAsync(ReactionType reactionType);

        Task<ApiResponse<string>> DeleteReactionTypeAsync(string tenantId, string siteId, string reactionTypeId);

        Task<ApiResponse<Reaction>> UpsertItemReactionAsync(Reaction reaction);

        Task<ApiResponse<ReactionCounts>> GetReactionCountsAsync(string tenantId, string siteId, string itemId,
            string userId, bool includeZeroCounts);

        /// <summary>
        /// Page index and size are ushort, so neither can be negative or exceed 65535.
        /// </summary>
        Task<ApiResponse<Page<UserId>>> GetItemReactionAuthorsAsync(string siteId, string itemId,
            string reactionTypeId, ushort pageIndex, ushort pageSize);

        Task<ApiResponse<List<ReactionType>>> SupportedItemReactionTypesAsync(string tenantId, string siteId, string itemId);

        /// <summary>
        /// The range bounds are plain strings rather than DateTime values. topN defaults to 10 and,
        /// being uint, cannot be negative.
        /// </summary>
        Task<ApiResponse<List<ItemReferenceBaseCount>>> FindTopReactedItemsAsync(string siteId, string startRangeUtc,
            string endRangeUtc, uint topN = 10);
    }
}
