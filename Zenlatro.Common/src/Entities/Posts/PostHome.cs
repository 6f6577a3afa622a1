/*
 * Models a post home: a place where posts live, with its moderation mode, moderators, allowed post
 * types and audiences, and automatic generators. Validate checks the home's own settings and fills
 * in defaults. ValidatePost checks a new or edited post against the home and stamps it with
 * status, author, dates and home id, relying on the membership helpers. Those helpers treat a null
 * or empty list of allowed types or audiences as allowing everything. Equality and hashing go by
 * Id alone.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Posts;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Posts
{
    public class PostHome : IValidatable, IEquatable<PostHome>
    {
        public PostHome()
        {

        }
        /// <summary>
        /// Copies every setting except Name and ModerationUrl. The sets are assigned by reference,
        /// so the copy shares them with the source.
        /// </summary>
        public PostHome(PostHome source)
        {
            Id = source.Id;
            MultilingualName = source.MultilingualName;
            IsActive = source.IsActive;
            Url = source.Url;
            Moderation = source.Moderation;
            Moderators = source.Moderators;
            SupportedPostTypeIds = source.SupportedPostTypeIds;
            SupportedAudiences = source.SupportedAudiences;
            LastModified = source.LastModified;
            AutoGenerators = source.AutoGenerators;
            PostNotificationGuideline = source.PostNotificationGuideline;
        }

        /// <summary>
        /// Builds a view for one language. Name is resolved from the translations with a fallback
        /// language, and the home Id is passed to the lookup. MultilingualName, LastModified and
        /// AutoGenerators are copied only for admins and stay null otherwise; ModerationUrl is not
        /// copied.
        /// </summary>
        public PostHome(PostHome source, int langId, int fallbackLangId, bool isAdmin)
        {
            Id = source.Id;
            Name = source.MultilingualName.GetTranslatedText(langId, fallbackLangId, source.Id);
            IsActive = source.IsActive;
            Url = source.Url;
            Moderation = source.Moderation;
            Moderators = source.Moderators;
            SupportedPostTypeIds = source.SupportedPostTypeIds;
            SupportedAudiences = source.SupportedAudiences;
            PostNotificationGuideline = source.PostNotificationGuideline;
            if (isAdmin)
            {
                MultilingualName = source.MultilingualName;
                LastModified = source.LastModified;
                AutoGenerators = source.AutoGenerators;  
            }
        }

        public string Id { get; set; }

        public TextTranslations MultilingualName { get; set; }

        /// <summary>
        /// Getter-only, so only the translating constructor can set it. It is null on homes built
        /// any other way.
        /// </summary>
        public string Name { get; }

        public bool IsActive { get; set; }

        public string Url { get; set; }

        public string ModerationUrl { get; set; }

        public ModerationType Moderation { get; set; }

        public ISet<UserId> Moderators { get; set; }

        public PunchClockEntry LastModified { get; set; }

        public ISet<string> SupportedPostTypeIds { get; set; }

        public ISet<UserSet> SupportedAudiences { get; set; }

        public ISet<PostGeneratorConfiguration> AutoGenerators { get; set; }

        public ItemNotificationGuidelineBase PostNotificationGuideline { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is PostHome))
            {
                return false;
            }

            return Equals((PostHome)obj);
        }

        /// <summary>
        /// Compares Ids with ordinal string equality. A null Id is replaced by a placeholder ("x"
        /// on this side, "y" on the other), so two homes whose Ids are both null are not equal.
        /// </summary>
        public bool Equals(PostHome pt)
        {
            return pt != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(pt.Id, "y"));
        }

        /// <summary>
        /// Checks the home's own settings and also changes it. These changes happen only when every
        /// earlier check passed: an empty Id gets a new GUID, a given Id must pass CheckIsWord with
        /// a limit of 80, and a home with no moderation has its moderators reset to an empty set.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var validationResponse = new ValidationResponse();
            validationResponse.CheckRequired(prefix + nameof(Url), Url);
            validationResponse.CheckEnumValid(prefix + nameof(Moderation), typeof(ModerationType), Moderation);
            if (validationResponse.CheckRequired(prefix + nameof(SupportedAudiences), SupportedAudiences))
            {
                foreach (var su in SupportedAudiences)
                {
                    validationResponse.CheckValid(string.Format("{0}{1}.{2}", prefix, nameof(SupportedAudiences), su), su);
                }
            }
            validationResponse.CheckRequired(nameof(SupportedPostTypeIds), SupportedPostTypeIds);
            if (PostNotificationGuideline != null)
            {
                validationResponse.CheckValid(nameof(PostNotificationGuideline), PostNotificationGuideline);
            }
            if (!validationResponse.IsError())
            {
                if (string.IsNullOrEmpty(Id))
                {
                    Id = Guid.NewGuid().ToString();
                }
                else
                {
                    validationResponse.CheckIsWord(nameof(Id), Id, 80);
                }
                if (Moderation == ModerationType.None)
                {
                    Moderators = new HashSet<UserId>();
                }
                else
                {
                    // Any moderation mode other than None needs both moderators and a moderation
                    // URL; ModerationUrlForReview builds on that URL.
                    validationResponse.CheckRequired(nameof(Moderators), Moderators);
                    validationResponse.CheckRequired(nameof(ModerationUrl), ModerationUrl);
                }
            }
            return validationResponse;
        }

        public bool IsModerator(string userId)
        {
            if (Validator.IsNullOrEmpty(userId) || Validator.IsNullOrEmpty(Moderators))
            {
                return false;
            }
            foreach (var mod in Moderators)
            {
                if (mod.Id == userId)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsSupportedPostType(string postTypeId)
        {
            if (string.IsNullOrEmpty(postTypeId))
            {
                return false;
            }
            // When no types are configured, every non-empty type id is accepted.
            if (Validator.IsNullOrEmpty(SupportedPostTypeIds))
            {
                return true;
            }
            return SupportedPostTypeIds.Contains(postTypeId);
        }

        public bool IsSupportedAudience(UserSet audience)
        {
            if (audience == null)
            {
                return false;
            }
            if (Validator.IsNullOrEmpty(SupportedAudiences))
            {
                return true;
            }
            // A home whose only audience is the everyone set accepts any audience. Otherwise the
            // audience must be in the set as UserSet equality defines it, e.g. with {Everyone, A}
            // only Everyone or A pass.
            return (SupportedAudiences.Count == 1 && SupportedAudiences.Contains(UserSet.EveryoneUserSet)) || SupportedAudiences.Contains(audience);
        }

        public bool IsUserInAudience(User user)
        {
            if (user == null)
            {
                return false;
            }
            if (Validator.IsNullOrEmpty(SupportedAudiences))
            {
                return true;
            }
            foreach (var su in SupportedAudiences)
            {
                if (su.IsUserInSet(user))
                {
                    return true;
                }
            }
            return false;
        }

        public string ModerationUrlForReview(PostReview review)
        {
            // Without a review, the bare moderation URL is returned. With one, the review and post
            // ids are appended as reviewId and postId query values without encoding.
            return review == null ? ModerationUrl : ModerationUrl + "?reviewId=" + review.Id + "&postId=" + review.Post.Id;
        }

        /// <summary>
        /// Checks a post against this home and prepares it for saving. The home must be active, and
        /// both the post and the author must be present and valid, before the other checks.
        /// </summary>
        public void ValidatePost(Post post, User author, bool isNew)
        {
            Validator.AssertIsTrue(IsActive, nameof(IsActive), "home has been disabled", ApiException.CODE_CONFLICT);
            Validator.AssertNotNullAndValid(nameof(post), post);
            Validator.AssertNotNullAndValid("user", author);
            if (isNew)
            {
                // A new post's author must be in both the post's own audience and the home's
                // audiences. The method then overwrites status, author, creation and modification
                // dates and home id, so any values the caller sent for these are not kept.
                Validator.AssertIsTrue(post.Audience.IsUserInSet(author), nameof(User), "author is not in provided post audience", 403);
                Validator.AssertIsTrue(IsUserInAudience(author), nameof(User), "author is not in the supported audiences", 403);
                post.Status = ModerationType.Before == Moderation ? PostStatus.WaitingModeration : PostStatus.Active;
                post.Author = new UserId(author);
                post.CreatedDate = DateTime.UtcNow;
                post.LastModifiedDate = post.CreatedDate;
                post.HomeId = this.Id;
            }
            else
            {
                // An edit may not move the post to another home or change its author, and posts in
                // review cannot be edited.
                Validator.AssertIsTrue(post.HomeId == Id, "Home", "post's home can not change", ApiException.CODE_BAD_REQUEST);
                Validator.AssertIsTrue(post.Author.Id == author.Id, nameof(User), "post's can only be updated by their author", 403);
                Validator.AssertIsFalse(post.Status == PostStatus.InReview, nameof(post.Status), "In Review posts can not be updated", ApiException.CODE_BAD_REQUEST);
                // Under Before moderation, every edit sends the post back to waiting. Otherwise, a
                // post still waiting for moderation cannot be edited.
                if (ModerationType.Before == Moderation)
                {
                    post.Status = PostStatus.WaitingModeration;
                }
                else
                {
                    Validator.AssertIsTrue(post.Status != PostStatus.WaitingModeration, nameof(post.Status), "invalid Status", ApiException.CODE_BAD_REQUEST);
                }
                post.LastModifiedDate = DateTime.UtcNow;
            }
            // Type and audience support are checked for new and edited posts alike, after the
            // status and author stamping above.
            Validator.AssertIsTrue(IsSupportedPostType(post.PostTypeId), nameof(PostType), post.PostTypeId + " not supported by home", ApiException.CODE_CONFLICT);
            Validator.AssertIsTrue(IsSupportedAudience(post.Audience), "Audience", $@"{post.Audience} not supported by home", ApiException.CODE_CONFLICT);
            // Keep the post level setting when the post already has one
            if(post.NotificationGuideline == null)
            {
                post.NotificationGuideline = this.PostNotificationGuideline;
            }
          
        }

        public override string ToString()
        {
            return "Home: Id = " + Id + "; Url = " + Url;
        }

        public override int GetHashCode()
        {
            return Validator.Nvl(Id, "x").GetHashCode();
        }
    }
}
