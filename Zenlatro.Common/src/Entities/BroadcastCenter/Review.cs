using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class Review : IValidatable
    {
        public Review()
        {
        }

        /// <summary>
        /// Copies only the two review fields, and the comment string is shared by reference with
        /// the source.
        /// </summary>
        public Review(Review src)
        {
            this.ReviewerComments = src.ReviewerComments;
            this.IsApproved = src.IsApproved;
        }

        /// <summary>
        /// A Moderator should be able to reject the Post and include a message back to the Publisher that is NOT visible to Users
        /// </summary>
        public string ReviewerComments { get; set; }

        /// <summary>
        /// When a Moderator reviews a Post it can either be approved or rejected
        /// </summary>
        public bool IsApproved { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            // An approved review passes with or without comments, but a rejected one must carry
            // non-empty ReviewerComments.
            response.CheckIsTrue((IsApproved) || (!Validator.IsNullOrEmpty(ReviewerComments, false)), "ReviewerComments", "Rejected review requires comments");
            return response;
        }

        public override string ToString()
        {
            return string.Format("IsApproved: {0}, ReviewerComments: {1}", IsApproved, this.ReviewerComments);
        }
    }
}
