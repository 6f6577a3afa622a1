/*
 * Declares workflow operations on list items: reading published definitions and subscriptions,
 * listing instances and tasks, starting, updating and terminating workflows, and attaching a
 * workflow to a list. SpAccessToken and SpCurrentSiteUrl are settable properties, so implementers
 * hold them as state alongside the method calls. Several methods take an optional siteId
 * defaulting to empty, and task methods take an optional uniqueUserIdentification that also
 * defaults to empty.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities.Workflow;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IWorkflowService
    {
        string SpAccessToken { get; set; }
        string SpCurrentSiteUrl { get; set; }
        Dictionary<Guid, string> GetPublishedWorkflowDefinitions();
        List<WorkflowSubscriptionResponse> GetWorkflowSubscriptions(Guid listId, string siteId = "");
        List<MappingWorkflowInstance> GetWorkflowInstancesForListItem(Guid listId, int itemId, string siteId = "");
        Dictionary<string, List<WorkflowSubscriptionResponse>> GetAllWorkflowSubscriptions(List<string> listIds);
        /// <summary>
        /// payload defaults to null, so a workflow can be started with only list, item and
        /// subscription ids.
        /// </summary>
        MappingWorkflowInstance StartWorkflowOnListItem(Guid listId, int itemId, string subscriptionId, Dictionary<string, object> payload = null, string siteId = "");
        void UpdateWorkflowItem(WorkflowTaskUpdateRequest workflowTaskUpdateRequest, string uniqueUserIdentification = "");
        Guid GetTaskListId(Guid instanceId);
        List<WorkflowTaskItemResponse> GetAllWorkflowTasksByCurrentUser(Guid listId, int itemId, string status);
        List<WorkflowTaskItemResponse> GetAllTasksByInstance(Guid instanceId, string siteId, string uniqueUserIdentification = "");
        /// <summary>
        /// This overload identifies the submitter by an int id and takes an ignoreSubmitterCheck
        /// flag instead of a siteId.
        /// </summary>
        List<WorkflowTaskItemResponse> GetAllTasksByInstance(Guid instanceId, int submitterId, bool ignoreSubmitterCheck,
            string uniqueUserIdentification = "");
        List<WorkflowTaskItemResponse> GetAllTasks(string uniqueUserIdentification = "");
        void AddWorkflowToList(Guid listId, string workflowName, string workflowSubscriptionUniqueName, string taskListName, string historyListName);
        void TerminateWorkflow(Guid listId, int itemId, string workflowName, string siteId = "");
    }
}
