using System.Collections.Generic;

using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Enums.Notifications;


namespace Zenlatro.Common.Entities.Comments
{
    /// <summary>
    /// Subset of <see cref="ItemNotificationGuideline"/>
    /// </summary>
    public class ItemCommentGuideline
    {
        public ItemCommentGuideline()
        {
        }

        public ItemCommentGuideline(ItemNotificationGuideline ing, bool isModerator)
        {
            // The set is assigned by reference, so changes made here are also visible through ing.
            // A null ing throws.
            SendCommentNotificationsToPersonas = ing.SendCommentNotificationsToPersonas;
            AllowComments = ing.AllowComments;
            CommentModeration = ing.CommentModeration;
            CommentModeratorRoleId = ing.CommentModeratorRoleId;
            IsModerator = isModerator;
        }

        public ISet<string> SendCommentNotificationsToPersonas { get; set; }

        /// <summary>
        /// These defaults apply only to the parameterless constructor. The copy constructor always
        /// overwrites them.
        /// </summary>
        public bool AllowComments { get; set; } = true;

        public CommentModerationType CommentModeration { get; set; } = CommentModerationType.UserReported;

        public string CommentModeratorRoleId { get; set; }

        /// <summary>
        /// Overrides any bool IsModeratorXxx value in the <see cref="Comment"/> object.
        /// Use it at moderation sites to determine what Comment operations to allow.
        /// </summary>
        public bool IsModerator { get; set; }
    }
}
