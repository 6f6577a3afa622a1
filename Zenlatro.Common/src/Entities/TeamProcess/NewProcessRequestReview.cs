/*
 * Describes one review step of a new process request, keyed by a role id from which the review
 * property name, label, task id and title-cased task name are all derived. It also carries fixed
 * HTML instructions shown while the review is open, a completion message and two assignment flags.
 * Validation requires only RoleId, and TaskName calls ToLower on it, so it needs a non-null
 * RoleId.
 */
using System.Globalization;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class NewProcessRequestReview : IValidatable
    {
        public string RoleId { get; set; }
        /// <summary>
        /// Yields the same value as TaskId, since both upper-case RoleId plus "_REVIEW"; for
        /// example "legal" gives "LEGAL_REVIEW".
        /// </summary>
        public string ReviewPropertyName => $"{RoleId}_REVIEW".ToUpper();
        public string ReviewPropertyLabel => $"{RoleId} Review";
        public string TaskId => BuildReviewTaskId(RoleId);
        /// <summary>
        /// Underscores become spaces and the words are title-cased using the current culture, so
        /// "LEGAL_TEAM" becomes "Legal Team Review".
        /// </summary>
        public string TaskName => $"{CultureInfo.CurrentCulture.TextInfo.ToTitleCase(RoleId.ToLower().Replace("_", " "))} Review";
        private const string ReviewWorkingMessage =
            "Please complete the review as quickly as possible. Your review options include: " +
            "<ul>\r\n<li><b>Accept</b>: " +
            "<ol><li>Provide a review</li><li>Click on the <b>Approve</b> button</li></ol></li>\r\n" +
            "<li><b>Send back for rework</b>: " +
            "<ol><li>Provide a review</li><li>Click on the <b>Requires Rework</b> button</li></ol></li>\r\n" +
            "<li><b>Reject outright</b>: " +
            "<ol><li>Provide a review</li><li>Click on the <b>Cancel Request</b> button</li></ol></li>\r\n" +
            "</ul>";

        public string WorkingMessage => ReviewWorkingMessage;

        public string CompletedMessage => "Thanks for completing this review.";

        public bool AssignedBySubmitter { get; set; } = false;

        public bool AllowAutoApprove { get; set; } = false;

        public NewProcessRequestReview() { }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse ret = new ValidationResponse();
            ret.CheckRequired(nameof(RoleId), RoleId);
            return ret;
        }

        /// <summary>
        /// Being static, callers can derive a review task id from a role id without building an
        /// instance; TaskId delegates here.
        /// </summary>
        public static string BuildReviewTaskId(string roleId)
        {
            return $"{roleId}_REVIEW".ToUpper();
        }
    }
}
