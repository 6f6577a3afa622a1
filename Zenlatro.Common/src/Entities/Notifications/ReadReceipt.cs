using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Describes a single notification read receipt.
    /// <para/> A notification read receipt marks the time that someone read or
    /// interacted with a notification. 
    /// <para/> The notification <seealso cref="Zenlatro.Common.Entities.Notifications.Notification.Id"/>
    /// is used as the sort key for the Cosmos datastore. Identifier of the user
    /// is the partition key (/PK).
    /// </summary>
    public class ReadReceipt : IValidatable
    {
        /// <summary>
        /// Indicates that the read receipt is for email sent by the Notification Service.
        /// </summary>
        public const string ReadTypeEmail = "Email";
        /// <summary>
        /// Indicates that the read receipt is for a notification.
        /// </summary>
        public const string ReadTypeNotification = "Notification";
        /// <summary>
        /// Indicates that the read receipt is for a Teams notification.
        /// </summary>
        public const string ReadTypeTeams = "Teams";
        /// <summary>
        /// Indicates that the read receipt is for a Site Alert
        /// </summary>
        public const string ReadTypeSiteAlert = "SiteAlert";


        #region Public Properties
        /// <summary>
        /// Indicates what the recipient read: an email or a notification
        /// <para/> <seealso cref="RecipientEmails.Email.EmailKind"/>   
        /// </summary>
        public string ReadType { get; set; }
        /// <summary>
        /// The <see cref="DateTime"/> when the notification was read.
        /// <para/> Defaults to current UTC date and time when new instances are constructed.
        /// </summary>
        public DateTime ReadDate { get; set; }
        #endregion
        #region Constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ReadReceipt() { }
        /// <summary>
        /// Initializes this read receipt.
        /// </summary>
        /// <param name="readType">Indicates what the recipient read: an email or a notification
        /// <para/> <seealso cref="RecipientEmails.Email.EmailKind"/></param>
        /// <param name="readDate">Date that the email or notification was read</param>
        public ReadReceipt(string readType, DateTime readDate)
        {
            // A read type outside the four constants stops construction with a 400; the message
            // lists only two of them.
            Validator.AssertIsTrue(IsReadTypeValid(readType), nameof(ReadType), readType + 
                " is not a supported read type (" + ReadTypeEmail + ", " + ReadTypeNotification + ")",ApiException.CODE_BAD_REQUEST);

            ReadType = readType;
            ReadDate = readDate;
        }

        /// <summary>
        /// Initializes the read receipts for an email or notification.
        /// The current UTC date and time are assigned to the <seealso cref="ReadDate"/>
        /// </summary>
        /// <param name="readType">Indicates what the recipient read: an email or a notification
        /// <para/> <seealso cref="RecipientEmails.Email.EmailKind"/></param>
        public ReadReceipt(string readType)
        {
            // Same check as the two-argument constructor; ReadDate here is taken from the clock.
            Validator.AssertIsTrue(IsReadTypeValid(readType), nameof(ReadType), readType +
                " is not a supported read type (" + ReadTypeEmail + ", " + ReadTypeNotification + ")",ApiException.CODE_BAD_REQUEST);

            ReadType = readType;
            ReadDate = DateTime.UtcNow;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Validates the notification data.
        /// <para/> Should be used before adding the notification.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix)
        {
            var rvr = new ValidationResponse();

            // prefix is applied to these two field names but not to the read-type check below.
            rvr.CheckRequired($"{prefix}{nameof(ReadType)}", ReadType);
            // ReadDate is a non-nullable DateTime, so it is always present; only a default value
            // could fail here.
            rvr.CheckRequired($"{prefix}{nameof(ReadDate)}", ReadDate);
             rvr.CheckIsTrue(IsReadTypeValid(ReadType), nameof(ReadType), ReadType +
                " is not a supported read type (" + ReadTypeEmail + ", " + ReadTypeNotification + ", "  + ReadTypeTeams+")");
           

            return rvr;
        }

        /// <summary>
        /// Two read receipts are equal if their read types are equal.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (!(obj is ReadReceipt)) return false;

            return Equals((ReadReceipt)obj);
        }

        /// <summary>
        /// Two read receipts are equal if their read types are equal.
        /// </summary>
        /// <param name="rr"></param>
        /// <returns></returns>
        public bool Equals(ReadReceipt rr)
        {
            return rr != null &&
                Validator.Nvl(ReadType, "x").Equals(Validator.Nvl(rr.ReadType, "y"));
        }

        /// <summary>
        /// Two read receipts are equal if their read types are equal.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Must stay consistent with Equals: hashes only the read type.
            return (Validator.Nvl(ReadType, "x").GetHashCode() + 3);
        }

        /// <summary>
        /// Exact, case-sensitive match against the four read-type constants; null is rejected.
        /// </summary>
        public static bool IsReadTypeValid(string readType)
        {
            return readType!=null && (ReadTypeEmail == readType || ReadTypeNotification == readType || ReadTypeTeams==readType || ReadTypeSiteAlert==readType);
        }
        #endregion
    }
}
