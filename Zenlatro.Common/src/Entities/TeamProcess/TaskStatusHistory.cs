/*
 * A plain record of one status period of a task: status, start and end times, assignee, measured
 * durations and whether it was overdue.
 */
using System;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class TaskStatusHistory
    {
        public ProcessTaskStatus Status { get; set; }
        public DateTime StartDate { get; set; }
        public UserBase? Assignee { get; set; }
        public DateTime EndDate { get; set; }
        public double DurationSecs { get; set; }
        public double AssignmentSecs { get; set; }
        public bool WasOverdue { get; set; }
    }
}
