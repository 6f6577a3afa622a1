using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Describes the capabilities of push notification -- it
    /// aims at being conectivity agnostic, leveraging the internals to
    /// simplify mechanics.
    /// </summary>
    public class PushNotification : IValidatable
    {
        /// <summary>
        /// Indicates that notifications are send to recipients.
        /// When true, <see cref="RecipientIds"/> 
        /// are id's of end users that are individually notified.
        /// </summary>
        public const string UserRecipientIdType = "USER";
        /// <summary>
        /// Indicates that notifications are send to a group 
        /// of users.
        /// When true, <see cref="RecipientIds"/> has id of one Azure AD group.
        /// </summary>
        public const string GroupRecipientIdType = "GROUP";
        /// <summary>
        /// Indicates that notifications are send to a group 
        /// of users playing a specific persona.
        /// When true, <see cref="RecipientIds"/> has id of one persona (such as "ALL", 
        /// "FACULTY", "STUDENT").
        /// </summary>
        public const string PersonaRecipientIdType = "PERSONA";
        /// <summary>
        /// Marks the notification to be sent to email.
        /// </summary>
        public const string EmailDisplayIn = "EMAIL";
        /// <summary>
        /// Marks the notification to be sent to sms (mobile phone text message).
        /// </summary>
        public const string SmsDisplayIn = "SMS";

        #region Public properties
        /// <summary>
        /// Identifies the access authority to send the notification.
        /// </summary>
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// The Zenlatro storage site that sent the notification.
        /// </summary>
        public string RootSiteId { get; set; }
        /// <summary>
        /// The category for the notification, such as "business",
        /// "recognition", "training", "event"...
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Indicates if the user can safely ignore the notification,
        /// or if they should be more careful not to miss.
        /// </summary>
        public bool IsImportant { get; set; }

        /// <summary>
        /// The Id or Identifier of the user or group of users sending the notification.
        /// </summary>
        public ActivityActor Sender { get; set; }

        /// <summary>
        /// Recipients for the notification -- all of the same type.
        /// <para/> They are identifiers if <see cref="RecipientIdType"/> = <see cref="UserRecipientIdType"/>
        /// with up to 20 recipients.
        /// <para/> They are Azure Active Directory Group identifiers 
        /// if <see cref="RecipientIdType"/> = <see cref="GroupRecipientIdType"/> 
        /// (limited to a single entry list).
        /// <para/> They are persona ids for audience selection
        /// if <see cref="RecipientIdType"/> = <see cref="PersonaRecipientIdType"/>
        /// (limited to a single entry list).
        /// </summary>
        public ISet<string> RecipientIds { get; set; }
        /// <summary>
        /// Indicates the type of recipients. Is it a user,
        /// an Azure AD security group or a persona? 
        /// </summary>
        public string RecipientIdType { get; set; }

        /// <summary>
        /// The item for which the notification was triggered.
        /// </summary>
        public ItemReferenceBase Item { get; set; }
        /// <summary>
        /// A URL that identifies the place to go when the notification
        /// is acted upon (such as clicked).
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Represents the text the recipient sees.
        /// 
        /// <para>The message content should have no <c>Id</c> but:
        /// <list type='number'>
        /// <item>a list of translated text value (such as one per language code)
        /// with no <seealso cref="TranslatValue.Default"/>, or</item>
        /// <item>a single translated value representing the default text
        /// (such as English language)</item>
        /// </list>
        /// </para>
        /// </summary>
        /// <remarks>
        /// HTML encoding -- The message may be formatted with HTML (such as <c>&lt;b&gt;...&lt;/b&gt;</c>)
        /// to make some portions of the message standout.
        /// </remarks>
        public TextTranslations SingularTitleTemplate { get; set; }
        /// <summary>
        /// Represents the message content with full language definition (translations).
        /// <para>
        /// The message content should either have:
        /// <list type='number'>
        /// <item>a list of translated text value (such as one per language code)
        /// with no <seealso cref="TranslatValue.Default"/>, or</item>
        /// <item>a single translated value representing the default text
        /// (such as English language)</item>
        /// </list>
        /// </para>
        /// </summary>
        /// <remarks>
        /// HTML encoding -- The message may be formatted with HTML (such as <c>&lt;b&gt;...&lt;/b&gt;</c>)
        /// to make some portions of the message standout.
        /// </remarks>
        public TextTranslations Message { get; set; }
        /// <summary>
        /// Available for attaching additional information (such as category ids) 
        /// to choose and send once notifications are created.
        /// </summary>
        public Dictionary<string, string> Extend { get; set; }

        /// <summary>
        /// Non-null by default; ToNotification copies it and would throw if it were set to null.
        /// </summary>
        public ISet<string> DisplayIn { get; set; } = new HashSet<string>();

        /// <summary>
        /// Controls if notifications are moved to user's read on display => true, or
        /// only on user interaction => false.
        /// </summary>
        public bool HideWhenRead { get; set; } = true;

        /// <summary>
        /// Controls the number of days this notification is available for display and interaction by the user.
        /// </summary>
        public uint ExpiresInDays { get; set; } = 30;
        #endregion

        #region Constructor
        public PushNotification()
        {
        }

        #endregion
        #region Public methds
        /// <summary>
        /// Validation also normalizes: it upper-cases RecipientIdType and clamps ExpiresInDays.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse rvr = new ValidationResponse();

            // Field names here ignore prefix.
            rvr.CheckRequired(nameof(AuthorizationCode), AuthorizationCode);
            rvr.CheckRequired(nameof(RootSiteId), RootSiteId);
            rvr.CheckRequired(nameof(Type), Type);
            rvr.CheckValid(nameof(Item), Item);
            rvr.CheckValid(nameof(Message), Message);

            if (rvr.CheckRequired(nameof(RecipientIdType), RecipientIdType))
            {
                if (rvr.CheckRequired(nameof(RecipientIds), RecipientIds))
                {
                    // Upper-cased so "user" matches the constants; UsesUsers and similar only work
                    // after this runs.
                    RecipientIdType = RecipientIdType.ToUpper();
                    int rCount = RecipientIds.Count;
                    switch (RecipientIdType)
                    {
                        case UserRecipientIdType:
                            // A set, so duplicate user ids are already collapsed before counting.
                            rvr.CheckIsTrue(rCount <= 20, nameof(RecipientIds), $"{rCount} exceeds max of 20");
                            break;
                        case GroupRecipientIdType:
                        case PersonaRecipientIdType:
                            // Group and persona targets take exactly one id; the message reads
                            // "exceeds" even when the count is below 1.
                            rvr.CheckIsTrue(rCount == 1, nameof(RecipientIds), $"{rCount} exceeds max of 1");
                            break;
                        default:
                            // Always fails, reporting the unsupported type.
                            rvr.CheckIsTrue(false, nameof(RecipientIdType), $"{RecipientIdType} is not supported; use "+UserRecipientIdType+", "+GroupRecipientIdType+" or "+PersonaRecipientIdType);
                            break;
                    }
                }
            }
            // not a required field!
            NotificationBase.ValidateDisplayIn(rvr, nameof(DisplayIn), DisplayIn);

            // limit between 1 and 365 days
            if (ExpiresInDays > 365) ExpiresInDays = 365;
            // Zero means unset and falls back to the 30-day default; values above 365 are capped,
            // e.g. 400 becomes 365.
            if (ExpiresInDays == 0) ExpiresInDays = 30;

            return rvr;
        }

        public override string ToString()
        {
            return $"Type = {Type}; RecipientIdType = {RecipientIdType}";
        }

        public bool UsesGroups()
        {
            // Exact, case-sensitive compare; before Validate a lower-case type returns false.
            return GroupRecipientIdType.Equals(RecipientIdType);
        }

        public bool UsesPersonas()
        {
            return PersonaRecipientIdType.Equals(RecipientIdType);
        }

        public bool UsesUsers()
        {
            return UserRecipientIdType.Equals(RecipientIdType);
        }

        public bool SendToEmail()
        {
            return DisplayIn != null && DisplayIn.Contains(EmailDisplayIn);
        }

        public bool SendToSms()
        {
            return DisplayIn != null && DisplayIn.Contains(SmsDisplayIn);
        }

        /// <summary>
        /// Converts a <see cref="PushNotification"/> into a
        /// <see cref="Notification"/>.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public Notification ToNotification(string tenantId, string siteId)
        {
            // Each call creates a new Id and timestamp; Item, Message, Extend and Sender are
            // shared references, DisplayIn is a new set.
            return new Notification()
            {
                TenantId = tenantId,
                SiteId = siteId,
                Id = Guid.NewGuid().ToString(),
                CreatedDate = DateTime.UtcNow,
                Type = Type,
                IsImportant = IsImportant,
                Item = Item,
                SingularTitleTemplate = SingularTitleTemplate,
                Message = Message,
                Url = Url,
                Extend = Extend,
                Sender = Sender,
                DisplayIn = new HashSet<string>(DisplayIn),
                HideWhenRead = HideWhenRead,
                ExpirationDate = DateTime.UtcNow.AddDays(ExpiresInDays),
            };
        }
        #endregion
    }

    /// <summary>
    /// Work item for fanning a notification out to users page by page.
    /// </summary>
    public class NotificationQueueMessage : BaseQueueMessage
    {
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 50;
        /// <summary>
        /// Retry counter carried in the message itself.
        /// </summary>
        public int Failures { get; set; } = 0;

        public NotificationQueueMessage() { }
        public NotificationQueueMessage(string tenantId, string siteId, string userSql, string apiBaseUrl) {
            TenantId = tenantId;
            SiteId = siteId;
            UserSql = userSql;
            ZenlatroApiBaseUrl = apiBaseUrl;
        }
        public NotificationQueueMessage(Notification notification, string userSql, string apiBaseUrl)
        {
            Notification = notification;
            // Null-conditional so a null notification gives null tenant and site instead of
            // throwing.
            TenantId = notification?.TenantId;
            SiteId = notification?.SiteId;
            UserSql = userSql;
            ZenlatroApiBaseUrl = apiBaseUrl;
        }
        #region - Propperties -
        public string SiteId{ get; set; }
        public Notification Notification { get; set; }
        public string UserSql { get; set; }
        public string ZenlatroApiBaseUrl { get; set; }
        public string SmsQueueId { get; set; }
        public string EmailQueueId { get; set; }
        /// <summary>
        /// Paging state carried between queue runs; see Page and LastUserId.
        /// </summary>
        public string ContinuousToken { get; set; }
        public string LastUserId { get; set; }
        /// <summary>
        /// Optional and used only for debug traceablities
        /// Should have item id
        /// </summary>
        public string SourceId { get; set; }
        #endregion

        public static NotificationQueueMessage ValueOf(string message)
        {
            // Null or empty text gives null rather than an exception; malformed JSON still throws.
            if (string.IsNullOrEmpty(message)) return null;

            return Newtonsoft.Json.JsonConvert.DeserializeObject<NotificationQueueMessage>(message);
        }

        public override string ToString()
        {
            // Includes the full SQL text in logs.
            return $"NotificationQueueMessage: Page: {Page}; SQL: {UserSql}";
        }
    }   
}
