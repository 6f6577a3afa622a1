/*
 * Records reporting metrics for the tasks of a process instance: status, assignee, and how long
 * each task waited for assignment and stayed open. AddTaskMetrics walks an instance's task list,
 * skipping the first and last entries. It emits a record for each finished current task and one
 * per completed status-history entry. It also reports whether anything was overdue.
 */
using Zenlatro.Common.Enums.TeamProcess;
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessTaskInstanceMetrics
    {
        public ProcessTaskInstanceMetrics() { }

        /// <summary>
        /// AssignmentDurationSecs is assigned minus opened, and OpenDurationSecs is status date
        /// minus opened. For example, opened 10:00, assigned 10:05 and finished 11:00 give 300,
        /// 3600 and a work time of 3300. Without an AssignedDate both stay 0. A missing OpenDate
        /// becomes DateTime.MinValue.
        /// </summary>
        private ProcessTaskInstanceMetrics(ProcessTaskInstance task)
        {
            TaskId = task.TaskId;
            Status = task.Status;
            TaskType = task.TaskType;
            RoleId = task.RoleId;
            AssigneeId = task.Assignee.Id;
            AssigneeName = task.Assignee.Name;
            if (task.AssignedDate != null)
            {
                DateTime start = task.AssignedDate.Value;
                DateTime open = task.OpenDate.GetValueOrDefault();
                DateTime end = task.StatusDate;
                AssignmentDurationSecs = start.Subtract(open).TotalSeconds;
                OpenDurationSecs = end.Subtract(open).TotalSeconds;
            }
        }

        /// <summary>
        /// Builds a record from one history entry, using that entry's status, assignee and stored
        /// durations instead of the task's current values.
        /// </summary>
        private ProcessTaskInstanceMetrics(ProcessTaskInstance task, TaskStatusHistory tsh)
        {
            TaskId = task.TaskId;
            Status = tsh.Status;
            TaskType = task.TaskType;
            RoleId = task.RoleId;
            AssigneeId = tsh.Assignee.Id;
            AssigneeName = tsh.Assignee.Name;
            AssignmentDurationSecs = tsh.AssignmentSecs;
            OpenDurationSecs = tsh.DurationSecs;
        }

        public string TaskId { get; set; }
        public ProcessTaskType TaskType { get; set; }
        public string RoleId { get; set; }
        public ProcessTaskStatus Status { get; set; }
        public string AssigneeId { get; set; }
        public string AssigneeName { get; set; }
        public double AssignmentDurationSecs { get; set; }
        public double OpenDurationSecs { get; set; }

        /// <summary>
        /// Duration - Assignment Duration
        /// </summary>
        public double WorkDurationSecs { get => OpenDurationSecs - AssignmentDurationSecs; }

        public byte WasOverdue { get; set; }

        /// <summary>
        /// Appends to the caller's list and returns true if any considered task or history entry
        /// was overdue. Needs at least three tasks: index 0 and the last index are always skipped.
        /// A task's current IsOverdue counts only when it is Completed or Rejected. History entries
        /// count whatever their status. One task can add one current record plus several history
        /// records.
        /// </summary>
        public static bool AddTaskMetrics(List<ProcessTaskInstance> tasks, List<ProcessTaskInstanceMetrics> taskMetrics)
        {
            bool wasOverdue = false;
            if (tasks != null && tasks.Count > 2)
            {
                for (int i = 1; i < tasks.Count - 1; i++)
                {
                    ProcessTaskInstance task = tasks[i];
                    if (task.Status == ProcessTaskStatus.Completed || task.Status == ProcessTaskStatus.Rejected)
                    {
                        if (task.IsOverdue)
                        {
                            wasOverdue = true;
                        }
                        taskMetrics.Add(new ProcessTaskInstanceMetrics(task));
                    }
                    if (!Validator.IsNullOrEmpty(task.StatusHistory))
                    {
                        task.StatusHistory.ForEach(sh =>
                        {
                            if (sh.WasOverdue)
                            {
                                wasOverdue = true;
                            }
                            if (TeamProcessUtils.IsStatusCompleted(sh.Status))
                            {
                                taskMetrics.Add(new ProcessTaskInstanceMetrics(task, sh));
                            }
                        });
                    }
                }
            }
            return wasOverdue;
        }
    }
}
