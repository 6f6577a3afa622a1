/*
 * Stores event subscriptions and activity types per site through the CosmosEntityRepository
 * helpers, each in its own container and partition. Listing subscriptions builds parameterized SQL
 * from whichever filter fields are set, pages it and translates each label into the filter's
 * language. Updates read the stored subscription, change it, stamp ActionDate and replace it by
 * id, so an unknown id is a not-found ApiException. Activity types merge the site's stored ones
 * with four built-in standard ones, a stored type hiding the standard one with the same Type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Interchange.Core.Interfaces.ActivityStreams;
using static Zenlatro.Logging.TraceEvents;
using MonitoredResourceType = Zenlatro.Common.Entities.ActivityStreams.MonitoredResourceType;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// Event subscriptions in the eventsubscriptions container (partition: the site), and the activity types in the other
    /// container (partition "AT" + site). The standard activity types are offered until a site stores its own version.
    /// </summary>
    internal class EventSubscriptionsRepository : CosmosEntityRepository, IEventSubscriptionsRepository
    {
        private static readonly ContainerExplorer Subscriptions = ContainerExplorer.EventSubscriptionsContainer;
        private static readonly ContainerExplorer Types = ContainerExplorer.OtherContainer;

        public EventSubscriptionsRepository(CosmosDbClient cosmos) : base(cosmos)
        {
        }

        public async Task<EventSubscription> FindByIdAsync(string siteId, string id)
        {
            Log.Debug($"EventSubscriptionsRepository.FindByIdAsync: siteId = {siteId}, id = {id}");
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(id), id);
            // Gives null when the subscription is not in the site's partition; FindAsync turns
            // that into not found.
            return await ReadAsync<EventSubscription>(Subscriptions, id, EventSubscription.BuildPartitionKey(siteId));
        }

        public async Task<Page<EventSubscription>> ListAsync(EventSubscriptionsFilter filter)
        {
            Log.Debug($"EventSubscriptionsRepository.ListAsync: filter = {filter}");
            Validator.AssertNotNull(nameof(filter), filter);
            Validator.AssertNotEmpty("SiteId", filter.SiteId);
            var parameters = new Dictionary<string, object> { { "@et", EventSubscription.Entity_Type } };
            var sql = "SELECT * FROM c WHERE c.EntityType = @et";
            // Each Where adds its condition only when the value is neither null nor an empty
            // string, so unset filter fields narrow nothing.
            sql += Where(parameters, "c.TenantId", "@tenant", filter.TenantId);
            sql += Where(parameters, "c.MonitoredResource.ResourceType.Id", "@mrt", filter.MonitoredResourceTypeId);
            // The enum is cast to a nullable int, so a null status skips the condition and a set
            // one is compared as a number.
            sql += Where(parameters, "c.Status", "@status", (int?)filter.SubscriptionStatus);
            sql += Where(parameters, "c.IsRequired", "@required", filter.IsRequired);
            // The authorization code is a named entry of the resource's Properties; its name from
            // MonitoredResourceType goes into the SQL text, while the code itself is bound.
            sql += Where(parameters, $"c.MonitoredResource.Properties[\"{MonitoredResourceType.PushAuthorizationCodeName}\"]", "@code", filter.AuthorizationCode);
            // Ids to leave out are bound as one array and excluded with NOT ARRAY_CONTAINS; a null
            // or empty set excludes nothing.
            if (!Validator.IsNullOrEmpty(filter.ExcludeIds))
            {
                sql += " AND NOT ARRAY_CONTAINS(@excluded, c.id)";
                parameters["@excluded"] = filter.ExcludeIds.ToArray();
            }
            // Always ordered by Name: descending only when OrderBy is given with Ascending false,
            // ascending otherwise, including for a null OrderBy.
            sql += " ORDER BY c.Name " + (filter.OrderBy?.Ascending == false ? "DESC" : "ASC");
            Page<EventSubscription> page = await PageAsync<EventSubscription>(Subscriptions, sql, parameters, EventSubscription.BuildPartitionKey(filter.SiteId), filter);
            foreach (EventSubscription es in page.Contents)
            {
                // Labels are translated after paging, on the returned objects only; nothing is
                // written back.
                es.TranslateLabel(filter.LanguageId);
            }
            return page;
        }

        public async Task<EventSubscription> CreateAsync(EventSubscription eventSubscription)
        {
            Log.Debug($"EventSubscriptionsRepository.CreateAsync: {eventSubscription}");
            Validator.AssertNotNull(nameof(eventSubscription), eventSubscription);
            // Creation stamps ActionDate; an id already stored ends in an invalid-state
            // ApiException from CreateAsync.
            eventSubscription.ActionDate = DateTime.UtcNow;
            return await CreateAsync(Subscriptions, eventSubscription, eventSubscription.PartitionKey);
        }

        public async Task<EventSubscription> UpdateAsync(EventSubscription eventSubscription)
        {
            Log.Debug($"EventSubscriptionsRepository.UpdateAsync: {eventSubscription}");
            Validator.AssertNotNull(nameof(eventSubscription), eventSubscription);
            EventSubscription stored = await FindAsync(eventSubscription.SiteId, eventSubscription.Id);
            // The stored document takes the caller's changes through Update, so the merged stored
            // document is what gets replaced; only this path raises Version.
            stored.Update(eventSubscription);
            stored.Version++;
            return await ReplaceAsync(stored);
        }

        public async Task<EventSubscription> UpdateStatusAsync(string siteId, string id, SubscriptionStatus status)
        {
            Log.Debug($"EventSubscriptionsRepository.UpdateStatusAsync: siteId = {siteId}, id = {id}, status = {status}");
            EventSubscription stored = await FindAsync(siteId, id);
            // Only the status changes, and Version stays as it was.
            stored.Status = status;
            return await ReplaceAsync(stored);
        }

        public async Task<bool> DeleteAsync(string siteId, string id)
        {
            Log.Debug($"EventSubscriptionsRepository.DeleteAsync: siteId = {siteId}, id = {id}");
            // False when there was no such subscription, rather than an exception.
            return await DeleteAsync(Subscriptions, id, EventSubscription.BuildPartitionKey(siteId));
        }

        public async Task<List<ActivityType>> ListActivityTypesAsync(ActivityTypesFilter filter)
        {
            Log.Debug($"EventSubscriptionsRepository.ListActivityTypesAsync: filter = {filter}");
            Validator.AssertNotNullAndValid(nameof(filter), filter);
            List<ActivityType> types = await QueryAsync<ActivityType>(Types, "SELECT * FROM c WHERE c.EntityType = @et",
                new Dictionary<string, object> { { "@et", ActivityType.Entity_Type } }, ActivityType.BuildPartitionKey(filter.SiteId));
            // A standard type is added only when no stored type has its Type, then the whole list
            // is sorted by ActivityType's own comparison.
            types.AddRange(StandardTypes(filter.TenantId, filter.SiteId).Where(st => types.All(t => t.Type != st.Type)));
            types.Sort();
            return types;
        }

        public async Task<ActivityType> FindActivityTypeByIdAsync(string tenantId, string siteId, string type, bool useCache = true)
        {
            Log.Debug($"EventSubscriptionsRepository.FindActivityTypeByIdAsync: tenantId = {tenantId}, siteId = {siteId}, type = {type}");
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            Validator.AssertNotEmpty(nameof(type), type);
            // A stored type wins; without one, the standard type of that name is used, and an
            // unknown type gives null.
            return await ReadAsync<ActivityType>(Types, type, ActivityType.BuildPartitionKey(siteId))
                ?? StandardTypes(tenantId, siteId).FirstOrDefault(t => t.Type == type);
        }

        public Task<List<ActivityType>> FindActivityTypesForMonitoredResourceAsync(string tenantId, string siteId, string monitoredResourceTypeId, bool useCache = true)
        {
            throw new NotSupportedException();
        }

        public async Task<ActivityType> UpsertActivityTypeAsync(ActivityType type)
        {
            Log.Debug($"EventSubscriptionsRepository.UpsertActivityTypeAsync: type = {type}");
            Validator.AssertNotNull(nameof(type), type);
            // Validate returns a ValidationResponse checked through AssertValid; SiteId must also
            // be set.
            AssertValid(type.Validate());
            Validator.AssertNotEmpty("SiteId", type.SiteId);
            return await UpsertAsync(Types, type, type.PartitionKey);
        }

        public async Task<bool> DeleteActivityTypeAsync(string tenantId, string siteId, string type)
        {
            Log.Debug($"EventSubscriptionsRepository.DeleteActivityTypeAsync: tenantId = {tenantId}, siteId = {siteId}, type = {type}");
            // Deleting a stored type that shares its Type with a standard one makes the standard
            // one show again in listings and lookups.
            return await DeleteAsync(Types, type, ActivityType.BuildPartitionKey(siteId));
        }

        private async Task<EventSubscription> FindAsync(string siteId, string id)
        {
            // Turns a missing subscription into a not-found ApiException, so both update paths
            // stop before changing anything.
            return await FindByIdAsync(siteId, id) ?? throw new ApiException(ValidationResponse.NotFound("Event Subscription"));
        }

        private async Task<EventSubscription> ReplaceAsync(EventSubscription es)
        {
            es.ActionDate = DateTime.UtcNow;
            // Every replace stamps ActionDate with the current UTC time first and addresses the
            // document by its id and partition key.
            return await ReplaceAsync(Subscriptions, es, es.id, es.PartitionKey);
        }

        /// <summary>
        /// Builds the four standard types for this tenant and site afresh on each call, yielded
        /// lazily.
        /// </summary>
        private static IEnumerable<ActivityType> StandardTypes(string tenantId, string siteId)
        {
            yield return ActivityType.BuildDocumentType(tenantId, siteId);
            yield return ActivityType.BuildEventType(tenantId, siteId);
            yield return ActivityType.BuildNoteType(tenantId, siteId);
            yield return ActivityType.BuildRollUpType(tenantId, siteId);
        }
    }
}
