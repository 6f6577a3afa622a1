/*
 * Wraps the SharePoint workflow services from the client object model to read published
 * definitions and list subscriptions, enumerate and start instances on list items, update workflow
 * task items, attach a workflow to a list and terminate running instances. Each public method
 * opens its own client context in a using block, queues loads, sends them with ExecuteQuery and
 * maps the results to the service's own response types. Errors are logged and rethrown, apart from
 * the fallbacks noted below. A list's subscriptions are cached by GetWorkflowSubscriptions;
 * AddWorkflowToList reads that cache for its duplicate check and removes the entry after
 * publishing.
 */
using static Zenlatro.Common.AppManager;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Workflow;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WorkflowServices;
using Newtonsoft.Json;
using OfficeDevPnP.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ListItem = Microsoft.SharePoint.Client.ListItem;
namespace Zenlatro.Interchange.Services
{
    public partial class Workflow4Service : BaseService, IWorkflowService
    {
        /// <summary>
        /// Returns definition Id to display name through an app-only context, or an empty
        /// dictionary when the workflow service is not connected; on an unauthorized-access error
        /// it falls back to a JSON copy stored on disk.
        /// </summary>
        public Dictionary<Guid, string> GetPublishedWorkflowDefinitions()
        {
            // Declared outside the try so the not-connected early return and the final return
            // share the same instance.
            var publishedWorkflows = new Dictionary<Guid, string>();
            try
            {
                using (var ctx = GetAppOnlyClientContext())
                {
                    var wfManager = new WorkflowServicesManager(ctx, ctx.Web);
                    // IsConnected can only be read after the manager is loaded, which is why this
                    // first round trip is sent before any definitions are requested.
                    ctx.Load(wfManager);
                    ctx.ExecuteQuery("Workflow4Service.GetPublishedWorkflowDefinitions");
                    if (!Convert.ToBoolean(wfManager.IsConnected))
                    {
                        return publishedWorkflows;
                    }
                    var wfDeploymentService = wfManager.GetWorkflowDeploymentService();
                    // Passing true limits the enumeration to published definitions;
                    // AddWorkflowToList passes false instead.
                    var wfDefCollection = wfDeploymentService.EnumerateDefinitions(true);
                    ctx.Load(wfDefCollection);
                    ctx.ExecuteQuery("Workflow4Service.GetPublishedWorkflowDefinitions(2)");

                    foreach (var workflowDefinition in wfDefCollection)
                    {
                        // Dictionary.Add throws on a repeated Id, and that error would leave
                        // through the general catch below.
                        publishedWorkflows.Add(workflowDefinition.Id, workflowDefinition.DisplayName);
                    }
                }
            }
            catch (ServerUnauthorizedAccessException ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                // The fallback file is named after the current site id with a ".wfdef" extension,
                // so site "abc" reads "abc.wfdef" from the temp upload path.
                var wfdefFile = CommonUtility.CombinePathWithTempUploadPath(CoreUtility.GetCurrentSiteId(false) + ".wfdef", true);
                if (FileService.Exists(wfdefFile))
                {
                    var json = FileService.ReadAllText(wfdefFile);
                    return Serializer.JsonDeserialize<Dictionary<Guid, string>>(json);
                }
                // With no fallback file, the original unauthorized-access exception is rethrown
                // with its stack intact.
                throw;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }

            return publishedWorkflows;
        }
        public Dictionary<string, List<WorkflowSubscriptionResponse>> GetAllWorkflowSubscriptions(List<string> listIds)
        {

            // Null or empty ids map to an empty list with no server call; a non-GUID string makes
            // new Guid throw FormatException, and a repeated id makes ToDictionary throw.
            return listIds.ToDictionary(x => x, guid => string.IsNullOrEmpty(guid) ? new List<WorkflowSubscriptionResponse>() : this.GetWorkflowSubscriptions(new Guid(guid)));
        }
        public List<WorkflowSubscriptionResponse> GetWorkflowSubscriptions(Guid listId, string siteId = "")
        {
            // The same key is removed by AddWorkflowToList after it publishes a subscription, so
            // callers here see the new one next time.
            var cachekey = AppCachingKeys.GetWithSiteIdNoLanguage("GetWorkflowSubscriptions", listId);
            try
            {
                // A hit returns the cached list object itself, including an empty list stored by
                // the fallback in the catch below.
                var results = Caching.Get<List<WorkflowSubscriptionResponse>>(cachekey, false);
                if (results != null)
                    return results;
                else
                    results = new List<WorkflowSubscriptionResponse>();
                using (ClientContext context = GetClientContext())
                {
                    //update the siteId if it is corp
                    if (context.Url == ConfigurationServiceInstance.ResolveCentralSiteUrl(""))
                    {
                        siteId = ConfigurationServiceInstance.ResolveCentralSiteId(siteId);
                    }
                    
                    // An empty siteId uses the context's own web; otherwise the web is resolved by
                    // the given or central id.
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);

                    var manager = new WorkflowServicesManager(context, web);
                    var workflowSubscriptionService = manager.GetWorkflowSubscriptionService();
                    var subscriptions = workflowSubscriptionService.EnumerateSubscriptionsByList(listId);
                    context.Load(subscriptions);
                    context.ExecuteQuery("Workflow4Service.GetWorkflowSubscriptions");

                    foreach (var subscription in subscriptions)
                    {
                        var workflowSubscription = new WorkflowSubscriptionResponse()
                        {
                            SubscriptionId = subscription.Id,
                            SubscriptionName = subscription.Name,
                            WorkflowDefinitionId = subscription.DefinitionId
                        };

                        // These properties hold GUID strings, as AddWorkflowToList's SetProperty
                        // calls show; a malformed value makes new Guid throw and the whole call
                        // fails.
                        if (subscription.PropertyDefinitions.TryGetValue("TaskListId", out var taskList))
                        {
                            workflowSubscription.TaskListId = new Guid(taskList);
                        }

                        if (subscription.PropertyDefinitions.TryGetValue("HistoryListId", out var historyListId))
                        {
                            workflowSubscription.HistoryListId = new Guid(historyListId);
                        }

                        // The checks are substring tests, so a value containing both WorkflowStart
                        // and ItemAdded sets both the manual and the on-added flags.
                        if (subscription.PropertyDefinitions.TryGetValue("SharePointWorkflowContext.Subscription.EventType", out var events))
                        {
                            if (events.Contains("WorkflowStart"))
                                workflowSubscription.WorkflowStartManual = true;
                            if (events.Contains("ItemAdded"))
                                workflowSubscription.WorkflowStartOnItemAdded = true;
                            if (events.Contains("ItemUpdated"))
                                workflowSubscription.WorkflowStartOnItemUpdated = true;
                        }
                        results.Add(workflowSubscription);
                    }
                }
                // Only a complete successful result is cached; any other exception leaves the
                // cache untouched.
                Caching.Add(cachekey, results, false);
                return results;
            }
            catch (ServerException ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                // A server error mentioning GetWorkflowSubscriptionService is treated as no
                // workflow service: an empty list is cached and returned so later calls skip the
                // server. Every other server error is rethrown.
                if (ex.Message.IndexOf("GetWorkflowSubscriptionService", StringComparison.InvariantCultureIgnoreCase) == -1)
                    throw;

                var results = new List<WorkflowSubscriptionResponse>();
                Caching.Add(cachekey, results, false);
                return results;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Returns only Started or Suspended instances for the item; other statuses are dropped.
        /// The same GetWorkflowSubscriptionService error check returns an empty list here, but
        /// nothing is cached.
        /// </summary>
        public List<MappingWorkflowInstance> GetWorkflowInstancesForListItem(Guid listId, int itemId, string siteId = "")
        {
            try
            {
                var instances = new List<MappingWorkflowInstance>();
                using (ClientContext context = GetClientContext())
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);

                    var manager = new WorkflowServicesManager(context, web);
                    var workflowInstanceService = manager.GetWorkflowInstanceService();
                    var wfInstanceCollection = workflowInstanceService.EnumerateInstancesForListItem(listId, itemId);
                    context.Load(wfInstanceCollection);
                    context.ExecuteQuery("Workflow4Service.GetWorkflowInstancesForListItem");

                    foreach (var item in wfInstanceCollection)
                    {
                        if (item.Status == WorkflowStatus.Started || item.Status == WorkflowStatus.Suspended)
                            instances.Add(new MappingWorkflowInstance()
                            {
                                Id = item.Id,
                                WorkflowSubscriptionId = item.WorkflowSubscriptionId,
                                Status = item.Status.ToString(),
                                LastUpdated = item.LastUpdated
                            });
                    }
                }
                return instances;
            }
            catch (ServerException ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                if (ex.Message.IndexOf("GetWorkflowSubscriptionService", StringComparison.InvariantCultureIgnoreCase) != -1) return new List<MappingWorkflowInstance>();
                throw;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Starts the subscription on the item and returns the instance as it stands right after
        /// the start, including any FaultInfo.
        /// </summary>
        public MappingWorkflowInstance StartWorkflowOnListItem(Guid listId, int itemId, string subscriptionId, Dictionary<string, object> payload = null, string siteId = "")
        {
            try
            {
                using (ClientContext context = GetClientContext())
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);

                    // A null payload becomes an empty dictionary because the start call needs a
                    // dictionary to send.
                    if (payload == null)
                    {
                        payload = new Dictionary<string, object>();
                    }
                    else if (payload.TryGetValue("AppServerUrl", out object url) &&
                             string.IsNullOrEmpty(url as string))
                    {
                        // Pending requests are sent before web.Url is read.
                        context.ExecuteQuery("Workflow4Service.StartWorkflowOnListItem");
                        payload["AppServerUrl"] = web.Url;
                    }
                    var manager = new WorkflowServicesManager(context, web);

                    var workflowSubscriptionService = manager.GetWorkflowSubscriptionService();
                    var workflowInstanceService = manager.GetWorkflowInstanceService();
                    // A subscriptionId that is not a GUID throws FormatException here, before the
                    // start request is sent.
                    var subscription = workflowSubscriptionService.GetSubscription(new Guid(subscriptionId));
                    // The returned ClientResult has no Value until the next ExecuteQuery runs, so
                    // instanceId.Value can only be read after that round trip.
                    var instanceId = workflowInstanceService.StartWorkflowOnListItem(subscription, itemId, payload);
                    context.ExecuteQuery("Workflow4Service.StartWorkflowOnListItem(2)");
                    var workflowInstance = workflowInstanceService.GetInstance(instanceId.Value);
                    // A third round trip is needed to read Status, LastUpdated and FaultInfo of
                    // the new instance.
                    context.Load(workflowInstance);
                    context.ExecuteQuery("Workflow4Service.StartWorkflowOnListItem(3)");
                    return new MappingWorkflowInstance()
                    {
                        Id = workflowInstance.Id,
                        LastUpdated = workflowInstance.LastUpdated,
                        Status = workflowInstance.Status.ToString(),
                        FaultInfo = workflowInstance.FaultInfo
                    };
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Writes Status, TaskOutcome, PercentComplete and the moderation comment on a workflow
        /// task item. A non-empty uniqueUserIdentification selects the mail-add-in context for that
        /// user; otherwise the default context is created.
        /// </summary>
        public void UpdateWorkflowItem(WorkflowTaskUpdateRequest workflowTaskUpdateRequest, string uniqueUserIdentification = "")
        {
            try
            {
                using (var context = string.IsNullOrEmpty(uniqueUserIdentification) ? CreateClientContext() : CreateClientContextForMailAddin(uniqueUserIdentification))
                {
                    var web = GetWeb(context);

                    var taskList = web.Lists.GetById(workflowTaskUpdateRequest.TaskListId);
                    context.Load(taskList);
                    var spFields = taskList.Fields;
                    context.Load(spFields);
                    var taskItem = taskList.GetItemById(workflowTaskUpdateRequest.TaskId);
                    // Only the four fields about to be written are loaded with the item; the list
                    // and its fields come back in the same round trip.
                    context.Load(taskItem, f => f["Status"], f => f["PercentComplete"], f => f["TaskOutcome"], f => f["_ModerationComments"]);
                    context.ExecuteQuery("Workflow4Service.UpdateWorkflowItem");

                    // Text values pass through ScanVulnerability with the field name and the
                    // loaded field collection, which is why the fields are fetched first;
                    // PercentComplete is assigned as is.
                    taskItem["Status"] = ScanVulnerability(workflowTaskUpdateRequest.Status, "Status", spFields);
                    taskItem["TaskOutcome"] = ScanVulnerability(workflowTaskUpdateRequest.TaskOutcome.ToString(), "TaskOutcome", spFields);
                    taskItem["PercentComplete"] = workflowTaskUpdateRequest.PercentComplete;
                    taskItem["_ModerationComments"] = ScanVulnerability(workflowTaskUpdateRequest.Comment, "_ModerationComments", spFields);

                    taskItem.Update();
                    context.ExecuteQuery("Workflow4Service.UpdateWorkflowItem(2)");
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Finds a list by exact title or creates a visible workflow-history list with that title,
        /// returning its Id as a string ready for SetProperty.
        /// </summary>
        private static string GetHistoryList(string listName, Web web, ClientContext ctx)
        {
            // The title filter runs on the server; if several lists match, the first is used.
            var lists = ctx.LoadQuery(web.Lists.Where(list => list.Title == listName));
            ctx.ExecuteQuery("Workflow4Service.GetHistoryList");
            var list = lists.FirstOrDefault();
            string historyListGuid;
            if (list == null)
            {
                var listCreationInfo = new ListCreationInformation() { Title = listName, TemplateType = (int)ListTemplateType.WorkflowHistory };
                var spList = web.Lists.Add(listCreationInfo);
                spList.Description = listName;
                spList.Hidden = false;
                spList.Update();
                // The new list's Id is unknown until it is created and then loaded, which takes
                // these two round trips.
                web.Context.ExecuteQuery("Workflow4Service.GetHistoryList(2)");
                ctx.Load(spList);
                ctx.ExecuteQuery("Workflow4Service.GetHistoryList(3)");
                historyListGuid = spList.Id.ToString();
            }
            else
            {
                historyListGuid = list.Id.ToString();
            }

            return historyListGuid;
        }

        /// <summary>
        /// Reads the task list of an instance from its subscription's TaskListId property; a
        /// missing key makes the indexer throw KeyNotFoundException, which is logged and rethrown.
        /// </summary>
        public Guid GetTaskListId(Guid instanceId)
        {
            try
            {
                Guid taskListId;
                using (ClientContext context = GetClientContext())
                {
                    var web = GetWeb(context);

                    var manager = new WorkflowServicesManager(context, web);
                    var workflowInstanceService = manager.GetWorkflowInstanceService();
                    var workflowSubscriptionService = manager.GetWorkflowSubscriptionService();
                    
                    // The instance is loaded first, then its subscription is queued and sent in a second ExecuteQuery.
                    var instance = workflowInstanceService.GetInstance(instanceId);
                    context.Load(instance);
                    context.ExecuteQuery("Workflow4Service.GetTaskListId");

                    // WorkflowSubscriptionId is a value on the loaded instance, so this request
                    // cannot be batched with the instance load.
                    var workflowSubscription = workflowSubscriptionService.GetSubscription(instance.WorkflowSubscriptionId);
                    context.Load(workflowSubscription, wfa => wfa.PropertyDefinitions);
                    context.ExecuteQuery("Workflow4Service.GetTaskListId");

                    taskListId = new Guid(workflowSubscription.PropertyDefinitions["TaskListId"]);
                }
                return taskListId;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Attaches a definition, found by display name, to a list as a manually started
        /// subscription that uses the given task list and a found-or-created history list.
        /// </summary>
        public void AddWorkflowToList(Guid listId, string workflowName, string workflowSubscriptionUniqueName, string taskListName, string historyListName)
        {
            try
            {
                using (var context = GetAppOnlyClientContext())
                {
                    // Non-alphanumeric runs are removed, so "My Flow-1" becomes "MyFlow1"; the
                    // cleaned name is used both for the duplicate check and as the subscription
                    // name.
                    workflowSubscriptionUniqueName = Regex.Replace(workflowSubscriptionUniqueName, "[^0-9a-zA-Z]+", "");
                    // Blank names fall back to "Workflow History" and "Workflow Tasks".
                    historyListName = string.IsNullOrWhiteSpace(historyListName) ? "Workflow History" : historyListName;
                    taskListName = string.IsNullOrWhiteSpace(taskListName) ? "Workflow Tasks" : taskListName;
                    var web = GetWeb(context);

                    // The task list must already exist; unlike the history list it is not created,
                    // and the round trip below fails if the title is not found.
                    var taskList = web.Lists.GetByTitle(taskListName);
                    context.Load(taskList);
                    context.ExecuteQuery("Workflow4Service.AddWorkflowToList");
                    var taskListGuid = taskList.Id;
                    var historyListGuid = GetHistoryList(historyListName, web, context);
                    var manager = new WorkflowServicesManager(context, web);

                    var workflowDeploymentService = manager.GetWorkflowDeploymentService();
                    var workflowDefinitionCollection = workflowDeploymentService.EnumerateDefinitions(false);
                    // Unpublished definitions are included, filtered to an exact display-name
                    // match; First throws InvalidOperationException when none matches.
                    context.Load(workflowDefinitionCollection, wfDefs => wfDefs.Where(wfd => wfd.DisplayName == workflowName));
                    context.ExecuteQuery("Workflow4Service.AddWorkflowToList(2)");

                    WorkflowDefinition workflowfDefinition = workflowDefinitionCollection.First();
                    var workflowSubscriptionService = manager.GetWorkflowSubscriptionService();

                    //check the subscription if it already exist
                    var subscriptions = this.GetWorkflowSubscriptions(listId);
                    if (subscriptions != null && subscriptions.Count > 0)
                    {
                        var existingSubscription = subscriptions.FirstOrDefault(subscription => subscription.WorkflowDefinitionId == workflowfDefinition.Id && subscription.SubscriptionName == workflowSubscriptionUniqueName);
                        if (existingSubscription != null)
                        {
                            throw new Exception($"WorkflowSubscriptionUniqueName \"{workflowSubscriptionUniqueName}\" already exists.");
                        }
                    }

                    var workflowSubscription = new WorkflowSubscription(context)
                    {
                        DefinitionId = workflowfDefinition.Id,
                        Enabled = true,
                        Name = workflowSubscriptionUniqueName
                    };
                    // Only WorkflowStart is registered, so GetWorkflowSubscriptions reports this
                    // subscription as manual start only.
                    var eventTypes = new List<string> { "WorkflowStart" };
                    workflowSubscription.EventTypes = eventTypes;
                    // Both ids are stored as GUID strings, matching how GetWorkflowSubscriptions
                    // and GetTaskListId parse them.
                    workflowSubscription.SetProperty("TaskListId", taskListGuid.ToString());
                    workflowSubscription.SetProperty("HistoryListId", historyListGuid);

                    workflowSubscriptionService.PublishSubscriptionForList(workflowSubscription, listId);
                    context.ExecuteQuery("Workflow4Service.AddWorkflowToList(3)");
                    // The list's subscriptions were cached by the duplicate check above, before this one was added.
                    Caching.Remove(AppCachingKeys.GetWithSiteIdNoLanguage("GetWorkflowSubscriptions", listId));

                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }

        }
        /// <summary>
        /// Terminates the item's Started or Suspended instances that belong to one of the list's
        /// subscriptions, then sets each of their tasks' Status to "Deferred".
        /// </summary>
        public void TerminateWorkflow(Guid listId, int itemId, string workflowName, string siteId = "")
        {
            try
            {
                string tenantSiteUrl = "";
                // With a siteId, a first context is opened only to read that site's web URL; the
                // second context below is then created for that URL, or with an empty URL
                // otherwise.
                if (!string.IsNullOrEmpty(siteId))
                {
                    using (ClientContext context = GetClientContext())
                    {
                        var web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);
                        tenantSiteUrl = web.Url;
                    }
                }

                using (var context = CreateClientContext(tenantSiteUrl))
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);
                    var manager = new WorkflowServicesManager(context, web);
                    var workflowInstanceService = manager.GetWorkflowInstanceService();
                    var wfInstanceCollection = workflowInstanceService.EnumerateInstancesForListItem(listId, itemId);
                    // Instances and subscriptions are loaded together in one round trip.
                    context.Load(wfInstanceCollection);
                    var workflowSubscriptionService = manager.GetWorkflowSubscriptionService();
                    var subscriptions = workflowSubscriptionService.EnumerateSubscriptionsByList(listId);
                    context.Load(subscriptions);
                    context.ExecuteQuery("Workflow4Service.TerminateWorkflow");
                    // A list with no subscriptions ends the call quietly, without terminating
                    // anything.
                    if (subscriptions == null || subscriptions.Count == 0) return;
                    foreach (var instance in wfInstanceCollection)
                    {
                        if (subscriptions.Any(subscription => (instance.WorkflowSubscriptionId == subscription.Id)))
                        {
                            if (instance.Status == WorkflowStatus.Started || instance.Status == WorkflowStatus.Suspended)
                            {
                                // Tasks are gathered by instance id, for the same siteId, before
                                // the terminate request for that instance is sent.
                                var tasks = GetAllTasksByInstance(instance.Id, siteId);
                                workflowInstanceService.TerminateWorkflow(instance);
                                // Each termination is sent right away, so there is one round trip
                                // per matching instance.
                                context.ExecuteQuery("Workflow4Service.TerminateWorkflow(2)");

                                if (tasks != null && tasks.Count > 0)
                                {
                                    // Every task is looked up in the list named by the first
                                    // task's TaskListId.
                                    var taskList = web.Lists.GetById(tasks[0].TaskListId);
                                    context.Load(taskList);
                                    foreach (var task in tasks)
                                    {
                                        var listItem = taskList.GetItemById(task.TaskId);
                                        context.Load(listItem, f => f["Status"]);
                                        // Each task takes two round trips: one loads its current
                                        // Status, the next writes "Deferred".
                                        context.ExecuteQuery("Workflow4Service.TerminateWorkflow(3)");


                                        listItem["Status"] = "Deferred";
                                        listItem.Update();
                                        context.ExecuteQuery("Workflow4Service.(4)");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                throw;
            }
        }
    }
}
