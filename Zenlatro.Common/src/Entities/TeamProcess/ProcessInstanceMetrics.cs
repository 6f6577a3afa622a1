/*
 * Flattens a process instance into a reporting record. It copies identity, dates, status and
 * owners. Property values are split into searchable (normalized) and reportable (raw)
 * dictionaries. When indexing is on, it also collects choice selections and a percentage score.
 * When workflow reporting is on, it adds per-task metrics from
 * ProcessTaskInstanceMetrics.AddTaskMetrics. The report-usage flags on the instance decide which
 * of these collections are built. Collections that are not built stay null.
 */
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.TeamProcess;
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessInstanceMetrics
    {
        public ProcessInstanceMetrics() { }

        /// <summary>
        /// Shallow copy: the dictionaries and lists are shared with the source object, not
        /// duplicated.
        /// </summary>
        public ProcessInstanceMetrics(ProcessInstanceMetrics pim)
        {
            ChoiceProperties = pim.ChoiceProperties;
            ClosedDate = pim.ClosedDate;
            CreatedById = pim.CreatedById;
            CreatedByName = pim.CreatedByName;
            CreatedDate = pim.CreatedDate;
            CurrentSiteIdWebId = pim.CurrentSiteIdWebId;
            Id = pim.Id;
            InstanceOwners = pim.InstanceOwners;
            ProcessId = pim.ProcessId;
            ProcessType = pim.ProcessType;
            QueryProperties = pim.QueryProperties;
            NonQueryProperties = pim.NonQueryProperties;
            Score = pim.Score;
            Status = pim.Status;
            TaskMetrics = pim.TaskMetrics;
            WasOverdue = pim.WasOverdue;
        }

        public ProcessInstanceMetrics(ProcessInstance pi)
        {
            Id = pi.Id;
            ProcessId = pi.ProcessId;
            ProcessType = pi.ProcessType;
            CreatedDate = pi.CreatedDate;
            CreatedById = pi.CreatedBy.Id;
            CreatedByName = pi.CreatedBy.Name;
            // An instance that is still open takes its created date as its closed date, so
            // duration-type measures come out as zero.
            ClosedDate = pi.ClosedDate ?? pi.CreatedDate;
            Status = pi.Status;
            CurrentSiteIdWebId = pi.CurrentSiteIdWebId;
            // Set to 1 when a due date exists and falls before ClosedDate. Task-level overdue
            // flags can also raise it to 1 further down.
            WasOverdue = (byte)(pi.DueDate != null && pi.DueDate.Value < ClosedDate ? 1 : 0);
            InstanceOwners = pi.InstanceOwners;

            bool indexPropertyValues = pi.PropertyReportUsage != ReportUsage.None;
            bool reportPropertyValues = pi.PropertyValuesReportUsage != ReportUsage.None;
            bool indexProcessScore = pi.ScoreReportUsage != ReportUsage.None;

            QueryProperties = new Dictionary<string, string>();
            NonQueryProperties = new Dictionary<string, string>();

            // A searchable property goes into QueryProperties only. A non-searchable one goes into
            // NonQueryProperties only when value reporting is on and its type is not Hidden, File
            // or EmbeddedImage.
            if (!Validator.IsNullOrEmpty(pi.Extra.PropertyValues))
            {
                foreach (KeyValuePair<string, MultilingualCustomPropertyValue> kvp in pi.Extra.PropertyValues)
                {
                    if (kvp.Value.IsSearchable)
                    {
                        QueryProperties.Add(kvp.Key, kvp.Value.GetNormalizedValue());
                    }
                    else if (reportPropertyValues && kvp.Value.PropertyType != CustomPropertyType.Hidden &&
                             kvp.Value.PropertyType != CustomPropertyType.File &&
                             kvp.Value.PropertyType != CustomPropertyType.EmbeddedImage)
                    {
                        NonQueryProperties.Add(kvp.Key, kvp.Value.Value);
                    }
                }
            }

            // ChoiceProperties and Score are touched only when property indexing or score indexing
            // is enabled. Otherwise ChoiceProperties stays null and Score stays 0.
            if (indexPropertyValues || indexProcessScore)
            {
                ChoiceProperties = new List<KeyValue>();
                int totalScore = 0;
                if (!Validator.IsNullOrEmpty(pi.Extra.PropertyValues))
                {
                    foreach (KeyValuePair<string, MultilingualCustomPropertyValue> kvp in pi.Extra.PropertyValues)
                    {
                        if (kvp.Value.PropertyType == CustomPropertyType.Choice) //only choices can have a score
                        {
                            if (indexProcessScore)
                            {
                                totalScore += kvp.Value.Score;
                            }
                            if (indexPropertyValues)
                            {
                                // A choice with no selected keys falls back to its plain Value,
                                // and it is skipped if that is empty. A multi-select choice adds
                                // one KeyValue per selected key under the same property name.
                                if (Validator.IsNullOrEmpty(kvp.Value.SelectedValidValueKeys))
                                {
                                    if (!string.IsNullOrEmpty(kvp.Value.Value))
                                    {
                                        ChoiceProperties.Add(new KeyValue(kvp.Key, kvp.Value.Value));
                                    }
                                }
                                else
                                {
                                    foreach (string vv in kvp.Value.SelectedValidValueKeys)
                                    {
                                        ChoiceProperties.Add(new KeyValue(kvp.Key, vv));
                                    }
                                }
                            }
                        }
                    }
                }
                if (indexProcessScore)
                {
                    // Score is a percentage of MaxScore, truncated and clamped at 0. For example,
                    // totalScore 15 with MaxScore 20 gives 75, and totalScore -4 gives 0. A zero
                    // total skips the division entirely. The result is also written back into the
                    // instance's Extra.
                    Score = totalScore == 0 ? 0 : Math.Max(0, (int)(((double)totalScore / pi.Extra.MaxScore) * 100));
                    pi.Extra.Score = Score;
                }
            }

            // AddTaskMetrics can only raise WasOverdue to 1. It never clears a value already set
            // from the instance due date.
            if (pi.WorkflowReportUsage != ReportUsage.None) // there are indexed tasks
            {
                TaskMetrics = new List<ProcessTaskInstanceMetrics>();
                bool wasOverdue = ProcessTaskInstanceMetrics.AddTaskMetrics(pi.Extra.Tasks, TaskMetrics);
                if (wasOverdue)
                {
                    WasOverdue = 1;
                }
            }
        }

        public string ProcessId { get; set; }
        public ProcessType ProcessType { get; set; }
        public string Id { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ClosedDate { get; set; }
        public string CreatedById { get; set; }
        public string CreatedByName { get; set; }
        public ProcessInstanceStatus Status { get; set; }
        public string CurrentSiteIdWebId { get; set; }
        public List<string> InstanceOwners { get; set; }

        /// <summary>
        /// 1 if the instance was closed after its due date or any task was overdue; triggering measure for escalation process.
        /// </summary>
        public byte WasOverdue { get; set; }

        public Dictionary<string, string> QueryProperties { get; set; }
        public Dictionary<string, string> NonQueryProperties { get; set; }
        public List<KeyValue> ChoiceProperties { get; set; }
        public int Score { get; set; }

        /// <summary>
        /// Only populated if ProcessInstance.WorkflowReportUsage is not ReportUsage.None
        /// </summary>
        public List<ProcessTaskInstanceMetrics> TaskMetrics
        { get; set; }

        public override string ToString()
        {
            return "ProcessId = " + ProcessId + ", Id = " + Id;
        }
    }
}
