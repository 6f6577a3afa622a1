using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// A process definition made of metadata and an ordered task list, where the first task must be
    /// the start task and the last the end task.
    /// </summary>
    public class Process : IValidatable
    {
        public Process() { }

        /// <summary>
        /// Creates a copy of a ProcessBlueprint
        /// </summary>
        public Process(Process pb)
        {
            // Shares the same metadata object and task list with the source rather than copying
            // them, so changes through either are seen by both.
            Metadata = pb.Metadata;
            Tasks = pb.Tasks;
        }

        /// <summary>
        /// General properties to describe a process blueprint
        /// </summary>
        public ProcessMetadata Metadata { get; set; }

        /// <summary>
        /// The tasks comprising a process blueprint
        /// </summary>
        public List<ProcessTask> Tasks { get; set; }

        /// <summary>
        /// Besides checking, Validate rebuilds Metadata.RoleIds and Metadata.StartRoleId from the
        /// tasks, clears the role, properties and assign roles of end tasks, and adds default start
        /// and end tasks when there are none.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var result = new ValidationResponse();
            if (!result.CheckRequiredAndValid("Metadata", Metadata))
            {
                // Later steps write into Metadata, so validation stops when it is missing or
                // invalid.
                return result;
            }

            //initialize Metadata roleIds to an empty hashset
            Metadata.RoleIds = new HashSet<string>();
            //null out startRole, it is set from the start task below
            Metadata.StartRoleId = null;

            // An empty task list is not an error: it gets the default start and end tasks and
            // skips the task checks.
            if (Validator.IsNullOrEmpty(Tasks))
            {
                //build default start and end tasks
                Tasks = new(2);
                var startTask = ProcessTask.BuildStartTask();
                Tasks.Add(startTask);
                var endTask = ProcessTask.BuildEndTask();
                Tasks.Add(endTask);
            }
            //validate
            else if (result.CheckRequired("Tasks", Tasks))
            {
                result.CheckIsTrue(Tasks[0].TaskType == ProcessTaskType.Start, "First Task", "must be the start task");
                // Count > 1 is required because a single task cannot be both start and end.
                result.CheckIsTrue(Tasks.Count > 1 && Tasks[Tasks.Count - 1].TaskType == ProcessTaskType.End, "Last Task", "must be the end task");
                int startTaskCounter = 0;
                int endTaskCounter = 0;
                int reviewTaskCounter = 0;
                HashSet<string> taskIds = new (Tasks.Count);
                HashSet<string> dependencyIds = new(Tasks.Count);
                HashSet<string> taskRoleIds = new();
                foreach (var task in Tasks)
                {
                    string idPrefix = "Task " + task?.Id;
                    // This runs before the task is validated, so the end task fields are cleared
                    // before its own checks see them.
                    if (task.TaskType == ProcessTaskType.Start)
                    {
                        startTaskCounter++;
                        // With several start tasks the last one wins, but the count check below
                        // then reports an error.
                        Metadata.StartRoleId = task.RoleId;
                    }
                    else if (task.TaskType == ProcessTaskType.End)
                    {
                        endTaskCounter++;
                        task.RoleId = null;
                        task.Properties = null;
                        task.AssignRoleIds = null;
                    }
                    else if (task.TaskType == ProcessTaskType.Task)
                    {
                        reviewTaskCounter++;
                    }
                    if (result.CheckRequiredAndValid("", task))
                    {
                        // A duplicate ID is reported once per repeat and not added again, so the
                        // set holds each ID once.
                        if (result.CheckIsFalse(taskIds.Contains(task.Id), idPrefix, "ID must be unique within the process; " + task.Id + " has already been used"))
                        {
                            taskIds.Add(task.Id);
                        }
                        if (task.RoleId != null)
                        {
                            Metadata.RoleIds.Add(task.RoleId);
                        }

                        //The set of all roles that can be assigned to tasks(including start task), is the union of all
                        //roles(start, end and task) and the set of roles that can be assigned to tasks by assignee strategy

                        if (!Validator.IsNullOrEmpty(task.Properties))
                        {
                            foreach (ProcessTaskProperty prop in task.Properties)
                            {
                                // Property names must exist in Metadata.Properties; propDef stays
                                // null when they are not, and the check below reports it.
                                Metadata.Properties.TryGetValue(prop.PropertyName, out MultilingualCustomProperty propDef);
                                if (result.CheckIsTrue(propDef != null, idPrefix + ".Properties", "missing definition for " + prop.PropertyName))
                                {
                                    result.CheckIsFalse(propDef.PropertyType == CustomPropertyType.File && task.TaskType == ProcessTaskType.Start, "Start Task", "cannot use File type properties");
                                } 
                            }
                        }
                        if (task.DueDate != null && task.DueDate.DueDatePropertyName != null)
                        {
                            Metadata.Properties.TryGetValue(task.DueDate.DueDatePropertyName, out MultilingualCustomProperty propDef);
                            if (result.CheckIsTrue(propDef != null, idPrefix + ".DueDatePropertyName", "missing definition for " + task.DueDate.DueDatePropertyName))
                            {
                                result.CheckIsTrue(propDef.PropertyType == CustomPropertyType.Date || propDef.PropertyType == CustomPropertyType.DateTime,
                                    idPrefix + ".DueDatePropertyName", "must reference a Date or DateTime property");
                            } 

                        }
                        if (!Validator.IsNullOrEmpty(task.Dependencies))
                        {
                            foreach (ProcessTaskDependency dependency in task.Dependencies)
                            {
                                foreach (ProcessTaskDependencyCondition condition in dependency.Conditions)
                                {
                                    // Dependent task IDs are collected here and checked against
                                    // all task IDs only after the loop, so a task may depend on a
                                    // task listed later.
                                    dependencyIds.Add(condition.DependentTaskId);
                                    if (!Validator.IsNullOrEmpty(condition.DependentPropertyValues))
                                    {
                                        foreach (var propNameValues in condition.DependentPropertyValues)
                                        {
                                            result.CheckIsTrue(Metadata.Properties.ContainsKey(propNameValues.Key), idPrefix + ".Dependencies.Property", "missing property definition for " + propNameValues.Key);
                                        }
                                    }
                                }
                            }
                        }

                        if (!Validator.IsNullOrEmpty(task.AssignRoleIds))
                        {
                            taskRoleIds.UnionWith(task.AssignRoleIds);
                        }
                    }
                }
                // Cross-task checks run only when each task passed on its own, so they work on
                // complete sets.
                if (!result.IsError())
                {
                    //run dependents checks
                    result.CheckIsTrue(startTaskCounter == 1, "Start Task", "there can only be one start task");
                    result.CheckIsTrue(endTaskCounter == 1, "End Task", "there can only be one end task");
                    // Roles that tasks may assign must be among the roles set on the tasks
                    // themselves.
                    result.CheckIsTrue(Metadata.RoleIds.IsSupersetOf(taskRoleIds), prefix + "Task.AssignRoleId", "references a Role that is not configured in this process");
                    result.CheckIsTrue(taskIds.IsSupersetOf(dependencyIds), prefix + "Task.Dependencies.TaskId", "references a Task.Id that is not configured in this process");
                    //additions to allow different types of Processes --> Content approval allowed only Review Tasks
                    result.CheckIsTrue(reviewTaskCounter == 0 || ProcessType.ContentApproval != Metadata.ProcessType, "User Task", "only review, timer and automated tasks are supported in Content Approval processes");
                }
            }
            return result;
        }

        /// <summary>
        /// Return the first task in this list of tasks, should be the start task
        /// </summary>
        public ProcessTask GetStartTask()
        {
            // Assumes the list is ordered as Validate requires; no search for the start type is
            // made.
            if (Validator.IsNullOrEmpty(Tasks))
            {
                return null;
            }
            return Tasks[0];
        }

        /// <summary>
        /// Find and return the owning ProcessTask entry or null if not in list
        /// </summary>
        public ProcessTask GetTask(string taskId)
        {
            if (Validator.IsNullOrEmpty(Tasks))
            {
                return null;
            }
            return Tasks.Find((t) => t.Id == taskId);
        }

        /// <summary>
        /// set of all tasks of specified type
        /// </summary>
        public ISet<ProcessTask> GetTasksByType(ProcessTaskType taskType)
        {
            if (Validator.IsNullOrEmpty(Tasks))
            {
                return new HashSet<ProcessTask>();
            }
            return Tasks.Where(t => t.TaskType == taskType).ToHashSet();
        }

        /// <summary>
        /// set of tasks where more than one approver for the review is required, tasks where approval threshold > 1
        /// </summary>
        public ISet<ProcessTask> GetMultiApproverTasks()
        {
            if (Validator.IsNullOrEmpty(Tasks))
            {
                return new HashSet<ProcessTask>();
            }
            // Any threshold other than 1 counts, including 0.
            return Tasks.Where(t => t.TaskType == ProcessTaskType.ReviewTask && t.ApprovalThreshold != 1).ToHashSet();
        }

        /// <summary>
        /// set of approval tasks that reviewer can be auto-approved on the principal of already being voted for, approval threshold could be zero
        /// </summary>
        public ISet<ProcessTask> GetAutoApproveReviewerTasks()
        {
            if (Validator.IsNullOrEmpty(Tasks))
            {
                return new HashSet<ProcessTask>();
            }
            return Tasks.Where(t => t.AllowAutoApproval()).ToHashSet();
        }
    }
}
