/*
 * Handles comments and their moderation: listing, reading, creating, updating, deleting and
 * bulk-importing comments, plus user-raised concerns and concern-type administration, each public
 * method wrapping a repository result in an ApiResponse. Create and update read the item's
 * notification guideline, save through CommentsRepository, then notify earlier commenters, item
 * authors and persona members; a failure while notifying is logged and not rethrown. Import
 * validates and normalizes the whole batch, stores it as a task state with a one-day ttl, and
 * queues a minimal copy on the "tasks" queue. Concerns for one comment merge into a single
 * reported concern that can move to pending review and hide the comment once a type's threshold is
 * reached; a later decision either unhides or deletes the comment and notifies everyone involved.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Interfaces.Comments;
using Zenlatro.Interchange.Services.Storage;
using Zenlatro.Logging;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Nustache.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UserBase = Zenlatro.Common.Entities.UserBase;

namespace Zenlatro.Interchange.Services
{
    public class CommentsService : BaseService, ICommentsService
    {
        /// <summary>
        /// Matched against the app id in GetCommentsApp, together with the app type "admin".
        /// </summary>
        private const string AppId = "CommentManager";
        /// <summary>
        /// Stamped on every import task state and used again by FindImportTaskStatesAsync to query
        /// them, so changing it hides tasks created under the old name from that query.
        /// </summary>
        private const string ImportCommentsTaskName = "ImportComments";
        /// <summary>
        /// Static, so one cached value is shared by all service instances; it stays null until a
        /// lookup succeeds, so a failed lookup is retried on the next call.
        /// </summary>
        private static App CommentsApp;

        /// <summary>
        /// The filter goes to the repository unchanged; no validation happens at this level.
        /// </summary>
        public async Task<ApiResponse<Page<Comment>>> ListAsync(CommentsFilter filter)
        {
            var response = new ApiResponse<Page<Comment>>();
            TraceEvents.Log.Debug($"CommentsService.ListAsync: filter = {filter}");
            var comments = await CommentsRepository.ListAsync(filter);
            return response.SetReturn(comments);
        }

        public async Task<ApiResponse<Comment>> GetComment(string siteId, string commentId)
        {
            var response = new ApiResponse<Comment>();
            TraceEvents.Log.Debug($"CommentsService.GetComment: siteId = {siteId}, commentId = {commentId}");
            var comment = await CommentsRepository.FindById(siteId, commentId);
            if (comment == null) // for whatever reason, it was deleted in the meantime
            {
                // A missing comment becomes a NotFound ApiException rather than a response with
                // null data.
                throw new ApiException(ValidationResponse.NotFound(nameof(Comment)));
            }
            return response.SetReturn(comment);
        }

        public async Task<ApiResponse<Comment>> CreateAsync(Comment comment)
        {
            var response = new ApiResponse<Comment>();
            TraceEvents.Log.Debug($"CommentsService.CreateAsync: comment = {comment}");
            Validator.AssertNotNullAndValid(nameof(comment), comment);
            // Reads comment.Item.Id, so the comment must carry an Item; Data is null when the item
            // has no guideline.
            ItemNotificationGuideline ig = (await NotificationsService.GetItemGuidelineAsync(comment.TenantId, comment.SiteId, comment.Item.Id)).Data;
            // Only an existing guideline with AllowComments false blocks creation; with no
            // guideline, commenting is allowed by default.
            bool canCreate = ig == null || ig.AllowComments;
            if (!canCreate)
            {
                throw new ApiException(ValidationResponse.InvalidState("", "commenting is not enabled for this item"));
            }
            // From here on the saved comment is used, so notifications and the returned id reflect
            // what the repository stored.
            var dbComment = await CommentsRepository.CreateAsync(comment);
            // send notification but do not propagate the error
            try
            {
                // The same guideline is reused to widen the recipient list; by this point the
                // comment is already saved, so a notification failure cannot undo it.
                await SendCommentNotificationsAsync(dbComment, ig);
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error("Unable to send notification on comment creation", e);
            }
            return response.SetReturn(dbComment, ValidationResponse.Created("Comment " + dbComment.Id + " created"));
        }

        /// <summary>
        /// An empty userId skips the ownership check and deletes directly; a non-empty userId must
        /// match the stored author's id.
        /// </summary>
        public async Task<ApiResponse<String>> DeleteAsync(string siteId, string commentId, string userId)
        {
            var response = new ApiResponse<String>();
            TraceEvents.Log.Debug($"CommentsService.DeleteAsync: siteId = {siteId}, commentId = {commentId}, userId = {userId}");
            Validator.AssertNotEmpty("siteId", siteId);
            Validator.AssertNotEmpty("commentId", commentId);
            if (!Validator.IsNullOrEmpty(userId))
            {
                Comment comment;
                // A lookup exception is treated like a missing comment: the call returns a normal
                // response carrying a text message, and no delete is attempted.
                try
                {
                    comment = await CommentsRepository.FindById(siteId, commentId);
                }
                catch (Exception)
                {
                    return response.SetReturn("Comment was not found");
                }
                if (comment == null)
                {
                    return response.SetReturn("Comment was not found");
                }
                // Ordinal string comparison; a comment with no author yields null here, so it can
                // only be deleted by a call with an empty userId.
                if (!userId.Equals(comment.Author?.Id))
                {
                    throw new ApiException(ValidationResponse.Unauthorized($"Only the comment author or a privileged user can delete a comment"));
                }
            }
            // Reached either with no userId or after the ownership check passed; lookup or delete
            // failures from the repository propagate.
            await CommentsRepository.DeleteAsync(siteId, commentId);
            return response.SetReturn("Comments were deleted");
        }

        public async Task<ApiResponse<Comment>> UpdateAsync(Comment comment)
        {
            var response = new ApiResponse<Comment>();
            TraceEvents.Log.Debug($"CommentsService.UpdateAsync: comment = {comment}");
            Validator.AssertNotNullAndValid(nameof(comment), comment);

            // Only Message, LastModifiedDate, Extend and Url are copied from the request onto the
            // stored comment, so author, item, hidden flag and ids cannot be changed through an
            // update.
            var oldComment = await CommentsRepository.FindById(comment.SiteId, comment.Id);
            // The stored author id is compared ordinally with the author id the caller submitted.
            if (!oldComment.Author.Id.Equals(comment.Author.Id))
            {
                throw new ApiException(ValidationResponse.Unauthorized($"Only the comment author can update their comment"));
            }
            // Hidden comments, such as those hidden when a concern review starts, stay frozen
            // until a decision unhides them.
            if (oldComment.IsHidden)
            {
                throw new ApiException(ValidationResponse.InvalidState("isHidden", "hidden comments can not be updated"));
            }
           
            oldComment.Message = comment.Message;
            // Local server time via DateTime.Now, not UTC.
            oldComment.LastModifiedDate = DateTime.Now;
            oldComment.Extend = comment.Extend;
            oldComment.Url = comment.Url;

            var newComment = await CommentsRepository.UpdateAsync(oldComment);
            // The guideline is fetched after saving, using the tenant, site and item from the
            // request, and AllowComments is not checked here, so an update succeeds even if
            // commenting was disabled after creation.
            ItemNotificationGuideline ig = (await NotificationsService.GetItemGuidelineAsync(comment.TenantId, comment.SiteId, comment.Item.Id)).Data;

            // send notification but do not propagate the error
            try
            {
                // Recipients follow the same rules as on creation, so an edit notifies the same
                // audience again.
                await SendCommentNotificationsAsync(newComment, ig);
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error("Unable to send notification on comment update", e);
            }
            return response.SetReturn(newComment);
        }

        /// <summary>
        /// Validation runs over the whole batch before anything is stored, so one invalid comment
        /// throws and nothing is saved or queued.
        /// </summary>
        public async Task<ApiResponse<String>> ImportAsync(string submittedBy, string tenantId, string siteId, int defaultLanguageId, List<Comment> comments)
        {
            var response = new ApiResponse<String>();
            TraceEvents.Log.Debug($"CommentsService.ImportAsync submitted by {submittedBy}: tenantId = {tenantId}, siteId = {siteId}, {comments?.Count ?? 0} comments");
            Validator.AssertNotEmpty("tenantId", tenantId);
            Validator.AssertNotEmpty("siteId", siteId);
            Validator.AssertNotEmpty(nameof(comments), comments);
            comments.ForEach(c =>
            {
                // An author needs at least one of principal name, name or id; for example, an
                // author with only Name set passes.
                Validator.AssertIsTrue(
                    !Validator.IsNullOrEmpty(c.Author?.UserPrincipalName) ||
                    !Validator.IsNullOrEmpty(c.Author?.Name) ||
                    !Validator.IsNullOrEmpty(c.Author?.Id),
                    nameof(c.Author), "is required");
                // A non-empty Message.Text also guarantees that c.Message is non-null for the
                // LanguageId access below.
                Validator.AssertNotEmpty("Message.Text", c.Message?.Text);
                Validator.AssertIsFalse(c.IsHidden, nameof(c.IsHidden), "hidden comments can not be imported");
                // Tenant and site are always overwritten from the arguments, whatever the incoming
                // comments carried.
                c.TenantId = tenantId;
                c.SiteId = siteId;
                // Supplied ids are kept; only missing ones get a new GUID.
                if (Validator.IsNullOrEmpty(c.Id))
                {
                    c.Id = Guid.NewGuid().ToString();
                }
                // Zero or negative language ids fall back; for example, LanguageId 0 with
                // defaultLanguageId 5 becomes 5. These changes are made in place on the caller's
                // list.
                if (c.Message.LanguageId <= 0)
                {
                    c.Message.LanguageId = defaultLanguageId;
                }
            });
            // Data holds the full serialized batch while the queued message carries only
            // task.MinCopy(), so the state record is written before the message is queued.
            var task = new CosmosTaskState(Guid.NewGuid().ToString(), ImportCommentsTaskName, submittedBy)
            {
                TenantId = tenantId,
                SiteId = siteId,
                Data = JsonConvert.SerializeObject(comments),
                ItemCount = comments.Count,
                // delete in 24 hours in case unused; this avoids additional locking to ensure
                // deletion when a Task is complete or when a Task is read.
                ttl = CosmosTaskState.OneDaySecs
            };
            await CommentsRepository.CreateTaskStateAsync(task);
            // The null arguments are passed as they stand; TwoMinExponentialRetry is the retry
            // setting given to the queue service.
            await QueueService.AddMessageAsync("tasks", JsonConvert.SerializeObject(task.MinCopy()),
                null, null, AzureQueueService.TwoMinExponentialRetry);
            // Returns the task id with an Accepted status instead of a result; progress can be
            // read back through FindImportTaskStateByIdAsync.
            return response.SetReturn(task.Id, new ValidationResponse {Status = ValidationStatus.Accepted});
        }

        /// <summary>
        /// No validation; whatever the repository returns, including null, is wrapped as is.
        /// </summary>
        public async Task<ApiResponse<CosmosTaskState>> FindImportTaskStateByIdAsync(string siteId, string id)
        {
            var response = new ApiResponse<CosmosTaskState>();
            TraceEvents.Log.Debug("CommentsService.FindImportTaskStateByIdAsync: siteId = " + siteId + ", id = " + id);
            return response.SetReturn(await CommentsRepository.FindTaskStateByIdAsync(siteId, id));
        }

        /// <summary>
        /// Only task states under ImportCommentsTaskName are returned; isCompleted is passed
        /// through unchanged.
        /// </summary>
        public async Task<ApiResponse<List<CosmosTaskState>>> FindImportTaskStatesAsync(string siteId, bool? isCompleted)
        {
            var response = new ApiResponse<List<CosmosTaskState>>();
            TraceEvents.Log.Debug($"CommentsService.FindImportTaskStatesAsync: siteId = {siteId}, isCompleted = {isCompleted}");
            return response.SetReturn(await CommentsRepository.FindTaskStatesByNameAsync(siteId, ImportCommentsTaskName, isCompleted));
        }

        public async Task<ApiResponse<uint>> GetItemCommentCount(string siteId, string itemId)
        {
            var response = new ApiResponse<uint>();
            TraceEvents.Log.Debug($"CommentsService.GetItemCommentCount: siteId = {siteId}, itemId = {itemId}");
            return response.SetReturn(await CommentsRepository.GetItemCommentCount(siteId, itemId));
        }

        /// <summary>
        /// Same rule as CreateAsync: true unless a guideline exists and disallows comments.
        /// </summary>
        public async Task<ApiResponse<bool>> IsEnabledForItem(string tenantId, string siteId, string itemId)
        {
            var response = new ApiResponse<bool>();
            TraceEvents.Log.Debug($"CommentsService.IsEnabledForItem: tenantId = {tenantId}, siteId = {siteId}, itemId = {itemId}");
            bool enabled = true;
            ItemNotificationGuideline ig = (await NotificationsService.GetItemGuidelineAsync(tenantId, siteId, itemId)).Data;
            if (ig != null)
            {
                enabled = ig.AllowComments;
            }
            return response.SetReturn(enabled);
        }

        /// <summary>
        /// All reports on one comment gather into a single concern document; each call adds one
        /// user's concern and may start a review that hides the comment.
        /// </summary>
        public async Task<ApiResponse<CommentConcern>> CreateConcernAsync(CommentConcern commentConcern, UserConcern userConcern)
        {
            var response = new ApiResponse<CommentConcern>();
            TraceEvents.Log.Debug($"CommentsService.CreateConcernAsync: concern = {commentConcern}");
            Validator.AssertNotNull(nameof(commentConcern), commentConcern);
            Validator.AssertNotNullAndValid(nameof(userConcern), userConcern);
            Comment comment = null;
            bool beginReview = false;

            // See if others have already raised concerns and if so, use that object instead.
            var existingConcerns = (await CommentsRepository.ListConcernsAsync(
                new CommentConcernsFilter(1, 1, null, commentConcern.TenantId, commentConcern.SiteId,
                    CommentConcernDecision.StatusReported, null, commentConcern.CommentId))).Contents;

            // The lookup above asks only for concerns in Reported status for this comment, so
            // reports made after a concern has moved on start a new concern object.
            CommentConcern theConcern;
            if (Validator.IsNullOrEmpty(existingConcerns))
            {
                // get the comment so we can fill in the default values and make another concern from it.
                comment = await CommentsRepository.FindById(commentConcern.SiteId, commentConcern.CommentId);
                // The new concern copies the comment's message, url and author, so it can be shown
                // and notified without reloading the comment; the loaded comment is kept for reuse
                // below.
                theConcern = commentConcern;
                theConcern.CommentMessage = comment.Message;
                theConcern.CommentUrl = comment.Url;
                theConcern.CommentAuthor = comment.Author;
                theConcern.Decision = new CommentConcernDecision {Status = CommentConcernDecision.StatusReported};
            }
            else
            {
                // The first existing concern is reused, and the incoming commentConcern is then
                // used only for its site and comment ids.
                theConcern = existingConcerns[0];
            }
            // Validation runs on the merged object, after the new user concern is added.
            theConcern.AddUserConcern(userConcern);
            Validator.AssertValid("concern", theConcern);
            // update concern status
            try
            {
                // Any failure in this block, including the assertion below, is swallowed, so an
                // unknown concern type is still saved as a reported concern rather than rejected.
                var ccts = (await GetConcernTypesAsync(theConcern.TenantId, theConcern.SiteId, true)).Data;
                if (!Validator.IsNullOrEmpty(ccts))
                {
                    // When no concern types are configured, no threshold applies and the concern
                    // stays reported.
                    var foundCct = ccts.Find(cct => cct.Id == userConcern.Concern);
                    Validator.AssertIsTrue(foundCct != null, "Concern", "not a supported comment concern type");
                    // Counts are kept per concern type; with ReviewThreshold 3, the third report
                    // of that type gives 3 >= 3 and moves the concern to pending.
                    if (theConcern.UserConcerns[foundCct.Id].Count >= foundCct.ReviewThreshold)
                    {
                        theConcern.Decision.Status = CommentConcernDecision.StatusPending;
                        theConcern.Decision.CommentConcernTypeId = foundCct.Id; // add to concern details
                        beginReview = true;
                    }
                }
            }
            catch (Exception)
            {
                // swallow comment concern type exceptions
            }
            // Either inserts the new concern or overwrites the existing one with the added user
            // concern.
            var dbConcern = await CommentsRepository.UpsertConcernAsync(theConcern);
            if (beginReview)
            {
                // The comment is loaded here only on the existing-concern path, where it was not
                // fetched earlier.
                comment ??= await CommentsRepository.FindById(commentConcern.SiteId, commentConcern.CommentId);
                // Hides the comment while it is under review; an already hidden comment is not
                // written again.
                if (!comment.IsHidden)
                {
                    comment.IsHidden = true;
                    await CommentsRepository.UpdateAsync(comment);
                }
            }
            try
            {
                // The admin part of the notification runs only when this call started a review.
                await SendConcernNotifications(dbConcern, userConcern.Author, beginReview);
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error("Unable to send notification on comment concern", e);
            }
            // Reported as Created even when the report was merged into an existing concern.
            return response.SetReturn(dbConcern, ValidationResponse.Created("Comment concern " + dbConcern.Id + " created"));
        }

        public async Task<ApiResponse<Page<CommentConcern>>> ListConcernsAsync(CommentConcernsFilter filter)
        {
            var response = new ApiResponse<Page<CommentConcern>>();
            TraceEvents.Log.Debug($"CommentsService.CommentConcern: filter = {filter}");
            var cc = await CommentsRepository.ListConcernsAsync(filter);
            return response.SetReturn(cc);
        }

        /// <summary>
        /// Any status other than approved removes the comment; approval unhides it. The decision is
        /// saved before either happens.
        /// </summary>
        public async Task<ApiResponse<CommentConcern>> DecideCommentConcern(string tenantId, string siteId, string concernId,
            CommentConcernDecision decision)
        {
            var response = new ApiResponse<CommentConcern>();
            TraceEvents.Log.Debug($"CommentsService.DecideCommentConcern: tenantId = {tenantId}, siteId = {siteId}, concernId = {concernId}, decision = {decision}");
            Validator.AssertNotEmpty("tenantId", tenantId);
            Validator.AssertNotEmpty("siteId", siteId);
            Validator.AssertNotEmpty("concernId", concernId);
            Validator.AssertNotNullAndValid("decision", decision);
            // Looked up by site and concern id; tenantId is used only for the notification.
            var commentConcern = await CommentsRepository.GetConcernAsync(siteId, concernId);
            // Replaces the whole previous decision, including the CommentConcernTypeId set when
            // the review began.
            commentConcern.Decision = decision;
            await CommentsRepository.UpsertConcernAsync(commentConcern);
            string notificationUrl = null;
            // Ordinal comparison; a decision whose status is anything else, including null, goes
            // to the delete branch.
            if (CommentConcernDecision.StatusApproved.Equals(decision.Status))
            {
                var comment = await CommentsRepository.FindById(siteId, commentConcern.CommentId);
                // A comment deleted in the meantime leaves notificationUrl null, and the decision
                // is still announced.
                if (comment != null && comment.IsHidden)
                {
                    comment.IsHidden = false;
                    await CommentsRepository.UpdateAsync(comment);
                }
                notificationUrl = comment?.Url;
            }
            else
            {
                // remove the comment if it exists
                try
                {
                    // A NotFound error means the comment is already gone, and the method returns
                    // early with no notification; other errors propagate after the decision has
                    // already been saved.
                    await CommentsRepository.DeleteAsync(siteId, commentConcern.CommentId);
                }
                catch (ApiException e) when (e.ErrorResponse.Status == ValidationStatus.NotFound)
                {
                    // it's already been deleted
                    return response.SetReturn(commentConcern);
                }
            }
            // send notification that decision was made
            Notification notification = new Notification()
            {
                CreatedDate = DateTime.Now,
                Sender = ActivityActor.Zenlatro,
                TenantId = tenantId,
                SiteId = siteId,
                Type = NotificationType.DecideCommentConcern.Label,
                Url = notificationUrl,
                Message = new TextTranslations().AddTranslation(new MultilingualText{LanguageId = 1033, Text = decision.Status})
            };
            // Every user who raised a concern plus the comment author, with duplicates removed by
            // the set; the message text is the decision status itself.
            var authors = new HashSet<UserId>(commentConcern.GetConcernAuthors()) {commentConcern.CommentAuthor};
            await NotificationsService.CreateForUsersBatchAsync(notification, authors);
            return response.SetReturn(commentConcern);
        }

        /// <summary>
        /// The response carries the list the repository returns after the insert, not only the new
        /// type.
        /// </summary>
        public async Task<ApiResponse<List<CommentConcernType>>> CreateConcernTypeAsync(CommentConcernType cct)
        {
            var response = new ApiResponse<List<CommentConcernType>>();
            TraceEvents.Log.Debug($"CommentsService.CreateConcernTypeAsync: cct = {cct}");
            Validator.AssertNotNullAndValid("CommentConcernType", cct);
            var ccts = await CommentsRepository.CreateCommentConcernTypeAsync(cct);
            return response.SetReturn(ccts, ValidationResponse.Created("Comment concern type " + cct.Id + " created"));
        }
        public async Task<ApiResponse<List<CommentConcernType>>> UpdateConcernTypeAsync(CommentConcernType cct)
        {
            var response = new ApiResponse<List<CommentConcernType>>();
            TraceEvents.Log.Debug($"CommentsService.UpdateConcernTypeAsync: cct = {cct}");
            Validator.AssertNotNullAndValid("CommentConcernType", cct);
            // do an upsert to keep things synchronous and avoid overwriting a newly created one, for example
            return response.SetReturn(await CommentsRepository.UpdateCommentConcernTypeAsync(cct, true));
        }

        /// <summary>
        /// Returns null rather than an ApiResponse for empty input; per-type failures are recorded
        /// and the loop goes on.
        /// </summary>
        public async Task<ApiResponse<List<CommentConcernType>>> ImportConcernTypesAsync(ISet<CommentConcernType> ccts)
        {
            var response = new ApiResponse<List<CommentConcernType>>();
            TraceEvents.Log.Debug("CommentsService.ImportConcernTypesAsync");
            if (Validator.IsNullOrEmpty(ccts))
            {
                return null;
            }
            var imported = 0;
            // Taken from the last type processed, so the final list is read for that type's tenant
            // and site.
            string tenantId = null;
            string siteId = null;
            // chaining issues (missing parentIds), do this serially
            foreach (var cct in ccts)
            {
                try
                {
                    tenantId = cct.TenantId;
                    siteId = cct.SiteId;
                    // do an upsert to keep things synchronous get the full list and overwrite by id so parentIds are ordered
                    await CommentsRepository.UpdateCommentConcernTypeAsync(cct, true);
                    ++imported;
                }
                catch (ApiException ae)
                {
                    // API errors keep their own response; other exceptions are recorded as system
                    // errors with their message.
                    response.ActionResponse.AddValidationResult(ae.ErrorResponse);
                }
                catch (Exception e)
                {
                    response.ActionResponse.AddValidationResult(ValidationResponse.SystemError(e.Message));
                }
            }
            // Counts successes only; for example, 5 types with 2 failures give "3 Comment Concern
            // Types were imported" plus two error results.
            response.ActionResponse.AddValidationResult(ValidationResponse.Created($"{imported} Comment Concern Types were imported"));
            // The cache is bypassed so the list reflects the writes just made.
            return response.SetReturn(await CommentsRepository.GetCommentConcernTypesAsync(tenantId, siteId, false));
        }

        /// <summary>
        /// The log text uses a different method name than the method itself.
        /// </summary>
        public async Task<ApiResponse<List<CommentConcernType>>> GetConcernTypesAsync(
            string tenantId, string siteId, bool useCache = true)
        {
            var response = new ApiResponse<List<CommentConcernType>>();
            TraceEvents.Log.Debug("CommentsService.ListConcernTypesAsync: tenantId = " + tenantId + ", siteId = " + siteId);
            return response.SetReturn(await CommentsRepository.GetCommentConcernTypesAsync(tenantId, siteId, useCache));
        }

        /// <summary>
        /// Each type is turned into an id and name for languageId, with fallbackLanguageId passed
        /// along as well; only tenantId is required, and siteId is passed as given.
        /// </summary>
        public async Task<ApiResponse<List<IdName>>> GetConcernTypeIdNamesAsync(
            string tenantId, string siteId, int languageId, int fallbackLanguageId)
        {
            var response = new ApiResponse<List<IdName>>();
            TraceEvents.Log.Debug($"CommentsService.GetConcernTypeIdNamesAsync: tenantId = {tenantId}, siteId = {siteId}, languageId = {languageId}, fallbackLanguageId = {fallbackLanguageId}");
            Validator.AssertNotEmpty("tenantId", tenantId);
            var ccts = await CommentsRepository.GetCommentConcernTypesAsync(tenantId, siteId, true);
            var idns = new List<IdName>();
            ccts.ForEach(cct => idns.Add(cct.ToIdName(languageId, fallbackLanguageId)));
            return response.SetReturn(idns);
        }

        /// <summary>
        /// The repository's returned list is passed back to the caller.
        /// </summary>
        public async Task<ApiResponse<List<CommentConcernType>>> DeleteConcernTypeAsync(string tenantId, string siteId, string cctId)
        {
            var response = new ApiResponse<List<CommentConcernType>>();
            TraceEvents.Log.Debug("CommentsService.DeleteConcernTypeAsync: tenantId = " + tenantId + ", siteId = " + siteId + ", cctId = " + cctId);
            Validator.AssertNotEmpty("tenantId", tenantId);
            Validator.AssertNotEmpty("siteId", siteId);
            Validator.AssertNotEmpty("commentConcernId", cctId);
            return response.SetReturn(await CommentsRepository.DeleteCommentConcernTypeAsync(tenantId, siteId, cctId));
        }

        /// <summary>
        /// The range strings are passed to the repository unparsed; topN defaults to 10.
        /// </summary>
        public async Task<ApiResponse<List<ItemReferenceBaseCount>>> FindTopCommentedItemsAsync(string siteId, string startRangeUtc, string endRangeUtc, uint topN = 10)
        {
            var response = new ApiResponse<List<ItemReferenceBaseCount>>();
            TraceEvents.Log.Debug($"CommentsService.FindTopCommentedItemsAsync: startRangeUtc = {startRangeUtc}, endRangeUtc = {endRangeUtc}, topN = {topN}");
            return response.SetReturn(await CommentsRepository.FindTopCommentedItemsAsync(siteId, startRangeUtc, endRangeUtc, topN));
        }

        /// <summary>
        /// Loads and caches the CommentManager app; until a lookup succeeds, each call loads the
        /// apps and queries again.
        /// </summary>
        private async Task<App> GetCommentsApp()
        {
            if (CommentsApp == null)
            {
                AppServiceInstance.LoadAppsInContext("admin", "");
                
                var criteria = new Criteria();
                criteria.AddFilter("id", Interchange.Core.Enums.RelationalOperator.Equals, AppId);
                criteria.AddFilter("type", Interchange.Core.Enums.RelationalOperator.Equals, "admin");

                // When several apps match, the first one is used.
                var apps = await AppServiceInstance.GetList(criteria, false, false);
                if (Validator.IsNullOrEmpty(apps))
                {
                    TraceEvents.Log.Error("Unable to obtain CommentManager App information.");
                }
                else
                {
                    CommentsApp = apps[0];
                }
            }
            return CommentsApp;
        }
        
        // =============================================================================================================
        // Send notification routines
        // =============================================================================================================
        /// <summary>
        /// Sends the current comment to all people who commented on the item, to the item's authors
        /// and to the users in the personas named by the guideline.
        /// </summary>
        /// <param name="comment">- a comment with all identifiers fields filled in</param>
        /// <param name="ig">- if not null, further addresses to send notifications to</param>
        private async Task SendCommentNotificationsAsync(Comment comment, ItemNotificationGuideline ig)
        {
            // Starts from everyone who has commented on the item; this set is then extended and
            // trimmed in place.
            ISet<UserId> authors = await CommentsRepository.GetItemCommentAuthors(comment.SiteId, comment.Item.Id);
            if (ig != null)
            {
                // Item authors are added unless the guideline excludes them from comment
                // notifications.
                if (!Validator.IsNullOrEmpty(ig.Item?.Authors) && !ig.IsAuthorCommentExcluded())
                {
                    authors.UnionWith(ig.Item.Authors);
                }
                if (!Validator.IsNullOrEmpty(ig.SendCommentNotificationsToPersonas))
                {
                    // send to the distribution list
                    ISet<UserBase> moreUsers = await UsersRepository.UsersInPersonas(comment.TenantId, comment.SiteId, ig.SendCommentNotificationsToPersonas, false);
                    if (!Validator.IsNullOrEmpty(moreUsers))
                    {
                        authors.UnionWith(moreUsers);
                    }
                }
            }
            // No prior commenters and nothing added from the guideline means nothing to send.
            if (Validator.IsNullOrEmpty(authors))
            {
                return;
            }
            
            // the person who initiated the item comment should not be notified at this time
            authors.Remove(comment.Author);
            // Checked again after removal; for example, when the comment's own author is the only
            // candidate, the set becomes empty and nothing is sent.
            if (Validator.IsNullOrEmpty(authors))
            {
                return;
            }
            // One notification object is built and delivered to all recipients in one batch.
            var notification = new Notification
            {
                CreatedDate = DateTime.Now,
                Item = comment.Item,
                Sender = ActivityActor.ValueOf(comment.Author),
                TenantId = comment.TenantId,
                SiteId = comment.SiteId,
                Type = NotificationType.Comment.Label,
                Url = comment.Url
            };
            await NotificationsService.CreateForUsersBatchAsync(notification, authors);
        }

        /// <summary>
        /// Tells the comment author about the concern, then, only when a review started, tells the
        /// CommentManager app's users; a failed author notice is logged and does not stop the admin
        /// part.
        /// </summary>
        private async Task SendConcernNotifications(CommentConcern cc, UserId sender, bool sendToAdmin)
        {
            // send notification to author to let them know something happened to their comment
            if (cc.CommentAuthor != null)
            {
                try
                {
                    // The sender is a fixed generic person rather than the reporting user, so the
                    // reporter is not named to the comment author.
                    Notification senderNotification = new Notification
                    {
                        CreatedDate = DateTime.Now,
                        Recipient = cc.CommentAuthor,
                        Sender = new ActivityActor {Type = ActivityActor.TypePerson, Name = "Concerned Reader"},
                        TenantId = cc.TenantId,
                        SiteId = cc.SiteId,
                        Type = NotificationType.ReviewCommentConcern.Label, 
                        Message = new TextTranslations().AddTranslation(cc.CommentMessage),
                        Item = new ItemReferenceBase {Id = cc.CommentId, ItemType = ItemReferenceBase.ItemTypeComment, Url = cc.CommentUrl},
                        Url = cc.CommentUrl
                    };
                    await NotificationsService.CreateAsync(senderNotification, false);
                }
                catch (Exception e)
                {
                    TraceEvents.Log.Warning("Unable to send comment author a notification that their comment was flagged as inappropriate: " + e.Message);
                }
            }
            if (!sendToAdmin)
            {
                return;
            }
            // find users who are CommentManager admins to send a notification to
            var app = await GetCommentsApp();
            // Without the app record no admin is notified, while the concern itself has already
            // been saved.
            if (app == null)
            {
                return;
            }
            var admins = AppServiceInstance.GetUsersForApp(app);
            if (!Validator.IsNullOrEmpty(admins))
            {
                HashSet<string> upns = new HashSet<string>();
                // there could be many thousand but... not at this time
                foreach (var admin in admins)
                {
                    // Each admin becomes one normalized principal name built from login name and
                    // email; the set removes duplicates.
                    upns.Add(MappingUser.NormalizeUserPrincipalName(admin.LoginName, admin.Email));
                }

                // Principal names are resolved to users of the concern's tenant, and these users
                // become the recipients of the batch.
                var recipients = (await UsersRepository.FindUsers(cc.TenantId, upns, "UserId"));
                // The link points into the app manager at AppManagerCentralUrl/{app id}/{instance
                // id}/, built from the cached app record.
                Notification notification = new Notification
                {
                    CreatedDate = DateTime.Now,
                    Sender = ActivityActor.ValueOf(sender),
                    TenantId = cc.TenantId,
                    SiteId = cc.SiteId,
                    Type = NotificationType.ReviewCommentConcern.Label,
                    Url = AppSettings.AppManagerCentralUrl + "/" + app.Id + "/" + app.InstanceId + "/",
                    Message = new TextTranslations().AddTranslation(new MultilingualText {
                        Text = "A comment concern needs your attention.", LanguageId = 1033
                    }),
                    Item = new ItemReferenceBase {Id=cc.CommentId, ItemType=ItemReferenceBase.ItemTypeComment, Url=cc.CommentUrl}
                };
                // Recipients receive one shared notification through the batch call, not one
                // created per user.
                await NotificationsService.CreateForUsersBatchAsync(notification, recipients);
            }
        }
    }
}
