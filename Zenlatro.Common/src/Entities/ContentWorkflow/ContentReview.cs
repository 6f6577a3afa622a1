/*
 * One reviewer's approve or reject decision on a content item, built on top of its
 * ContentIdentifier. The constructors copy the identity through the base copy constructor and then
 * set the decision. Validate adds the rule that a rejection must carry comments.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.ContentWorkflow
{
    public class ContentReview : ContentIdentifier
    {
        /// <summary>
        /// Neither copy constructor copies WasAutoApproved or TaskId, so copies start with false
        /// and null.
        /// </summary>
        public bool WasAutoApproved { get; set; } = false;

        public ContentReview() { }

        public ContentReview(ContentIdentifier ciid, bool isApproved, string reviewerComments) : base(ciid)
        {
            IsApproved = isApproved;
            ReviewerComments = reviewerComments;
        }

        public ContentReview(ContentReview src) : base(src)
        {
            IsApproved = src.IsApproved;
            ReviewerComments = src.ReviewerComments;
        }

        public bool IsApproved { get; set; }
        public string ReviewerComments { get; set; }
        public string TaskId { get; set; }

        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);

            // Example: IsApproved false with empty comments fails; an approval needs no comments.
            result.CheckIsTrue(
                IsApproved || !Validator.IsNullOrEmpty(ReviewerComments),
                nameof(ReviewerComments), "are required for this review");

            return result;
        }

        public override string ToString()
        {
            return $"{(IsApproved ? "Approved" : "Rejected")} item {ListId}-{ItemId}";
        }
    }
}
