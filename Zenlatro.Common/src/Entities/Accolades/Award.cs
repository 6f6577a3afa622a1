/*
 * Runs an award campaign through its statuses. ValidActionStatuses lists the statuses each named
 * action may start from. ApplyActionStatus checks that table, works out the target status, updates
 * NominationScheduleHistory for publish and reschedule actions, and records the change through
 * ChangeStatus. That call sets LastModified and appends to StatusHistory. Insert starts a new
 * award as Draft. Validate numbers the nomination date range and, for drafts, checks and
 * configures the nomination process. AssertCanPublish gates both Publish and Reschedule.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.TeamProcess;
using Zenlatro.Common.Enums.Accolades;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Accolades
{
    public class Award : AwardBase, IValidatable
    {
        /// <summary>
        /// Keys looked up in the nomination process's property definitions. Validate requires
        /// JUSTIFICATION plus at least one key starting with NOMINEE$.
        /// </summary>
        public const string FlowReviewerCommentsPropertySuffix = "REVIEW";
        public const string FlowJustificationPropertyName = "JUSTIFICATION";
        public const string FlowNomineePropertyName = "NOMINEE";
        public const string FlowNomineePropertyPrefix = "NOMINEE$";

        public const string FlowNominatorPropertyPrefix = "NOMINATOR_";

        /// <summary>
        /// Action names. These are the keys of ValidActionStatuses and the values ApplyActionStatus
        /// accepts.
        /// </summary>
        public const string ActionEdit = "Edit";
        public const string ActionArchive = "Archive";
        public const string ActionCancel = "Cancel";
        public const string ActionCompleted = "Completed";
        public const string ActionDelete = "Delete";
        public const string ActionRevise = "Revise";
        public const string ActionPublish = "Publish";
        public const string ActionReschedule = "Reschedule";
        public const string ActionRescheduleAwardEndDate = "RescheduleAwardEndDate";

        public const string ActionReplaceLayout = "Replace Layout";

        public const string ActionReview = "Review Nominations";
        public const string ActionNominate = "Submit Nomination";

        public Award()
        {
        }// default constructor, used in mapping + JSON

        public Award(Award src)
            : base(src)
        {
            LastModified = src.LastModified;
            StatusHistory = src.StatusHistory;
            NominationScheduleHistory = src.NominationScheduleHistory;
            NominationProcess = src.NominationProcess;
        }

        public List<DateRange> NominationScheduleHistory { get; set; }

        /// <summary>
        /// Appends a new nomination round, or replaces the latest one when overwrite is set. On
        /// append, NominationDateRange.Id becomes the new history count; for example, a third
        /// appended range gets Id "3". A null range leaves the history untouched.
        /// </summary>
        private void ChangeNominationSchedule(DateRange nominationDateRange, bool overwrite = false)
        {
            if (nominationDateRange == null)
                return;

            if (NominationScheduleHistory == null)
            {
                NominationScheduleHistory = new List<DateRange>();
                // Index Count - 1 would fail on the empty list that was just created, so this case
                // falls back to appending.
                overwrite = false;  // can't overwrite something that does not exist
            }

            if (overwrite)
            {   // overwrite current nomination schedule
                NominationScheduleHistory[NominationScheduleHistory.Count - 1] = nominationDateRange;
            }
            else
            {
                NominationScheduleHistory.Add(nominationDateRange);
                NominationDateRange.Id = NominationScheduleHistory.Count.ToString();
            }
        }

        public Process NominationProcess { get; set; }

        public PunchClockEntry LastModified { get; set; }

        public List<AwardStatusChange> StatusHistory { get; set; }

        /// <summary>
        /// Appends a history entry even when newStatus equals the current status. Replace Layout
        /// relies on this to log an action without changing the status.
        /// </summary>
        public void ChangeStatus
        (AwardStatus newStatus, IdName changedBy, string action = "")
        {
            LastModified = new PunchClockEntry(changedBy, action);
            Status = newStatus;
            if (StatusHistory == null)
            {
                StatusHistory = new List<AwardStatusChange>();
            }

            StatusHistory.Add(new AwardStatusChange(newStatus, LastModified));
        }

        /// <summary>
        /// Statuses each action may run from. An action that is not listed is rejected as a bad
        /// request. An action started from a status outside its set is rejected as a conflict.
        /// </summary>
        private static readonly Dictionary<string, HashSet<AwardStatus>> ValidActionStatuses = new Dictionary<string, HashSet<AwardStatus>>
        {
            { ActionArchive,
                new HashSet<AwardStatus> { AwardStatus.Archived, AwardStatus.Draft, AwardStatus.Completed } },
            { ActionCancel,
                new HashSet<AwardStatus> { AwardStatus.Scheduled, AwardStatus.Running, AwardStatus.WinnerSelection } },
            { ActionCompleted,
                new HashSet<AwardStatus> { AwardStatus.Completed, AwardStatus.WinnerSelection } },
            { ActionDelete,
                new HashSet<AwardStatus> { AwardStatus.Draft, AwardStatus.Completed, AwardStatus.Archived } },          // deletes created from admin portal when certain criteria met
            { ActionEdit,
                new HashSet<AwardStatus> { AwardStatus.Draft } },
	        { ActionRescheduleAwardEndDate, new HashSet<AwardStatus> {  AwardStatus.Running } },
            { ActionPublish,
                new HashSet<AwardStatus> { AwardStatus.Draft } },
            { ActionReschedule,
                new HashSet<AwardStatus> { AwardStatus.Scheduled, AwardStatus.Completed } },
            { ActionRevise,
                new HashSet<AwardStatus> { AwardStatus.Draft, AwardStatus.Scheduled, AwardStatus.Completed, AwardStatus.Archived } },
            { ActionReview,
                new HashSet<AwardStatus> { AwardStatus.WinnerSelection } },
            { ActionNominate,
                new HashSet<AwardStatus> { AwardStatus.Running } },
            { ActionReplaceLayout,
                new HashSet<AwardStatus> { AwardStatus.Completed, AwardStatus.Draft , AwardStatus.Scheduled, AwardStatus.Running, AwardStatus.WinnerSelection } }

        };

        /// <summary>
        /// Both assertions throw before any change is made, so a rejected action leaves the award
        /// untouched.
        /// </summary>
        public void ApplyActionStatus(string action, IdName requester)
        {
            HashSet<AwardStatus> validStatuses;
            Validator.AssertIsTrue(ValidActionStatuses.TryGetValue(action, out validStatuses), "Action", action + " is not a supported award action", ApiException.CODE_BAD_REQUEST);
            Validator.AssertIsTrue(validStatuses.Contains(Status), action, "can not be performed from current Award status", ApiException.CODE_CONFLICT);
            AwardStatus newStatus = Status;
            switch (action)
            {
                case ActionArchive:
                    newStatus = AwardStatus.Archived;
                    break;

                case ActionCompleted:
                    newStatus = AwardStatus.Completed;
                    break;

                case ActionEdit:
                case ActionRevise:
                    newStatus = AwardStatus.Draft;
                    break;
                // AssertCanPublish returns Scheduled or Running, depending on where the nomination
                // dates fall, and only then is a new round appended.
                case ActionPublish:
                    newStatus = AssertCanPublish();
                    ChangeNominationSchedule(NominationDateRange);
                    break;
                // Rescheduling a Scheduled award replaces its current round. Rescheduling a
                // Completed award appends a new round, which starts another campaign.
                case ActionReschedule:
                    newStatus = AssertCanPublish();
                    ChangeNominationSchedule(NominationDateRange, AwardStatus.Scheduled == Status);
                    break;
                // Moves the current round's dates while the award is Running. The status is not
                // changed.
                case ActionRescheduleAwardEndDate:
                    ChangeNominationSchedule(NominationDateRange, true);
                    break;
                case ActionReplaceLayout:
                    ChangeStatus(Status, requester, action);
                    return;

                // These actions only need the status check above. The status stays the same, so no
                // history entry is written.
                case ActionCancel:
                case ActionNominate:
                case ActionReview:
                    break;                   // get this to navigate out of here

                default:
                    throw new ApiException(ValidationResponse.BadRequest("Action", action + " is not a supported award action"));
            }

            // A status entry is written only on a real change. Edit is allowed only from Draft and
            // leads to Draft, so it never writes one, while Revise from Scheduled does.
            if (newStatus != Status)
            {
                ChangeStatus(newStatus, requester, action);
            }
        }

        /// <summary>
        /// Always replaces Id with a new Guid and resets the award to a fresh Draft. The schedule
        /// history and LastGivenDate are cleared, and the history holds one "Create" entry.
        /// </summary>
        public void Insert(List<int> langIds, UserId creator)
        {
            Id = Guid.NewGuid().ToString();
            Status = AwardStatus.Draft;
            LastModified = new PunchClockEntry(creator, "Create");
            StatusHistory = new List<AwardStatusChange> { new AwardStatusChange(Status, LastModified) };
            NominationScheduleHistory = null;
            LastGivenDate = null;
        }

        /// <summary>
        /// A null NominationProcess in src keeps the current process. LastModified is stamped as an
        /// Edit, but StatusHistory is not changed.
        /// </summary>
        public void Update(Award src, UserId updater)
        {
            Update(src);
            if (src.NominationProcess != null)
            {
                NominationProcess = src.NominationProcess;
            }

            LastModified = new PunchClockEntry(updater, Award.ActionEdit);
        }

        public bool IsOwner(string userId)
        {
            // Returns false when there is no process or no metadata.
            return NominationProcess?.Metadata?.IsOwner(userId) == true;
        }

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = base.Validate(prefix);
            Id = Id.ToUpper();
            if (NominationDateRange != null)
            {
                int draftCount = Equals(AwardStatus.Draft, Status) ? 1 : 0;
                // A draft's range is numbered one past the existing history, because Publish will
                // append it. For example, with two past rounds a draft range gets Id "3". Once the
                // award is published, the range keeps the Id that matches its slot.
                NominationDateRange.Id = ((NominationScheduleHistory?.Count ?? 0) + draftCount).ToString();
            }

            if (Equals(AwardStatus.Draft, Status))
            {
                if (response.CheckRequired(prefix + nameof(NominationProcess), NominationProcess))
                {
                    // Id and process type are stamped before CheckValid, so the process is
                    // validated with the award's identity.
                    NominationProcess.Metadata.Id = Id;
                    NominationProcess.Metadata.ProcessType = ProcessType.AwardsCampaign;
                    if (response.CheckValid(prefix + nameof(NominationProcess), NominationProcess))
                    {
                        // require the following properties
                        var flowPropertyDefinitions = NominationProcess.Metadata.Properties;
                        response.CheckIsTrue(flowPropertyDefinitions.ContainsKey(FlowJustificationPropertyName),
                                             prefix + nameof(NominationProcess),
                                             "missing " + FlowJustificationPropertyName + " property");
                        // Any key of the form NOMINEE$..., such as NOMINEE$1, meets this
                        // requirement.
                        response.CheckIsTrue(flowPropertyDefinitions.Keys.Any(k => k.StartsWith(FlowNomineePropertyPrefix)),
                                             prefix + nameof(NominationProcess),
                                             "missing " + FlowNomineePropertyPrefix + " property");
                        response.CheckIsTrue(Validator.IsNullOrEmpty(NominationProcess.GetTasksByType(ProcessTaskType.ReviewTask)),
                                             prefix + nameof(NominationProcess),
                                             "Review tasks are not supported; use Award.Reviews property instead");

                        // exclude report usage for ProcessProperty and Workflow as user access to award campaign in portal to nominate
                        // is already controlled by the Award.Running status which use the WorkflowDataFilter.
                        NominationProcess.Metadata.PropertyValuesReportUsage = ReportUsage.OwnerAccess;
                        NominationProcess.Metadata.PropertyReportUsage = ReportUsage.OwnerAccess;
                        NominationProcess.Metadata.WorkflowReportUsage = ReportUsage.None;
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Each assertion throws on failure. The status comes from resolving Scheduled against the
        /// nomination dates. A range that resolves to anything other than Scheduled or Running is
        /// reported as being in the past.
        /// </summary>
        public AwardStatus AssertCanPublish()
        {
            Validator.AssertNotEmpty("Review Tasks", Reviews, ApiException.CODE_BAD_REQUEST);
            Validator.AssertNotNullAndValid("Award.Description", Description);
            Validator.AssertNotNull("Award.Layout", Layout, ApiException.CODE_BAD_REQUEST);
            Validator.AssertNotNullAndValid("Award.NominationDateRange", NominationDateRange);

            AwardStatus newStatus = ResolveDynamicStatus(AwardStatus.Scheduled, NominationDateRange);
            Validator.AssertIsTrue(newStatus == AwardStatus.Scheduled || newStatus == AwardStatus.Running, nameof(NominationDateRange), "is in the past", ApiException.CODE_BAD_REQUEST);
            return newStatus;
        }
    }
}
