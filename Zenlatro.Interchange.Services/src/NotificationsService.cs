/*
 * Handles notifications: each public method logs its input, calls the notifications or users
 * repository, and wraps the result in an ApiResponse. Sending goes through ValidateRecipients,
 * which applies site preferences, then each recipient's own preferences, then any item guideline,
 * before a single create or a batch create is written. The batch entry points put a placeholder in
 * the notification's Recipient before validation, because the real recipients arrive as a separate
 * set. A preference update that turns the digest on calls EnableDigest, which queues one delayed
 * message per processing group and needs a second save to keep the message ids. Digest emails are
 * rendered with Nustache from stored templates, using data built from the notifications the user's
 * filter returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Persona;
using Zenlatro.Interchange.Core.Interfaces.Notifications;
using Zenlatro.Interchange.Services.Storage;
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using Nustache.Core;
using UserBase = Zenlatro.Common.Entities.UserBase;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Apart from the static DigestProcessingGroups list, the class declares no state, so its
    /// methods share nothing else declared here. Most methods are a single repository call between
    /// logging and wrapping the result.
    /// </summary>
    public class NotificationsService : BaseService, INotificationsService
    {
        #region Async Methods

        #region Notification CRUD

        /// <summary>
        /// Passes the filter straight to the repository. Nothing checks it here, so a null filter
        /// reaches the repository as it is.
        /// </summary>
        public async Task<ApiResponse<NotificationCount>> CountAsync(NotificationsFilter filter)
        {
            ApiResponse<NotificationCount> response = new ApiResponse<NotificationCount>();
            Log.Debug($"NotificationsService.CountAsync: filter = {filter}");

            NotificationCount count = await NotificationsRepository.CountAsync(filter);

            return response.SetReturn(count);
        }

        /// <summary>
        /// Returns one page of notifications chosen by the filter, exactly as the repository builds
        /// it.
        /// </summary>
        public async Task<ApiResponse<Page<Notification>>> ListAsync(NotificationsFilter filter)
        {
            ApiResponse<Page<Notification>> response = new ApiResponse<Page<Notification>>();
            Log.Debug($"NotificationsService.ListAsync: filter = {filter}");

            var notifications = await NotificationsRepository.ListAsync(filter);

            return response.SetReturn(notifications);
        }

        /// <summary>
        /// Stores one notification for its single Recipient after the opt-out checks. errorOnOptOut
        /// only decides whether an exclusion is thrown to the caller or returned inside the
        /// response.
        /// </summary>
        public async Task<ApiResponse<Notification>> CreateAsync(Notification notification, bool errorOnOptOut = false)
        {
            ApiResponse<Notification> response = new ApiResponse<Notification>();
            Log.Debug($"NotificationsService.CreateAsync: notification = {notification}");

            Validator.AssertNotNullAndValid(nameof(notification), notification);

            // A one-element set lets the single recipient go through the same checks that batch
            // recipients get.
            var recipients = new HashSet<UserId>() { notification.Recipient };
            try
            {
                // True is passed here, so every exclusion path throws instead of shortening the
                // set. The returned set is therefore not needed, and reaching the create below
                // means nothing excluded the recipient.
                await ValidateRecipients(notification, recipients, true);
            }
            catch (ApiException ae)
            {
                // With errorOnOptOut the caller gets the ApiException. Otherwise the response
                // carries a null value and the exclusion's error response, and nothing is stored.
                if (errorOnOptOut) { throw ae; }

                return response.SetReturn(null, ae.ErrorResponse);
            }

            // Reached only when neither the site, the user nor the item guideline excluded this
            // notification type.
            Notification newNotification = await NotificationsRepository.CreateAsync(notification);

            return response.SetReturn(newNotification, ValidationResponse.Created($"Notification {newNotification.Id} created"));
        }

        /// <summary>
        /// Returns the subset of recipients that may receive the notification. With errorOnOptOut,
        /// the first exclusion found throws an ApiException instead of dropping the recipient, so a
        /// throwing call returns no set.
        /// </summary>
        private async Task<ISet<UserId>> ValidateRecipients(Notification notification, ISet<UserId> recipients, bool errorOnOptOut = false)
        {
            // A null notification or an empty set gives null rather than an empty set. Callers
            // test the result with IsNullOrEmpty, so both mean there is nothing to send.
            if (notification == null || Validator.IsNullOrEmpty(recipients))
            {
                return null;
            }
            // Site preferences may come from cache here, unlike in UpdatePreferencesAsync, which
            // reads stored values.
            NotificationPreferences np = await NotificationsRepository.GetPreferencesAsync(notification.TenantId, notification.SiteId, useCache: true);

            // validate notification type in customer preferences
            if (np.IsExcluded(notification))
            {
                var httpResponse = ValidationResponse.InvalidState(nameof(notification.Type), $"Customer does not support {notification.Type} notifications");
                // The site-level exclusion is checked before IsImportant, so even important
                // notifications of an excluded type are dropped. Without errorOnOptOut the result
                // is null, and no recipient in the set receives it.
                if (errorOnOptOut)
                {
                    throw new ApiException(httpResponse);
                }
                return null;
            }

            // Important notifications go to everyone.
            if (notification.IsImportant)
            {
                // Returns the caller's own set object, not a new one, and skips both the per-user
                // and the item guideline checks.
                return recipients;
            }

            var sendTo = new HashSet<UserId>();
            // The guideline is fetched once for the whole loop, and only when the notification has
            // an Item. With no Item, the item check below is skipped for every recipient.
            ItemNotificationGuideline ing = notification.Item == null ? null : await NotificationsRepository.GetItemGuidelineAsync(notification.TenantId, notification.SiteId, notification.Item.Id);

            foreach (UserId recipient in recipients)
            {
                // validate notification type in users preferences
                UserNotificationPreferences unp = await NotificationsRepository.GetUserPreferencesAsync(notification.TenantId, notification.SiteId, recipient.Id);
                // Missing user preferences count as no opt-out. Each recipient costs one
                // repository lookup, so a set of N users makes N calls.
                if (unp != null && unp.IsExcluded(notification))
                {
                    var httpResponse = ValidationResponse.InvalidState(nameof(notification.Type), $"User has opted out of receiving {notification.Type} notifications");
                    if (errorOnOptOut)
                    {
                        throw new ApiException(httpResponse);
                    }
                    // Example: with three recipients, one of them opted out, and errorOnOptOut
                    // false, the loop skips that one and returns a two-element set.
                    continue;
                }

                // validate notification type in item guideline
                if (ing != null)
                {
                    // The guideline is asked per recipient, so it can exclude a type for some
                    // users and allow it for others.
                    if (ing.IsExcluded(notification.Type, recipient))
                    {
                        var httpResponse = ValidationResponse.InvalidState(nameof(notification.Type), $"Item author has opted out of receiving {notification.Type} notifications");
                        if (errorOnOptOut)
                        {
                            throw new ApiException(httpResponse);
                        }
                        continue;
                    }
                }

                // Only recipients that passed both the user check and the item check are added.
                sendTo.Add(recipient);
            }

            return sendTo;
        }

        #region batch creation

        /// <summary>
        /// Changes the caller's notification: Recipient is overwritten with a placeholder before
        /// AssertValid runs. The real recipients are resolved from personaNames afterwards and
        /// passed separately to the batch create.
        /// </summary>
        public async Task<ApiResponse<string>> CreateForPersonasBatch(Notification notification, ISet<string> personaNames)
        {
            Log.Debug($"NotificationsService.CreateForPersonasBatch: notification = {notification}");
            ApiResponse<string> response = new ApiResponse<string>();
            Validator.AssertNotNull(nameof(notification), notification);
            notification.Recipient = new UserId("placeholder", null, null);
            Validator.AssertValid(nameof(notification), notification);

            // Gives the repository's batch result string, or "No valid recipients found" when
            // validation left nobody.
            string result = await _CreateForPersonasAsync(notification, personaNames);

            return response.SetReturn(result);
        }

        /// <summary>
        /// Same flow as the persona batch, but recipients are the members of the given AAD group
        /// ids. The caller's notification also gets the placeholder Recipient.
        /// </summary>
        public async Task<ApiResponse<string>> CreateForGroupsBatch(Notification notification, ISet<string> aadGroupIds)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            Log.Debug($"NotificationsService.CreateForGroupsBatch: notification = {notification}");
            Validator.AssertNotNull(nameof(notification), notification);
            notification.Recipient = new UserId("placeholder", null, null);
            Validator.AssertValid(nameof(notification), notification);

            string result = await _CreateForGroupsAsync(notification, aadGroupIds);

            return response.SetReturn(result);
        }

        /// <summary>
        /// Unlike the persona and group variants, this discards the batch create's result and
        /// returns the same fixed message even when every user was filtered out.
        /// </summary>
        public async Task<ApiResponse<string>> CreateForUsersBatchAsync(Notification notification, ISet<UserId> users)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            Log.Info($"NotificationsService.CreateForUsersBatch: notification = {notification}");
            Validator.AssertNotNull(nameof(notification), notification);
            notification.Recipient = new UserId("placeholder", null, null);
            Validator.AssertValid(nameof(notification), notification);

            // errorOnOptOut is false, so opted-out users are dropped silently instead of failing
            // the whole batch.
            var sendTo = await ValidateRecipients(notification, users, errorOnOptOut: false);
            if (!Validator.IsNullOrEmpty(sendTo))
            {
                await NotificationsRepository.CreateBatchAsync(notification, sendTo);
            }

            return response.SetReturn("Notifications for requested users are being generated.");
        }

        #endregion

        /// <summary>
        /// A null or empty id set skips the repository and reports "0 Notification(s) marked as
        /// 'Read'". Otherwise the count is whatever the repository returns, for example 3 gives "3
        /// Notification(s)".
        /// </summary>
        public async Task<ApiResponse<string>> MarkAsReadByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            Log.Debug($"NotificationsService.MarkAsReadByRecipientAsync: siteId = {siteId}, recipientId = {recipientId}, notificationIds = {notificationIds}");

            uint count = 0;
            if (!Validator.IsNullOrEmpty(notificationIds))
            {
                count = await NotificationsRepository.MarkAsReadByRecipientAsync(siteId, recipientId, notificationIds);
            }

            return response.SetReturn($"{count} Notification(s) marked as 'Read'");
        }

        /// <summary>
        /// Mirrors MarkAsReadByRecipientAsync: an empty id set gives a count of 0, and otherwise
        /// the repository's count goes into the message.
        /// </summary>
        public async Task<ApiResponse<string>> MarkAsUnreadByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            Log.Debug($"NotificationsService.MarkAsUnreadByRecipientAsync: siteId = {siteId}, recipientId = {recipientId}, notificationIds = {notificationIds}");

            uint count = 0;
            if (!Validator.IsNullOrEmpty(notificationIds))
            {
                count = await NotificationsRepository.MarkAsUnreadByRecipientAsync(siteId, recipientId, notificationIds);
            }

            return response.SetReturn($"{count} Notification(s) marked as 'Unread'");
        }

        /// <summary>
        /// The reply text is fixed and does not say how many were removed. An empty id set deletes
        /// nothing but returns the same text.
        /// </summary>
        public async Task<ApiResponse<string>> DeleteByRecipientAsync(string siteId, string recipientId, ISet<string> notificationIds)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            Log.Debug($"NotificationsService.DeleteAsync: recipientId = {recipientId}, siteId = {siteId}, notificationIds = {notificationIds}");

            if (!Validator.IsNullOrEmpty(notificationIds))
            {
                await NotificationsRepository.DeleteByRecipientAsync(siteId, recipientId, notificationIds);
            }

            return response.SetReturn("Notifications were deleted");
        }
        #endregion

        #region Preferences

        /// <summary>
        /// Merges the incoming preferences into the stored ones and saves them. On an off-to-on
        /// digest change it also queues the digest messages and saves a second time.
        /// </summary>
        public async Task<ApiResponse<NotificationPreferences>> UpdatePreferencesAsync(NotificationPreferences preferences)
        {
            ApiResponse<NotificationPreferences> response = new ApiResponse<NotificationPreferences>();
            Log.Debug($"NotificationsService.UpdatePreferencesAsync: preferences = {preferences}");

            // Read without the cache, so the digest comparison and the merge start from stored
            // state rather than a cached copy.
            NotificationPreferences dbPrefs = await NotificationsRepository.GetPreferencesAsync(preferences.TenantId, preferences.SiteId, useCache: false);
            // Computed before Update overwrites dbPrefs, and true only for an off-to-on change.
            // Example: stored false and incoming true gives true. Stored true and incoming true
            // gives false, so the messages are not queued again.
            bool enableDigest = !dbPrefs.IsDigestEnabled && preferences.IsDigestEnabled;
            dbPrefs.Update(preferences);
            dbPrefs = await NotificationsRepository.UpdatePreferencesAsync(dbPrefs);

            if (enableDigest)
            {
                dbPrefs = await EnableDigest(dbPrefs);
                // The second save keeps the QueueMessageIds and IsDigestEnabled values that
                // EnableDigest set on the object.
                dbPrefs = await NotificationsRepository.UpdatePreferencesAsync(dbPrefs);
            }

            return response.SetReturn(dbPrefs);
        }

        /// <summary>
        /// useCache is passed through, so callers choose between cached and stored preferences.
        /// </summary>
        public async Task<ApiResponse<NotificationPreferences>> GetPreferencesAsync(string tenantId, string siteId, bool useCache = true)
        {
            ApiResponse<NotificationPreferences> response = new ApiResponse<NotificationPreferences>();
            Log.Debug($"NotificationsService.GetPreferencesAsync: tenantId = {tenantId}, siteId = {siteId}");

            NotificationPreferences prefs = await NotificationsRepository.GetPreferencesAsync(tenantId, siteId, useCache);

            return response.SetReturn(prefs);
        }

        /// <summary>
        /// No validation happens before the upsert, unlike UpsertUserDigestPreferencesAsync, which
        /// asserts the input first.
        /// </summary>
        public async Task<ApiResponse<UserNotificationPreferences>> UpsertUserPreferencesAsync(UserNotificationPreferences preferences)
        {
            ApiResponse<UserNotificationPreferences> response = new ApiResponse<UserNotificationPreferences>();
            Log.Debug($"NotificationsService.UserNotificationPreferences: preferences = {preferences}");

            UserNotificationPreferences prefs = await NotificationsRepository.UpsertUserPreferencesAsync(preferences);

            return response.SetReturn(prefs);
        }

        public async Task<ApiResponse<UserNotificationPreferences>> GetUserPreferencesAsync(string tenantId, string siteId, string userId)
        {
            ApiResponse<UserNotificationPreferences> response = new ApiResponse<UserNotificationPreferences>();
            Log.Debug($"NotificationsService.GetUserPreferencesAsync: tenantId = {tenantId}, siteId = {siteId}, userId = {userId}");

            UserNotificationPreferences prefs = await NotificationsRepository.GetUserPreferencesAsync(tenantId, siteId, userId);

            return response.SetReturn(prefs);
        }

        public async Task<ApiResponse<UserDigestPreferences>> UpsertUserDigestPreferencesAsync(UserDigestPreferences preferences)
        {
            ApiResponse<UserDigestPreferences> response = new ApiResponse<UserDigestPreferences>();
            Log.Debug($"NotificationsService.UpsertUserDigestPreferencesAsync: preferences = {preferences}");
            // Null or invalid digest preferences are rejected here, before any repository call.
            Validator.AssertNotNullAndValid(nameof(preferences), preferences);
            UserDigestPreferences prefs = await NotificationsRepository.UpsertUserDigestPreferencesAsync(preferences);

            return response.SetReturn(prefs);
        }

        public async Task<ApiResponse<UserDigestPreferences>> GetUserDigestPreferencesAsync(string tenantId, string siteId, UserBase user)
        {
            ApiResponse<UserDigestPreferences> response = new ApiResponse<UserDigestPreferences>();
            // user may be null for logging because of ?., but it is still passed to the repository
            // unchanged.
            Log.Debug($"NotificationsService.GetUserDigestPreferencesAsync: tenantId = {tenantId}, siteId = {siteId}, userId = {user?.Id}");

            UserDigestPreferences prefs = await NotificationsRepository.GetUserDigestPreferencesAsync(tenantId, siteId, user);

            return response.SetReturn(prefs);
        }

        /// <summary>
        /// Returns a bare HTML page instead of an ApiResponse. A null result from the repository
        /// means no matching subscription and produces the fallback message.
        /// </summary>
        public async Task<string> UnsubscribeUserDigest(string siteId, string unsubscribeUrl)
        {
            Log.Debug($"NotificationsService.UnsubscribeUserDigest: siteId = {siteId}, unsubscribeUrl = {unsubscribeUrl}");

            UserDigestPreferences udp = await NotificationsRepository.UnsubscribeUserDigest(siteId, unsubscribeUrl);
            string msg = (udp == null)
                ? "No active digest subscription found that matches your request."
                : $"Your digest subscription has been turned off; click <a href={udp.PreferencesUrl}>here</a> to change your digest settings.";
            return $"<html><body>{msg}</body></html>";
        }

        public async Task<ApiResponse<DigestEmailTemplates>> GetDigestEmailTemplatesAsync(string tenantId, string siteId)
        {
            ApiResponse<DigestEmailTemplates> response = new ApiResponse<DigestEmailTemplates>();
            Log.Debug($"NotificationsService.GetDigestEmailTemplatesAsync: tenantId = {tenantId}, siteId = {siteId}");

            DigestEmailTemplates prefs = await NotificationsRepository.GetDigestEmailTemplatesAsync(tenantId, siteId);

            return response.SetReturn(prefs);
        }

        public async Task<ApiResponse<DigestEmailTemplates>> UpsertDigestEmailTemplatesAsync(DigestEmailTemplates templates)
        {
            ApiResponse<DigestEmailTemplates> response = new ApiResponse<DigestEmailTemplates>();
            Log.Debug($"NotificationsService.UpsertDigestEmailTemplatesAsync: tenantId = {templates?.TenantId}, siteId = {templates?.SiteId}");

            DigestEmailTemplates prefs = await NotificationsRepository.UpsertDigestEmailTemplatesAsync(templates);

            return response.SetReturn(prefs);
        }

        public async Task<ApiResponse<string>> SendDigestEmailAsync(UserDigestPreferences udp)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            Log.Debug($"NotificationsService.SendDigestEmailAsync: udp = {udp}");

            // The filter is built from the digest preferences' tenant, site and user id.
            // BuildEmailBody builds the same filter so that a preview matches a real send.
            var filter = new NotificationsFilter(1, 0, new OrderBy("CreatedDate", false), udp.TenantId, udp.SiteId, udp.User.Id, false, null, null);
            var page = await NotificationsRepository.ListAsync(filter);

            // The as cast gives null if Contents is not a List<Notification>. IsNullOrEmpty treats
            // that the same as an empty page, so no email is sent and NotFound is thrown.
            var notifications = page.Contents as List<Notification>;
            if (Validator.IsNullOrEmpty(notifications))
            {
                throw new ApiException(ValidationResponse.NotFound(nameof(Notification)));
            }

            NotificationPreferences np = await NotificationsRepository.GetPreferencesAsync(udp.TenantId, udp.SiteId, useCache: true);
            DigestEmailTemplates digestPrefs = await NotificationsRepository.GetDigestEmailTemplatesAsync(udp.TenantId, udp.SiteId);

            // Subject and body template both come from the stored digest templates for this user.
            // The body is a Nustache template rendered with data built from the notifications, the
            // site preferences and the user preferences.
            string subject = digestPrefs.BuildEmailSubject(udp);
            string bodyTemplate = digestPrefs.BuildEmailBodyTemplate(udp);
            var bodyData = digestPrefs.BuildEmailBodyTemplateData(notifications, np, udp);
            string body = Render.StringToString(bodyTemplate, bodyData);

            EmailManager em = new EmailManager();
            // The sender address is the site's system email taken from configuration, not from the
            // templates.
            string from = ConfigurationServiceInstance.GetSystemEmail(udp.SiteId);
            em.Send(udp.User.EmailAddress, from, subject, body, "");

            return response.SetReturn("Email Sent");
        }

        /// <summary>
        /// Renders a template supplied by the caller against the same data that
        /// SendDigestEmailAsync would use, but sends no mail, so a template can be tried before it
        /// is stored.
        /// </summary>
        public async Task<ApiResponse<string>> BuildEmailBody(UserDigestPreferences udp, string bodyTemplate)
        {
            ApiResponse<string> response = new ApiResponse<string>();
            Log.Debug($"NotificationsService.BuildEmailBody: udp = {udp}, bodyTemplate = {bodyTemplate}");
            Validator.AssertNotEmpty(nameof(bodyTemplate), bodyTemplate);
            Validator.AssertNotNull(nameof(UserDigestPreferences), udp);

            var filter = new NotificationsFilter(1, 0, new OrderBy("CreatedDate", false), udp.TenantId, udp.SiteId, udp.User.Id, false, null, null);
            var page = await NotificationsRepository.ListAsync(filter);

            var notifications = page.Contents as List<Notification>;
            if (Validator.IsNullOrEmpty(notifications))
            {
                // When the filter finds nothing, a Message notification from
                // ActivityActor.Zenlatro is built so the template still has one item to render. It
                // is only added to this list and is never written to the repository.
                Notification n = new Notification()
                {
                    TenantId = udp.TenantId,
                    SiteId = udp.SiteId,
                    CreatedDate = DateTime.UtcNow,
                    Id = Guid.NewGuid().ToString(),
                    Recipient = udp.User,
                    Sender = ActivityActor.Zenlatro,
                    Type = NotificationType.Message.Label,
                    Message = new TextTranslations()
                };

                n.Message.AddTranslation(new MultilingualText() { LanguageId = 1033, Text = "Placeholder: no unread notifications found." });

                notifications.Add(n);
            }

            NotificationPreferences np = await NotificationsRepository.GetPreferencesAsync(udp.TenantId, udp.SiteId, useCache: true);
            DigestEmailTemplates digestPrefs = await NotificationsRepository.GetDigestEmailTemplatesAsync(udp.TenantId, udp.SiteId);

            // Only the data builder of the stored templates is used. The body comes from the
            // caller's bodyTemplate rather than from BuildEmailBodyTemplate.
            var bodyData = digestPrefs.BuildEmailBodyTemplateData(notifications, np, udp);
            string body = Render.StringToString(bodyTemplate, bodyData);
            return response.SetReturn(body);
        }

        public async Task<ApiResponse<ItemNotificationGuideline>> UpsertItemGuidelineAsync(ItemNotificationGuideline guideline)
        {
            ApiResponse<ItemNotificationGuideline> response = new ApiResponse<ItemNotificationGuideline>();
            Log.Debug($"NotificationsService.UpsertItemGuidelineAsync: guideline = {guideline}");

            // The guideline is stored as given, with no validation here. ValidateRecipients later
            // reads it by item id.
            ItemNotificationGuideline dbGuideline = await NotificationsRepository.UpsertItemGuidelineAsync(guideline);

            return response.SetReturn(dbGuideline);
        }

        public async Task<ApiResponse<ItemNotificationGuideline>> GetItemGuidelineAsync(string tenantId, string siteId, string itemId)
        {
            ApiResponse<ItemNotificationGuideline> response = new ApiResponse<ItemNotificationGuideline>();
            Log.Debug($"NotificationsService.GeItemGuidelineAsync: tenantId = {tenantId}, siteId = {siteId}, itemId = {itemId}");

            ItemNotificationGuideline guideline = await NotificationsRepository.GetItemGuidelineAsync(tenantId, siteId, itemId);

            return response.SetReturn(guideline);
        }
        #endregion

        public async Task<ApiResponse<List<IdName>>> ListAADGroupsAsync(string tenantId)
        {
            ApiResponse<List<IdName>> response = new ApiResponse<List<IdName>>();
            Log.Debug($"{nameof(NotificationsService)}.{nameof(ListAADGroupsAsync)}: tenantId = {tenantId}");
            // An empty tenantId is rejected before the users repository is queried for its groups.
            Validator.AssertNotEmpty(nameof(tenantId), tenantId);

            List<IdName> groups = await UsersRepository.ListAADGroupsAsync(tenantId);

            return response.SetReturn(groups);
        }

        /// <summary>
        /// Synchronous, unlike the other public methods. It lists the personas the current user can
        /// access on the site, as id/name/site triples.
        /// </summary>
        public ApiResponse<List<IdNameOther>> ListPersonas(string siteId)
        {
            ApiResponse<List<IdNameOther>> response = new ApiResponse<List<IdNameOther>>();
            Log.Debug($"{nameof(NotificationsService)}.ListPersonasAsync: siteId = {siteId}");

            PersonaService ps = new PersonaService();
            // The persona service is pointed at the central site URL, which is resolved from the
            // root site URL before the query runs.
            ps.SpCurrentSiteUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());

            List<Persona> personas = ps.GetPersonasListByUserAccess(siteId);
            var ri = new List<IdNameOther>();
            if (!Validator.IsNullOrEmpty(personas))
            {
                foreach (Persona persona in personas)
                {
                    // The persona id is converted to a string, and the persona's own SiteId
                    // travels in Other.
                    ri.Add(new IdNameOther() { Id = persona.Id.ToString(), Name = persona.Name, Other = persona.SiteId });
                }
            }
            // A new IdNameOther is passed as the comparer, so that type has to implement
            // IComparer<IdNameOther>. A null or empty persona list gives an empty sorted result.
            ri.Sort(new IdNameOther());
            return response.SetReturn(ri);
        }

        public async Task<ApiResponse<List<string>>> GetNotificationTypeLabels(string tenantId, string siteId, bool onlyShowSupported)
        {
            ApiResponse<List<string>> response = new ApiResponse<List<string>>();
            Log.Debug($"NotificationsService.NotificationTypeLabels: tenantId = {tenantId}, siteId = {siteId}, onlyShowSupported = {onlyShowSupported}");

            // Copied so that removing excluded labels never alters the shared
            // NotificationTypeLabels list.
            List<string> ntls = new List<string>(NotificationType.NotificationTypeLabels);

            // Filtering needs onlyShowSupported and both ids non-empty. Otherwise every label is
            // returned, including types the site excludes.
            if (onlyShowSupported && !(Validator.IsNullOrEmpty(tenantId) || Validator.IsNullOrEmpty(siteId)))
            {
                var ntSet = new HashSet<string>(ntls);
                NotificationPreferences prefs = await NotificationsRepository.GetPreferencesAsync(tenantId, siteId, useCache: true);
                if (!Validator.IsNullOrEmpty(prefs.ExcludeNotificationTypes))
                {
                    // The result is rebuilt from the set, so duplicate labels collapse and the
                    // order follows the set's enumeration. Example: labels A, B and C with B
                    // excluded give A and C.
                    ntSet.ExceptWith(prefs.ExcludeNotificationTypes);

                    ntls = new List<string>(ntSet);
                }
            }

            return response.SetReturn(ntls);
        }

        public async Task<ApiResponse<List<NotificationType>>> GetNotificationTypes(string tenantId, string siteId, int languageId, bool onlyShowSupported, bool? needsItem)
        {
            ApiResponse<List<NotificationType>> response = new ApiResponse<List<NotificationType>>();
            Log.Debug($"NotificationsService.GetNotificationTypes: tenantId = {tenantId}, siteId = {siteId}, languageId = {languageId}, onlyShowSupported = {onlyShowSupported}");

            // A null needsItem selects all types. true selects the item types and false the
            // non-item types.
            List<NotificationType> nts = needsItem.HasValue
                ? (needsItem.GetValueOrDefault() == true)
                    ? NotificationType.ItemNotificationTypes
                    : NotificationType.NonItemNotificationTypes
                : NotificationType.NotificationTypes;

            var rNts = new List<NotificationType>(nts);

            bool doTranslation = languageId > 0;
            // Preferences load only when filtering or translating, and only with a non-empty
            // tenantId. siteId is not checked here, unlike in GetNotificationTypeLabels.
            NotificationPreferences prefs = (onlyShowSupported || doTranslation) && !Validator.IsNullOrEmpty(tenantId)
                ? await NotificationsRepository.GetPreferencesAsync(tenantId, siteId, useCache: true)
                : null;

            if (onlyShowSupported && prefs != null)
            {
                if (!Validator.IsNullOrEmpty(prefs.ExcludeNotificationTypes))
                {
                    foreach (string ntl in prefs.ExcludeNotificationTypes)
                    {
                        // List.Remove drops the first equal entry and does nothing for an excluded
                        // label that has no match in the chosen list.
                        rNts.Remove(NotificationType.ValueOf(ntl));
                    }
                }
            }

            // return early if there are no notification types to be returned
            if (rNts.Count == 0)
            {
                return response.SetReturn(rNts);
            }

            var rrNts = new List<NotificationType>(rNts.Count);

            foreach (NotificationType nt in rNts)
            {
                string labeln = nt.Label;
                // if we need to translate label strings
                if (doTranslation && prefs != null)
                {
                    // Types that have no title template keep their plain label even when
                    // translation is requested.
                    if (prefs.NotificationTitleTemplates.TryGetValue(nt.Label, out var titles))
                    {
                        // languageId serves as both the source and the target language, and the
                        // untranslated label is the fallback.
                        labeln = titles.TypeTranslations.GetTranslatedText(sourceLanguageId: languageId, targetLanguageId: languageId, defaultValue: nt.Label);
                    }
                }
                // The shared type lists are never assigned to. Each returned entry is a Clone that
                // carries the chosen label.
                rrNts.Add(nt.Clone(labeln));
            }

            return response.SetReturn(rrNts);
        }

        /// <summary>
        /// new HashSet&lt;UserId&gt;(users) needs UserBase to be a UserId. Users found through
        /// several personas are kept once, as UserId equality defines them.
        /// </summary>
        private async Task<string> _CreateForPersonasAsync(Notification notification, ISet<string> personaNames)
        {
            ISet<UserBase> users = await UsersRepository.UsersInPersonas(notification.TenantId, notification.SiteId, personaNames);
            var recipients = new HashSet<UserId>(users);
            var sendTo = await ValidateRecipients(notification, recipients, errorOnOptOut: false);
            if (!Validator.IsNullOrEmpty(sendTo))
            {
                return await NotificationsRepository.CreateBatchAsync(notification, sendTo);
            }
            return "No valid recipients found";
        }

        /// <summary>
        /// Groups are resolved by tenant only. siteId is not passed to the users repository here,
        /// unlike in the persona path.
        /// </summary>
        private async Task<string> _CreateForGroupsAsync(Notification notification, ISet<string> aadGroupIds)
        {
            ISet<UserBase> users = await UsersRepository.UsersInAADGroups(notification.TenantId, aadGroupIds);
            var recipients = new HashSet<UserId>(users);
            var sendTo = await ValidateRecipients(notification, recipients, errorOnOptOut: false);
            if (!Validator.IsNullOrEmpty(sendTo))
            {
                return await NotificationsRepository.CreateBatchAsync(notification, sendTo);
            }
            return "No valid recipients found";
        }

        /// <summary>
        /// Sixteen single-character keys. EnableDigest queues one message per key and uses the keys
        /// in a dictionary, so they must stay distinct or Dictionary.Add throws.
        /// </summary>
        private static List<string> DigestProcessingGroups = new List<string>() {
            "a","b","c","d","e","f",
            "0","1","2","3","4","5","6","7","8","9"
        };

        /// <summary>
        /// Queues one digest timer message per processing group and records the message ids on
        /// prefs. It does not save them, so the caller must persist the returned object.
        /// </summary>
        private async Task<NotificationPreferences> EnableDigest(NotificationPreferences prefs)
        {
            Log.Info($"Running EnableDigest for TenantId: {prefs?.TenantId}, SiteId: {prefs?.SiteId} and {DigestProcessingGroups.Count} processing groups");

            // A null prefs is logged and returned as null, and no messages are queued.
            if (prefs == null)
            {
                Log.Error($"EnableDigest for TenantId: {prefs?.TenantId}, SiteId: {prefs?.SiteId}. No queue timer messages sent; confirm that processing groups are defined in the application settings.");
                return prefs;
            }
            var queueIds = new Dictionary<string, string>();
            // delay starts at 1 and grows by 3 per group. The values passed to TimeSpanToMidnight
            // are 1, 4, 7 and so on up to 46 for the sixteenth group, so each group gets its own
            // value.
            int delay = 1;
            foreach (string pg in DigestProcessingGroups)
            {
                // Each message gets a fresh Guid id, which is recorded against its group below.
                var qm = new DigestQueueMessage(prefs.TenantId, prefs.SiteId, pg, null) { Id = Guid.NewGuid().ToString() };

                // visibilityDelay keeps the message hidden until the computed span ends.
                // TwoMinExponentialRetry supplies the queue options.
                await QueueService.AddMessageAsync("notification-digest", JsonConvert.SerializeObject(qm), timeToLive: null, visibilityDelay: CommonUtility.TimeSpanToMidnight(delay), queueOptions: AzureQueueService.TwoMinExponentialRetry);
                queueIds.Add(pg, qm.Id);
                delay += 3;
            }
            Log.Info($"EnableDigest for TenantId: {prefs?.TenantId}, SiteId: {prefs?.SiteId}; updating notification preferences QueueMessageIds.");

            // Only the in-memory object changes here. UpdatePreferencesAsync saves it afterwards.
            prefs.QueueMessageIds = queueIds;
            prefs.IsDigestEnabled = true;

            return prefs;
        }

        #endregion
    }
}
