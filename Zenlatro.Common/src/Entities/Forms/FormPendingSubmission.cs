/*
 * Tracks one form submission while it is being completed, identifying the item, site, form list
 * and workflow, with a Status taken from the three constants and a tracker key.
 */
namespace Zenlatro.Common.Entities.Forms
{
    public class FormPendingSubmission
    {
        public const string StatusProcessing = "Processing";
        public const string StatusCompleted = "Completed";
        public const string StatusErrorCompleting = "Error Completing";

        /// <summary>
        /// Header name for the submission tracker key; its text matches the SubmissionTrackerKey
        /// property name.
        /// </summary>
        public const string HeaderSubmissionTrackerKey = "SubmissionTrackerKey";

        public string ItemId { get; set; }
        public string ItemTitle { get; set; }
        public string SubmissionId { get; set; }
        public string SiteId { get; set; }
        public string FormReferenceListName { get; set; }
        public string FormReferenceListId { get; set; }
        public string WorkflowType { get; set; }
        public string FormTitle { get; set; }
        public string ProcessType { get; set; }
        public string DownloaderUser { get; set; }
        public string Status { get; set; }
        public string SharepointUrl { get; set; }
        public string SubmissionTrackerKey { get; set; }
        //should never be blank
        public string CustomerId { get; set; } = "Unknown";

        /// <summary>
        /// The log text leaves out status, URL and customer.
        /// </summary>
        public override string ToString()
        {
            return "SiteId: " + SiteId + ", FormReferenceListName: " + FormReferenceListName + ", ItemTitle: " + ItemTitle +
                ", ItemId: " + ItemId + ", SubmissionId: " + SubmissionId + ", ProcessType: " +
                ProcessType + ", SubmissionTrackerKey: " + SubmissionTrackerKey;
        }
    }
}
