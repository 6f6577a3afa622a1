using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Comments;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Posts;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Posts
{
    /// <summary>
    /// Review of a single post. Validate fills in Status, Id and CompletedDate when they are unset,
    /// so it changes the object as well as checking it.
    /// </summary>
    public class PostReview : IValidatable
    {
        public PostReview() { }

        /// <summary>
        /// Shallow copy: Post, UserConcerns and ReviewedBy are shared with the source, so adding a
        /// concern to one review also adds it to the other.
        /// </summary>
        public PostReview(PostReview pr)
        {
            Id = pr.Id;
            Post = pr.Post;
            ReviewType = pr.ReviewType;
            Status = pr.Status;
            UserConcerns = pr.UserConcerns;
            CreatedDate = pr.CreatedDate;
            CompletedDate = pr.CompletedDate;
            ReviewedBy = pr.ReviewedBy;
        }

        /// <summary>
        /// Review identifier.
        /// </summary>
        public string Id { get; set; }
    
        /// <summary>
        /// Post reference details. Only essential post details
        /// </summary>
        public Post Post { get; set; }
    
        /// <summary>
        /// Review type.
        /// </summary>
        public PostReviewType ReviewType { get; set; }

        /// <summary>
        /// Date the review was created/
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Date the review was completed.
        /// </summary>
        public DateTime? CompletedDate { get; set; }

        /// <summary>
        /// Review status.
        /// </summary>
        public PostReviewStatus Status { get; set; }

        /// <summary>
        /// List of mostly micro-blogging user reported concerns about the post.
        /// </summary>
        public List<UserConcern> UserConcerns { get; set; }

        /// <summary>
        /// Id of the user who has review the post submission or report.
        /// </summary>
        public UserId ReviewedBy { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();

            // Status defaults are worked out only after these two checks pass, because the default
            // depends on a valid ReviewType.
            vr.CheckRequiredAndValid(prefix + nameof(Post), Post);
            vr.CheckEnumValid(prefix + nameof(ReviewType), typeof(PostReviewType), ReviewType);

            if (!vr.IsError())
            {
                // Zero means unset. An Add review starts as Pending and any other type starts as
                // Reported.
                if (Status == 0)
                {
                    Status = PostReviewType.Add == ReviewType ? PostReviewStatus.Pending : PostReviewStatus.Reported;
                }
                else
                {
                    vr.CheckEnumValid(prefix + nameof(Status), typeof(PostReviewStatus), Status);
                    // An Add review may never be Reported. For example, Add with Reported fails,
                    // while Add with Pending passes.
                    vr.CheckIsFalse(PostReviewType.Add == ReviewType && PostReviewStatus.Reported == Status, prefix + nameof(Status), "invalid status");
                }

                if (Validator.IsNullOrEmpty(Id))
                {
                    // set review id if empty
                    Id = Guid.NewGuid().ToString();
                }
                // A review that is Approved or Rejected gets its completion time the first time it
                // is validated. A CompletedDate that is already set is kept.
                if (!CompletedDate.HasValue && (PostReviewStatus.Rejected == Status ||
                    PostReviewStatus.Approved == Status))
                {
                    CompletedDate = DateTime.UtcNow;
                }
            }

            return vr;
        }

        /// <summary>
        /// If order to add a user reported concern, the review must be in a "Reported" or "Pending" status and user reporting
        /// the concern must be non-null and valid
        /// <para>
        /// Since concerns are read-only once added, this method will throw an exception if the review is 
        /// completed (i.e., approved or rejected), or if the reporting user is not valid (see <seealso cref="UserId.Validate"/>) 
        /// </para>
        /// </summary>
        /// <param name="concern">Optional text detailing user reported/perceived concerns</param>
        /// <param name="reportedBy">Identifier of the user reporting the concern</param>
        public void AddUserConcern(string concern, UserId reportedBy)
        {
            // Only Reported or Pending reviews take new concerns. Any other status throws with
            // code 400 before the arguments are checked.
            Validator.AssertIsTrue(Status == PostReviewStatus.Reported || Status == PostReviewStatus.Pending, nameof(Status), "new concerns can not be added to a completed review", ApiException.CODE_BAD_REQUEST);
            Validator.AssertNotEmpty(nameof(concern), concern);
            Validator.AssertNotNullAndValid(nameof(reportedBy), reportedBy);

            if (UserConcerns == null)
            {
                UserConcerns = new List<UserConcern>();
            }

            UserConcerns.Add(new UserConcern()
            {
                Author = reportedBy,
                CreatedDate = DateTime.UtcNow,
                Concern = concern
            });
        }

        /// <summary>
        /// Builds a list of unique User filed concerns, with the Id being the concern text and the count of the associated
        /// user concern instances.
        /// </summary>
        /// <returns>List of unique concerns with counts</returns>
        public List<IdCount> UserConcernsByType()
        {
            // A null or empty list gives an empty result, never null.
            if (!Validator.IsNullOrEmpty(UserConcerns))
            {
                Dictionary<string, IdCount> dCounts = new Dictionary<string, IdCount>();

                UserConcerns.ForEach(uc => {
                    // Concerns with no text are grouped under "Unknown". The grouping is
                    // case-sensitive, so "Spam" and "spam" are counted apart.
                    string idc = Validator.Nvl(uc.Concern, "Unknown");
                    if (dCounts.ContainsKey(idc))
                    {
                        dCounts[idc].Total += 1;
                    } else {
                        dCounts[idc] = new IdCount { 
                            Id = idc,
                            Total = 1
                        };
                    }
                 });

                // The result order follows the dictionary and is not sorted by count.
                return new List<IdCount>(dCounts.Values);
            } else {
                return new List<IdCount>();
            }
        }
    }
}
