/*
 * Serializable request to update one task, addressed by task list id and task id, with optional
 * percent complete, status, outcome and comment.
 */
using Zenlatro.Interchange.Core.Enums;
using System;


namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [Serializable]
    public class WorkflowTaskUpdateRequest
    {

        public Guid TaskListId { get; set; }

        public Int32 TaskId { get; set; }

        // Optional
        public Int32 PercentComplete { get; set; }

        // Optional
        public String Status { get; set; }

        // Optional
        public WorkflowTaskStatus TaskOutcome { get; set; }

        // Optional
        public String Comment { get; set; }
    }
}
