/*
 * Serializable snapshot of one workflow instance: its id, subscription id, last update time,
 * status text and fault text.
 */
using System;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [Serializable]
    public class  MappingWorkflowInstance
    {
        public Guid Id { get; set; }

        public Guid WorkflowSubscriptionId { get; set; }

        public DateTime LastUpdated { get; set; }

        public String Status { get; set; }

        public String FaultInfo { get; set; }
        
    }
}
