using System;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    /// <summary>
    /// All dates are non-nullable DateTime, so a task with no due date reads as DateTime.MinValue
    /// rather than null.
    /// </summary>
    [Serializable]
    public class WorkflowTaskItemResponse
    {
        /// <summary>
        ///  Title of the work flow task item
        /// </summary>
        public String Title { get; set; }

        /// <summary>
        /// Item Start Date
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Item Due date
        /// </summary>
        public DateTime TaskDueDate { get; set; }

        /// <summary>
        /// Item last modified date
        /// </summary>
        public DateTime LastModifiedDate { get; set; }

        /// <summary>
        /// Assigned to value
        /// </summary>
        public String AssignedTo { get; set; }

        /// <summary>
        /// PercentComplete holds whole numbers only, while WorkflowTaskRequest filters with a
        /// double.
        /// </summary>
        public Int32 PercentComplete { get; set; }

        public String Body { get; set; }
        public String Priority { get; set; }
        public String TaskStatus { get; set; }
        public String TaskOutcome { get; set; }
        /// <summary>
        /// Wf4InstanceId is a string, and its format is not checked here.
        /// </summary>
        public String Wf4InstanceId { get; set; }

        /// <summary>
        /// The ID of the task list.
        /// </summary>
        public Guid TaskListId { get; set; }

        /// <summary>
        /// The ID of the list.
        /// </summary>
        public Guid ListId { get; set; }

        /// <summary>
        /// The ID of the tasklist Item
        /// </summary>
        public int ItemId { get; set; }

        /// <summary>
        /// The ID of the task
        /// </summary>
        public int TaskId { get; set; }
    }
}
