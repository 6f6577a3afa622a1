/*
 * Builds and maintains a running instance of a team process from its definition. The definition
 * constructor copies metadata onto the instance and seeds Extra with property values, one task
 * instance per definition task and a dependency map grouped by key. It then assigns the first task
 * to the creator, sets up followers, and records the opening status through ChangeStatus.
 * ChangeStatus is the one place that moves Status forward and appends history, and
 * AnonymizeInstance later rewrites the submitter across CreatedBy, followers, history and selected
 * tasks. The remaining methods are read-only queries that filter Extra.Tasks by type and status.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using static Zenlatro.Common.Entities.Rest.Validator;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>Represents an instance of a team process.</summary>
    public class ProcessInstance : ProcessInstanceBase, IValidatable
    {
        public ProcessInstance()
        {
            // do nothing
        }

        /// <summary>
        /// Wraps already loaded base data with its Extra part, so no tasks, dependencies or history
        /// are built here.
        /// </summary>
        public ProcessInstance(ProcessInstanceBase pib, ProcessInstanceExtra extra) : base(pib)
        {
            Extra = extra;
        }

        /// <summary>
        /// Constructor that builds a new process instance based on the definition (platform site that contains that definition).
        /// </summary>
        /// <param name="tenantId">The tenant id of the process instance.</param>
        /// <param name="customerSiteId">The id of the current customer site on which the process is used (and the instance created).</param>
        /// <param name="currentSiteIdWebId">The composite string of site id "_" web id of the site where the instance dashboard is installed.</param>
        /// <param name="process">The process definition.</param>
        /// <param name="creator">Initial instance creator.</param>
        /// <param name="roles">Roles definition base on current customer.</param>
        /// <param name="instanceId">Optional id to use for the instance</param>
        public ProcessInstance(string tenantId, string customerSiteId, string currentSiteIdWebId, Process process, UserBase creator, List<ProcessRole> roles, string instanceId = "")
        {
            // A caller-supplied id is kept, and otherwise a fresh GUID string becomes the instance
            // id.
            Id = IsNullOrEmpty(instanceId, false) ? Guid.NewGuid().ToString() : instanceId;
            ProcessId = process.Metadata.Id;
            ProcessType = process.Metadata.ProcessType;
            Version = 1;
            CreatedDate = DateTime.UtcNow;
            // CreatedBy gets its own new UserBase built from creator, so later anonymizing
            // CreatedBy does not replace the caller's object.
            CreatedBy = new UserBase(creator);
            // The title joins the process id, the creation time in DateTime's default text form,
            // and the creator name. With anonymous submission the name part is an empty string, so
            // the title ends in a trailing space.
            Title = $"{ProcessId} {CreatedDate} {(process.Metadata.UseAnonymousSubmission ? "" : CreatedBy.Name)}";
            Status = ProcessInstanceStatus.Open;
            // StatusDate starts at creation so that the first ChangeStatus call measures the
            // opening period from this moment.
            StatusDate = CreatedDate;
            MultilingualProcessName = process.Metadata.MultilingualName;
            // The due date is resolved relative to the creation time and stays null when the
            // definition has no due date.
            DueDate = process.Metadata?.DueDate?.ActualDueDate(CreatedDate);
            OpenTimeToLive = process.Metadata.OpenTimeToLive;
            ClosedTimeToLive = process.Metadata.ClosedTimeToLive;
            // Followers are only kept when the definition has a closed or task-completed
            // notification that could be sent to them.
            AllowFollowers = process.Metadata.ClosedNotification != null || process.Metadata.TaskCompletedNotification != null;
            SkipOpenReviewsOnRejection = process.Metadata.SkipOpenReviewsOnRejection;
            AllowSubmitterToReview = process.Metadata.AllowSubmitterToReview;
            WorkflowReportUsage = process.Metadata.WorkflowReportUsage;
            PropertyReportUsage = process.Metadata.PropertyReportUsage;
            PropertyValuesReportUsage = process.Metadata.PropertyValuesReportUsage;
            ScoreReportUsage = process.Metadata.ScoreReportUsage;
            CurrentSiteIdWebId = currentSiteIdWebId;

            Extra = new ProcessInstanceExtra(process.Metadata);
            UsesFileProperties = false;
            if (!IsNullOrEmpty(process.Metadata.Properties))
            {
                foreach (var prop in process.Metadata.Properties)
                {
                    Extra.PropertyValues.Add(prop.Key, new MultilingualCustomPropertyValue(prop.Value));
                    // Once one File or EmbeddedImage property is seen, the flag short-circuits the
                    // type checks for the remaining properties.
                    if (!UsesFileProperties && (CustomPropertyType.File == prop.Value.PropertyType || 
                                                CustomPropertyType.EmbeddedImage == prop.Value.PropertyType))
                    {
                        UsesFileProperties = true;
                    }
                }
            }
            foreach (var task in process.Tasks)
            {
                // List.Find returns null when no role has the task's RoleId, for example an End
                // task whose RoleId was cleared, so the task instance may receive a null role.
                Extra.Tasks.Add(new ProcessTaskInstance(tenantId, customerSiteId, this, process, 
                    task, roles.Find(r => r.Id.Equals(task.RoleId))));
                if (!IsNullOrEmpty(task.Dependencies))
                {
                    foreach (var pitd in task.Dependencies)
                    {
                        foreach (var condition in pitd.Conditions)
                        {
                            // One condition can yield several dependency entries, and all of them
                            // are grouped by their Key into a shared list per key.
                            var deps = ProcessTaskInstanceDependency.BuildDependencies(task.Id, condition, pitd);
                            foreach (var dep in deps)
                            {
                                if (Extra.TaskDependencies.TryGetValue(dep.Key, out var deplist))
                                {
                                    deplist.Add(dep);
                                }
                                else
                                {
                                    deplist = new List<ProcessTaskInstanceDependency> { dep };
                                    Extra.TaskDependencies[dep.Key] = deplist;
                                }
                            }
                        }
                    }
                }
            }
            // The first task in definition order is treated as the starting task and assigned to
            // the creator, so the definition must contain at least one task.
            var sti = Extra.Tasks[0];
            sti.SetAssignee(creator, true);
            if (AllowFollowers)
            {
                Extra.Followers = new HashSet<UserBase>();
                if (!Extra.UseAnonymousSubmission)
                {
                    // The creator is left out of the followers when the instance uses anonymous
                    // submission.
                    Extra.Followers.Add(creator);
                }
                if (process.Metadata.AddOwnersToFollowers)
                {
                    // Owners are merged into the set, so an owner who is also the creator is
                    // stored once if UserBase equality treats them as the same user.
                    Extra.Followers.UnionWith(process.Metadata.Owners);
                }
            }
            // Status is already Open here, so this call records a first Open history entry that
            // runs from creation to now and moves StatusDate to now.
            ChangeStatus(ProcessInstanceStatus.Open, creator);
        }

        /// <summary>
        /// Hidden from XML and JSON serialization and get-only, so it is set only by the
        /// constructors.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public ProcessInstanceExtra Extra { get; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);
            // Errors from the base fields and from Extra are merged into one response under the
            // same prefix.
            vr.AddValidationResult(Extra.Validate(prefix));
            return vr;
        }

        /// <summary>
        /// Change instance status. Use this method to ensure proper status history.
        /// </summary>
        /// <param name="newStatus">The new status of this instance.</param>
        /// <param name="user">The user initiating the status change.</param>
        public void ChangeStatus(ProcessInstanceStatus newStatus, UserBase user)
        {
            // One timestamp is shared by the history end, the new StatusDate and ClosedDate, so
            // these values match exactly.
            var baseline = DateTime.UtcNow;
            // The entry describes the outgoing status. For example, Open since 10:00 and changed
            // to Completed at 10:05 gives an Open entry with DurationSecs 300.
            var history = new InstanceStatusHistory
            {
                Person = user,
                EndDate = baseline,
                DurationSecs = (baseline - StatusDate).TotalSeconds,
                StartDate = StatusDate,
                Status = Status
            };
            Extra.StatusHistory.Add(history);
            Status = newStatus;
            StatusDate = baseline;
            if (newStatus == ProcessInstanceStatus.Canceled || newStatus == ProcessInstanceStatus.Completed)
            {
                // ClosedDate is set only for Canceled or Completed. A later change to another
                // status does not clear it.
                ClosedDate = baseline;
            }
        }

        public void AnonymizeInstance(UserBase anonymousUser)
        {
            // Returns early when there is no anonymous user or the instance already belongs to
            // that user, so a repeated call changes nothing.
            if (anonymousUser == null || CreatedBy.Id == anonymousUser.Id)
            {
                return;
            }
            if (!IsNullOrEmpty(Extra.Followers))
            {
                Extra.Followers.Remove(CreatedBy);
            }
            // The submitter id is kept before CreatedBy is overwritten, because history entries
            // and tasks are matched against it.
            var submitterId = CreatedBy.Id;
            CreatedBy = anonymousUser;
            if (!IsNullOrEmpty(Extra.StatusHistory))
            {
                foreach (var history in Extra.StatusHistory)
                {
                    if (history.Person?.Id == submitterId)
                    {
                        history.Person = anonymousUser;
                    }
                }
            }
            if (!IsNullOrEmpty(Extra.Tasks))
            {
                var initialRoleId = Extra.GetStartingRoleId();
                foreach (var task in Extra.Tasks)
                {
                    // Only tasks without a role, tasks of the starting role, and End tasks are
                    // anonymized. Tasks done by other roles keep their users.
                    if (task.RoleId == null || task.RoleId == initialRoleId || ProcessTaskType.End == task.TaskType)
                    {
                        task.AnonymizeTask(submitterId, anonymousUser);
                    }
                }
            }
        }

        public List<string> GetEmbeddedImagePropertyNames()
        {
            var returnList = new List<string>();
            // Returns an empty list rather than null when Extra or its property values are
            // missing.
            if (Extra != null && !IsNullOrEmpty(Extra.PropertyValues))
            {
                foreach (var entry in Extra.PropertyValues)
                {
                    var currentProp = entry.Value;
                    if (CustomPropertyType.EmbeddedImage == currentProp.PropertyType)
                    {
                        returnList.Add(currentProp.Name);
                    }
                }
            }
            return returnList;
        }

        public ProcessTaskInstance FindFirstTask(ProcessTaskStatus taskStatus, bool includeEndTask = false, bool includeTimerTasks = false)
        {
            // End and timer tasks are skipped unless asked for. Returns null when no task matches
            // or Extra or Tasks is null.
            return Extra?.Tasks?.FirstOrDefault(t => t.Status == taskStatus
                                                     && (includeEndTask || t.TaskType != ProcessTaskType.End)
                                                     && (includeTimerTasks || t.TaskType != ProcessTaskType.TimerTask));
        }

        public ProcessTaskInstance FindFirstTask(ProcessTaskType taskType, ProcessTaskStatus taskStatus)
        {
            return Extra?.Tasks?.FirstOrDefault(t => t.TaskType == taskType && t.Status == taskStatus);
        }

        public ISet<ProcessTaskInstance> GetTasksByType(ProcessTaskType taskType)
        {
            return IsNullOrEmpty(Extra?.Tasks) ? new HashSet<ProcessTaskInstance>() :
                Extra.Tasks.Where(t => t.TaskType == taskType).ToHashSet();
        }

        public ISet<ProcessTaskInstance> GetAutomatedTasks()
        {
            // Timer tasks count as automated here alongside AutomatedTask entries.
            return IsNullOrEmpty(Extra?.Tasks) ? new HashSet<ProcessTaskInstance>() :
                Extra.Tasks.Where(t => t.TaskType == ProcessTaskType.AutomatedTask || t.TaskType == ProcessTaskType.TimerTask).ToHashSet();
        }

        public List<ProcessTaskInstance> GetTasksByTypeAndStatus(ProcessTaskType taskType, ProcessTaskStatus taskStatus)
        {
            return IsNullOrEmpty(Extra?.Tasks) ? new List<ProcessTaskInstance>() :
                Extra.Tasks.Where(t => t.TaskType == taskType && taskStatus == t.Status).ToList();
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
