using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;

using static Zenlatro.Common.Entities.Rest.Validator;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// Common state for a process instance. Fields with protected setters are written only by
    /// subclasses, the copy constructor or JSON through [JsonProperty].
    /// </summary>
    public class ProcessInstanceBase : IValidatable
    {
        /// <summary>
        /// Validate resets 0 to 1, so a valid instance always has a Version of at least 1.
        /// </summary>
        public uint Version { get; set; } = 1;

        /// Time to live in seconds from the creation of the process instance. 
        /// Based on Microsoft.Azure.Documents.Collections #1 
        /// -1: Infinite time to live 
        /// <0: This value is illegal 
        ///  0: All messages immediately expired 
        /// >0: Expiration specified in seconds 
        /// Delaying the persistence of saves allows for the instance to be 
        /// updated as the initial request is being processed.
        [JsonProperty]
        public long OpenTimeToLive { get; protected set; } = -1;

        /// <summary>
        /// Initial value for the time to live when a 
        /// process instance reaches a closed state.
        /// </summary>
        [JsonProperty]
        public long ClosedTimeToLive { get; protected set; } = -1;

        /// <summary>
        /// All assignees on an open review will not participate in an open review.
        /// If set to yes, rejections will continue to attempt the same open reviews as the
        /// initial process stage.
        /// If set to no, rejections will only complete those in the specific process reject destination.
        /// This also means that those selected in the open review on an initially approved state of a process,
        /// but a rejection immediately follows a stage where the original assignees to an open review are skipped and 
        /// the rejection destination is included.
        /// </summary>
        [JsonProperty]
        public bool SkipOpenReviewsOnRejection { get; protected set; } = false;

        /// <summary>
        /// Set by subclasses or JSON only.
        /// </summary>
        [JsonProperty]
        public bool AllowSubmitterToReview { get; protected set; } = true;

        /// <summary>
        /// Defines the types of process details that will be stored int the type of process metrics.
        /// </summary>      
        [JsonProperty]
        public ReportUsage PropertyValuesReportUsage { get; protected set; } = ReportUsage.None;

        /// <summary>
        /// A new instance starts Open, stamped with the current UTC time.
        /// </summary>
        public ProcessInstanceBase()
        {
            this.CreatedDate = DateTime.UtcNow;
            this.Status = ProcessInstanceStatus.Open;
        }

        /// <summary>
        /// Shallow member copy: InstanceOwners, CreatedBy and MultilingualProcessName are shared
        /// with the source.
        /// </summary>
        public ProcessInstanceBase(ProcessInstanceBase pib)
        {
            AllowFollowers = pib.AllowFollowers;
            ClosedDate = pib.ClosedDate;
            ClosedTimeToLive = pib.ClosedTimeToLive;
            CreatedBy = pib.CreatedBy;
            CreatedDate = pib.CreatedDate;
            CurrentSiteIdWebId = pib.CurrentSiteIdWebId;
            DueDate = pib.DueDate;
            Id = pib.Id;
            InstanceOwners = pib.InstanceOwners;
            MultilingualProcessName = pib.MultilingualProcessName;
            OpenTimeToLive = pib.OpenTimeToLive;
            SkipOpenReviewsOnRejection = pib.SkipOpenReviewsOnRejection;
            AllowSubmitterToReview = pib.AllowSubmitterToReview;
            PctComplete = pib.PctComplete;
            ProcessId = pib.ProcessId;
            ProcessType = pib.ProcessType;
            PropertyReportUsage = pib.PropertyReportUsage;
            PropertyValuesReportUsage = pib.PropertyValuesReportUsage;
            ScoreReportUsage = pib.ScoreReportUsage;
            Status = pib.Status;
            StatusDate = pib.StatusDate;
            Title = pib.Title;
            UrlTemplate = pib.UrlTemplate;
            AssigneeNotificationsUrlTemplate = pib.AssigneeNotificationsUrlTemplate;
            UsesFileProperties = pib.UsesFileProperties;
            Version = pib.Version;
            WorkflowReportUsage = pib.WorkflowReportUsage;
        }

        [JsonProperty]
        public string Id { get; protected set; }

        [JsonProperty]
        public string ProcessId { get; protected set; }

        [JsonProperty]
        public ProcessType ProcessType { get; protected set; }

        public string Title { get; set; }

        [JsonProperty]
        public TextTranslations MultilingualProcessName { get; protected set; }

        public string CurrentSiteIdWebId { get; set; }

        public string UrlTemplate { get; set; }
        public string AssigneeNotificationsUrlTemplate { get; set; }

        [JsonProperty]
        public DateTime CreatedDate { get; protected set; }

        [JsonProperty]
        public UserBase CreatedBy { get; protected set; }

        [JsonProperty]
        public DateTime? ClosedDate { get; protected set; }

        [JsonProperty]
        public DateTime? DueDate { get; protected set; }

        [JsonProperty]
        public bool AllowFollowers { get; protected set; }

        [JsonProperty]
        public ProcessInstanceStatus Status { get; protected set; }

        [JsonProperty]
        public DateTime StatusDate { get; protected set; }

        public byte PctComplete { get; set; }

        [JsonProperty]
        public ReportUsage WorkflowReportUsage { get; protected set; }

        [JsonProperty]
        public ReportUsage PropertyReportUsage { get; protected set; }

        [JsonProperty]
        public ReportUsage ScoreReportUsage { get; protected set; }

        public List<string> InstanceOwners { get; set; }

        [JsonProperty]
        public bool UsesFileProperties { get; protected set; }

        /// <summary>
        /// Fills in a missing Id, Version and Status and normalizes the time-to-live values, so
        /// validation changes the instance.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();

            vr.CheckRequired(prefix + nameof(ProcessId), ProcessId);
            vr.CheckIsTrue(TeamProcessUtils.IsProcessTypeValid(ProcessType), prefix + nameof(ProcessType), $"{ProcessType} is not a supported {nameof(ProcessType)}");

            if (IsNullOrEmpty(Id, false))
            {
                Id = Guid.NewGuid().ToString();
            }

            if (Version == 0)
            {
                Version = 1;
            }

            // Treats a status of zero or below as unset.
            if (Status <= 0)
            {
                // A brand new Instance by default is in the open state
                // Only functions changing the state of the instance change this state
                Status = ProcessInstanceStatus.Open;
            }

            vr.CheckRequiredAndValid(prefix + "MultilingualName", MultilingualProcessName);

            // Any non-positive value becomes -1, which means no expiry; this also turns 0 into no
            // expiry instead of immediate expiry.
            if (OpenTimeToLive <= 0)
            {
                OpenTimeToLive = -1;
            }

            if (ClosedTimeToLive <= 0)
            {
                ClosedTimeToLive = -1;
            }

            return vr;
        }

        /// <summary>
        /// False for an empty user id or when there are no owners; the owner match is exact and
        /// case sensitive.
        /// </summary>
        public bool IsInstanceOwner(string userId)
        {
            if (string.IsNullOrEmpty(userId) || IsNullOrEmpty(InstanceOwners))
            {
                return false;
            }

            return InstanceOwners.Contains(userId);
        }

        /// <summary>
        /// Metrics must be idempotent, so only store those those when the instance is closed.
        /// </summary>
        /// <returns></returns>
        public bool StoreReportMetrics()
        {
            // Any state other than Open counts as closed.
            return Status != ProcessInstanceStatus.Open;
        }

        public override string ToString()
        {
            return $"ProcessId = {ProcessId}, InstanceId = {Id}, Version = {Version}";
        }
    }
}
