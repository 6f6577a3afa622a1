/*
 * Serializable description of a workflow subscription: its id and name, its definition, history
 * list and task list ids, and three flags for manual, item-added and item-updated starts.
 */
using System;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [Serializable]
    public class WorkflowSubscriptionResponse
    {
        public Guid SubscriptionId { get; set; }

        public String SubscriptionName { get; set; }

        public Guid WorkflowDefinitionId { get; set; }

        public Guid HistoryListId { get; set; }

        public Guid TaskListId { get; set; }

        public bool WorkflowStartManual { get; set; }

        public bool WorkflowStartOnItemAdded { get; set; }

        public bool WorkflowStartOnItemUpdated { get; set; }
    }
}
