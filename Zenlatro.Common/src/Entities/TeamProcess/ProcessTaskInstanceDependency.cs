/*
 * Turns a task's incoming dependency into one or more keyed entries that a process instance can
 * look up. It also tests whether a dependency's conditions are satisfied by the instance's task
 * statuses and property selections. BuildDependencies expands a negated status condition into one
 * entry per other status, so each entry's Key, built by BuildKey, names a single dependent task
 * and one concrete status. MatchesConditions then requires every condition to hold against the
 * current tasks and properties.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessTaskInstanceDependency
    {
        /// <summary>
        /// Maps each of the five task statuses to the other four and is used to expand a not-equal
        /// condition. A precondition is that the condition's status is one of these keys; any other
        /// status makes the lookup in BuildDependencies throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<ProcessTaskStatus, List<ProcessTaskStatus>> NotStatuses = new Dictionary<ProcessTaskStatus, List<ProcessTaskStatus>>()
        {
            { ProcessTaskStatus.Waiting, new List<ProcessTaskStatus>(){ ProcessTaskStatus.Open, ProcessTaskStatus.Skipped, ProcessTaskStatus.Rejected, ProcessTaskStatus.Completed } },
            { ProcessTaskStatus.Skipped, new List<ProcessTaskStatus>(){ ProcessTaskStatus.Waiting, ProcessTaskStatus.Open, ProcessTaskStatus.Rejected, ProcessTaskStatus.Completed } },
            { ProcessTaskStatus.Open, new List<ProcessTaskStatus>(){ ProcessTaskStatus.Waiting, ProcessTaskStatus.Skipped, ProcessTaskStatus.Rejected, ProcessTaskStatus.Completed } },
            { ProcessTaskStatus.Rejected, new List<ProcessTaskStatus>(){ ProcessTaskStatus.Waiting, ProcessTaskStatus.Open, ProcessTaskStatus.Skipped, ProcessTaskStatus.Completed } },
            { ProcessTaskStatus.Completed, new List<ProcessTaskStatus>(){ ProcessTaskStatus.Waiting, ProcessTaskStatus.Open, ProcessTaskStatus.Skipped, ProcessTaskStatus.Rejected } },
        };

        public ProcessTaskInstanceDependency()
        {
        }

        /// <summary>
        /// Used for an equality condition. The key takes the condition's own dependent task and
        /// status, while the target status, conditions and auto-approve flag come from the
        /// dependency.
        /// </summary>
        private ProcessTaskInstanceDependency(string taskId, ProcessTaskDependencyCondition incomingCondition, ProcessTaskDependency incomingDependency)
        {
            TaskId = taskId;
            TaskStatus = incomingDependency.TaskStatus;
            Conditions = incomingDependency.Conditions;
            AllowAutoApprove = incomingDependency.AllowAutoApprove;
            Key = BuildKey(incomingCondition.DependentTaskId, incomingCondition.DependentTaskStatus);
        }

        /// <summary>
        /// Lets Newtonsoft.Json set the get-only TaskId, TaskStatus and Key when deserializing.
        /// </summary>
        [JsonConstructor]
        public ProcessTaskInstanceDependency(string taskId, ProcessTaskStatus taskStatus, ISet<ProcessTaskDependencyCondition> conditions, string key, bool allowAutoApprove = false)
        {
            TaskId = taskId;
            TaskStatus = taskStatus;
            Conditions = conditions;
            Key = key;
            AllowAutoApprove = allowAutoApprove;
        }

        public static List<ProcessTaskInstanceDependency> BuildDependencies(string taskId, ProcessTaskDependencyCondition incomingCondition, ProcessTaskDependency incomingDependency)
        {
            List<ProcessTaskInstanceDependency> deps = new List<ProcessTaskInstanceDependency>();
            // Example: "Task1 not Waiting" yields four entries keyed Task1|Open, Task1|Skipped,
            // Task1|Rejected and Task1|Completed, all sharing the dependency's target status and
            // conditions. "Task1 equal to Open" yields only Task1|Open.
            if (incomingCondition.IsEqualToDependentTaskStatus)
            {
                //  Task1?StatusCond=Open
                deps.Add(new ProcessTaskInstanceDependency(taskId, incomingCondition, incomingDependency));
            }
            else
            {
                // Task1?StatusCond=Not-Waiting
                //  Task1?StatusCond=Skipped
                //  Task1?StatusCond=Open
                //  Task1?StatusCond=Rejected
                //  Task1?StatusCond=Completed
                foreach (ProcessTaskStatus status in NotStatuses[incomingCondition.DependentTaskStatus])
                {
                    deps.Add(new ProcessTaskInstanceDependency(taskId, incomingDependency.TaskStatus, incomingDependency.Conditions, BuildKey(incomingCondition.DependentTaskId, status), incomingDependency.AllowAutoApprove));
                }
            }

            return deps;
        }

        public string TaskId { get; }
        public ProcessTaskStatus TaskStatus { get; }
        public ISet<ProcessTaskDependencyCondition> Conditions { get; set; }
        public bool AllowAutoApprove { get; set; }
        public string Key { get; }

        public bool MatchesConditions(List<ProcessTaskInstance> tasks, Dictionary<string, MultilingualCustomPropertyValue> instanceProperties)
        {
            // A dependency with no conditions never matches, and neither does an instance with no
            // tasks.
            if (Validator.IsNullOrEmpty(Conditions) || Validator.IsNullOrEmpty(tasks))
                return false;

            foreach (ProcessTaskDependencyCondition condition in Conditions)
            {
                // Conditions are combined with AND, and a missing dependent task fails the match.
                // The status test compares equality against the wanted sense, so a not-Open
                // condition passes for a Waiting task and fails for an Open one.
                ProcessTaskInstance task = tasks.Find(t => t.TaskId.Equals(condition.DependentTaskId));
                if (task == null || (task.Status == condition.DependentTaskStatus) != condition.IsEqualToDependentTaskStatus)
                    return false;

                // Each listed property must exist on the instance and use valid values, and the
                // condition's value must be non-empty and among the property's selected valid
                // value keys; any miss fails the whole match.
                if (!Validator.IsNullOrEmpty(condition.DependentPropertyValues))
                {
                    if (Validator.IsNullOrEmpty(instanceProperties))
                        return false;

                    foreach (var kvp in condition.DependentPropertyValues)
                    {
                        if (!instanceProperties.TryGetValue(kvp.Key, out MultilingualCustomPropertyValue value))
                            return false;
                        if (!value.UsesValidValues || Validator.IsNullOrEmpty(kvp.Value))
                            return false;
                        if (value.SelectedValidValueKeys == null || !value.SelectedValidValueKeys.Contains(kvp.Value))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a unique key to represent this dependency
        /// </summary>
        public static string BuildKey(string dependentTaskId, ProcessTaskStatus dependentTaskStatus)
        {
            // Example: dependent task T2 with status Completed gives T2|Completed.
            return $"{dependentTaskId}|{dependentTaskStatus}";
        }
    }
}
