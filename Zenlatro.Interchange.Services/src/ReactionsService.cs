/*
 * Handles reactions for a tenant and site: it manages reaction types, records a user's reaction to
 * an item, and reads reaction counts, reactors and top-reacted items. Most methods log the call,
 * pass it to ReactionsRepository and wrap the result in an ApiResponse through SetReturn. Saving a
 * reaction to an item first loads that item's notification guideline to reject excluded reaction
 * types and to find the item's authors. It then notifies those authors, leaving out the user who
 * reacted. Counts that include zeros reuse SupportedItemReactionTypesAsync, which filters the type
 * list through the same guideline lookup.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Reactions;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.Reactions;
using Zenlatro.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// ReactionsRepository, Validator, CommentsService and NotificationsService are used here
    /// without being declared, so they come from BaseService.
    /// </summary>
    public class ReactionsService : BaseService, IReactionsService
    {
        public async Task<ApiResponse<List<ReactionType>>> GetReactionTypesAsync(string tenantId, string siteId, bool useCache = true)
        {
            ApiResponse<List<ReactionType>> response = new ApiResponse<List<ReactionType>>();
            TraceEvents.Log.Debug("ReactionsService.GetReactionTypesAsync: tenantId = " + tenantId + ", siteId = " + siteId);
            List<ReactionType> reactions = await ReactionsRepository.GetReactionTypesAsync(tenantId, siteId, useCache);
            // Only a non-empty list is sorted, using ReactionType's default comparison; a null or
            // empty result goes straight into the response.
            if (!Validator.IsNullOrEmpty(reactions)) 
            {
                reactions.Sort();
            }

            return response.SetReturn(reactions);
        }

        public async Task<ApiResponse<string>> DeleteReactionTypeAsync(string tenantId, string siteId, string reactionTypeId)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            TraceEvents.Log.Debug("ReactionsService.DeleteReactionTypeAsync: tenantId = " + tenantId + ", siteId = " + siteId + ", reactionTypeId = " + reactionTypeId);
            await ReactionsRepository.DeleteReactionTypeAsync(tenantId, siteId, reactionTypeId);
            // The confirmation text is fixed and does not depend on what the repository did with
            // the id.
            return response.SetReturn("ReactionType was deleted");
        }

        public async Task<ApiResponse<ReactionType>> InsertReactionTypeAsync(ReactionType reactionType)
        {
            ApiResponse<ReactionType> response = new ApiResponse<ReactionType>();
            TraceEvents.Log.Debug(string.Format("ReactionsService.InsertReactionTypeAsync: reactionType = {0}", reactionType));
            // Validation throws before the repository call, so an invalid reaction type is never
            // written.
            Validator.AssertNotNullAndValid("reactionType", reactionType);

            ReactionType newReaction = await ReactionsRepository.InsertReactionTypeAsync(reactionType);
            // The created entity is returned with a Created status, unlike the update path.
            return response.SetReturn(newReaction, ValidationResponse.Created("Reaction Type was created"));
        }

        public async Task<ApiResponse<string>> ImportReactionTypesAsync(IList<ReactionType> reactionTypes)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            TraceEvents.Log.Debug("ReactionsService.ImportReactionTypesAsync");
            // Import the Reaction Types in the order they were provided
            int imported = 0;
            // displayOrder goes up only after a successful upsert, so failed entries leave no
            // gaps; with three entries where the second fails, the first gets 0 and the third gets
            // 1.
            uint displayOrder = 0;

            // The loop sits outside the try, so a null list throws to the caller. Each entry's
            // errors are caught separately, so the remaining entries are still processed.
            foreach (ReactionType rt in reactionTypes)
            {
                try
                {
                    // The order is assigned before validation, so an entry that fails still has
                    // its DisplayOrder changed; a null entry throws here and is reported as a
                    // system error.
                    rt.DisplayOrder = displayOrder;
                    Validator.AssertNotNullAndValid("reactionType", rt);
                    await ReactionsRepository.UpsertReactionTypeAsync(rt);
                    imported++;
                    displayOrder++;
                }
                catch (ApiException ae)
                {
                    // Each failure is added to the response's validation results instead of
                    // stopping the import.
                    response.ActionResponse.AddValidationResult(ae.ErrorResponse);
                }
                catch (Exception e)
                {
                    response.ActionResponse.AddValidationResult(ValidationResponse.SystemError(e.Message));
                }
            }

            string msg = string.Format("{0} Reaction Types were imported", imported);
            // The result is marked Created even when some or all entries failed; the failures
            // travel in ActionResponse next to the count.
            return response.SetReturn(msg, ValidationResponse.Created(msg));
        }

        public async Task<ApiResponse<ReactionType>> UpdateReactionTypeAsync(ReactionType reactionType)
        {
            ApiResponse<ReactionType> response = new ApiResponse<ReactionType>();
            TraceEvents.Log.Debug(string.Format("ReactionsService.UpdateReactionTypeAsync: reactionType = {0}", reactionType));
            // Same validation as insert; the updated entity comes back without a Created status.
            Validator.AssertNotNullAndValid("reactionType", reactionType);

            ReactionType newReaction = await ReactionsRepository.UpdateReactionTypeAsync(reactionType);
            return response.SetReturn(newReaction);
        }

        public async Task<ApiResponse<Reaction>> UpsertItemReactionAsync(Reaction reaction)
        {
            ApiResponse<Reaction> response = new ApiResponse<Reaction>();
            TraceEvents.Log.Debug(string.Format("ReactionsService.UpsertItemReactionAsync: reaction = {0}", reaction));
            Validator.AssertNotNullAndValid("reaction", reaction);

            // Stays null unless one of the branches below finds authors to notify.
            ISet<UserId> notificationRecipients = null;
            Reaction dbReaction;
            // Only plain items go through the guideline check; comments and other item types are
            // saved without a reaction-type restriction.
            if (ItemReferenceBase.ItemTypeItem == reaction.Item.ItemType)
            {
                // Validate reaction type is supported first
                ItemNotificationGuideline ig = await GetItemGuideline(reaction.TenantId, reaction.SiteId, reaction.Item.ItemType, reaction.Item.Id);
                // A missing guideline means no exclusions, so any valid reaction type is accepted.
                if (ig != null && ig.IsReactionTypeExcluded(reaction.ReactionTypeId))
                {
                    // Thrown before the repository call, so a rejected reaction is never stored.
                    throw new ApiException(ValidationResponse.InvalidState("ReactionTypeId", reaction.ReactionTypeId + " is not enabled for this item"));
                }
                // After saving, the item's authors are notified only if the guideline lists
                // authors and does not exclude the Reaction notification label for them.
                dbReaction = await ReactionsRepository.UpsertItemReactionAsync(reaction);
                // Send notifications if any
                if (ig != null && !Validator.IsNullOrEmpty(ig.Item.Authors)
                    && (Validator.IsNullOrEmpty(ig.AuthorExcludedNotificationTypes) || !ig.AuthorExcludedNotificationTypes.Contains(NotificationType.Reaction.Label)))
                {
                    // Send notifications to the authors of the item
                    notificationRecipients = new HashSet<UserId>(ig.Item.Authors);
                }
            }
            else
            {
                // For non-item types the reaction is saved first; only comments then produce a
                // recipient, their single author.
                dbReaction = await ReactionsRepository.UpsertItemReactionAsync(reaction);
                // If comment, send to author
                if (ItemReferenceBase.ItemTypeComment == reaction.Item.ItemType)
                {
                    // Failing to load the comment is logged and ignored, so the reaction already
                    // saved is still returned as a success.
                    try
                    {
                        Comment comment = (await CommentsService.GetComment(reaction.SiteId, reaction.Item.Id)).Data;
                        notificationRecipients = new HashSet<UserId>() { comment.Author };
                    } catch (Exception e)
                    {
                        TraceEvents.Log.Error("Unable to send reaction to comment author", e);
                    }
                }
            }

            // Send the notifications and return the success response
            if (!Validator.IsNullOrEmpty(notificationRecipients))
            {
                // The reacting user is removed so nobody is notified of their own reaction; a sole
                // author reacting to their own item leaves an empty set and nothing is sent.
                notificationRecipients.Remove(reaction.Author);
                if (notificationRecipients.Count > 0)
                {
                    await SendReactionNotificationsAsync(dbReaction, notificationRecipients);
                }
            }

            // Even when notifications were skipped, the saved reaction is returned as Created,
            // with its id in the message.
            return response.SetReturn(dbReaction, ValidationResponse.Created("Reaction " + dbReaction.Id + " saved"));
        }

        public async Task<ApiResponse<ReactionCounts>> GetReactionCountsAsync(string tenantId, string siteId, string itemId, string userId, bool includeZeroCounts)
        {
            ApiResponse<ReactionCounts> response = new ApiResponse<ReactionCounts>();
            TraceEvents.Log.Debug(string.Format("ReactionsService.GetReactionCounts: tenantId = {0}, siteId = {1}, itemId = {2}, includeZeroCounts = {3}", 
                tenantId, siteId, itemId, includeZeroCounts));
            
            // Two separate reads: the stored counts for the item and the type id of this user's
            // own reaction.
            List<ReactionCount> counts = await ReactionsRepository.GetReactionCounts(tenantId, siteId, itemId);
            string userRt = await ReactionsRepository.GetUserReaction(siteId, itemId, userId);

            // With zeros requested, the result follows the sorted supported types. Supported A, B
            // and C with stored B=4 and an excluded D=1 gives A=0, B=4, C=0, so counts for
            // unsupported types are dropped.
            if (includeZeroCounts)
            {
                // Get the supported counts and insert zeros for counts not returned
                List<ReactionCount> newCounts = new List<ReactionCount>();
                List<ReactionType> rts = (await SupportedItemReactionTypesAsync(tenantId, siteId, itemId)).Data;

                // Make new ReactionCounts using supported reaction types, 
                // use the db count if it exists, otherwise the default empty reaction count
                rts.ForEach(rt => 
                {
                    // Stored counts are matched to types by Id, taking the first match.
                    ReactionCount dbCount = counts.Find(c => rt.Id == c.ReactionType.Id);
                    newCounts.Add(dbCount ?? new ReactionCount()
                    {
                        ReactionType = rt,
                        Total = 0
                    });
                });
                counts = newCounts;
            }

            return response.SetReturn(new ReactionCounts()
            {
                ItemId = itemId,
                UserReactionTypeId = userRt,
                CountsByType = counts,
                IncludeZeroCounts = includeZeroCounts
            });
        }

        public async Task<ApiResponse<Page<UserId>>> GetItemReactionAuthorsAsync(string siteId, string itemId, string reactionTypeId, ushort pageIndex, ushort pageSize)
        {
            ApiResponse<Page<UserId>> response = new ApiResponse<Page<UserId>>();
            TraceEvents.Log.Debug("ReactionsService.GetItemReactionAuthorsAsync: siteId = " + siteId + ", itemId = " + itemId + ", reactionTypeId = " + reactionTypeId);
            // Paging values go through unchanged; the repository's page is returned as is.
            return response.SetReturn(await ReactionsRepository.GetItemReactionAuthorsAsync(siteId, itemId, reactionTypeId, pageIndex, pageSize));
        }

        public async Task<ApiResponse<List<ReactionType>>> SupportedItemReactionTypesAsync(string tenantId, string siteId, string itemId)
        {
            ApiResponse<List<ReactionType>> response = new ApiResponse<List<ReactionType>>();
            TraceEvents.Log.Debug("ReactionsService.SupportedItemReactionTypes: tenantId = " + tenantId + ", siteId = " + siteId + ", itemId = " + itemId);
            // Always reads the cached type list, whatever the caller of GetReactionTypesAsync
            // chose.
            List<ReactionType> rts = await ReactionsRepository.GetReactionTypesAsync(tenantId, siteId, useCache: true);
            // A null item type sends the lookup to NotificationsService rather than the comment
            // branch.
            ItemNotificationGuideline ig = await GetItemGuideline(tenantId, siteId, null, itemId);
            if (ig != null)
            {
                // FindAll makes a new list, so a filtered result leaves the repository's list
                // unchanged.
                rts = rts.FindAll(rt => !ig.IsReactionTypeExcluded(rt.Id));
            }
            rts.Sort();
            return response.SetReturn(rts);
        }

        /// <summary>
        /// topN defaults to ten; the range strings are passed to the repository unparsed.
        /// </summary>
        public async Task<ApiResponse<List<ItemReferenceBaseCount>>> FindTopReactedItemsAsync(string siteId, string startRangeUtc, string endRangeUtc, uint topN = 10)
        {
            ApiResponse<List<ItemReferenceBaseCount>> response = new ApiResponse<List<ItemReferenceBaseCount>>();
            TraceEvents.Log.Debug($"ReactionsService.FindTopReactedItemsAsync: startRangeUtc = {startRangeUtc}, endRangeUtc = {endRangeUtc}, topN = {topN}");
            return response.SetReturn(await ReactionsRepository.FindTopReactedItemsAsync(siteId, startRangeUtc, endRangeUtc, topN));
        }

        /// <summary>
        /// For a comment, a guideline is built from the comment's author with comments disallowed
        /// and no reaction exclusions set; every other type asks NotificationsService for the
        /// stored guideline, which may be null.
        /// </summary>
        private async Task<ItemNotificationGuideline> GetItemGuideline(string tenantId, string siteId, string itemType, string itemId)
        {
            if (ItemReferenceBase.ItemTypeComment == itemType)
            {
                Comment comment = (await CommentsService.GetComment(siteId, itemId)).Data;
                return new ItemNotificationGuideline()
                {
                    AllowComments = false,
                    Item = new ItemReference
                    {
                        Id = itemId,
                        ItemType = itemType,
                        Authors = new HashSet<UserId>() { comment.Author }
                    },
                    TenantId = tenantId,
                    SiteId = siteId
                };
            }
            return (await NotificationsService.GetItemGuidelineAsync(tenantId, siteId, itemId)).Data;
        }

        /// <summary>
        /// One notification, with the reaction's item, URL and author as sender, is created in a
        /// batch for every recipient. CreatedDate uses local time from DateTime.Now.
        /// </summary>
        private async Task SendReactionNotificationsAsync(Reaction reaction, ISet<UserId> authors)
        {
            Notification notification = new Notification
            {
                Item = reaction.Item,
                Sender = ActivityActor.ValueOf(reaction.Author),
                TenantId = reaction.TenantId,
                SiteId = reaction.SiteId,
                CreatedDate = DateTime.Now,
                Type = NotificationType.Reaction.Label,
                Url = reaction.Url
            };
            await NotificationsService.CreateForUsersBatchAsync(notification, authors);
        }
    }
}
