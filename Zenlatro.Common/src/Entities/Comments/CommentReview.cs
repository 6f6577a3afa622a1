using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

using Newtonsoft.Json;



namespace Zenlatro.Common.Entities.Comments
{
    /// <summary>
    /// An <see cref="Comment"/> can optionally have a review.
    /// </summary>
    public class CommentReview : IValidatable
    {
        public CommentReview()
        {
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="src"></param>
        public CommentReview(CommentReview src)
        {
            // Copies only the review fields. A null src throws NullReferenceException.
            ReviewerComments = src.ReviewerComments;
            IsApproved = src.IsApproved;
        }

        public string ReviewerComments { get; set; }

        public bool IsApproved { get; set; }

        #region IValidatable
        /// <summary>
        /// Determines if a rejected review carries reviewer comments.
        /// </summary>
        /// <param name="prefix">Prefix for field names in the error response</param>
        /// <returns>Validation response</returns>
        public ValidationResponse Validate(string prefix = "")
        {
            // An approved review needs nothing else. A rejected one must carry non-empty
            // ReviewerComments.
            ValidationResponse valid = new ValidationResponse();
            //Can not validate approved user class, as it requires language which is unknown
            valid.CheckIsTrue(IsApproved || !Validator.IsNullOrEmpty(ReviewerComments), "ReviewerComments", "Rejected review requires comments");

            return valid;
        }
        #endregion

        public override string ToString()
        {
            return "IsApproved: " + IsApproved + ", ReviewerComments: " + ReviewerComments;
        }
    }
}
