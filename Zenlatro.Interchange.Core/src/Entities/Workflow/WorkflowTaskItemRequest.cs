using System;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Enums;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [Serializable]
    public class WorkflowTaskItemRequest
    {
        public string ListName { get; set; }
        /// <summary>
        /// ItemId is a string here, while other task classes use int item ids.
        /// </summary>
        public string ItemId { get; set; }
        public WorkflowTaskStatus Status { get; set; }
        /// <summary>
        /// Fields is null until set, since no constructor creates the list.
        /// </summary>
        public List<ItemField> Fields { get; set; }
        public string WorkflowName { get; set; }
        public string TaskListTitle { get; set; }

        // Used when alerting the task requestor. 
        // Optionally provided by the sender.
        // The comment related to the task status.
        public string Comment { get; set; }
    }
}
