/*
 * Drives the activity stream, event subscription, container explorer and App Insights log services
 * through ObjectFactory. The static constructor wires the composition root and makes the needed
 * Cosmos containers once. Each test calls NewSite to start a request context and get a fresh site
 * id, which serves as the partition key. That way tests share one tenant yet see only their own
 * documents. Subscriptions start from the service's own push template and are then created, so the
 * service's rules apply to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Examples.InterchangeServices;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using Zenlatro.Interchange.Core.Interfaces.AppInsights;
using Zenlatro.Interchange.Core.Interfaces.CosmosDb;
using MonitoredResourceType = Zenlatro.Common.Entities.ActivityStreams.MonitoredResourceType;
using User = Zenlatro.Common.Entities.User;

namespace Zenlatro.Interchange.Services.Tests
{
    /// <summary>
    /// The activity stream, event subscription, database explorer and log query services on the Cosmos stand-in, each on a
    /// site of its own.
    /// </summary>
    public class ActivityStreamRepositoryTests
    {
        /// <summary>
        /// Every test uses this tenant; a per-test site id is what keeps tests apart.
        /// </summary>
        const string Tenant = "tests-tenant";

        static ActivityStreamRepositoryTests()
        {
            CompositionRoot.Wire();
            CompositionRoot.MakeCosmosContainers(ContainerExplorer.EventSubscriptionsContainer, ContainerExplorer.ActivitySubscriptionsContainer,
                ContainerExplorer.StreamActivitiesContainer, ContainerExplorer.OtherContainer);
        }

        static string NewSite()
        {
            // The request context is started before any service call. A random GUID as the site id
            // keeps each test's partition apart from every earlier run.
            CompositionRoot.BeginRequest("http://127.0.0.1/app/default.aspx");
            return Guid.NewGuid().ToString();
        }

        /// <summary>A new push subscription as the client fills it in: the pushing agent's resource name and authorization code.</summary>
        static async Task<EventSubscription> TemplateAsync(string siteId)
        {
            var es = (await ObjectFactory.Get<IEventSubscriptionsService>().GetNewTemplate(Tenant, siteId, MonitoredResourceType.Push.Id)).Data;
            // A GUID suffix gives each subscription on a site its own resource name.
            es.MonitoredResource.Properties[MonitoredResourceType.ResourceName] = "agent-" + Guid.NewGuid();
            es.MonitoredResource.Properties[MonitoredResourceType.PushAuthorizationCodeName] = "code";
            return es;
        }

        static async Task<EventSubscription> CreateSubscriptionAsync(string siteId)
        {
            var es = await TemplateAsync(siteId);
            // The client sets the id before CreateAsync. The method returns the object the service
            // sent back, not the local one.
            es.Id = Guid.NewGuid().ToString();
            return (await ObjectFactory.Get<IEventSubscriptionsService>().CreateAsync(es)).Data;
        }

        [Fact]
        public async Task APostIsListedSavedInAFolderAndHiddenForItsReader()
        {
            var siteId = NewSite();
            // An empty GroupIds set puts the user in no explicit group.
            var user = new User("ann", "Ann", "ann@tests") { TenantId = Tenant, SiteId = siteId, GroupIds = new HashSet<string>() };
            var stream = ObjectFactory.Get<IActivityStreamService>();
            var post = new StreamActivity { TenantId = Tenant, SiteId = siteId, EventSubscription = new EventSubscriptionBase { UserFilter = new UserSubscriptionFilter() },
                Activity = new Activity { Object = new ActivityObject { Name = "Canteen" } } };
            // Data.id is the stored activity's id; the save and delete calls below refer to the
            // post by it.
            var id = (await stream.UpsertStreamActivityAsync(post, user)).Data.id;
            var filter = new UserStreamActivityFilter { TenantId = Tenant, SiteId = siteId, User = user };
            Assert.Equal("Canteen", (await stream.ListUserActivityAsync(filter)).Data.Contents.Single().Activity.Object.Name);

            await stream.UpsertSavedUserActivityAsync(siteId, user, id, "Later");
            var counts = (await stream.FindSavedUserActivityCountsAsync(siteId, user.Id)).Data;
            // After one save, the named folder and a "*" row each report the one post.
            Assert.Equal(new[] { "Later 1", "* 1" }, counts.Select(c => c.Folder + " " + c.Total));

            // The post reaches Ann through the site's everyone group: deleting it hides it for her alone.
            await stream.DeleteUserActivityAsync(siteId, user.Id, id);
            Assert.Empty((await stream.ListUserActivityAsync(filter)).Data.Contents);
            var bob = new User("bob", "Bob", "bob@tests") { TenantId = Tenant, SiteId = siteId, GroupIds = new HashSet<string>() };
            // A second user on the same site, also without groups, still sees the post. So the
            // delete hides it per reader and does not remove the activity.
            Assert.Single((await stream.ListUserActivityAsync(new UserStreamActivityFilter { TenantId = Tenant, SiteId = siteId, User = bob })).Data.Contents);
        }

        [Fact]
        public async Task AnEventSubscriptionIsActivatedDisabledAndListedWithItsStatus()
        {
            var siteId = NewSite();
            var subscriptions = ObjectFactory.Get<IEventSubscriptionsService>();
            var es = await CreateSubscriptionAsync(siteId);

            // Activate returns SyncingUsers and Disable returns Disabling, transitional states
            // rather than end states; each is read from the object the call returns.
            Assert.Equal(SubscriptionStatus.SyncingUsers, (await subscriptions.ActivateAsync(siteId, es.Id)).Data.Status);
            Assert.Equal(SubscriptionStatus.Disabling, (await subscriptions.DisableAsync(siteId, es.Id)).Data.Status);
            // The subscription's own rules: a user filter reaches one group, so one of two groups is refused and nothing is stored.
            var twoGroups = await TemplateAsync(siteId);
            twoGroups.UserFilter = new UserSubscriptionFilter { Groups = new HashSet<IdName> { new IdName("g1", "One"), new IdName("g2", "Two") } };
            // The refusal comes as a thrown ApiException, not an error response. The expected text
            // is looked for in all its messages joined.
            var refused = await Assert.ThrowsAsync<ApiException>(() => subscriptions.CreateAsync(twoGroups));
            Assert.Contains("only 1 group can be provided", refused.ErrorResponse.JoinMessages());

            // Listing the site yields only the first subscription, so the refused one was never
            // stored. Its status still reads Disabling from the earlier call.
            var listed = (await subscriptions.ListAsync(new EventSubscriptionsFilter { TenantId = Tenant, SiteId = siteId })).Data.Contents.Single();
            Assert.Equal((es.Id, SubscriptionStatus.Disabling), (listed.Id, listed.Status));
        }

        [Fact]
        public async Task TheExplorerCountsByGroupAndReplacesADocument()
        {
            var siteId = NewSite();
            var es = await CreateSubscriptionAsync(siteId);
            await CreateSubscriptionAsync(siteId);
            var cosmos = ObjectFactory.Get<ICosmosDbService>();
            // Tenant, site and entity type scope the query to this site's event subscriptions.
            // Select and GroupBy are SQL fragments over the alias c.
            var query = new ContainerExplorerQuery(ContainerExplorer.EventSubscriptionsContainer.Name) { TenantId = Tenant, SiteId = siteId,
                EntityTypeValue = EventSubscription.Entity_Type, Select = "c.Name, count(1) AS Total", GroupBy = "c.Name" };
            var row = (await cosmos.QueryAsync(query)).Data.Contents.Single();
            // Both subscriptions keep the template's name, so grouping by c.Name gives one row
            // counting 2. Converting the value instead of casting accepts whatever numeric type
            // the row holds.
            Assert.Equal(2L, Convert.ToInt64(row["Total"]));

            // The replacement is a whole JSON document. It carries the subscription's id, the site
            // as PartitionKey and EntityType ES, so the same scoped query still finds it.
            var document = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object> { { "id", es.Id }, { "PartitionKey", siteId }, { "EntityType", "ES" }, { "Name", "Renamed" } });
            await cosmos.UpdateAsync("tests", new UpdateRequest { ContainerName = query.ContainerName, PartitionKey = siteId, Id = es.Id, JsonObject = document });
            query.Select = "c.Name";
            // Clearing GroupBy and setting IdValue reuses the scoped query to read back just the
            // replaced document.
            query.GroupBy = null;
            query.IdValue = es.Id;
            Assert.Equal("Renamed", (await cosmos.QueryAsync(query)).Data.Contents.Single()["Name"]);
        }

        [Fact]
        public async Task TheDefaultLogQueriesAreSavedAndListedByTable()
        {
            var siteId = NewSite();
            var insights = ObjectFactory.Get<IAppInsightsService>();
            await insights.LoadDefaultQueriesAsync(Tenant, siteId, "tests.example.com", false, true);
            var tables = new HashSet<string> { "ActivityStreamFunctionTraces" };
            var saved = (await insights.ListQueriesAsync(siteId, tables)).Data;
            // The function-traces table holds four of the default queries. Deleting the first by
            // its id leaves three when the same table is listed again.
            Assert.Equal(4, saved.Count);

            await insights.DeleteQueryAsync(siteId, saved[0].id);
            Assert.Equal(3, (await insights.ListQueriesAsync(siteId, tables)).Data.Count);

            // Run on the App Insights stand-in: the last 24 hours' rows of severity 3 and up of the site's Dns, newest first.
            var errors = (await insights.ListQueriesAsync(siteId, new HashSet<string> { "AppMgrTraces" })).Data.Single(q => q.id == "AppMgr Errors");
            Assert.Equal(new[] { "The reactions container answered 429", "A stream activity could not be parsed" }, (await insights.QueryAsync(errors)).Data.Select(l => l.Message));

            // The function app's: the table's default predicate (operation_Name in the activity stream triggers) and severity 3 and up, for
            // the site its rows are of; the digest trigger's error, the delivered info, yesterday's and the other site's rows are left out.
            var functionErrors = saved.Single(q => q.id == "Activity Streams Function Errors");
            // Setting SiteId on the saved query points it at the site the function rows belong to,
            // not the random test site.
            functionErrors.SiteId = "tests-site";
            Assert.Equal(new[] { "CalendarEventsQueueTrigger A calendar event could not be read: the calendar was not found", "SharePointEventsQueueTrigger A SharePoint event was dropped: the list is gone" },
                (await insights.QueryAsync(functionErrors)).Data.Select(l => l.OperationName + " " + l.Message));
        }
    }
}
