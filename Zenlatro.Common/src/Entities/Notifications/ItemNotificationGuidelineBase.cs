using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Notifications;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Rules for comments and reactions on an item, and which related notifications are suppressed.
    /// </summary>
    public class ItemNotificationGuidelineBase : IValidatable
    {
        #region Public properties
        // Comments, Reactions allowed, comment moderation required...
        public bool AllowComments { get; set; } = true;
        /// <summary>
        /// The notification types (such as comment indicated in <seealso cref="NotificationType.Comment"/>), 
        /// that are automatically not sent if the author is the recipient. 
        /// </summary>
        public ISet<string> AuthorExcludedNotificationTypes { get; set; }
        /// <summary>
        /// The list of persona for which comment notifications are to be sent.
        /// </summary>
        public ISet<string> SendCommentNotificationsToPersonas { get; set; } 
        /// <summary>
        /// Indicates the role that is allowed to manage comment moderation.
        /// </summary>
        public string CommentModeratorRoleId { get; set; }
        /// <summary>
        /// Identifies the reaction types (such as like, surprise...)
        /// that are automatically not sent as notification.
        /// 
        /// For example, technically, you can like your own comments; we don't want to receive notifications of choices.
        /// </summary>
        public ISet<string> ExcludedReactionTypes { get; set; } 
        // Comment control fields
        public CommentModerationType CommentModeration { get; set; } = CommentModerationType.UserReported;
        #endregion

        #region Public Method
        /// <summary>
        /// Validates the collaboration guidelines.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();
            
            // if pre-approval expected, we must have a moderator
            if (CommentModerationType.PreApproval == CommentModeration)
            {
                // Pre-approval needs a moderator role; validation fails without one.
                vr.CheckRequired(prefix + nameof(CommentModeratorRoleId), CommentModeratorRoleId);
            }
            else
            {
                // Any other moderation mode discards the moderator role.
                CommentModeratorRoleId = null;
            }

            // cannot be null!
            if (AuthorExcludedNotificationTypes == null) AuthorExcludedNotificationTypes = new HashSet<string>();

            return vr;
        }

        /// <summary>
        /// True only when the set holds the comment notification label.
        /// </summary>
        public bool IsAuthorCommentExcluded()
        {
            return (!Validator.IsNullOrEmpty(AuthorExcludedNotificationTypes)) && 
                AuthorExcludedNotificationTypes.Contains(NotificationType.Comment.Label);
        }

        public bool IsReactionTypeExcluded(string reactionTypeId)
        {
            // A missing reaction type is treated as excluded, so no notification is sent.
            if (Validator.IsNullOrEmpty(reactionTypeId,false)) return true;

            // No exclusion list means every named reaction type notifies.
            if (Validator.IsNullOrEmpty(ExcludedReactionTypes)) return false;

            return ExcludedReactionTypes.Contains(reactionTypeId);
        }
        #endregion
    }
}
