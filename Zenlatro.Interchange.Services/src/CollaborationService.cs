/*
 * Stores comments on app items, reads them back with each author's display name and picture,
 * writes comment counts onto item lists, and emails people about new comments and review requests.
 * Every public method works through the one CommentingSource created in the constructor and blocks
 * on its async calls. Comment saves first and only then notifies, and RequestReview builds on
 * Comment before sending its own email. GetList reads a page of comments with their children,
 * looks up the profiles of all their authors in one call, sets a picture URL on each profile, and
 * then copies name and picture onto each comment.
 */
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Collaboration;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;
using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Text;
using System.Linq;
using Zenlatro.Interchange.Core.Factory;

namespace Zenlatro.Interchange.Services
{
    public class CollaborationService : BaseService, ICollaborationService
    {
        /// <summary>
        /// Created once by InitializeDac in the constructor; every save, read and count in this
        /// class goes through it.
        /// </summary>
        private CommentingSource _commentingSource;

        public CollaborationService()
        {
            InitializeDac();
        }

        public void Comment(Comment comment, NotificationSettings notification)
        {
            try
            {
                var user = GetCurrentUser();
                // A blank or whitespace author is replaced by the current user's login name, so a
                // caller may leave CommentBy empty.
                if (string.IsNullOrWhiteSpace(comment.CommentBy))
                {
                    comment.CommentBy = user.LoginName;
                }

                // Blocks until the save completes; if it throws, Notify is never reached, so no
                // email goes out for a comment that was not stored.
                _commentingSource.Commenting.AddAsync(comment).GetAwaiter().GetResult();

                Notify(user, comment, notification);

            }
            catch (Exception ex)
            {
                // Only the message is logged; the bare throw passes the original exception and
                // stack trace on to the caller.
                TraceEvents.Log.Error(ex.Message);
                throw;
            }
        }

        public List<Comment> GetList(string appId, string itemId, Common.Entities.Paging paging)
        {
            // Delegates with Guid.Empty as the parent id.
            return GetList(appId, itemId, Guid.Empty, paging);
        }

        public List<Comment> GetList(string appId, string itemId, Guid parentId, Common.Entities.Paging paging)
        {
            var request = new GetCommentRequest()
            {
                AppId = appId,
                ItemId = itemId,
                ParentId = parentId,
                PageRequest = paging
            };

            var commentListFinal = _commentingSource.Commenting.GetAllAsync(request).Result;
            // Collects authors of top-level comments and their direct children only; duplicates
            // are kept and handed to GetProfileData as they are.
            var commentsList = new List<string>();
            foreach (var item in commentListFinal)
            {
                commentsList.Add(item.CommentBy);
                commentsList.AddRange(item.Children.Select(child => child.CommentBy));
            }
            var profileList = ContentTypeServiceInstance.GetProfileData(commentsList);
            var hostSiteUrl = AppServiceInstance.Context.Config.SiteAddress;


            if (profileList.Count > 0)
            {
                foreach (var profileItem in profileList)
                {
                    var loginName = profileItem.Key;
                    // Once the slash has been appended on the first profile, later passes find it
                    // already there, so at most one "/" is added.
                    if (!hostSiteUrl.EndsWith("/"))
                    {
                        hostSiteUrl += "/";
                    }
                    // The alias is the last '|' segment of the login name, e.g. "a|b|jdoe" gives
                    // "jdoe"; a name with no '|' is used whole.
                    var loginNameArr = loginName.Split('|');
                    var userAlias = loginNameArr[loginNameArr.Length - 1];
                    string userImageUrl = $"{hostSiteUrl}_layouts/15/userphoto.aspx?size=L&username={userAlias}";
                    if (string.IsNullOrEmpty(userImageUrl))
                    {
                        userImageUrl = ObjectFactory.GetConfiguration().Get().DefaultAvatar;
                    }
                    profileItem.Value.PictureUrl = userImageUrl;
                }
            }

            // Copies names and pictures from the profiles onto the comments in place; the same
            // list is returned.
            commentListFinal = PopulateProfileData(commentListFinal, profileList);

            return commentListFinal;
        }

        public void RequestReview(string description, string sender, List<string> recipientList, string appId, string itemId)
        {
            RequestReview(description, sender, recipientList, appId, itemId, false);
        }

