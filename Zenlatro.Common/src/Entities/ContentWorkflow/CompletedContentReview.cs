/*
 * Records a finished review decision: ContentReview plus the reviewer, when the review was made
 * and how long it stayed open. Copy constructors chain down through ContentReview and
 * ContentIdentifier so each level copies its own fields.
 */
using System;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.ContentWorkflow
{
    public class CompletedContentReview : ContentReview
    {
        public CompletedContentReview() { }

        public CompletedContentReview(CompletedContentReview src) : base(src)
        {
            ReviewedDate = src.ReviewedDate;
            Reviewer = src.Reviewer;
            OpenDurationSecs = src.OpenDurationSecs;
        }

        /// <summary>
        /// ReviewedDate is stamped with the current UTC time here, so build this object at the
        /// moment the decision is made.
        /// </summary>
        public CompletedContentReview(ContentReview review, UserId reviewer, double openDurationSecs) : base(review)
        {
            ReviewedDate = DateTime.UtcNow;
            Reviewer = new UserId(reviewer);
            OpenDurationSecs = openDurationSecs;
        }


        public System.DateTime ReviewedDate { get; set; }
        public UserId Reviewer { get; set; }
        public double OpenDurationSecs { get; set; }

        /// <summary>
        /// Declared with new, so a call made through a ContentReview reference runs the base check
        /// and skips the Reviewer check.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);

            result.CheckRequiredAndValid(nameof(this.Reviewer), this.Reviewer);

            return result;
        }

        public override string ToString()
        {
            // With a null Reviewer the text starts with a space, as in " Rejected item L-3".
            return $"{Reviewer?.Name ?? ""} {(IsApproved ? "Approved" : "Rejected")} item {ListId}-{ItemId}";
        }
    }
}
