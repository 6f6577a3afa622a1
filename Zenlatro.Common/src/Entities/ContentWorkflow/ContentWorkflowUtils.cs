/*
 * String constants for two vocabularies: item workflow statuses and approval outcomes. The class
 * is abstract, so it cannot be created.
 */
namespace Zenlatro.Common.Entities.ContentWorkflow
{
    public abstract class ContentWorkflowUtils
    {
        public const string AkStatusDraft = "Draft";
        public const string AkStatusReview = "Review";
        public const string AkStatusPublished = "Published";

        /// <summary>
        /// These are approval outcomes, a separate set from the workflow statuses above.
        /// </summary>
        public const string SpApprovalPending = "Pending";
        public const string SpApprovalApproved = "Approved";
        public const string SpApprovalRejected = "Rejected";

    }
}
