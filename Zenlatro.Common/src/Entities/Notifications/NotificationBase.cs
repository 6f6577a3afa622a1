using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Describes a notification (such as alert or message), in the canonical language
    /// of the application (default).
    /// <para/> (en-US)
    /// </summary>
    public class NotificationBase
    {
        #region Public Constants
        /// <summary>
        /// <see cref="DisplayIn"/> value to show alert in login page.
        /// </summary>
        public const string DisplayInLoginAlert = "LA";
        /// <summary>
        /// <see cref="DisplayIn"/> value to show alert as a grouped banner 
        /// in ZenlatroPage and on users home pages alert center. 
        /// </summary>
        public const string DisplayInBannerAlert = "BA";
        /// <summary>
        /// <see cref="DisplayIn"/> value to show alert in author's column
        /// </summary>
        public const string DisplayInAuthoringAlert = "AA";
        /// <summary>
        /// <see cref="DisplayIn"/> value to show notification as SMS alert on user's mobile device if account is setup for such.
        /// </summary>
        public const string DisplayInSms = "SMS";
        /// <summary>
        /// <see cref="DisplayIn"/> value to show notification via email to user's email address if account is setup for such.
        /// </summary>
        public const string DisplayInEmail = "EMAIL";
        /// <summary>
        /// Contains the valid values for <see cref="DisplayIn"/>: "AA", "BA", "LA", "EMAIL" or "SMS"
        /// </summary>
        public const string DisplayInValidValuesMsg = "\"" + DisplayInAuthoringAlert + "\", \"" + DisplayInBannerAlert +
            "\", \"" + DisplayInLoginAlert + "\", \"" + DisplayInEmail + "\" or \"" + DisplayInSms + "\"";
        #endregion
        #region Public Properties
        /// <summary>
        /// Indicates the behavior of Zenlatro Portal's notification portlets. 
        /// <br/> "LA" for site entrance alert (login page),
        /// <br/> "BA" for ZenlatroPage alert 
        /// <br/> "AA" for authoring alert as column to the right of ZenlatroPage authoring zone.
        /// <br/> "SMS" (without the quotes) for SMS notification.
        /// </summary>
        public ISet<string> DisplayIn { get; set; } = new HashSet<string>();
        /// <summary>
        /// Some notifications are to be read and kept, such as:
        /// <br/> <c>true</c> when they can safely disappear from user's list on display, 
        /// such as alert banners.
        /// <br/> <c>false</c> when such action must be made explicitly by the user, 
        /// such as mail notifications.
        /// </summary>
        public bool HideWhenRead { get; set; } = true;
        #endregion
        #region Constructors
        public NotificationBase() : base() { }
        /// <summary>
        /// Null source yields defaults (false, true, nulls). DisplayIn, Item, Recipient and Extend
        /// are shared, not copied.
        /// </summary>
        public NotificationBase(NotificationBase src)
        {
            Type = src?.Type;
            IsImportant = src?.IsImportant ?? false;
            Recipient = src?.Recipient;
            Item = src?.Item;
            Url = src?.Url;
            // May become null here, unlike the default empty set; callers check DisplayIn for
            // null.
            DisplayIn = src?.DisplayIn;
            HideWhenRead = src?.HideWhenRead ?? true;
            TranslatedMessage = src?.TranslatedMessage;
            ExpirationDate = src?.ExpirationDate;
            Extend = src?.Extend;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The category for the notification, such as "business",
        /// "recognition", "training", "event", "collaboration"...
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Indicates if the user can safely ignore the notification (<c>false</c>),
        /// or if they should be more careful not to miss (<c>true</c>).
        /// </summary>
        public bool IsImportant { get; set; }

        /// <summary>
        /// The Id or Identifier of the user or group of users that are 
        /// recipients of the notification.
        /// </summary>
        public UserId Recipient { get; set; }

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
        /// The message in the language of the notification recipient (translated)
        /// at the time of presentation.
        /// <para/> May be inserted by connectivity apps
        /// such as push notification sending services to short-circuit need for translation
        /// if one translation suffices for all recipients (such as when the recipient list
        /// is static and can be expanded at notification origination time).
        /// </summary>
        public string TranslatedMessage { get; set; }

        /// <summary>
        /// Indicates when the notification is to be discarded from the system.
        /// </summary>
        public System.DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Available for attaching additional information (such as category ids) 
        /// to choose and send once notifications are created.
        /// </summary>
        public Dictionary<string,string> Extend { get; set; }
        #endregion

        #region Overrides
        public override string ToString()
        {
            return $"Type = {Type}; Recipient = {Recipient}";
        }
        #endregion
        #region Public methods

        /// <summary>
        /// Indicates if the notification is to be displayed in the given display type.
        /// <para/> Refer to one of <seealso cref="DisplayIn"/>
        /// constants: <seealso cref="DisplayInLoginAlert"/>, <seealso cref="DisplayInBannerAlert"/>
        /// or <seealso cref="DisplayInAuthoringAlert"/>.
        /// </summary>
        /// <param name="displayIn"></param>
        /// <returns></returns>
        public bool IsDisplayIn(string displayIn)
        {
            // Exact, case-sensitive match; null either side gives false.
            return DisplayIn!=null && displayIn != null && DisplayIn.Contains(displayIn);
        }

        /// <summary>
        /// Indicates if the notification is to be sent to an external connectivity such as SMS or email.
        /// If so, the SMS or email content must have the message translated since the notification processor
        /// would not be able to deal with the process on its own.
        /// </summary>
        /// <returns></returns>
        public bool IncludesExternalDisplay()
        {
            // SMS and email are the two external channels needing a pre-translated message.
            return DisplayIn != null && (DisplayIn.Contains(DisplayInSms) || DisplayIn.Contains(DisplayInEmail));
        }

        /// <summary>
        /// Validates the values of a display control set attribute,
        /// which can be <c>null</c> or empty, indicating that the caller 
        /// defaults their choice.
        /// </summary>
        /// <param name="vr"></param>
        /// <param name="fieldName"></param>
        /// <param name="displayIn"></param>
        /// <returns></returns>
        public static bool ValidateDisplayIn(ValidationResponse vr, string fieldName, ISet<string> displayIn)
        {
            // Returns the check result so callers can branch on it.
            return vr.CheckIsTrue(IsDisplayInValid(displayIn), fieldName, "leave empty or use " + DisplayInValidValuesMsg);
        }

        /// <summary>
        /// Returns <c>true</c> if the set of display values are valid 
        /// (<c>null</c> or contains valid referenced value)
        /// </summary>
        /// <param name="displayIn"></param>
        /// <returns></returns>
        public static bool IsDisplayInValid(ISet<string> displayIn)
        {
            // Null or empty set is valid: it means the caller takes the default display.
            if (!Validator.IsNullOrEmpty(displayIn))
            {
                foreach (var display in displayIn)
                {
                    // First invalid entry ends the scan.
                    if (!IsDisplayInValid(display))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Indicates if the given display value is valid (one of <see cref="DisplayInValidValuesMsg"/>).
        /// </summary>
        /// <param name="displayIn"></param>
        /// <returns></returns>
        private static bool IsDisplayInValid(string displayIn)
        {
            // Case-sensitive: "email" is rejected, only "EMAIL" passes.
            return !Validator.IsNullOrEmpty(displayIn, false) &&
                (displayIn.Equals(DisplayInBannerAlert) || displayIn.Equals(DisplayInLoginAlert) ||
                displayIn.Equals(DisplayInAuthoringAlert) || displayIn.Equals(DisplayInSms) ||
                displayIn.Equals(DisplayInEmail));
        }
        #endregion
    }

    /// <summary>
    /// Describes the notification count by its read status.
    /// </summary>
    public class NotificationCount
    {
        /// <summary>
        /// True for read notifications since the value was validated
        /// </summary>
        public bool? IsRead { get; set; }
        /// <summary>
        /// the count of notification in question
        /// </summary>
        public uint Total { get; set; } = 0;

        /// <summary>
        /// the rolled up count of notifications
        /// </summary>
        public uint RollUpCountTotal { get; set; } = 0;
    }
}
