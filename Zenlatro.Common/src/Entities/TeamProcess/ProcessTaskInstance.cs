/*
 * Holds the runtime state of one task inside one process instance. The constructor copies the task
 * definition, sets the first status and approval threshold, and for automated or timer tasks with
 * a role fills the scheduled request with instance and role tokens right away. ChangeStatus then
 * moves the task through its statuses, logs each status it leaves for ordinary tasks, and restarts
 * the open, due and assignment clocks whenever the task becomes Open. AddApproval counts distinct
 * reviewers against ApprovalThreshold. ConfigureAutomatedTask runs later and builds the request to
 * submit, filling in property, follower and current-user tokens that the first pass left in place.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.Scheduler;
using Zenlatro.Common.Enums.TeamProcess;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessTaskInstance
    {
        public ProcessTaskInstance()
        {
        }

        /// <summary>
        /// processInstance and task are used without a null check, so both must be set. role may be
        /// null: the task then is not assignable, needs one approval and gets no automated request.
        /// </summary>
        public ProcessTaskInstance(string tenantId, string customerSiteId, ProcessInstance processInstance,
            Process process, ProcessTask task, ProcessRole role)
        {
            InstanceId = processInstance.Id;
            InstanceCreatedDate = processInstance.CreatedDate;

            // Only Start tasks begin Open; every other type waits. StatusDate starts at the
            // instance creation date, so the first ChangeStatus measures its duration from that
            // moment.
            Status = (task.TaskType == ProcessTaskType.Start) ? ProcessTaskStatus.Open : ProcessTaskStatus.Waiting;
            StatusDate = processInstance.CreatedDate;
            // A role that uses everyone or external users makes the task unassignable. In the
            // threshold computed next, no role gives 1. A task threshold of 0 caps at 8, so a role
            // with 12 users needs 8 and one with 3 needs 3. Otherwise the smaller value wins: 5
            // users and a threshold of 2 gives 2. A role with 0 users gives 0, so the first
            // AddApproval already returns true.
            IsAssignable = (role != null && !role.UsesEveryone() && !role.UsesExternal());

            // This is the minimum acceptable approval count for this task/role.
            ApprovalThreshold = (role == null) ? 1 : (task.ApprovalThreshold == 0)
                ? Math.Min(role.UserCount, 8u) : Math.Min(role.UserCount, task.ApprovalThreshold);

            TaskId = task.Id;
            MultilingualName = task.MultilingualName;
            TaskType = task.TaskType;
            RoleId = task.RoleId;
            Contents = task.Contents;

            DueDate = task.DueDate;
            // OpenDate is still null here because the constructor never sets it, so a fixed due
            // date is computed from the creation date alone. Due dates that name a property stay
            // unset until ChangeStatus moves the task to Open.
            if (DueDate != null && DueDate.DueDatePropertyName == null)
            {
                // This is a fixed date that will NOT be updated when property values are received.
                ActualDueDate = DueDate.ActualDueDate(InstanceCreatedDate, OpenDate, null);
            }

            Actions = new ProcessTaskInstanceActions(task);
            // Only automated and timer tasks that have a role keep a request. For every other task
            // AutomatedTask stays null, and ConfigureAutomatedTask and AnonymizeTask check for
            // that.
            if ((TaskType == ProcessTaskType.AutomatedTask || TaskType == ProcessTaskType.TimerTask)
                && role != null)
            {
                AutomatedTask = task.AutomatedTask;
                // This must run after TaskId and AutomatedTask are set, because the token pass
                // reads TaskId and rewrites AutomatedTask in place.
                InitializeAutomatedTask(tenantId, customerSiteId, processInstance, role);
            }
        }

        /// <summary>
        /// The number of approvals needed to complete this task.
        /// </summary>
        [JsonProperty]
        public uint ApprovalThreshold { get; private set; } = 1;

        public bool AllowAutoApprove { get; set; } = false;

        /// <summary>
        /// The instance owning this task.
        /// </summary>
        [JsonProperty]
        public string InstanceId { get; private set; }

        /// <summary>
        /// The identifier for the task.
        /// </summary>
        [JsonProperty]
        public string TaskId { get; private set; }

        /// <summary>
        /// The display name of the process.
        /// The key of each item is a culture identifier (ex: "en-US") and the value is the localized string value.
        /// </summary>
        [JsonProperty]
        public TextTranslations MultilingualName { get; private set; }

        /// <summary>
        /// When was the instance opened?
        /// </summary>
        [JsonProperty]
        public DateTime InstanceCreatedDate { get; private set; }

        /// <summary>
        /// What kind of task is this?
        /// </summary>
        [JsonProperty]
        public ProcessTaskType TaskType { get; private set; }

        /// <summary>
        /// What role will perform work?
        /// </summary>
        [JsonProperty]
        public string RoleId { get; private set; }

        /// <summary>
        /// If the task is a ReviewTask the users who have been reviewed (approved) are recorded
        /// to facilitate tracking multi-person reviews.
        /// </summary>
        public List<PunchClockEntry> Approvals { get; set; }

        /// <summary>
        /// Task information that need to be displayed to the assignee.
        /// </summary>
        [JsonProperty]
        public ProcessTaskContent Contents { get; private set; }

        /// <summary>
        /// Dates due.
        /// </summary>
        [JsonProperty]
        public ProcessTaskDueDate DueDate { get; private set; }

        /// <summary>
        /// All the actions we can take.
        /// </summary>
        public ProcessTaskInstanceActions Actions { get; set; }

        /// <summary>
        /// Parameters for a scheduled job to be performed.
        /// </summary>
        public ScheduledRequest AutomatedTask { get; set; }
        public string AutomatedTaskId { get; set; }

        /// <summary>
        /// The current state of this task.
        /// Active refers to actionable task states...
        /// Open - work needs to be done
        /// OnHold - requested, but not started
        /// Rejected - responsible party has informed us they need work done.
        /// They have the assignment. Only they can complete it.
        /// Completed - They claim it's done. You can assert that it is if you wish.
        /// </summary>
        [JsonProperty]
        public ProcessTaskStatus Status { get; private set; }

        /// <summary>
        /// When did we change current status?
        /// </summary>
        [JsonProperty]
        public DateTime StatusDate { get; private set; }

        /// <summary>
        /// After a status change, this is the details.
        /// </summary>
        [JsonProperty]
        public List<TaskStatusHistory> StatusHistory { get; private set; }

        /// <summary>
        /// User who has been assigned the work.
        /// </summary>
        [JsonProperty]
        public UserBase Assignee { get; private set; }

        /// <summary>
        /// When did we assign the task?
        /// </summary>
        [JsonProperty]
        public DateTime? AssignedDate { get; private set; }

        public bool IsClosed
        {
            get
            {
                // Whether a status counts as closed is decided by TeamProcessUtils, so IsClosed
                // changes with every ChangeStatus.
                return TeamProcessUtils.IsStatusClosed(Status);
            }
        }

        /// <summary>
        /// When does this task become workable?
        /// </summary>
        [JsonProperty]
        public DateTime? OpenDate { get; private set; }

        /// <summary>
        /// When is this task overdue?
        /// </summary>
        [JsonProperty]
        public DateTime? ActualDueDate { get; private set; }

        /// <summary>
        /// Is this task overdue?
        /// </summary>
        public bool IsOverdue
        {
            get
            {
                if (!ActualDueDate.HasValue)
                {
                    return false;
                }
                // A closed task is compared with the date it closed, so its overdue flag is
                // frozen. An open task is compared with the current UTC time. Example: due at
                // 10:00 and closed at 9:30 stays not overdue forever; still open at 10:01 means
                // overdue.
                return ActualDueDate.Value < (IsClosed ? StatusDate : DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Can this task be assigned by someone to someone?
        /// </summary>
        [JsonProperty]
        public bool IsAssignable { get; private set; }

        /// <summary>
        /// Do a bunch of complicated business rules to determine if the user assigned to this task can do their assignment. 
        /// </summary>
        public bool CanBeWorkedByUser()
        {
            // The double negation reduces to TaskType being Start, Task or ReviewTask. Every other
            // type, such as automated, timer or End, returns false.
            return (!(TaskType != ProcessTaskType.Start &&
                    TaskType != ProcessTaskType.Task) ||
                    TaskType == ProcessTaskType.ReviewTask);
        }

        public bool AddApproval(IdName approver)
        {
            Validator.AssertNotNullAndValid("approver", approver);
            // A new list cannot hold a duplicate, so the duplicate check runs only when approvals
            // already exist.
            if (Approvals == null)
            {
                Approvals = new List<PunchClockEntry>();
            }
            else
            {
                // Approvers are matched by Id alone. A second approval from the same Id fails with
                // the conflict code before anything is added.
                Validator.AssertIsTrue(Approvals.FindIndex(a => a.Person.Id == approver.Id) < 0,
                    "approver", "has already reviewed this task", ApiException.CODE_CONFLICT);
            }

            Approvals.Add(new PunchClockEntry(approver));
            // Returns true once the count reaches the threshold. With a threshold of 3, the third
            // distinct approver gets true, and so would any later one, because the test is greater
            // than or equal.
            return Approvals.Count >= ApprovalThreshold;
        }

        public bool IsMultiApprovalTask()
        {
            // Only review tasks that need more than one approval count here; a review task with
            // threshold 1 does not.
            return TaskType == ProcessTaskType.ReviewTask && ApprovalThreshold > 1;
        }

        public void SetAssignee(UserBase assignee, bool resetAssignedDate = true)
        {
            Assignee = assignee;
            // With the reset, AssignedDate becomes now, or null when the assignee is cleared.
            // Without it, the previous date stays even if the assignee is replaced or removed.
            if (resetAssignedDate)
            {
                AssignedDate = null;
                if (assignee != null)
                {
                    AssignedDate = DateTime.UtcNow;
                }
            }
        }

        public void ChangeStatus(ProcessTaskStatus newStatus, string propStartUtc = null)
        {
            var now = DateTime.UtcNow;

            // A Start task may only be completed. Its OpenDate takes the StatusDate from before
            // this change, which is the instance creation date set in the constructor. Start and
            // End tasks write no status history.
            if (TaskType == ProcessTaskType.Start)
            {
                Validator.AssertIsTrue(ProcessTaskStatus.Completed == newStatus, "StartTask.Status",
                    TeamProcessUtils.TaskStatusLabel(newStatus) + " is not supported", ApiException.CODE_BAD_REQUEST);
                OpenDate = StatusDate;
            }
            else if (TaskType == ProcessTaskType.End)
            {
                Validator.AssertIsTrue(TeamProcessUtils.IsStatusClosed(newStatus), "EndTask.Status",
                    TeamProcessUtils.TaskStatusLabel(newStatus) + " is not supported", ApiException.CODE_BAD_REQUEST);
            }
            else
            {
                // The transition is checked against the current Status before anything is
                // recorded. The history entry then describes the status being left, spanning from
                // the old StatusDate to now. WasOverdue is read before Status changes, so it uses
                // the rule for the old status.
                TeamProcessUtils.AssertValidStatusChange(TaskType, TaskId, Status, newStatus);
                var doneSummary = new TaskStatusHistory()
                {
                    Assignee = Assignee,
                    EndDate = now,
                    DurationSecs = now.Subtract(StatusDate).TotalSeconds,
                    StartDate = StatusDate,
                    Status = Status,
                    WasOverdue = IsOverdue
                };
                // AssignmentSecs, the time from opening to assignment, is filled only when the
                // status being left counts as completed and both dates exist.
                if (OpenDate.HasValue && AssignedDate.HasValue && TeamProcessUtils.IsStatusCompleted(Status))
                {
                    doneSummary.AssignmentSecs = AssignedDate.GetValueOrDefault().Subtract(OpenDate.GetValueOrDefault()).TotalSeconds;
                }

                if (StatusHistory == null)
                {
                    StatusHistory = new List<TaskStatusHistory>();
                }
                StatusHistory.Add(doneSummary);
            }

            // Trigger for moving to Open      
            Status = newStatus;
            // Status and StatusDate are overwritten only after the history entry has used their
            // old values, so this order must be kept.
            StatusDate = now;
            if (newStatus == ProcessTaskStatus.Open)
            {
                // Each move to Open restarts the task: OpenDate becomes now.
                OpenDate = StatusDate;

                // Is this a situation where we need to find a date property value to set an actual date?
                if (DueDate != null)
                {
                    // When the task opens, the due date is recomputed from the new OpenDate and
                    // propStartUtc. This also replaces a fixed date set in the constructor.
                    ActualDueDate = DueDate.ActualDueDate(InstanceCreatedDate, OpenDate, propStartUtc);
                }

                // If anybody is assigned, start the clock on the assignment terms.
                if (Assignee != null)
                {
                    // A task that already has an assignee counts its assignment time from the
                    // moment it became workable, not from the earlier assignment.
                    AssignedDate = OpenDate;
                }
            }
        }

        /// <summary>
        /// Customize scheduled task wrapped http parameters for execution.  Caller should set
        /// followers to null unless Configuration.NotificationsOn = true.
        /// </summary>
        public ScheduledRequest ConfigureAutomatedTask(ISet<UserBase> followers, UserBase user)
        {
            if (AutomatedTask == null)
            {
                // Tasks without an automated request produce nothing to schedule.
                return null;
            }

            // The request runs at the due date when there is one, otherwise immediately.
            AutomatedTask.ScheduledDate = ActualDueDate ?? DateTime.UtcNow;

            // The null-conditional lets a task without Actions skip the property token pass.
            var dataPropsExist = !Validator.IsNullOrEmpty(Actions?.PropertyValues);
            var followersExist = !Validator.IsNullOrEmpty(followers);
            StringBuilder followerIdString = null;
            StringBuilder followerNameString = null;
            StringBuilder followerUpnString = null;
            String followerIds = "", followerNames = "", followerUpns = "";
            // Followers are joined with commas in the order the set is enumerated. Ids 1 and 2
            // give "1,2", and names and user principal names are joined the same way. Without
            // followers the three strings stay empty, so follower tokens are replaced with
            // nothing.
            if (followersExist)
            {
                foreach (var follower in followers)
                {
                    if (followerIdString == null)
                    {
                        followerIdString = new StringBuilder();
                        followerNameString = new StringBuilder();
                        followerUpnString = new StringBuilder();
                    }
                    else
                    {
                        followerIdString.Append(',');
                        followerNameString.Append(',');
                        followerUpnString.Append(',');
                    }
                    followerIdString.Append(follower.Id);
                    followerNameString.Append(follower.Name);
                    followerUpnString.Append(follower.UserPrincipalName);
                }
                followerIds = followerIdString.ToString();
                followerNames = followerNameString.ToString();
                followerUpns = followerUpnString.ToString();
            }
            // The tokens below are written into asr. The task's own AutomatedTask is still read as
            // the source on each call.
            var asr = new ScheduledRequest(AutomatedTask)
            {
                // May be null if this is called by an account without a login.
                SubmittedBy = user?.UserPrincipalName
            };
            // HTTP requests get tokens replaced in body, headers and URL. Method requests get them
            // replaced only in string constructor and method arguments.
            if (asr.IsHttpRequest)
            {
                if (!Validator.IsNullOrEmpty(asr.HttpRequest.Contents))
                {
                    if (dataPropsExist)
                    {
                        // Property tokens go first. Text that a property value brings in can still
                        // be changed by the follower and user pass that follows.
                        asr.HttpRequest.Contents = ReplaceTokens(asr.HttpRequest.Contents,
                            Actions.PropertyValues);
                    }

                    asr.HttpRequest.Contents = ReplaceTokens(asr.HttpRequest.Contents,
                        followerIds, followerNames, followerUpns, user);
                }

                if (!Validator.IsNullOrEmpty(asr.HttpRequest.Headers))
                {
                    // The keys are copied to an array first, so the loop can assign header values
                    // without enumerating the key collection it is changing.
                    string[] keys = new string[asr.HttpRequest.Headers.Keys.Count];
                    asr.HttpRequest.Headers.Keys.CopyTo(keys, 0);
                    foreach (var key in keys)
                    {
                        if (dataPropsExist)
                        {
                            asr.HttpRequest.Headers[key] = ReplaceTokens(asr.HttpRequest.Headers[key].ToString(),
                                Actions.PropertyValues);
                        }

                        asr.HttpRequest.Headers[key] = ReplaceTokens(asr.HttpRequest.Headers[key].ToString(),
                            followerIds, followerNames, followerUpns, user);
                    }
                }

                if (!Validator.IsNullOrEmpty(asr.HttpRequest.Url))
                {
                    if (dataPropsExist)
                    {
                        asr.HttpRequest.Url = ReplaceTokens(asr.HttpRequest.Url,
                            Actions.PropertyValues);
                    }

                    asr.HttpRequest.Url = ReplaceTokens(asr.HttpRequest.Url,
                        followerIds, followerNames, followerUpns, user);
                }
            }
            else
            {
                if (!Validator.IsNullOrEmpty(asr.MethodRequest.ConstructorParameterValues))
                {
                    for (var i = 0; i < asr.MethodRequest.ConstructorParameterValues.Length; ++i)
                    {
                        var pv = asr.MethodRequest.ConstructorParameterValues[i];
                        // Only string arguments can hold tokens. Null and non-string values keep
                        // their position and value.
                        if (pv != null && pv is String)
                        {
                            var s = (String)pv;
                            if (dataPropsExist)
                            {
                                s = ReplaceTokens(s, Actions.PropertyValues);
                            }

                            s = ReplaceTokens(s, followerIds, followerNames, followerUpns, user);
                            asr.MethodRequest.ConstructorParameterValues[i] = s;
                        }
                    }
                }

                if (!Validator.IsNullOrEmpty(asr.MethodRequest.MethodParameterValues))
                {
                    for (var i = 0; i < asr.MethodRequest.MethodParameterValues.Length; ++i)
                    {
                        var pv = asr.MethodRequest.MethodParameterValues[i];
                        if (pv != null && pv is String)
                        {
                            var s = (String)pv;

                            if (dataPropsExist)
                            {
                                s = ReplaceTokens(s, Actions.PropertyValues);
                            }

                            s = ReplaceTokens(s, followerIds, followerNames, followerUpns, user);
                            asr.MethodRequest.MethodParameterValues[i] = s;
                        }
                    }
                }
            }
            return asr;
        }

        /// <summary>
        /// Only for User Experience, we record the person involved with a task even if they get removed 
        /// from the system. We replace their info with one that is still valid and reports with "[REMOVED]".
        /// </summary>
        public void AnonymizeTask(string originalAssigneeId, UserBase anonymousUser)
        {
            // Tasks that do not have a user don't need this.
            if (AutomatedTask == null && !String.IsNullOrEmpty(originalAssigneeId))
            {
                // Automated tasks are skipped because their assignee is the role's external user,
                // not a person. Only the current assignee and history entries whose Id matches are
                // replaced.
                if (Assignee != null && Assignee.Id == originalAssigneeId)
                {
                    Assignee = anonymousUser;
                }
                if (StatusHistory != null)
                {
                    foreach (var sh in StatusHistory)
                    {
                        if (originalAssigneeId == sh.Assignee?.Id)
                        {
                            sh.Assignee = anonymousUser;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the external role user as assignee and makes sure the task wrapper exists. The
        /// wrapper's instance id is built from process id, instance id and TaskId. Then the stored
        /// request gets its instance and role tokens replaced once. Property, follower and
        /// current-user tokens are left for ConfigureAutomatedTask.
        /// </summary>
        private void InitializeAutomatedTask(string tenantId, string customerSiteId,
            ProcessInstance pi, ProcessRole role)
        {
            if (AutomatedTask == null || role == null)
            {
                return;
            }

            Assignee = role.AsExternalUser();

            if (AutomatedTask.ProcessTask == null)
            {
                AutomatedTask.ProcessTask = new ProcessTaskWrapperData();
            }
            AutomatedTask.ProcessTask.ProcessTaskInstanceId = ProcessTaskWrapperData
                .BuildProcessTaskInstanceId(pi.ProcessId, pi.Id, TaskId);

            if (AutomatedTask.UseProcessTaskWrapper)
            {
                // The authorization code is filled only when the request is sent through the task
                // wrapper.
                AutomatedTask.ProcessTask.AuthorizationCode = role.AuthorizedActor.Id;
            }

            if (AutomatedTask.IsHttpRequest)
            {
                // The same body, header, URL and argument traversal as in ConfigureAutomatedTask
                // runs here, but it writes into AutomatedTask itself rather than into a new
                // request.
                if (!Validator.IsNullOrEmpty(AutomatedTask.HttpRequest.Contents))
                {
                    AutomatedTask.HttpRequest.Contents = ReplaceTokens(AutomatedTask.HttpRequest.Contents,
                        tenantId, customerSiteId, pi, role);
                }

                if (!Validator.IsNullOrEmpty(AutomatedTask.HttpRequest.Headers))
                {
                    string[] keys = new string[AutomatedTask.HttpRequest.Headers.Keys.Count];
                    AutomatedTask.HttpRequest.Headers.Keys.CopyTo(keys, 0);
                    foreach (var key in keys)
                    {
                        AutomatedTask.HttpRequest.Headers[key] = ReplaceTokens(AutomatedTask.HttpRequest.Headers[key].ToString(),
                            tenantId, customerSiteId, pi, role);
                    }
                }

                if (!Validator.IsNullOrEmpty(AutomatedTask.HttpRequest.Url))
                {
                    AutomatedTask.HttpRequest.Url = ReplaceTokens(AutomatedTask.HttpRequest.Url, tenantId,
                        customerSiteId, pi, role);
                }
            }
            else
            {
                if (!Validator.IsNullOrEmpty(AutomatedTask.MethodRequest.ConstructorParameterValues))
                {
                    for (var i = 0; i < AutomatedTask.MethodRequest.ConstructorParameterValues.Length; ++i)
                    {
                        var pv = AutomatedTask.MethodRequest.ConstructorParameterValues[i];
                        // Non-string arguments pass through unchanged.
                        if (pv != null && pv is String)
                        {
                            var s = (String)pv;
                            AutomatedTask.MethodRequest.ConstructorParameterValues[i] = ReplaceTokens(s,
                                tenantId, customerSiteId, pi, role);
                        }
                    }
                }

                if (!Validator.IsNullOrEmpty(AutomatedTask.MethodRequest.MethodParameterValues))
                {
                    for (var i = 0; i < AutomatedTask.MethodRequest.MethodParameterValues.Length; ++i)
                    {
                        var pv = AutomatedTask.MethodRequest.MethodParameterValues[i];
                        if (pv != null && pv is String)
                        {
                            var s = (String)pv;
                            AutomatedTask.MethodRequest.MethodParameterValues[i] = ReplaceTokens(s,
                                tenantId, customerSiteId, pi, role);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty text is returned as is. Otherwise role.AuthorizedActor and pi.CreatedBy
        /// are read, so both must be set. Example: "{{Instance.Id}}/{{Task.Id}}" with instance "i1"
        /// and task "t2" becomes "i1/t2". Unknown tokens stay in the text.
        /// </summary>
        private String ReplaceTokens(String value, String tenantId, String customerSiteId, ProcessInstance pi, ProcessRole role)
        {
            if ((Validator.IsNullOrEmpty(value)))
            {
                return value;
            }

            return value
                .Replace("{{AppMgr.Url}}", AppSettings.AppManagerCentralUrl)
                .Replace("{{Task.Authorization}}", role.AuthorizedActor.Id)
                .Replace("{{Instance.CreatedBy.Id}}", pi.CreatedBy.Id)
                .Replace("{{Instance.CreatedBy.Name}}", pi.CreatedBy.Name)
                .Replace("{{Instance.CreatedBy.UserPrincipalName}}", pi.CreatedBy.UserPrincipalName)
                .Replace("{{Instance.CurrentSiteIdWebId}}", pi.CurrentSiteIdWebId)
                .Replace("{{Instance.CustomerSiteId}}", customerSiteId)
                .Replace("{{Instance.Id}}", pi.Id)
                .Replace("{{Instance.ProcessId}}", pi.ProcessId)
                .Replace("{{Instance.TenantId}}", tenantId)
                .Replace("{{Task.Id}}", TaskId);
        }

        /// <summary>
        /// Each property fills "{{Property.&lt;name&gt;}}" with its value. Example: property Amount
        /// with value 50 turns "total={{Property.Amount}}" into "total=50". When two entries share
        /// a name, the first one wins, because its replacement leaves no token for the second. With
        /// no properties the text comes back unchanged.
        /// </summary>
        private string ReplaceTokens(string value, List<ProcessTaskInstanceProperty> propertyValues)
        {
            if (Validator.IsNullOrEmpty(propertyValues))
            {
                return value;
            }

            var s = string.Copy(value);
            foreach (var pv in propertyValues)
            {
                s = s.Replace("{{Property." + pv.PropertyName + "}}", pv.Value);
            }

            return s;
        }

        /// <summary>
        /// Follower tokens take the comma-joined strings built in ConfigureAutomatedTask. A null
        /// user fills every current-user token with an empty string, so no current-user token
        /// survives this pass.
        /// </summary>
        private String ReplaceTokens(String value, String followerIds, String followerNames, String followerUpns, UserBase user)
        {
            if (Validator.IsNullOrEmpty(value))
            {
                return value;
            }

            return value
                .Replace("{{Instance.Followers.Ids}}", followerIds)
                .Replace("{{Instance.Followers.Names}}", followerNames)
                .Replace("{{Instance.Followers.UserPrincipalNames}}", followerUpns)
                .Replace("{{CurrentUser.Id}}", user?.Id??"")
                .Replace("{{CurrentUser.Name}}", user?.Name??"")
                .Replace("{{CurrentUser.UserPrincipalName}}", user?.UserPrincipalName??"");
        }
    }
}
