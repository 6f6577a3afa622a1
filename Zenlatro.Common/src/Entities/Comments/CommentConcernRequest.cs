using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Comments
{
    /// <summary>
    /// A concern defines why a post comment / reply requires attention of moderators.
    /// </summary>
    public class CommentConcernRequest : IValidatable
    {
        public string Concern { get; set; }

        #region IValidatable
        /// <summary>
        /// Determines if the required fields are provided (Concern) to report concern for a comment
        /// </summary>
        /// <param name="prefix">Set a prefix like "ReportConcern." , in case error is generated because of invalid data passed</param>
        /// <returns>Validation response</returns>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            // Concern is the only required field. With prefix "ReportConcern." the error field
            // becomes "ReportConcern.Concern".
            vr.CheckRequired(prefix + nameof(Concern), Concern);
            return vr;
        }
        #endregion
    }
}
