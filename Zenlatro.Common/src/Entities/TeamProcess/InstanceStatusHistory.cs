/*
 * Holds one period a process instance spent in a status, with the person, start and end times, and
 * duration in seconds.
 */
using Zenlatro.Common.Enums.TeamProcess;
using System;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class InstanceStatusHistory
    {
        public ProcessInstanceStatus Status { get; set; }
        public DateTime StartDate { get; set; }
        public UserBase Person { get; set; }

        public DateTime EndDate { get; set; }
        public double DurationSecs { get; set; }
    }
}
