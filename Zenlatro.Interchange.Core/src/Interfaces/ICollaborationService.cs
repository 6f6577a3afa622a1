/*
 * Declares comment operations on app items: posting a comment with notification settings, paged
 * comment listing, sending review requests to recipients and adding comment counts to a list of
 * items.
 */
using Zenlatro.Interchange.Core.Entities.Collaboration;
using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ICollaborationService
    {
        void Comment(Comment comment, NotificationSettings notification);

        List<Comment> GetList(string appId, string itemId, Paging paging);

        /// <summary>
        /// Same as the overload above, but it also takes a parent comment Guid.
        /// </summary>
        List<Comment> GetList(string appId, string itemId, Guid parentId, Paging paging);

        void RequestReview(string description, string sender, List<string> recipientList, string appId, string itemId);
        void AddCommentCount(List<Item> itemList, bool useWorkflowItemIdField = false);
    }
}
