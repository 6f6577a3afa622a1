using Zenlatro.Common.Entities;
using Zenlatro.Interchange.Core.Enums;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Workflow
{
    [System.Serializable]
    public class WorkflowTaskRequest
    {
        /// <summary>
        /// QueryText and RefinerQueryString start empty, not null. JoinWithBaseItem starts true, so
        /// a bare request joins with the base item. TaskOutcome, ListIds and TaskListId stay null
        /// until assigned, and PercentComplete starts at 0.
        /// </summary>
        public WorkflowTaskRequest()
        {
            PageInfo = new Paging();
            QueryText = "";
            RefinerQueryString = "";
            // With this default, a task whose base item is gone causes a query error unless the
            // caller sets it false.
            JoinWithBaseItem = true;
        }

        /// <summary>
        /// Page level info is used to return a subset of the query result.
        /// </summary>
        public Paging PageInfo { get; set; }

        /// <summary>
        /// Refiners to filter on. e.g. TaskOutcome
        /// </summary>
        public List<WorkflowTaskOutcome> TaskOutcome { get; set; }

        /// <summary>
        /// Query string with ASP.Net Query String syntax. Mainly to be used internally for bookmark filters. This parameter takes in precedense over the Criteria REST parameter.
        /// </summary>
        public string RefinerQueryString { get; set; }

        /// <summary>
        /// Query text to further refine the base query
        /// </summary>
        public string QueryText { get; set; }

        /// <summary>
        /// Optional - Provides a mechanism to specify whether the task should be joined with the base item.
        /// If this property is true then properties to the base item will be available. E.g. Item Author, Item
        /// Publishing Status.
        /// If this property is true and the target task item is no longer available in the base list, a query error will occur.
        /// </summary>
        public bool JoinWithBaseItem { get; set; }

        /// <summary>
        /// Filter value to return all tasks with percentage complete greater than the value provided.
        /// </summary>
        public double PercentComplete { get; set; }

        /// <summary>
        /// Specific task item lists that should be queried.
        /// </summary>
        public List<string> ListIds { get; set; }

        /// <summary>
        /// Specific task item lists that should be queried via Id
        /// </summary>
        public List<string> TaskListId { get; set; }

    }
}
