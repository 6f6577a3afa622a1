/*
 * Flat record of one submission awaiting processing. It combines item, submission, site, form and
 * reference list identifiers with workflow and process details. Most identifiers are strings, but
 * FormId is an int and ReferenceListId a Guid, next to the string FormReferenceListId. Processed
 * is an int.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    public class FormPendingSubmission
    {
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
        public string ProcessStatus { get; set; }
        public int Processed { get; set; }
        public string FormOwner { get; set; }
        public string FormName { get; set; }
        public int FormId { get; set; }
        public System.Guid ReferenceListId { get; set; }
    }
}
