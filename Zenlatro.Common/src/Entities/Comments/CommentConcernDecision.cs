/*
 * Records the moderator's verdict on a comment concern: a status that starts as Reported, the
 * processor, the concern type and the time it was processed. Validate accepts only Approved or
 * Deleted as a status, and it sets ProcessedDate to the current UTC time if it is unset, so
 * validating also changes the object.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.Comments
{
    public class CommentConcernDecision : IValidatable
    {
        public static readonly string StatusApproved = "Approved";

        public static readonly string StatusDeleted = "Deleted";

        public static readonly string StatusPending = "Pending";

        public static readonly string StatusReported = "Reported";

        public string Status { get; set; } = StatusReported;

        public UserId Processor { get; set; }
        public DateTime? ProcessedDate { get; set; }

        /// <summary>
        /// True only for Approved or Deleted; CommentConcern.Validate uses this to decide whether
        /// to validate the decision at all.
        /// </summary>
        public bool IsReviewed { get => StatusApproved == Status || StatusDeleted == Status; }

        public string CommentConcernTypeId { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequiredAndValid(prefix + nameof(Processor), Processor);
            vr.CheckRequired(prefix + nameof(CommentConcernTypeId), CommentConcernTypeId);
            if (vr.CheckRequired(prefix + nameof(Status), Status))
            {
                vr.CheckIsTrue(StatusApproved.Equals(Status) || StatusDeleted.Equals(Status),
                    "Decision",
                    "invalid decision; use " + StatusApproved + " or " + StatusDeleted);
            }
            if (!ProcessedDate.HasValue)
            {
                ProcessedDate = DateTime.UtcNow;
            }
            return vr;
        }

        public override string ToString()
        {
            return nameof(Processor) + ": " + Processor?.Name + ", " + nameof(Status) + ": " + Status;
        }
    }
}
