/*
 * Reads workflow tasks from a SharePoint task list and returns them as WorkflowTaskItemResponse
 * objects. Each reader picks a client context: the default one, or a mail add-in context when a
 * user identification is given. It then picks the list and hands a CAML view to ReadTasks, which
 * runs one query and pairs each task with the ids of its assignees. Callers filter those pairs in
 * memory, by submitter or by current user, item and status, and then drop the ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Zenlatro.Interchange.Core.Entities.Workflow;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// The workflow task reads: tasks live in a task list, tied to their workflow instance by
    /// WorkflowInstanceID and to the workflow's item by RelatedItems.
    /// </summary>
    public partial class Workflow4Service
    {
        /// <summary>
        /// Looked up by title in the current web; the by-instance reads use the list id instead.
        /// </summary>
        private const string DefaultTaskListName = "Workflow Tasks";

        public List<WorkflowTaskItemResponse> GetAllTasksByInstance(Guid instanceId, string siteId, string uniqueUserIdentification = "")
        {
            return GetAllTasksByInstance(instanceId, siteId, uniqueUserIdentification, null);
        }

        private List<WorkflowTaskItemResponse> GetAllTasksByInstance(Guid instanceId, string siteId, string uniqueUserIdentification, int? submitterId)
        {
            // The task list id is found from the instance before any context is opened.
            var taskListId = GetTaskListId(instanceId);
            using (var context = string.IsNullOrEmpty(uniqueUserIdentification) ? GetClientContext() : CreateClientContextForMailAddin(uniqueUserIdentification))
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);
                // The CAML filter matches WorkflowInstanceID to the instance GUID. A null
                // submitterId keeps every task; otherwise a task stays only when one of its
                // assignees has that id. Example: submitter 7 keeps a task assigned to users 3 and
                // 7.
                return ReadTasks(context, web.Lists.GetById(taskListId),
                    "<View><Query><Where><Eq><FieldRef Name='WorkflowInstanceID' /><Value Type='Guid'>" + instanceId + "</Value></Eq></Where></Query></View>")
                    .Where(t => submitterId == null || t.AssignedToIds.Contains(submitterId.Value)).Select(t => t.Task).ToList();
            }
        }

        /// <summary>
        /// The instance's tasks; unless ignoreSubmitterCheck, only those assigned to the submitter.
        /// </summary>
        public List<WorkflowTaskItemResponse> GetAllTasksByInstance(Guid instanceId, int submitterId, bool ignoreSubmitterCheck, string uniqueUserIdentification = "")
        {
            // The empty siteId makes the private overload read from GetWeb's web.
            return GetAllTasksByInstance(instanceId, "", uniqueUserIdentification, ignoreSubmitterCheck ? null : submitterId);
        }

        /// <summary>Every task in the default task list.</summary>
        public List<WorkflowTaskItemResponse> GetAllTasks(string uniqueUserIdentification = "")
        {
            using (var context = string.IsNullOrEmpty(uniqueUserIdentification) ? GetClientContext() : CreateClientContextForMailAddin(uniqueUserIdentification))
            {
                // One request reads at most 5000 rows; no further pages are fetched.
                return ReadTasks(context, GetWeb(context).Lists.GetByTitle(DefaultTaskListName), "<View><RowLimit>5000</RowLimit></View>").Select(t => t.Task).ToList();
            }
        }

        /// <summary>
        /// The current user's tasks (in the default task list) on the item, of the given status
        /// when one is given.
        /// </summary>
        public List<WorkflowTaskItemResponse> GetAllWorkflowTasksByCurrentUser(Guid listId, int itemId, string status)
        {
            using (var context = GetClientContext())
            {
                var web = GetWeb(context);
                var me = web.CurrentUser;
                // The user's Id has to come back in its own round trip before tasks can be
                // compared against it.
                context.Load(me, u => u.Id);
                context.ExecuteQuery("Workflow4Service.GetAllWorkflowTasksByCurrentUser");
                // All filtering runs in memory on those rows: the related list and item must
                // match, and the user must be an assignee. An empty status accepts any status;
                // otherwise the status is compared ignoring case.
                return ReadTasks(context, web.Lists.GetByTitle(DefaultTaskListName), "<View><RowLimit>5000</RowLimit></View>")
                    .Where(t => t.Task.ListId == listId && t.Task.ItemId == itemId && t.AssignedToIds.Contains(me.Id) &&
                                (string.IsNullOrEmpty(status) || string.Equals(t.Task.TaskStatus, status, StringComparison.OrdinalIgnoreCase)))
                    .Select(t => t.Task).ToList();
            }
        }

        /// <summary>The tasks of the view, each with the ids of the users it is assigned to.</summary>
        private static List<(WorkflowTaskItemResponse Task, List<int> AssignedToIds)> ReadTasks(ClientContext context, List taskList, string viewXml)
        {
            var items = taskList.GetItems(new CamlQuery { ViewXml = viewXml });
            // The list's Id is loaded with the items so TaskListId can be filled without another
            // round trip.
            context.Load(taskList, l => l.Id);
            context.Load(items);
            context.ExecuteQuery("Workflow4Service.ReadTasks");
            return items.Select(item =>
            {
                var assigned = AsUsers(item["AssignedTo"]);
                // RelatedItems holds a JSON array, and only its first entry is read. A null field
                // parses as "[]", leaving related null, so ListId and ItemId fall back to
                // Guid.Empty and 0.
                var related = JArray.Parse(item["RelatedItems"] as string ?? "[]").FirstOrDefault();
                // Missing dates become DateTime.MinValue. PercentComplete is stored as a fraction
                // and scaled to a whole percent: 0.75 gives 75, and because Convert.ToInt32 rounds
                // halves to even, 0.125 gives 12.
                return (new WorkflowTaskItemResponse
                {
                    TaskId = item.Id,
                    Title = item["Title"] as string,
                    StartDate = item["StartDate"] as DateTime? ?? DateTime.MinValue,
                    TaskDueDate = item["DueDate"] as DateTime? ?? DateTime.MinValue,
                    LastModifiedDate = item["Modified"] as DateTime? ?? DateTime.MinValue,
                    AssignedTo = string.Join(";", assigned.Select(u => u.LookupValue)),
                    PercentComplete = Convert.ToInt32(Convert.ToDouble(item["PercentComplete"] ?? 0) * 100),
                    Body = item["Body"] as string,
                    Priority = item["Priority"] as string,
                    TaskStatus = item["Status"] as string,
                    TaskOutcome = item["TaskOutcome"] as string,
                    Wf4InstanceId = item["WorkflowInstanceID"]?.ToString(),
                    TaskListId = taskList.Id,
                    ListId = related?["ListId"] != null ? Guid.Parse((string)related["ListId"]) : Guid.Empty,
                    ItemId = related?["ItemId"] != null ? (int)related["ItemId"] : 0
                }, assigned.Select(u => u.LookupId).ToList());
            }).ToList();
        }

        private static List<FieldLookupValue> AsUsers(object value)
        {
            // A single-user field yields one FieldLookupValue and a multi-user field a collection
            // of them; anything else, null included, gives an empty list.
            return value is FieldLookupValue single ? new List<FieldLookupValue> { single }
                : (value as IEnumerable<FieldLookupValue>)?.ToList() ?? new List<FieldLookupValue>();
        }
    }
}
