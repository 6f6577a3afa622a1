/*
 * Drives the event subscription, activity stream, Cosmos DB explorer and Application Insights
 * query services in the order a client would. Results feed later steps: the news subscription
 * created first is what the activity subscription subscribes to and what the explorer later
 * renames. Every service call goes through Call, which blocks and unwraps the response data.
 * Refused expects an ApiException and prints its messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.AppInsights;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using Zenlatro.Interchange.Core.Interfaces.AppInsights;
using Zenlatro.Interchange.Core.Interfaces.CosmosDb;
using MonitoredResourceType = Zenlatro.Common.Entities.ActivityStreams.MonitoredResourceType;
using User = Zenlatro.Common.Entities.User;

namespace Zenlatro.Examples.InterchangeServices
{
    /// <summary>
    /// The Cosmos jobs of the event subscription, activity stream, database explorer and log query services, as a signed-in
    /// user's requests would call them; each ends with a mistake the service turns away.
    /// </summary>
    public static class ActivityStreamJobs
    {
        /// <summary>
        /// Every document and query in the run uses this tenant; the site id comes from the caller.
        /// </summary>
        const string Tenant = "example-tenant";

        public static bool Run(string siteId)
        {
            // Called first so that the containers the services read and write are set up before
            // any request.
            CompositionRoot.MakeCosmosContainers(ContainerExplorer.EventSubscriptionsContainer, ContainerExplorer.ActivitySubscriptionsContainer,
                ContainerExplorer.StreamActivitiesContainer, ContainerExplorer.OtherContainer);
            // This user makes every user-scoped request. GroupIds is empty, so the user is in no
            // group.
            var user = new User("ann", "Ann Example", "ann@example.com") { EmailAddress = "ann@example.com", TenantId = Tenant, SiteId = siteId, LanguageId = "1033", GroupIds = new HashSet<string>() };

            // Event subscriptions: one made disabled, updated and deleted; one made new, activated, touched and disabled.
            var subscriptions = ObjectFactory.Get<IEventSubscriptionsService>();
            // The client fills in the pushing agent's resource name and authorization code, and sends the id of a new subscription.
            EventSubscription Template(string agent)
            {
                // Each call gets a new template and a new random id, so the subscriptions made
                // from it never share an id.
                var template = Call(subscriptions.GetNewTemplate(Tenant, siteId, MonitoredResourceType.Push.Id));
                template.MonitoredResource.Properties[MonitoredResourceType.ResourceName] = agent;
                template.MonitoredResource.Properties[MonitoredResourceType.PushAuthorizationCodeName] = "agent-code";
                template.Id = Guid.NewGuid().ToString();
                return template;
            }
            var es = Template("pushed-news");
            es.Status = SubscriptionStatus.Disabled;
            // CreateAsync returns the stored subscription, which replaces the local copy so later
            // calls send what the service saved.
            es = Call(subscriptions.CreateAsync(es));
            es.Name = "Pushed news";
            // Interpolated parts are evaluated left to right, so the update runs before the
            // delete.
            Console.WriteLine($"Event subscription {es.Id}: {Call(subscriptions.UpdateAsync(es)).Name}, {Call(subscriptions.DeleteAsync(siteId, es.Id))}");
            var news = Template("news");
            news = Call(subscriptions.CreateAsync(news));
            // Activate, touch and disable run in that order, and each prints the status the
            // service returned.
            Console.WriteLine($"Event subscription {news.Name}: activated {Call(subscriptions.ActivateAsync(siteId, news.Id)).StatusName}; {Call(subscriptions.TouchAsync(siteId, news.Id))}; " +
                $"disabled {Call(subscriptions.DisableAsync(siteId, news.Id)).StatusName}");
            Console.WriteLine("Listed: " + string.Join(", ", Call(subscriptions.ListAsync(new EventSubscriptionsFilter { TenantId = Tenant, SiteId = siteId })).Contents.Select(s => s.Name + " " + s.StatusName)));
            Console.WriteLine("Activity types: " + string.Join(", ", Call(subscriptions.ListActivityTypesAsync(new ActivityTypesFilter { TenantId = Tenant, SiteId = siteId }))));
            // This subscription differs from the others only in its user filter naming two groups,
            // which the service is expected to refuse.
            var twoGroups = Template("grouped-news");
            twoGroups.UserFilter = new UserSubscriptionFilter { Groups = new HashSet<IdName> { new IdName("g-sales", "Sales"), new IdName("g-support", "Support") } };
            Refused(() => subscriptions.CreateAsync(twoGroups).GetAwaiter().GetResult());

            // Activity stream: a subscription to "news" disabled, activated and deleted; a post listed, saved, counted and hidden.
            var stream = ObjectFactory.Get<IActivityStreamService>();
            // The activity subscription refers to the news subscription by id and name; news is
            // disabled at this point.
            var mine = Call(stream.CreateSubscriptionAsync(new ActivitySubscription { TenantId = Tenant, SiteId = siteId, User = user, Name = news.Name,
                EventSubscription = new EventSubscriptionBase(news.Id, news.Name) }, user));
            // The list count is taken while the subscription still exists, before the delete later
            // in the same string.
            Console.WriteLine($"Activity subscription {mine.Id}: {Call(stream.DisableSubscriptionAsync(siteId, user.Id, mine.Id)).Status}, " +
                $"{Call(stream.ActivateSubscriptionAsync(siteId, user.Id, mine.Id)).Status}, " +
                $"{Call(stream.ListSubscriptionsAsync(new ActivitySubscriptionsFilter { TenantId = Tenant, SiteId = siteId, UserId = user.Id })).Contents.Count} listed, " +
                Call(stream.DeleteSubscriptionAsync(siteId, user.Id, mine.Id)));
            // The post carries an empty user filter. Run later requires the post to appear in this
            // user's stream.
            var post = new StreamActivity { TenantId = Tenant, SiteId = siteId, EventSubscription = new EventSubscriptionBase { UserFilter = new UserSubscriptionFilter() },
                Activity = new Activity { Object = new ActivityObject { Name = "Canteen opens at noon", Content = "Soup of the day." } } };
            // The id returned by the upsert is the one the save, the deletes and the final check
            // all use.
            var id = Call(stream.UpsertStreamActivityAsync(post, user)).id;
            var filter = new UserStreamActivityFilter { TenantId = Tenant, SiteId = siteId, User = user };
            var posted = Call(stream.ListUserActivityAsync(filter)).Contents;
            Console.WriteLine($"Posted {id}; stream: " + string.Join(", ", posted.Select(a => a.Activity.Object.Name)));
            // Saving into the folder "Later" is what the per-folder counts and the Later listing
            // then show.
            Call(stream.UpsertSavedUserActivityAsync(siteId, user, id, "Later"));
            Console.WriteLine("Saved: " + string.Join(", ", Call(stream.FindSavedUserActivityCountsAsync(siteId, user.Id)).Select(c => c.Folder + " " + c.Total)) +
                "; in Later: " + Call(stream.ListSavedUserActivityAsync(new UserStreamActivityFilter { TenantId = Tenant, SiteId = siteId, User = user, Folder = "Later" })).Contents.Count);
            Call(stream.DeleteSavedUserActivityAsync(siteId, user.Id, id));
            Call(stream.DeleteUserActivityAsync(siteId, user.Id, id));
            // This reuses the earlier filter; a count of zero is one of the conditions Run returns
            // on.
            var left = Call(stream.ListUserActivityAsync(filter)).Contents.Count;
            Console.WriteLine("Stream after hiding the post: " + left);
            // An activity subscription with no tenant, site or event subscription id is the
            // request that should be refused.
            Refused(() => stream.CreateSubscriptionAsync(new ActivitySubscription { EventSubscription = new EventSubscriptionBase() }, user).GetAwaiter().GetResult());

            // Database explorer: the event subscriptions of the site, counted by name, then one renamed by hand.
            var cosmos = ObjectFactory.Get<ICosmosDbService>();
            // Counts the site's event subscription documents grouped by name; Rows prints each
            // row's values joined by spaces.
            var query = new ContainerExplorerQuery(ContainerExplorer.EventSubscriptionsContainer.Name) { TenantId = Tenant, SiteId = siteId, EntityTypeValue = EventSubscription.Entity_Type,
                Select = "c.Name, count(1) AS Total", GroupBy = "c.Name" };
            Console.WriteLine("Explorer: " + Rows(Call(cosmos.QueryAsync(query))) + $"; {Call(cosmos.ListQueriesAsync(siteId)).Count} saved and default queries");
            // IdValue narrows the query to the news document; Single throws if the query finds no
            // match or more than one.
            var document = Call(cosmos.QueryAsync(new ContainerExplorerQuery(ContainerExplorer.EventSubscriptionsContainer.Name) { TenantId = Tenant, SiteId = siteId,
                EntityTypeValue = EventSubscription.Entity_Type, IdValue = news.Id })).Contents.Single();
            document["Name"] = "Renamed news";
            // The document is edited as a raw dictionary and written back by id and site partition
            // key, without going through the subscription service.
            var updated = Call(cosmos.UpdateAsync(user.UserPrincipalName, new UpdateRequest { ContainerName = query.ContainerName, PartitionKey = siteId, Id = news.Id,
                JsonObject = Newtonsoft.Json.JsonConvert.SerializeObject(document) }));
            // Reading back through the subscription service shows whether the raw edit took
            // effect; Run checks for the new name.
            var renamed = Call(subscriptions.FindByIdAsync(siteId, news.Id)).Name;
            Console.WriteLine(updated + ": " + renamed);
            Refused(() => cosmos.QueryAsync(new ContainerExplorerQuery { TenantId = Tenant, SiteId = siteId }).GetAwaiter().GetResult());

            // Log queries: the default ones saved for the site, those of one table listed, one deleted, one run.
            var insights = ObjectFactory.Get<IAppInsightsService>();
            // Saves the site's default queries for the host name given, so the listing below has
            // entries to find.
            Console.WriteLine(Call(insights.LoadDefaultQueriesAsync(Tenant, siteId, "intranet.example.com", true, true)));
            var tables = new HashSet<string> { "AppMgrTraces" };
            var saved = Call(insights.ListQueriesAsync(siteId, tables));
            // Deletes the first query listed; the second listing shows the count after the delete.
            Call(insights.DeleteQueryAsync(siteId, saved[0].id));
            Console.WriteLine($"AppMgrTraces queries: {saved.Count}, after deleting \"{saved[0].id}\": {Call(insights.ListQueriesAsync(siteId, tables)).Count}");
            // Single throws unless exactly one listed query has this id, so it must not be the
            // query deleted above.
            var errors = Call(insights.QueryAsync(saved.Single(q => q.id == "AppMgr Errors")));
            Console.WriteLine($"AppMgr Errors of intranet.example.com: {errors.Count} in the last 24 hours, the latest \"{errors.FirstOrDefault()?.Message}\"");
            // The function app's saved "Social Function Errors" (its delivery triggers' rows of severity 3 and up) run for the site its data-file rows are of.
            var social = Call(insights.ListQueriesAsync(siteId, new HashSet<string> { "SocialFunctionTraces" })).Single(q => q.id == "Social Function Errors");
            // Changing SiteId runs the saved query against another site's data.
            social.SiteId = "example-site";
            foreach (var log in Call(insights.QueryAsync(social)))
                Console.WriteLine($"Social Function Errors of example-site: {log.OperationName} {AILogEntry.SeverityLevelLabels[log.SeverityLevel]} \"{log.Message}\"");
            Refused(() => insights.QueryAsync(new AITableQuery()).GetAwaiter().GetResult());
            return posted.Any(a => a.id == id) && left == 0 && renamed == "Renamed news" && errors.Count > 0;
        }

        /// <summary>
        /// Blocks on the task and returns only the response's Data, so the whole example runs
        /// synchronously.
        /// </summary>
        static T Call<T>(System.Threading.Tasks.Task<ApiResponse<T>> call) => call.GetAwaiter().GetResult().Data;

        /// <summary>
        /// Each row becomes its values joined by spaces, in dictionary order, and rows are joined
        /// by commas.
        /// </summary>
        static string Rows(Page<Dictionary<string, object>> page) => string.Join(", ", page.Contents.Select(r => string.Join(" ", r.Values)));

        static void Refused(Action call)
        {
            try
            {
                call();
                // Reaching this line means no ApiException was thrown. This exception is not
                // caught below, so it ends the run.
                throw new InvalidOperationException("The mistake was not refused");
            }
            catch (ApiException e)
            {
                // The service's error messages are printed and the run carries on.
                Console.WriteLine("Refused: " + e.ErrorResponse.JoinMessages());
            }
        }
    }
}
