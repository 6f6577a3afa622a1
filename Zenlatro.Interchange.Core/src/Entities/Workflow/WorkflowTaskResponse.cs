/*
 * Holds workflow task items plus per-outcome counts, and answers outcome queries over the items.
 * FindItems and GetCount apply the same rule. NotStarted matches items without a "WorkflowOutcome"
 * field, All matches every item, and any other outcome matches items whose "WorkflowOutcome"
 * value, as a string, equals the enum member's name. TaskOutcomeCount can only be set within this
 * assembly and is not derived from TaskItems here.
 */
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Entities.Item;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [Serializable]
    public class WorkflowTaskResponse
    {
        public WorkflowTaskResponse()
        {
            // Item.Item is written in full because Item is also the name of the imported
            // namespace.
            this.TaskItems = new List<Item.Item>();
            this.TaskOutcomeCount = new Dictionary<WorkflowTaskOutcome, int>();
        }

        public List<Item.Item> TaskItems { get; set; }
        public Dictionary<WorkflowTaskOutcome, int> TaskOutcomeCount { get; internal set; }

        /// <summary>
        /// Always returns a new list, never null, so callers may modify the result without
        /// affecting TaskItems.
        /// </summary>
        public List<Item.Item> FindItems(WorkflowTaskOutcome taskOutcome )
        {
            // No items return empty list
            if (this.TaskItems == null || this.TaskItems.Count == 0) return new List<Item.Item>();
            var returnItems = new List<Item.Item>();
            switch (taskOutcome)
            {
                case WorkflowTaskOutcome.NotStarted:
                    // get items with no outcom field
                    returnItems.AddRange(this.TaskItems.Where(items => !items.Fields.Exists(p => p.Id.Equals("WorkflowOutcome"))));
                    break;
                case WorkflowTaskOutcome.All:
                    returnItems.AddRange(this.TaskItems);
                    break;

                // Get only items with the corresponding outcome
                default:
                    // Both the field Id and the value are compared with ordinal, case-sensitive
                    // equality. A value must therefore spell the enum member name exactly; a
                    // different case or a numeric value does not match. Each item's Fields must be
                    // non-null.
                    returnItems.AddRange(this.TaskItems.Where(items => items.Fields.Exists(p => p.Id.Equals("WorkflowOutcome") && Convert.ToString(p.Value) == taskOutcome.ToString())));
                    break;
            }
            return returnItems;
        }

        /// <summary>
        /// Counts with the same rules as FindItems without building a list. A null or empty
        /// TaskItems gives 0.
        /// </summary>
        public int GetCount(WorkflowTaskOutcome taskOutcome)
        {
            // No items return empty
            if (this.TaskItems == null || this.TaskItems.Count == 0) return 0;

            switch(taskOutcome)
            {
                case WorkflowTaskOutcome.NotStarted:
                    // get items with no outcom field
                    return this.TaskItems
                        .Where(items => !items.Fields.Exists(p => p.Id.Equals("WorkflowOutcome")))
                        .Count();                 
                case WorkflowTaskOutcome.All:
                    return this.TaskItems.Count;

                // Get only items with the corresponding outcome
                default:
                    return this.TaskItems
                        .Where(items => items.Fields.Exists(p => p.Id.Equals("WorkflowOutcome") && Convert.ToString(p.Value) == taskOutcome.ToString()))
                        .Count();

            }
        }
    }
}