        /// <summary>
        /// For each item, finds its app from the "Id" field, or from "AppId" when "Id" names no
        /// app, and writes the stored comment count into "Collab.Comment.Count", adding that field
        /// if it is missing.
        /// </summary>
        public void AddCommentCount(List<Item> itemList, bool useWorkflowItemIdField = false)
        {
            foreach (Item item in itemList)
            {
                ItemField itemIdField = item.Fields.FirstOrDefault(x => x.Id.Equals("Id", StringComparison.CurrentCultureIgnoreCase));
                // Stays 0 when the item has no "Id" field, so such items still get a count field
                // set to 0.
                int commentCount = 0;

                if (itemIdField != null)
                {
                    var appId = itemIdField.Value.ToString();
                    var app = AppServiceInstance.GetItemFromAppId(appId, true);
                    if (app == null)
                    {
                        itemIdField = item.Fields.FirstOrDefault(x => x.Id.Equals("AppId", StringComparison.CurrentCultureIgnoreCase));
                        if (itemIdField != null)
                        {
                            appId = itemIdField.Value.ToString();
                            app = AppServiceInstance.GetItemFromAppId(appId, true);
                        }
                    }
                    if (app != null && !AppServiceInstance.IsFeatureEnabledForApp("Comments", app))
                    {
                        // An item whose app has comments turned off is skipped entirely: its count
                        // field is neither set nor added. When no app is found at all, the count
                        // is still requested with the last id tried.
                        continue;
                    }

                    var itemId = item.Id.ToString();
                    // With this flag set, the comment lookup uses the item's "WorkflowItemId"
                    // field value instead of item.Id.
                    if (useWorkflowItemIdField) itemId = GetFieldValue(item, "WorkflowItemId").ToString();

                    var request = new CommentRequest()
                    {
                        AppId = appId,
                        ItemId = itemId
                    };
                    commentCount = _commentingSource.Commenting.GetCountAsync(request).Result;
                }

                // Matches the field id exactly, unlike the case-insensitive "Id" and "AppId"
                // lookups above.
                ItemField itemCommentField = item.Fields.FirstOrDefault(x => x.Id.Equals("Collab.Comment.Count"));

                if (itemCommentField != null)
                {
                    itemCommentField.Value = commentCount;
                }
                else
                {
                    item.Fields.Add(new ItemField("Collab.Comment.Count", commentCount));
                }
            }
        }

        private void InitializeDac()
        {
            _commentingSource = new CommentingSource();
        }

        /// <summary>
        /// Saves a comment whose text starts with "Review requested:&lt;br/&gt;". It passes null
        /// settings so Comment sends no notification, then emails the recipients a link to the
        /// item's comments.
        /// </summary>
        public void RequestReview(string description, string sender, List<string> recipientList, string appId, string itemId, bool protect)
        {
            var comment = new Comment()
            {
                AppId = appId,
                ItemId = itemId,
                Description = "Review requested:<br/>" + description
            };

            Comment(comment, null);

            TraceEvents.Log.Info("Requesting Review");
            // Link format is Context.Url + "/Collab/{appId}/Comments/{itemId}/"; Notify builds the
            // same link.
            string appUrl = this.Context.Url + "/Collab/" + appId + "/Comments/" + itemId + "/";

            StringBuilder sb = new StringBuilder();
            sb.Append(description).Append("<br/>").Append("You can see this in the app ").AppendFormat(@"<a href=""{0}"">here</a>", appUrl).Append("<br/>");

            ContentTypeServiceInstance.SendEmail("Please Review Requested", sb.ToString(), sender, recipientList);
        }

        /// <summary>
        /// Returns null when no field has exactly this id.
        /// </summary>
        private static object GetFieldValue(Item item, string fieldId)
        {
            object fieldValue = null;

            var field = item.Fields.FirstOrDefault(x => x.Id.Equals(fieldId));
            if (field != null)
            {
                fieldValue = field.Value;
            }

            return fieldValue;
        }

        /// <summary>
        /// Returns at once when notification is null or of type None. All sends to the login names
        /// of every user of the comment's app, and Choice sends to the distinct selections. Any
        /// other type leaves the list empty, so no email is sent. The current user is the sender.
        /// </summary>
        private void Notify(MappingUser user, Comment comment, NotificationSettings notification)
        {
            if (notification == null || notification.NotificationType == NotificationType.None) return;

            TraceEvents.Log.Info("Creating email");
            List<string> recipients = new List<string>();
            string appUrl = this.Context.Url + "/Collab/" + comment.AppId + "/Comments/" + comment.ItemId + "/";

            StringBuilder sb = new StringBuilder();

            switch (notification.NotificationType)
            {
                case NotificationType.All:
                    var app = AppServiceInstance.GetItemFromAppId(comment.AppId, true);
                    recipients = AppServiceInstance.GetUsersForApp(app).ConvertAll(x => x.LoginName);
                    break;
                case NotificationType.Choice:
                    recipients = notification.Selections.Distinct().ToList();
                    break;
            }

            sb.Append(comment.Description).Append("<br/>").Append("<br/>").Append("You can see this in the app ").AppendFormat(@"<a href=""{0}"">here</a>", appUrl).Append("<br/>");

            TraceEvents.Log.Info("Notifing selections");
            if (recipients.Count > 0)
            {
                ContentTypeServiceInstance.SendEmail("New Comment", sb.ToString(), user.LoginName, recipients);
            }
        }

        /// <summary>
        /// Walks top-level comments and their direct children, the same depth GetList collected
        /// authors from.
        /// </summary>
        private List<Comment> PopulateProfileData(List<Comment> commentList, Dictionary<string, MappingPersonProperties> profileList)
        {
            foreach (var comment in commentList)
            {
                PopulateProfileDataForComment(comment, profileList);
                foreach (var children in comment.Children)
                {
                    PopulateProfileDataForComment(children, profileList);
                }
            }

            return commentList;
        }

        private void PopulateProfileDataForComment(Comment comment, Dictionary<string, MappingPersonProperties> profileList)
        {
            MappingPersonProperties profile;
            // A comment whose author has no entry, or a null profile, is left unchanged.
            if (!profileList.TryGetValue(comment.CommentBy, out profile) || profile == null) return;

            comment.SubmitterName = profile.DisplayName;
            // Falls back to the configured default avatar when the profile has no picture URL.
            comment.SubmitterPicUrl = string.IsNullOrWhiteSpace(profile.PictureUrl) ? Context.Config.DefaultAvatar : profile.PictureUrl;

        }
    }
}
