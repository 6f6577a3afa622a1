/*
 * Keeps notifications and the notification settings around them in the comments container through
 * one shared CosmosDbClient. Query turns a NotificationsFilter into one parameterized statement,
 * and both CountAsync and ListAsync use it. The mark-as-read, mark-as-unread and delete methods
 * all go through ChangeAsync. It reads the recipient's notifications from one partition, keeps
 * those a predicate selects and applies an action to each in turn. The settings types are written
 * whole by upsert and read back by id from their site partition, with defaults built in memory for
 * preferences and templates when nothing is stored.
 */
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Notifications;
using Zenlatro.Interchange.Core.Interfaces.Notifications;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// Notifications (one partition per recipient and site), the site's and users' preferences,
    /// digest settings and item guidelines (one partition per site and entity type) in the
    /// comments container.
    /// </summary>
    public class NotificationsRepository : INotificationsRepository
    {
        /// <summary>
        /// The container reference is static, so every instance addresses the same container; only
        /// the client varies per instance.
        /// </summary>
        private static readonly ContainerExplorer Comments = ContainerExplorer.CommentsContainer;
        private readonly CosmosDbClient _cosmos;

        public NotificationsRepository(CosmosDbClient cosmos)
        {
            _cosmos = cosmos;
        }

        /// <summary>The recipient's notifications that the filter selects, within the site's partition when it names one.</summary>
        private static (QueryDefinition, string) Query(string select, NotificationsFilter filter)
        {
            // The type, tenant and recipient conditions are always present; each optional filter
            // below only appends an AND clause.
            var sql = select + " FROM c WHERE c.EntityType = @type AND c.TenantId = @tenantId AND c.Recipient.Id = @userId";
            if (filter.IsRead.HasValue) sql += " AND c.IsRead = @isRead";
            if (filter.IsImportant.HasValue) sql += " AND c.IsImportant = @isImportant";
            // Notifications with no expiration date count as not expired, so a filter with
            // IsExpired false returns them and one with IsExpired true leaves them out.
            if (filter.IsExpired.HasValue) sql += filter.IsExpired.Value ? " AND c.ExpirationDate < @now" : " AND (c.ExpirationDate = null OR c.ExpirationDate >= @now)";
            // A null or empty type list adds no clause, so every type matches.
            if (filter.Types?.Count > 0) sql += " AND ARRAY_CONTAINS(@types, c.Type)";
            if (!string.IsNullOrEmpty(filter.ItemSource)) sql += " AND c.Item.Source = @itemSource";
            if (!string.IsNullOrEmpty(filter.ItemContentType)) sql += " AND c.Item.ContentType = @itemContentType";
            // The same @displayIn parameter serves both the including and the excluding form of
            // the clause.
            if (!string.IsNullOrEmpty(filter.DisplayIn)) sql += filter.ShouldExcludeDisplayIn() ? " AND NOT ARRAY_CONTAINS(c.DisplayIn, @displayIn)" : " AND ARRAY_CONTAINS(c.DisplayIn, @displayIn)";
            // Only the list query, recognised by its "SELECT *" prefix, gets the ORDER BY from
            // CommentsRepository; the count query selects a single value and is left unordered.
            // Parameters are bound even when their clause was not added.
            var query = new QueryDefinition(select.StartsWith("SELECT *") ? sql + CommentsRepository.OrderBy(filter.OrderBy) : sql)
                .WithParameter("@type", Notification.Entity_Type).WithParameter("@tenantId", filter.TenantId).WithParameter("@userId", filter.UserId)
                .WithParameter("@isRead", filter.IsRead).WithParameter("@isImportant", filter.IsImportant).WithParameter("@now", DateTime.UtcNow)
                .WithParameter("@types", filter.Types?.ToArray()).WithParameter("@itemSource", filter.ItemSource)
                .WithParameter("@itemContentType", filter.ItemContentType).WithParameter("@displayIn", filter.ExcludedDisplayIn() ?? filter.DisplayIn);
            // The site narrows the query to the partition built from recipient and site; without a
            // site the partition key is null.
            return (query, string.IsNullOrEmpty(filter.SiteId) ? null : Notification.BuildPartitionKey(filter.UserId, filter.SiteId));
        }

        public async Task<NotificationCount> CountAsync(NotificationsFilter filter)
        {
            // Each matching notification yields its RollUpCount, so the list has one entry per
            // notification.
            var (query, partitionKey) = Query("SELECT VALUE c.RollUpCount", filter);
            var rollUps = await _cosmos.QueryAsync<uint>(Comments, query, partitionKey);
            // Total counts the notifications and RollUpCountTotal sums their roll-ups: roll-ups 2,
            // 1 and 4 give Total 3 and RollUpCountTotal 7.
            return new NotificationCount { IsRead = filter.IsRead, Total = (uint)rollUps.Count, RollUpCountTotal = (uint)rollUps.Sum(r => r) };
        }

        /// <summary>A page size of 0 lists them all.</summary>
        public Task<Page<Notification>> ListAsync(NotificationsFilter filter)
        {
            // The "SELECT *" prefix makes Query append the filter's ordering.
            var (query, partitionKey) = Query("SELECT *", filter);
            return _cosmos.QueryPageAsync<Notification>(Comments, query, filter, partitionKey);
        }

        public async Task<Notification> CreateAsync(Notification notification)
        {
            // A caller-supplied id is kept and only a missing one gets a new GUID, so creating the
            // same id twice in one partition fails in CreateItemAsync.
            notification.Id = string.IsNullOrEmpty(notification.Id) ? Guid.NewGuid().ToString() : notification.Id;
            return (await _cosmos.GetContainer(Comments).CreateItemAsync(notification, new PartitionKey(notification.PartitionKey))).Resource;
        }

        public async Task<string> CreateBatchAsync(Notification notification, ISet<UserId> recipients)
        {
            // The notification is serialized once and deserialized per recipient, so each copy is
            // an independent object and changing its Id or Recipient leaves the others and the
            // original untouched.
            var json = JsonConvert.SerializeObject(notification);
            foreach (var recipient in recipients)
            {
                var copy = JsonConvert.DeserializeObject<Notification>(json);
                // Every copy gets a fresh GUID, whatever id the template notification carries.
                copy.Id = Guid.NewGuid().ToString();
                copy.Recipient = recipient;
                // Creates run one after another; a failure stops the loop with the earlier
                // recipients' notifications already stored.
                await CreateAsync(copy);
            }
            // An empty recipient set creates nothing and returns "0 notification(s) created".
            return $"{recipients.Count} notification(s) created";
        }

        /// <summary>
        /// Already-read notifications are skipped, so they are neither rewritten nor counted: of
        /// ids a, b and c with b already read, two are upserted and 2 is returned.
        /// </summary>
        public Task<uint> MarkAsReadByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds) =>
            ChangeAsync(siteId, recipientId, notificationIds, n => !n.IsRead, n => _cosmos.UpsertAsync(Comments, Read(n, true), n.PartitionKey));

        public Task<uint> MarkAsUnreadByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds) =>
            ChangeAsync(siteId, recipientId, notificationIds, n => n.IsRead, n => _cosmos.UpsertAsync(Comments, Read(n, false), n.PartitionKey));

        /// <summary>
        /// Every notification found is deleted, so the count is the number found; ids that are not
        /// in the partition are simply not counted.
        /// </summary>
        public Task<uint> DeleteByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds) =>
            ChangeAsync(siteId, recipientId, notificationIds, n => true, n => _cosmos.DeleteAsync(Comments, n.Id, n.PartitionKey));

        /// <summary>
        /// Sets the flag on the instance it was given and returns that same instance for the
        /// upsert.
        /// </summary>
        private static Notification Read(Notification notification, bool isRead)
        {
            notification.IsRead = isRead;
            return notification;
        }

        /// <summary>Changes the recipient's notifications of these ids (all of them when there are none) that need it; returns how many.</summary>
        private async Task<uint> ChangeAsync(string siteId, string recipientId, ISet<string> notificationIds, Func<Notification, bool> needs, Func<Notification, Task> change)
        {
            // No tenant condition is needed because the partition key below already confines the
            // query to one recipient and site.
            var query = new QueryDefinition("SELECT * FROM c WHERE c.EntityType = @type" + (notificationIds?.Count > 0 ? " AND ARRAY_CONTAINS(@ids, c.id)" : ""))
                .WithParameter("@type", Notification.Entity_Type).WithParameter("@ids", notificationIds?.ToArray());
            // The partition key takes the recipient first and the site second, the same order
            // Query uses for UserId and SiteId.
            var changed = (await _cosmos.QueryAsync<Notification>(Comments, query, Notification.BuildPartitionKey(recipientId, siteId))).Where(needs).ToList();
            foreach (var notification in changed)
            {
                // Changes are applied sequentially; if one throws, the earlier ones stay applied
                // and no count is returned.
                await change(notification);
            }
            return (uint)changed.Count;
        }

        public Task<NotificationPreferences> UpdatePreferencesAsync(NotificationPreferences preferences) =>
            _cosmos.UpsertAsync(Comments, preferences, preferences.PartitionKey);

        /// <summary>The site's preferences, the defaults when none are stored.</summary>
        public async Task<NotificationPreferences> GetPreferencesAsync(string tenantId, string siteId, bool useCache = true) =>
            await _cosmos.ReadAsync<NotificationPreferences>(Comments, NotificationPreferences.Id, NotificationPreferences.BuildPartitionKey(siteId))
            ?? new NotificationPreferences { TenantId = tenantId, SiteId = siteId };

        public Task<UserNotificationPreferences> UpsertUserPreferencesAsync(UserNotificationPreferences preferences) =>
            _cosmos.UpsertAsync(Comments, preferences, preferences.PartitionKey);

        /// <summary>
        /// The user's id is the document id within the site's partition.
        /// </summary>
        public Task<UserNotificationPreferences> GetUserPreferencesAsync(string tenantId, string siteId, string userId) =>
            _cosmos.ReadAsync<UserNotificationPreferences>(Comments, userId, UserNotificationPreferences.BuildPartitionKey(siteId));

        public Task<UserDigestPreferences> UpsertUserDigestPreferencesAsync(UserDigestPreferences preferences) =>
            _cosmos.UpsertAsync(Comments, preferences, preferences.PartitionKey);

        /// <summary>
        /// A null user passes a null document id.
        /// </summary>
        public Task<UserDigestPreferences> GetUserDigestPreferencesAsync(string tenantId, string siteId, UserBase user) =>
            _cosmos.ReadAsync<UserDigestPreferences>(Comments, user?.Id, UserDigestPreferences.BuildPartitionKey(siteId));

        /// <summary>Turns off the digest whose unsubscribe URL this is; null when none has it.</summary>
        public async Task<UserDigestPreferences> UnsubscribeUserDigest(string siteId, string unsubscribeUrl)
        {
            // Only the first document carrying this unsubscribe URL in the site's partition is
            // turned off.
            var udp = (await _cosmos.QueryAsync<UserDigestPreferences>(Comments, new QueryDefinition("SELECT * FROM c WHERE c.EntityType = @type AND c.UnsubscribeUrl = @url")
                .WithParameter("@type", UserDigestPreferences.Entity_Type).WithParameter("@url", unsubscribeUrl), UserDigestPreferences.BuildPartitionKey(siteId))).FirstOrDefault();
            if (udp == null)
            {
                return null;
            }
            // The whole document is upserted back with only the status changed, and the stored
            // result is returned.
            udp.Status = DigestStatus.Off;
            return await UpsertUserDigestPreferencesAsync(udp);
        }

        /// <summary>The site's digest templates, the defaults when none are stored.</summary>
        public async Task<DigestEmailTemplates> GetDigestEmailTemplatesAsync(string tenantId, string siteId) =>
            await _cosmos.ReadAsync<DigestEmailTemplates>(Comments, DigestEmailTemplates.Id, DigestEmailTemplates.BuildPartitionKey(siteId))
            ?? new DigestEmailTemplates { TenantId = tenantId, SiteId = siteId };

        public Task<DigestEmailTemplates> UpsertDigestEmailTemplatesAsync(DigestEmailTemplates templates) =>
            _cosmos.UpsertAsync(Comments, templates, templates.PartitionKey);

        public Task<ItemNotificationGuideline> UpsertItemGuidelineAsync(ItemNotificationGuideline guideline) =>
            _cosmos.UpsertAsync(Comments, guideline, guideline.PartitionKey);

        /// <summary>
        /// The item's id is the document id within the site's partition.
        /// </summary>
        public Task<ItemNotificationGuideline> GetItemGuidelineAsync(string tenantId, string siteId, string itemId) =>
            _cosmos.ReadAsync<ItemNotificationGuideline>(Comments, itemId, ItemNotificationGuideline.BuildPartitionKey(siteId));
    }
}
