/*
 * Wires the library, opens a simulated request that carries the site URL as SPHostUrl, and makes
 * sure the site has an Announcements list. It then adds an item through the list service, reads it
 * back by title and runs a workflow on it. After that it runs the Cosmos jobs and the activity
 * stream jobs, with the earlier ok on the right of each &&, so these jobs still run after a
 * failure. The exit code is 0 only if every part passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WorkflowServices;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Examples.InterchangeServices
{
    /// <summary>
    /// Wires the library as its web app would, makes a site with an "Announcements" list in the
    /// SharePoint stand-in, then adds an item through the list service and reads it back, and runs a workflow on it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first argument names the site, and without one the default URL is used.
            var siteUrl = args.FirstOrDefault() ?? "http://127.0.0.1/sites/intranet";
            // Wire must come before BeginRequest and before any ObjectFactory call, since it fills
            // the container and the AppManager slots.
            CompositionRoot.Wire();
            // The site URL is escaped so it travels intact as the SPHostUrl query value.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx?SPHostUrl=" + Uri.EscapeDataString(siteUrl));

            using (var ctx = new ClientContext(siteUrl))
            {
                // The list, with a Note field named Body, is created only when no list of that
                // title exists, so reruns reuse it.
                if (ctx.Web.Lists.Cast<List>().All(l => l.Title != "Announcements"))
                {
                    var list = ctx.Web.Lists.Add(new ListCreationInformation { Title = "Announcements", TemplateType = (int)ListTemplateType.GenericList });
                    list.Fields.AddFieldAsXml("<Field Type=\"Note\" Name=\"Body\" DisplayName=\"Body\" />", true, AddFieldOptions.AddFieldInternalNameHint);
                    ctx.ExecuteQuery();
                }
            }

            var lists = ObjectFactory.Get<IListService>();
            lists.SpCurrentSiteUrl = siteUrl;
            // RunWorkflow is handed this same token for the workflow service.
            lists.SpAccessToken = "Credential {\"UserName\":\"editor\",\"Password\":\"example\",\"Domain\":\"INTRANET\"}";

            // The timestamp in the title makes each run's item distinct, so the read-back below
            // expects exactly one match on Title.
            var title = "Welcome " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var id = lists.AddListContent("Announcements", "Title", title, new Dictionary<string, string> { { "Title", title }, { "Body", "Added through the list service." } }, languageNeutralQuery: true);
            Console.WriteLine($"Added item {id} to Announcements on {siteUrl}");

            var items = lists.GetItemsFromList("Announcements", new Dictionary<string, string> { { "Title", title } }, new List<string> { "ID", "Title", "Body" }, languageNeutralQuery: true);
            foreach (var item in items)
            {
                Console.WriteLine($"Read back item {item.Id}: {item["Title"]} - {item["Body"]}");
            }
            // RunWorkflow runs only if exactly one item came back. The id returned as a string by
            // AddListContent is parsed into the item id.
            var ok = items.Count == 1 && RunWorkflow(siteUrl, lists.SpAccessToken, int.Parse(id));
            // CosmosJobs.Run is on the left, so it runs even when ok is already false.
            ok = CosmosJobs.Run() && ok;
            // The Cosmos jobs of the activity stream, event subscription, database explorer and log query services, on a site of their own.
            ok = ActivityStreamJobs.Run(Guid.NewGuid().ToString()) && ok;
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Publishes an "Approval" workflow definition to the site as its administrator would, then through the workflow
        /// service adds it to the list, starts it on the item, lists the item's running instances and terminates them.
        /// </summary>
        static bool RunWorkflow(string siteUrl, string token, int itemId)
        {
            Guid listId;
            // Creates the Workflow Tasks list with template type 171 and publishes the Approval
            // definition, each only if it is missing.
            using (var ctx = new ClientContext(siteUrl))
            {
                if (ctx.Web.Lists.Cast<List>().All(l => l.Title != "Workflow Tasks"))
                    ctx.Web.Lists.Add(new ListCreationInformation { Title = "Workflow Tasks", TemplateType = 171 });
                var deployment = new WorkflowServicesManager(ctx, ctx.Web).GetWorkflowDeploymentService();
                if (!deployment.EnumerateDefinitions(true).Any(d => d.DisplayName == "Approval"))
                {
                    // The saved definition's value is only available after ExecuteQuery, so
                    // publishing has to follow it.
                    var definition = deployment.SaveDefinition(new WorkflowDefinition(ctx) { DisplayName = "Approval" });
                    ctx.ExecuteQuery();
                    deployment.PublishDefinition(definition.Value);
                }
                // The list Id becomes readable only after the ExecuteQuery below loads it.
                listId = ctx.Web.Lists.GetByTitle("Announcements").Id;
                ctx.ExecuteQuery();
            }

            var workflows = ObjectFactory.Get<IWorkflowService>();
            workflows.SpCurrentSiteUrl = siteUrl;
            workflows.SpAccessToken = token;
            // The subscription is added only once. Single below throws if none, or more than one,
            // is named Approval.
            if (!workflows.GetWorkflowSubscriptions(listId).Any(s => s.SubscriptionName == "Approval"))
                workflows.AddWorkflowToList(listId, "Approval", "Approval", "Workflow Tasks", "Workflow History");
            var subscription = workflows.GetWorkflowSubscriptions(listId).Single(s => s.SubscriptionName == "Approval");
            Console.WriteLine($"Workflow {subscription.SubscriptionName} starts: manual {subscription.WorkflowStartManual}, on item added {subscription.WorkflowStartOnItemAdded}, on item updated {subscription.WorkflowStartOnItemUpdated}");
            // The workflow is started by the subscription's Guid passed as a string.
            var started = workflows.StartWorkflowOnListItem(listId, itemId, subscription.SubscriptionId.ToString());
            Console.WriteLine($"Started workflow {subscription.SubscriptionName} on item {itemId}: instance {started.Id}, {started.Status}");
            var running = workflows.GetWorkflowInstancesForListItem(listId, itemId);
            Console.WriteLine($"Running on item {itemId}: {string.Join(", ", running.Select(r => r.Id + " " + r.Status))}");
            // Termination goes by subscription name, and afterwards no running instance is
            // expected.
            workflows.TerminateWorkflow(listId, itemId, "Approval");
            var left = workflows.GetWorkflowInstancesForListItem(listId, itemId).Count;
            Console.WriteLine($"Running after terminate: {left}");
            return running.Count == 1 && left == 0;
        }
    }
}
