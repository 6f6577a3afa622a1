/*
 * Flattens one task of a process instance into a view for display. The constructor takes the IDs
 * from the instance and the task, translates the task name and status label into langId, falling
 * back to fallbackLangId, and works out IsOpen from both statuses; the other values are copied as
 * they are. The parameterless constructor leaves every field at its default.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Policy;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class UserTaskInstanceBase 
    {
        public UserTaskInstanceBase() { }

        public UserTaskInstanceBase(
            ProcessInstanceBase pi, ProcessTaskInstance task, 
            TeamProcessConfiguration? config,
            int langId, int fallbackLangId)
        {
            ProcessId = pi.ProcessId;
            InstanceId = pi.Id;
            InstanceTitle = pi.Title;

            TaskId = task.TaskId;
            TaskName = task.MultilingualName.GetTranslatedText(langId, fallbackLangId, task.TaskId);
            TaskType = task.TaskType;
            Status = task.Status;
            // With no configuration, the default label for the status comes from TeamProcessUtils;
            // otherwise the configuration supplies the translated label.
            StatusLabel = config == null ? TeamProcessUtils.TaskStatusLabel(task.Status) : config.GetTaskStatusLabel(task.Status, langId, fallbackLangId);
            StatusDate = task.StatusDate;
            ActualDueDate = task.ActualDueDate;
            Assignee = task.Assignee;

            // pi.CreatedBy is dereferenced, so the instance must have a creator.
            CreatorName = pi.CreatedBy.Name;
            RoleId = task.RoleId;
            // Both must be Open; for example, an open task in a closed instance gives false.
            IsOpen = pi.Status == ProcessInstanceStatus.Open && task.Status == ProcessTaskStatus.Open;
            IsOverdue = task.IsOverdue;
            IsAssignable = task.IsAssignable;
            AllowFollowers = pi.AllowFollowers;
        }

        public string? ProcessId { get; set; }

        public string? InstanceId { get; set; }
        public string? InstanceTitle { get; set; }

        public string? TaskId { get; set; }
        public string? TaskName { get; set; }
        public ProcessTaskType TaskType { get; set; }

        public ProcessTaskStatus Status { get; set; }
        public string? StatusLabel { get; set; }
        public DateTime StatusDate { get; set; }

        public DateTime? ActualDueDate { get; set; }

        public UserBase? Assignee { get; set; }

        public string? RoleId { get; set; }


        public string? CreatorName { get; set; }
        /// <summary>
        /// This is task can be assigned to another user
        /// </summary>
        public bool IsAssignable { get; set; }

        public bool IsOpen { get; set; }
        public bool IsOverdue { get; set; }

        public bool AllowFollowers { get; set; }
    }
}
