/*
 * Reports a delivery task's progress as two steps, scheduling and delivery, each reduced to one of
 * the status strings defined here. StepStatus can be built from a process task instance, a
 * scheduled request call or a task state. Each constructor maps that source's own status words
 * onto these labels and keeps a message and a completion date.
 */
using Zenlatro.Common.Entities.Scheduler;
using Zenlatro.Common.Entities.TeamProcess;
using Zenlatro.Common.Enums.TeamProcess;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class DeliveryTaskStatus
    {
        public const string StatusWaiting = "Waiting";
        public const string StatusOpen = "Open";
        public const string StatusCompleted = "Completed";
        public const string StatusFailed = "Failed";
        public const string StatusNotFound = "NotFound";

        private ScheduledRequestCall scheduledRequestCall;

        public string TaskId { get; set; }
        public StepStatus ScheduleStepStatus { get; set; }
        public StepStatus DeliveryStepStatus { get; set; }

        public DeliveryTaskStatus()
        {
        }

        public class StepStatus
        {
            public StepStatus()
            {
            }

            /// <summary>
            /// The status text comes from TeamProcessUtils. CompletedDate is kept only for
            /// completed tasks, and Message is the RESPONSE action property or empty.
            /// </summary>
            public StepStatus(ProcessTaskInstance t)
            {
                Status = TeamProcessUtils.TaskStatusLabel(t.Status);

                Message = t.Actions.GetPropertyValue("RESPONSE", "");

                if (t.Status == ProcessTaskStatus.Completed)
                {
                    CompletedDate = t.StatusDate;
                }
            }

            public StepStatus(ScheduledRequestCall src)
            {
                Id = src.Id;

                // Pending maps to Waiting, and Processing and Retrying map to Open; only Completed
                // and Failed carry a date. Any other status leaves Status null.
                switch (src.Status)
                {
                    case "Pending":
                        Status = DeliveryTaskStatus.StatusWaiting;
                        break;
                    case "Completed":
                        Status = DeliveryTaskStatus.StatusCompleted;
                        CompletedDate = src.CompletedDate;
                        break;
                    case "Failed":
                        Status = DeliveryTaskStatus.StatusFailed;
                        CompletedDate = src.CompletedDate;
                        break;
                    case "Processing":
                    case "Retrying":
                        Status = DeliveryTaskStatus.StatusOpen;
                        break;
                }

                // All responses are joined, one per line.
                Message = string.Join("\n", src.Responses);
            }

            public StepStatus(TaskState ts)
            {
                Id = ts.Id;
                CompletedDate = ts.CompletedDate;
                Message = ts.BuildMessage();
                // Completion takes precedence over the raw status; In Queue means Waiting, and any
                // other state counts as Open.
                Status = ts.IsCompleted ? StatusCompleted : 
                    ts.Status == "In Queue" ? StatusWaiting : StatusOpen;
            }

            public string Id { get; set; }
            public string Status { get; set; }
            public string Message { get; set; }
            public DateTime? CompletedDate { get; set; }
        }
    }
}
