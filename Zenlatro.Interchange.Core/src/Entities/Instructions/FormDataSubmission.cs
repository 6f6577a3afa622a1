/*
 * Full record of one form submission. It holds the submitter, status, field values and labels as
 * string dictionaries, pending approvers and comments. No constructor fills the collections, so
 * they stay null until a caller sets them.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class FormDataSubmission
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string SubmittedBy { get; set; }
        public string SubmittedById { get; set; }
        public DateTime SubmittedDate { get; set; }
        public string Status { get; set; }
        public Dictionary<string, string> FieldValues { get; set; }
        public List<string> PendingForApprovalBy { get; set; }
        public List<Comment> Comments { get; set; }
        public Dictionary<string, string> FieldLabels { get; set; }
    }
}
