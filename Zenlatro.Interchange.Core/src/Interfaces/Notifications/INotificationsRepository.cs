/*
 * Declares persistence for notifications and their settings: per-recipient notifications,
 * site-level and per-user preferences, digest preferences and templates, and per-item notification
 * guidelines. Results come back as plain entities, pages or counts, with no ApiResponse wrapper.
 * Per-recipient changes are addressed by site id, recipient id and a set of notification ids.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.Notifications
{
    public interface INotificationsRepository
    {
        #region Notifications

        /// <summary>
        /// Takes the same NotificationsFilter as ListAsync but returns a NotificationCount rather
        /// than a page.
        /// </summary>
        Task<NotificationCount> CountAsync(NotificationsFilter filter);

        Task<Page<Notification>> ListAsync(NotificationsFilter filter);

        Task<Notification> CreateAsync(Notification notification);

        /// <summary>
        /// Takes one Notification and a set of recipients, and returns a string rather than the
        /// created notifications.
        /// </summary>
        Task<string> CreateBatchAsync(Notification notification, ISet<UserId> recipients);

        /// <summary>
        /// The read and unread calls take the same site, recipient and id-set parameters as
        /// DeleteByRecipientAsync, and all three return a uint.
        /// </summary>
        Task<uint> MarkAsReadByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds);

        Task<uint> MarkAsUnreadByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds);

        /// <summary>
        /// If notificationIds is empty it will delete all notifications for the recipient
        /// </summary>
        Task<uint> DeleteByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds);

        #endregion Notifications

        #region Preferences

        Task<NotificationPreferences> UpdatePreferencesAsync(NotificationPreferences preferences);

        /// <summary>
        /// useCache defaults to true; site-level preferences are fetched by tenant and site alone,
        /// with no user id.
        /// </summary>
        Task<NotificationPreferences> GetPreferencesAsync(string tenantId, string siteId, bool useCache = true);

        Task<UserNotificationPreferences> UpsertUserPreferencesAsync(UserNotificationPreferences preferences);

        Task<UserNotificationPreferences> GetUserPreferencesAsync(string tenantId, string siteId, string userId);

        #endregion Preferences

        #region Digest Preferences

        Task<UserDigestPreferences> UpsertUserDigestPreferencesAsync(UserDigestPreferences preferences);

        /// <summary>
        /// Looks up digest preferences by a UserBase rather than the plain userId string that
        /// GetUserPreferencesAsync takes.
        /// </summary>
        Task<UserDigestPreferences> GetUserDigestPreferencesAsync(string tenantId, string siteId, UserBase user);

        /// <summary>
        /// Takes the site id and an unsubscribe URL string instead of a user.
        /// </summary>
        Task<UserDigestPreferences> UnsubscribeUserDigest(string siteId, string unsubscribeUrl);

        Task<DigestEmailTemplates> GetDigestEmailTemplatesAsync(string tenantId, string siteId);

        Task<DigestEmailTemplates> UpsertDigestEmailTemplatesAsync(DigestEmailTemplates templates);

        #endregion Digest Preferences

        #region Item Guidelines

        Task<ItemNotificationGuideline> UpsertItemGuidelineAsync(ItemNotificationGuideline guideline);

        Task<ItemNotificationGuideline> GetItemGuidelineAsync(string tenantId, string siteId, string itemId);

        #endregion Item Guidelines
    }
}
