using System;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Posts;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Posts
{
    /// <summary>
    /// Full post: the editable PostBase fields plus id, author, status and timestamps.
    /// </summary>
    public class Post : PostBase, IValidatable
    {
        public Post() { }

        public Post(PostBase postBase) : base(postBase) { }

        /// <summary>
        /// Id as a string to avoid any date or other value types.  Format is ${homeId}_${guid/uuid/.net Guid}
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Author of the post
        /// </summary>
        public UserId Author { get; set; }

        /// <summary>
        /// Status of the post
        /// </summary>
        public PostStatus Status { get; set; }

        /// <summary>
        /// Timestamp format yyyy-MM-dd'T'HH:mm:ss.fffffffZ in UTC (Z)
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
        
        /// <summary>
        /// Timestamp format yyyy-MM-dd'T'HH:mm:ss.fffffffZ in UTC (Z)
        /// </summary>
        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

        public ValidationResponse Validate(string prefix = "")
        {
            // Status, Author and Id are only handled once the base fields are valid.
            ValidationResponse vr = base.Validate(prefix);

            if (!vr.IsError())
            {
                // Zero means unset and defaults to Active.
                if (Status == 0) {
                    Status = PostStatus.Active;
                } else {
                    vr.CheckEnumValid(prefix + nameof(Status), typeof(PostStatus), Status);
                }

                vr.CheckRequiredAndValid(prefix + nameof(Author), Author);

                // The id is made only when the whole post is valid, so HomeId is already checked.
                // Format is "{HomeId}_{guid}", for example "news_3f2a…".
                // PostIdentifier.ExtractHomeIdFromPostId reads this back.
                if (!vr.IsError() && string.IsNullOrEmpty(Id))
                {
                    // set post id if empty
                    Id = $"{HomeId}_{Guid.NewGuid()}";
                }
            }

            return vr;
        }

        /// <summary>
        /// Updates the editable post field from a new value.
        /// </summary>
        /// <param name="newPost">Editable post detail</param>
        public void Update(PostBase newPost)
        {
            // The argument name reported here is "Post", not "newPost".
            Validator.AssertNotNullAndValid(nameof(Post), newPost);

            // copy only editable post fields
            Message = newPost.Message;
            // HomeId, PostTypeId and Extend are left unchanged. Only the message, audience, tags,
            // url and notification guideline can be edited.
            Audience = newPost.Audience;
            Tags = newPost.Tags;
            Url = newPost.Url;
            // Update always sets this time, even when no value has changed.
            LastModifiedDate = DateTime.UtcNow;
            NotificationGuideline = newPost.NotificationGuideline;
        }

        /// <summary>
        /// Returns a bool indicating whether the provided user can view the post
        /// <para>
        /// A post can be viewed if the audience is null, meaning no restrictions or if the user is part of {@link Audience} or is the author
        /// </para>
        /// </summary>
        /// <returns>True if the user has rights to view the post</returns>
        public bool CanUserViewPost(User user)
        {
            // Order matters: a null user is refused before an open audience is allowed, so
            // anonymous callers never see posts.
            if (user == null) {
                // no user... no post
                return false;
            } else if (Audience == null) {
                // no read restriction in post
                return true;
            }
            else if (Author?.Id == user?.Id) {
                // user is the author
                return true;
            } else {
                // check the audience
                return Audience.IsUserInSet(user);
            }
        }

        /// <summary>
        /// Returns the post formatted as an item reference
        /// </summary>
        public ItemReferenceBase ToItemReferenceBase()
        {
            // The title is the message text cut to 30 characters. HomeId is used as both parent
            // and source.
            return new ItemReferenceBase {
                Id = Id,
                ItemType = "Post",
                ParentId = HomeId,
                Title = CommonUtility.Trunc(Message?.Text, 30, true),
                Url = Url,
                Source = HomeId
            };
        }
    }
}
