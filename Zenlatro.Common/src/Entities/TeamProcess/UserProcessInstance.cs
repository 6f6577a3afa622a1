/*
 * Builds a user's flattened, single-language view of a process instance from the full instance.
 * The process name is translated and the status label comes from the configuration, while ids,
 * dates, progress and report usage are copied as they are. UserProcessInstance adds one user task
 * view per task in the instance's Extra.Tasks, in the same order, and can return the first open
 * one.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class UserProcessInstanceBase
    {
        public string ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string InstanceId { get; set; }
        public string InstanceTitle { get; set; }
        public DateTime CreatedDate { get; set; }
        public UserBase CreatedBy { get; set; }
        /// <summary>
        /// This property is get-only, so only the converting constructor sets it; the parameterless
        /// constructor leaves it null.
        /// </summary>
        public DateTime? DueDate { get; }
        public DateTime? ClosedDate { get; set; }
        public ProcessInstanceStatus Status { get; set; }
        public string StatusLabel { get; set; }
        public int PctComplete { get; set; }
        public bool AllowFollowers { get; set; }
        public ReportUsage WorkflowReportUsage { get; set; }
        public ReportUsage PropertyReportUsage { get; set; }
        public ReportUsage PropertyValuesReportUsage { get; set; }
        public ReportUsage ScoreReportUsage { get; set; }
        public UserProcessInstanceBase()
        {
        }

    
/// <summary>
    /// Constructor to build a user's view of a process instance from an admin's view
    /// </summary>
    /// <param name="pi"></param>
    /// <param name="config"></param>
    /// <param name="langId"></param>
    /// <param name="fallbackLangId"></param>
    public UserProcessInstanceBase(ProcessInstanceBase pi, TeamProcessConfiguration config, int langId, int fallbackLangId)
        {
            ProcessId = pi.ProcessId;
            // pi.MultilingualProcessName must not be null, because it is dereferenced without a
            // check.
            ProcessName =pi.MultilingualProcessName.GetTranslatedText(langId, fallbackLangId);
            InstanceId = pi.Id;
            CreatedDate = pi.CreatedDate;
            CreatedBy = pi.CreatedBy;
            ClosedDate = pi.ClosedDate;
            InstanceTitle = pi.Title;
            Status = pi.Status;
            // The label is resolved once here, in the requested language, and is not updated by
            // later status changes.
            StatusLabel = config.GetInstanceStatusLabel(pi.Status, langId, fallbackLangId);
            PctComplete = pi.PctComplete;
            AllowFollowers = pi.AllowFollowers;
            DueDate = pi.DueDate;
            PropertyReportUsage = pi.PropertyReportUsage;
            PropertyValuesReportUsage = pi.PropertyValuesReportUsage;
            WorkflowReportUsage = pi.WorkflowReportUsage;
            ScoreReportUsage = pi.ScoreReportUsage;
        }
    }

    public class UserProcessInstance : UserProcessInstanceBase
    {
        public List<UserTaskInstanceBase> Tasks { get; set; }

        public UserProcessInstance()
        {
        }

        public UserProcessInstance(ProcessInstance pi, TeamProcessConfiguration config, int langId, int fallbackLangId): base(pi, config, langId, fallbackLangId)
        {
            // Each task view is built from both the parent instance and the task, in Extra.Tasks
            // order.
            Tasks = new List<UserTaskInstanceBase>(pi.Extra.Tasks.Count);
            pi.Extra.Tasks.ForEach(t => Tasks.Add(new UserTaskInstanceBase(pi, t, config, langId, fallbackLangId)));
        }

        public UserTaskInstanceBase FindFirstOpenTask()
        {
            // Returns the first task in list order whose IsOpen is true, or null when there are no
            // tasks or none of them is open.
            return !Validator.IsNullOrEmpty(Tasks) ? Tasks.Find(t => t.IsOpen) : null;
        }
    }
}
