/*
 * Summary row for one submitted form entry: who submitted and approved it and when, its status and
 * workflow, and who it still waits on. Dates are non-nullable DateTime, so unset ones read as
 * DateTime.MinValue.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class FormDataItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SubmittedBy { get; set; }
        public DateTime SubmittedDate { get; set; }
        public string Status { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime ApprovedDate { get; set; }
        public string Workflow { get; set; }
        public string ReferenceListId { get; set; }
        public string PendingForApprovalBy { get; set; }
    }
}
