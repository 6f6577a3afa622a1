using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// Workflow process instance with support for serialization/deserialization to/from JSON.
    /// </summary>
    /// <remarks>This class should have minimal dependency on other classes. Most of 
    /// its properties are really just setters and getters</remarks>
    public class ProcessInstanceExtra : IValidatable
    {
        
        #region Constructor

        public ProcessInstanceExtra()
        {
            // Collections start empty so callers can add history, dependencies and property values
            // without a null check. Tasks is already initialized by its property initializer.
            StatusHistory = new List<InstanceStatusHistory>();
            TaskDependencies = new Dictionary<string, List<ProcessTaskInstanceDependency>>();
            PropertyValues = new Dictionary<string, MultilingualCustomPropertyValue>();
        }

        // Copy constructor
        public ProcessInstanceExtra(ProcessInstanceExtra src)
        {
            ClosedNotification = src.ClosedNotification;
            // Reference copy: the new instance shares the same lists, sets and dictionaries as
            // src, so a change made through either object shows in both.
            Followers = src.Followers;
            MaxScore = src.MaxScore;
            PropertyValues = src.PropertyValues;
            Score = src.Score;
            ScoreRanges = src.ScoreRanges;
            StatusHistory = src.StatusHistory;
            Tasks = src.Tasks;
            TaskDependencies = src.TaskDependencies;
            TaskOpenNotification = src.TaskOpenNotification;
            TaskAssignedNotification = src.TaskAssignedNotification;
            TaskDueNotification = src.TaskDueNotification;
            TaskCompletedNotification = src.TaskCompletedNotification;
            UseAnonymousSubmission = src.UseAnonymousSubmission;
        }

        /// <summary>
        /// Builds an instance from workflow metadata. Tasks stays an empty list and Followers stays
        /// null; only notification, scoring and submission settings come from pm.
        /// </summary>
        public ProcessInstanceExtra(ProcessMetadata pm)
        {
            UseAnonymousSubmission = pm.UseAnonymousSubmission;
            ClosedNotification = pm.ClosedNotification;
            MaxScore = pm.MaxScore;
            TaskOpenNotification = pm.TaskOpenNotification;
            TaskAssignedNotification = pm.TaskAssignedNotification;
            TaskDueNotification = pm.TaskDueNotification;
            TaskCompletedNotification = pm.TaskCompletedNotification;

            StatusHistory = new List<InstanceStatusHistory>();
            TaskDependencies = new Dictionary<string, List<ProcessTaskInstanceDependency>>();
            PropertyValues = new Dictionary<string, MultilingualCustomPropertyValue>();
            // The ScoreRanges list is shared with pm, not copied.
            ScoreRanges = pm.ScoreRanges;
        }

        #endregion Constructor

        #region JSON-serialization properties

        /// <summary>
        /// Workflow tasks correspond to (or were copied from) tasks in the corresponding <c>ProcessMetadata</c> object.
        /// </summary>
        [JsonProperty]
        public List<ProcessTaskInstance> Tasks { get; protected set; } = new List<ProcessTaskInstance>();

        /// <summary>
        /// Setting indicating whether or not the process processor should attempt to determine 
        /// the submitter (from web session information).
        /// </summary>
        [JsonProperty]
        public bool UseAnonymousSubmission { get; protected set; }

        /// <summary>
        /// Task notification to send if recipient is assigned a task in the workflow.
        /// </summary>
        [JsonProperty]
        public ProcessTaskNotification TaskOpenNotification { get; protected set; }

        /// <summary>
        /// Task notification to send if recipient is assigned a task in the workflow.
        /// </summary>
        [JsonProperty]
        public ProcessTaskNotification TaskAssignedNotification { get; protected set; }

        /// <summary>
        /// Task notification to send if a task is found to be due.
        /// </summary>
        [JsonProperty]
        public ProcessTaskNotification TaskDueNotification { get; protected set; }

        /// <summary>
        /// Task notification to send if a task is completed.
        /// </summary>
        [JsonProperty]
        public ProcessTaskNotification TaskCompletedNotification { get; protected set; }

        /// <summary>
        /// Template notification to send if a workflow is cancelled or its last task is checked in.
        /// </summary>
        [JsonProperty]
        public ProcessInstanceNotification ClosedNotification { get; protected set; }

        #endregion JSON-serialization properties

        #region Other virtual properties

        /// <summary>
        /// For auditing purposes (and email notifications), one needs to keep track of workflow status changes.
        /// </summary>
        [JsonProperty]
        public List<InstanceStatusHistory> StatusHistory { get; protected set; }

        /// <summary>
        /// This property is meant to be updated as task-related property values are updated.
        /// </summary>
        public ISet<UserBase> Followers { set; get; }

        /// <summary>
        /// Not marked [JsonProperty], unlike its neighbours; Followers, Score and ScoreRanges are
        /// the same.
        /// </summary>
        public Dictionary<string, MultilingualCustomPropertyValue> PropertyValues { get; set; }

        /// <summary>
        /// Meant to be a dictionary indexed by task ProcessTask.Id where the corresponding value
        /// is a list of another task id whose status must be equal to the specified value manifesting
        /// a dependency scenario during execution of an instance of the workflow.
        /// </summary>
        [JsonProperty]
        public Dictionary<string, List<ProcessTaskInstanceDependency>> TaskDependencies { get; internal set; }

        private int _maxScore;   // The maximum score possible for the workflow

        [JsonProperty]
        public int MaxScore
        {
            get => _maxScore;
            protected set => _maxScore = value;
        }

        private int _score;
        public int Score
        {
            get => _score;
            set => _score = value;
        }

        public List<ScoreRange> ScoreRanges { get; protected set; }

        /// <summary>
        /// Search <c>ScoreRanges</c> for one whose numerical scope covers the specifed score.
        /// </summary>
        /// <param name="score">Score to search for</param>
        /// <returns></returns>
        public ScoreRange GetRangeForScore(int score)
        {
            // With no ranges, the shared DefaultScoreRange (0 to 100) is returned, whatever the
            // score.
            if (ScoreRanges.IsNullOrEmpty())
                return ScoreRange.DefaultScoreRange;
            // Assumes ScoreRanges is sorted by FromScore ascending. A score in a gap goes to the
            // range below it; a score below every range goes to the first; a score above every
            // range goes to the last. Example: ranges 0-49 and 60-100 give 0-49 for 55, and 60-100
            // for 150.
            ScoreRange rangeLast = null;
            foreach (ScoreRange range in ScoreRanges)
            {
                if (range.FromScore <= score && score <= range.ToScore)
                    return range;

                // The first range already starts above the score, so rangeLast is still null and
                // that first range is returned.
                if (range.FromScore > score)
                    return rangeLast ?? range;

                rangeLast = range;
            }
            return rangeLast;
        }

        #endregion Other virtual properties

        #region Validation methods

        /// <summary>
        /// Validate the properties of a <c>ProcessInstanceExtra</c> object
        /// </summary>
        /// <param name="prefix">optional prefix to apply to property names</param>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse ret = new ValidationResponse();
            // Only Tasks is checked, and prefix is not applied to the property name here.
            ret.CheckRequired(nameof(Tasks), Tasks);
            return ret;
        }

        #endregion Validation methods

        public ProcessTaskInstance GetTask(string taskId)
        {
            // The lookup ignores case, so "task1" finds "TASK1". A missing task fails with status
            // 404 instead of returning null.
            Validator.AssertNotEmpty(nameof(taskId), taskId);
            ProcessTaskInstance task = Tasks.Find(
                t => t.TaskId.Equals(taskId, StringComparison.OrdinalIgnoreCase));

            Validator.AssertNotNull($"Task {taskId}", task, 404);
            return task;
        }

        /// <summary>
        /// Return "first" open task, effectively the task whose task order is the lowest.
        /// 
        /// Assumes that instance may have multiple tasks open at the same time.
        /// </summary>
        /// <returns>Lowest order active task for instance</returns>
        public ProcessTaskInstance FindFirstOpenTask()
        {
            // Returns the first Open task in list order. That is the lowest-order task only while
            // Tasks is kept sorted by order.
            if (Tasks.IsNullOrEmpty())
                return null;

            return Tasks.Find(t => t.Status == ProcessTaskStatus.Open);
        }

        /// <summary>
        /// Returns true if specified user is the assignee of any task in the instance
        /// (only open tasks when <paramref name="ofOpenTask"/> is true).
        /// </summary>
        /// <param name="userId">User to check for</param>
        /// <returns></returns>
        public bool IsAssignee(string userId, bool ofOpenTask = false)
        {
            if (string.IsNullOrEmpty(userId) || Tasks.IsNullOrEmpty())
                return false;

            // A task without an assignee is compared as "1", so a userId of "1" matches every
            // unassigned task.
            return Tasks.FindIndex(t => userId == Validator.Nvl(t.Assignee?.Id, "1")
                && (! ofOpenTask || t.Status == ProcessTaskStatus.Open)) >= 0;
        }

        /// <summary>
        /// True if caller is following this instance.
        /// </summary>
        /// <param name="userId">User to check for</param>
        /// <returns></returns>
        public bool IsFollower(string userId)
        {
            // Null or empty Followers, or an empty userId, gives false rather than an exception.
            if (string.IsNullOrEmpty(userId) || Followers.IsNullOrEmpty())
                return false;

            return Followers.Any(f => userId == f.Id);
        }

        /// <summary>
        /// Returns the role id of the lowest ordered task(first task) of the current process instance.
        /// </summary>
        /// <returns></returns>
        public string GetStartingRoleId()
        {
            // Returns "" when Tasks is null or empty. It relies on Tasks[0] being the
            // lowest-ordered task.
            return Tasks?.Count > 0 ? Tasks[0].RoleId : "";
        }

        /// <summary>
        /// Returns set of role ids of all tasks in the current process instance.
        /// </summary>
        /// <param name="includeStartingRole">
        /// A value indicating whether role id of the first task should be included in the set or not.
        /// If true, it will include role id of first task.
        /// </param>
        /// <param name="isOpenTask">
        /// if true, then only include those tasks whose status is open.
        /// </param>
        /// <returns> Set of roleIds </returns>
        public ISet<string> GetRoleIds(bool includeStartingRole = false, bool isOpenTask = false)
        {
            // The first task is always handled apart from the others: its role is added only when
            // includeStartingRole is true, and isOpenTask never filters it out. Later tasks whose
            // role equals the starting role are skipped unless includeStartingRole is true.
            // Example: roles A, B, A with includeStartingRole false gives {B}.
            ISet<string> roleIds = new HashSet<string>();
            string startingRoleId = "";
            if (!Tasks.IsNullOrEmpty())
            {
                for (int i = 0; i < Tasks.Count; i++)
                {
                    if (i == 0)
                    {
                        startingRoleId = Tasks[i].RoleId;
                        if (includeStartingRole)
                        {
                            roleIds.Add(startingRoleId);
                        }
                    }
                    else
                    {
                        if (isOpenTask && Tasks[i].Status != ProcessTaskStatus.Open)
                        {
                            continue;
                        }
                        var roleId = Tasks[i].RoleId;
                        if (includeStartingRole || startingRoleId != roleId)
                        {
                            roleIds.Add(roleId);
                        }
                    }
                }
            }
            return roleIds;
        }
    }
}
