/*
 * Holds a tenant's delivery credentials for SMS, mobile push and Teams, and reports which of these
 * channels can be used. A channel counts as enabled only when all of its credential strings are
 * non-empty, and IsSupported maps a CommunicationType to the matching flag. The copy constructor
 * duplicates everything including Id. Update copies the same settings but keeps the current Id, so
 * an edit applied through it never changes the record's identity.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.Notifications;
using Zenlatro.Common.Interfaces.Rest;

using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Settings
{
    public class NotificationSettings : IValidatable
    {
        /// <summary>
        /// Each new instance gets a fresh GUID; the copy constructor then overwrites it with the
        /// source's Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public PushNotificationProvider PushNotificationProvider { get; set; } = PushNotificationProvider.Firebase;

        public NotificationSettings() { }

        public NotificationSettings(NotificationSettings src)
        {
            Id = src.Id;
            SmsAccountId = src.SmsAccountId;
            SmsAuthToken = src.SmsAuthToken;
            SmsFromPhoneNo = src.SmsFromPhoneNo;
            PushNotificationProvider = src.PushNotificationProvider;
            ServerKeyJson = src.ServerKeyJson;
            BotId = src.BotId;
            BotName = src.BotName;
            BotAadAppId = src.BotAadAppId;
            BotAadAppSecret = src.BotAadAppSecret;
        }

        /// <summary>
        /// Builds a fresh response with no checks applied, so any contents pass at this level; the
        /// storage subclass declares its own Validate with key checks.
        /// </summary>
        public ValidationResponse Validate(string prefix = "") {
            return new ValidationResponse();
        }

        /// <summary>
        /// Copies every setting except Id, including the push provider choice, so the target keeps
        /// its identity.
        /// </summary>
        public void Update(NotificationSettings copy)
        {
            SmsAccountId = copy.SmsAccountId;
            SmsAuthToken = copy.SmsAuthToken;
            SmsFromPhoneNo = copy.SmsFromPhoneNo;
            PushNotificationProvider = copy.PushNotificationProvider;
            ServerKeyJson = copy.ServerKeyJson;
            BotId = copy.BotId;
            BotName = copy.BotName;
            BotAadAppId = copy.BotAadAppId;
            BotAadAppSecret = copy.BotAadAppSecret;
        }

        public override string ToString()
        {
            return "Id = " + Id + ";";
        }

        #region SMS

        /// <summary>
        /// Computed from the three SMS fields and marked IgnoreDataMember, so data-contract
        /// serialization leaves it out. SMS counts as enabled only when all three fields are
        /// non-empty.
        /// </summary>
        [IgnoreDataMember]
        public bool IsSmsServiceEnabled { get => !string.IsNullOrEmpty(SmsAccountId) && !string.IsNullOrEmpty(SmsAuthToken) && !string.IsNullOrEmpty(SmsFromPhoneNo); }

        [DisplayName("Account Id of Sms Service Provider")]
        public string SmsAccountId { get; set; }

        [DisplayName("Auth Token of Sms Service Provider")]
        public string SmsAuthToken { get; set; }

        [DisplayName("From Phone No or Short Code for Sms")]
        public string SmsFromPhoneNo { get; set; }

        #endregion SMS

        #region Mobile Push Notification

        /// <summary>
        /// Push depends on the server key alone; PushNotificationProvider does not affect this
        /// flag.
        /// </summary>
        [IgnoreDataMember]
        public bool IsMobileAppPushNotificationServiceEnabled { get => !string.IsNullOrEmpty(ServerKeyJson); }

        [DisplayName("Server Key Json (Private Key Information)")]
        public string ServerKeyJson { get; set; }

        #endregion Mobile Push Notification

        #region Teams

        /// <summary>
        /// Teams needs all four bot fields. Example: with BotName empty the channel is off even
        /// when the app id and secret are set.
        /// </summary>
        [IgnoreDataMember]
        public bool IsTeamsServiceEnabled { get => !string.IsNullOrEmpty(BotAadAppId) && !string.IsNullOrEmpty(BotAadAppSecret) && !string.IsNullOrEmpty(BotId) && !string.IsNullOrEmpty(BotName); }

        [DisplayName("AAD App Id of Bot Service")]
        public string BotAadAppId { get; set; }

        [DisplayName("AAD App Secret of Bot Service")]
        public string BotAadAppSecret { get; set; }

        [DisplayName("Bot Id of Bot Service")]
        public string BotId { get; set; }

        [DisplayName("Bot Name of Bot Service")]
        public string BotName { get; set; }

        #endregion Teams

        /// <summary>
        /// Any type other than SMS, PushNotification or Teams returns false, so a new communication
        /// type stays unsupported until a case is added for it.
        /// </summary>
        public bool IsSupported(CommunicationType type)
        {
            switch (type)
            {
                case CommunicationType.SMS: return IsSmsServiceEnabled;
                case CommunicationType.PushNotification: return IsMobileAppPushNotificationServiceEnabled;
                case CommunicationType.Teams: return IsTeamsServiceEnabled;
                default: return false;
            }
        }
    }
}
