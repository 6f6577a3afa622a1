/*
 * Tests the workflow service on a SharePoint site made per test with a Requests list and a
 * Workflow Tasks list. SiteWithApproval adds one item and saves and publishes an Approval
 * definition through the client object model. It returns the site URL and list id the service
 * calls need. The tests then attach that definition to the list and start, read and end an
 * instance on item 1. A second attachment under the same name must be refused.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WorkflowServices;
using Xunit;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Services.Tests
{
    public class WorkflowTests
    {
        static WorkflowTests()
        {
            CompositionRoot.Wire();
        }

        /// <summary>A new site whose "Requests" list holds one item, with an "Approval" definition its administrator has published.</summary>
        static (string SiteUrl, Guid ListId) SiteWithApproval()
        {
            var siteUrl = ContentTests.NewSite("Requests", "Workflow Tasks");
            using (var ctx = new ClientContext(siteUrl))
            {
                var list = ctx.Web.Lists.GetByTitle("Requests");
                // The first item in the new list gets id 1, the item id the tests pass below.
                var item = list.AddItem(new ListItemCreationInformation());
                item["Title"] = "Laptop";
                item.Update();
                var deployment = new WorkflowServicesManager(ctx, ctx.Web).GetWorkflowDeploymentService();
                var definition = deployment.SaveDefinition(new WorkflowDefinition(ctx) { DisplayName = "Approval" });
                ctx.Load(list, l => l.Id);
                // This round trip sends the item, the definition save and the list id load
                // together. The definition's Value is only filled after it, so publishing has to
                // wait for this call.
                ctx.ExecuteQuery();
                deployment.PublishDefinition(definition.Value);
                // A second round trip carries the publish, and only after it is the definition
                // available for AddWorkflowToList.
                ctx.ExecuteQuery();
                return (siteUrl, list.Id);
            }
        }

        [Fact]
        public void WorkflowAddedToAListRunsOnAnItemUntilTerminated()
        {
            var (siteUrl, listId) = SiteWithApproval();
            var workflows = ContentTests.Service<IWorkflowService>(siteUrl);

            workflows.AddWorkflowToList(listId, "Approval", "Approval", "Workflow Tasks", "");
            var subscription = workflows.GetWorkflowSubscriptions(listId).Single();
            // Added to start by hand alone.
            Assert.Equal((true, false, false), (subscription.WorkflowStartManual, subscription.WorkflowStartOnItemAdded, subscription.WorkflowStartOnItemUpdated));
            // Starting takes item id 1 and the subscription id as a string; the returned instance
            // reports its status.
            var started = workflows.StartWorkflowOnListItem(listId, 1, subscription.SubscriptionId.ToString());

            Assert.Equal("Started", started.Status);
            Assert.Equal(started.Id, workflows.GetWorkflowInstancesForListItem(listId, 1).Single().Id);
            // Termination finds the instance by item and workflow name; afterwards no instance is
            // listed for the item.
            workflows.TerminateWorkflow(listId, 1, "Approval");
            Assert.Empty(workflows.GetWorkflowInstancesForListItem(listId, 1));
        }

        [Fact]
        public void TheSameWorkflowIsAddedToAListOnce()
        {
            var (siteUrl, listId) = SiteWithApproval();
            var workflows = ContentTests.Service<IWorkflowService>(siteUrl);

            workflows.AddWorkflowToList(listId, "Approval", "Approval", "Workflow Tasks", "");
            // Assert.Throws matches the exact type, so the service must throw Exception itself,
            // not a subclass, on the second add.
            var ex = Assert.Throws<Exception>(() => workflows.AddWorkflowToList(listId, "Approval", "Approval", "Workflow Tasks", ""));
            Assert.Contains("already exists", ex.Message);
        }
    }
}
