using System.Collections.Generic;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Posts
{
    /// <summary>
    /// Editable post fields shared by Post and by update requests.
    /// </summary>
    public class PostBase : IValidatable
    {   
        public PostBase() { }

        /// <summary>
        /// Shallow copy: Message, Audience, Tags, Extend and NotificationGuideline stay the same
        /// instances as in the source.
        /// </summary>
        public PostBase(PostBase copy)
        {
            HomeId = copy.HomeId;
            PostTypeId = copy.PostTypeId;
            Message = copy.Message;
            Audience = copy.Audience;
            Tags = copy.Tags;
            Url = copy.Url;
            Extend = copy.Extend;
            NotificationGuideline = copy.NotificationGuideline;
        }

        /// <summary>
        /// Home id the post is in.
        /// </summary>
        public string HomeId { get; set; }

        /// <summary>
        /// PostType of the post
        /// </summary>
        public string PostTypeId { get; set; }

        /// <summary>
        /// Message of the post
        /// </summary>
        public MultilingualText Message { get; set; }

        /// <summary>
        /// Audience which is allowed to see this post
        /// </summary>
        public UserSet Audience { get; set; }

        /// <summary>
        /// Tags attached to the post.
        /// </summary>
        public ISet<string> Tags { get; set; }

        /// <summary>
        /// External link to post
        /// </summary>
        public string Url { get; set; }

        public Dictionary<string, string> Extend { get; set; }

        /// <summary>
        /// Optional notification guidelines. If missing, notification service will send emails based on the system
        /// configurations.
        /// </summary>
        public ItemNotificationGuidelineBase NotificationGuideline { get; set; }
    
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            
            // HomeId must be a word of up to 80 characters. It becomes the prefix of generated
            // post ids.
            vr.CheckIsWord(prefix + nameof(HomeId), HomeId, 80);
            vr.CheckRequired(prefix + nameof(PostTypeId), PostTypeId);
            vr.CheckRequiredAndValid(prefix + nameof(Message), Message);
            vr.CheckRequiredAndValid(prefix + nameof(Audience), Audience);

            if (NotificationGuideline != null) {
                // This error name has no prefix, unlike the other checks.
                vr.CheckValid(nameof(NotificationGuideline), NotificationGuideline);
            }

            return vr;
        }

        public override string ToString()
        {
            return "HomeId = " + HomeId + "; PostTypeId = " + PostTypeId;
        }
    }
}
