/*
 * Declares the service contract for notifications. It covers listing, counting, single and batch
 * creation, and per-recipient read, unread and delete changes. It also covers site and user
 * preferences, digest preferences, templates and emails, item guidelines, and reference lists for
 * addressing notifications. Almost every member returns ApiResponse; UnsubscribeUserDigest returns
 * a bare string, and ListPersonas is synchronous. Many signatures match INotificationsRepository.
 * The read, unread and delete calls here return a string where the repository returns a uint.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.Notifications
{
    public interface INotificationsService : IBaseService
    {
        #region Notifications

        Task<ApiResponse<Page<Notification>>> ListAsync(NotificationsFilter filter);

        Task<ApiResponse<NotificationCount>> CountAsync(NotificationsFilter filter);

        /// <summary>
        /// errorOnOptOut defaults to false, so callers that pass only the notification always get
        /// false.
        /// </summary>
        Task<ApiResponse<Notification>> CreateAsync(Notification notification, bool errorOnOptOut = false);

        /// <summary>
        /// The three batch creators share one Notification and differ in how recipients are given:
        /// persona names, group ids as strings, or a set of UserId. Only the last matches the
        /// recipient type of the repository's CreateBatchAsync.
        /// </summary>
        Task<ApiResponse<string>> CreateForPersonasBatch(Notification notification, ISet<string> personaNames);

        Task<ApiResponse<string>> CreateForGroupsBatch(Notification notification, ISet<string> aadGroupIds);

        Task<ApiResponse<string>> CreateForUsersBatchAsync(Notification notification, ISet<UserId> users);

        Task<ApiResponse<string>> MarkAsReadByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds);

        Task<ApiResponse<string>> MarkAsUnreadByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds);

        Task<ApiResponse<string>> DeleteByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds);

        #endregion Notifications

        #region Preferences

        /// <summary>
        /// Only updates the *Enabled preferences reducing the risk of race conditions
        /// </summary>
        Task<ApiResponse<NotificationPreferences>> UpdatePreferencesAsync(NotificationPreferences preferences);

        Task<ApiResponse<NotificationPreferences>> GetPreferencesAsync(string tenantId, string siteId, bool useCache = true);

        Task<ApiResponse<UserNotificationPreferences>> UpsertUserPreferencesAsync(UserNotificationPreferences preferences);

        Task<ApiResponse<UserNotificationPreferences>> GetUserPreferencesAsync(string tenantId, string siteId, string userId);

        #endregion Preferences

        #region Digest Preferences

        Task<ApiResponse<UserDigestPreferences>> UpsertUserDigestPreferencesAsync(UserDigestPreferences preferences);

        /// <summary>
        /// SendDigestEmailAsync and BuildEmailBody both take a UserDigestPreferences;
        /// BuildEmailBody also takes the body template as a string and returns its result as
        /// ApiResponse&lt;string&gt;.
        /// </summary>
        Task<ApiResponse<string>> SendDigestEmailAsync(UserDigestPreferences udp);

        Task<ApiResponse<string>> BuildEmailBody(UserDigestPreferences udp, string bodyTemplate);

        Task<ApiResponse<UserDigestPreferences>> GetUserDigestPreferencesAsync(string tenantId, string siteId, UserBase user);

        /// <summary>
        /// Unlike the repository method of the same name, which returns UserDigestPreferences, this
        /// returns a plain string with no ApiResponse.
        /// </summary>
        Task<string> UnsubscribeUserDigest(string siteId, string unsubscribeUrl);

        Task<ApiResponse<DigestEmailTemplates>> GetDigestEmailTemplatesAsync(string tenantId, string siteId);

        Task<ApiResponse<DigestEmailTemplates>> UpsertDigestEmailTemplatesAsync(DigestEmailTemplates templates);

        #endregion Digest Preferences

        #region Item Guidelines

        Task<ApiResponse<ItemNotificationGuideline>> UpsertItemGuidelineAsync(ItemNotificationGuideline guideline);

        Task<ApiResponse<ItemNotificationGuideline>> GetItemGuidelineAsync(string tenantId, string siteId, string itemId);

        #endregion Item Guidelines

        #region Reference Data

        /// <summary>
        /// Takes only a tenant id, whereas IEventSubscriptionsService.ListAADGroupsAsync also
        /// accepts an optional userId.
        /// </summary>
        Task<ApiResponse<List<IdName>>> ListAADGroupsAsync(string tenantId);

        ApiResponse<List<IdNameOther>> ListPersonas(string siteId);

        /// <summary>
        /// Returns labels as strings; onlyShowSupported has no default, so every caller must pass
        /// it.
        /// </summary>
        Task<ApiResponse<List<string>>> GetNotificationTypeLabels(string tenantId, string siteId, bool onlyShowSupported);

        /// <summary>
        /// Takes a language id, and needsItem is a nullable bool, so callers can pass null as well
        /// as true or false.
        /// </summary>
        Task<ApiResponse<List<NotificationType>>> GetNotificationTypes(string tenantId, string siteId, int languageId, bool onlyShowSupported, bool? needsItem);

        #endregion Reference Data
    }
}
