using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Describes a notification read receipt.
    /// <para/> A notification read receipt marks the time that someone read or
    /// interacted with a notification. It also identifies the nature of such
    /// interaction. Since in theory a user can have multiple readings 
    /// (such as dismissing and/or interacting with the notification),
    /// each user has a corresponding notification receipt, 
    /// and within it, there are many read dates (receipts).
    /// </summary>
    public class ItemReadReceipt : ItemReadReceiptBase, IValidatable, IAzureResource, ICosmosEntity
    {
        /// <summary>
        /// 365 * 24 * 60 * 60 = 31,536,000 seconds.
        /// </summary>
        private const long OneYearSecs = 31536000;

        #region Public properties
        /// <summary>
        /// The Cosmos implicit time-to-live (ttl) property. 
        /// <para/> Defaults to one year, after which the <see cref="ItemReadReceipt"/> is removed from the backing store.
        /// </summary>
        public long ttl { get; set; } = OneYearSecs;
        #endregion
        #region Constructors
        public ItemReadReceipt() : base() { }
        
        /// <summary>
        /// n.Item must not be null; n.Item.Id is read unguarded.
        /// </summary>
        public ItemReadReceipt(Notification n)
        {
            TenantId = n.TenantId;
            SiteId = n.SiteId;
            Reader = n.Recipient;
            Item = new Entities.Rest.IdName(n.Item.Id,n.Item.Title);
            CreatedDate = n.CreatedDate;
            ReadType = ReadReceipt.ReadTypeNotification;

            // A notification already read gets the current time, not the original read time, and
            // no ReadReceipts entry until Validate adds one.
            if (n.IsRead)
            {
                ReadDate = System.DateTime.UtcNow;
            }
        }
        #endregion
        #region Azure Properties and Methods
        /// <summary>
        /// Prefix for partition keys; changing it orphans stored records.
        /// </summary>
        public const string Entity_Type = "IRR-";

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        /// <summary>
        /// e.g. site "S1" and item "I9" give "IRR-S1I9"; one partition per item per site.
        /// </summary>
        public string PartitionKey => BuildPartitionKey(Item?.Id, SiteId);
        public string EntityType => Entity_Type;
        /// <summary>
        /// One document per reader within an item's partition.
        /// </summary>
        public string id => Reader?.Id;
        #endregion
        #region Overrides


        /// <summary>
        /// Validates the message.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public new ValidationResponse Validate(string prefix)
        {
            // base.Validate may also replace ReadReceipts as a side effect.
            ValidationResponse rvr = base.Validate(prefix);

            // These names ignore prefix, unlike the base checks.
            rvr.CheckRequired(nameof(TenantId), TenantId);
            rvr.CheckRequired(nameof(SiteId), SiteId);

            return rvr;
        }

        public override string ToString()
        {
            return Reader?.Name + "'s read receipt for " + Item?.Name;
        }
        #endregion

        /// <summary>
        /// Siteid and itemid are concatenated with no separator, so distinct pairs can produce the
        /// same key.
        /// </summary>
        public static string BuildPartitionKey(string itemId, string siteId)
        {
            return Entity_Type + siteId + itemId;
        }
    }

    /// <summary>
    /// Describes a notification read receipt.
    /// <para/> A notification read receipt marks the time that someone read or
    /// interacted with a notification. It also identifies the nature of such
    /// interaction. Since in theory a user can have multiple readings 
    /// (such as dismissing and/or interacting with the notification),
    /// each user has a corresponding notification receipt, 
    /// and within it, there are many read dates (receipts).
    /// </summary>
    public class ItemReadReceiptBase : IValidatable
    {
        #region Public properties
        /// <summary>
        /// Returns <c>true</c> when the <see cref="ReadDate"/> has value
        /// </summary>
        public bool IsRead { get => ReadDate.HasValue && ReadDate.HasValue; }
        /// <summary>
        /// Identifies the person who read the notification
        /// </summary>
        public UserId Reader { get; set; }

        /// <summary>
        /// The Item this read receipt is for.
        /// </summary>
        public IdName Item { get; set; }
        /// <summary>
        /// We can track different types of read receipts with one object. In this case,
        /// we track an email read receipt, a teams read receipt and a notification read receipt in one object.
        /// </summary>
        public string ReadType { get; set; }
        /// <summary>
        /// The Read Date that represents the time a notification is Read.
        /// </summary>
        public System.DateTime? ReadDate { get; set; }
        /// <summary>
        /// Receipts track the different ways that notification/email were accessed, and the datetime of each access.
        /// </summary>
        public ISet<ReadReceipt> ReadReceipts { get; set; } = new HashSet<ReadReceipt>();
        /// <summary>
        /// Identifies the date the notification was created; Defaults to current UTC date and time when new instances are constructed.
        /// </summary>
        public System.DateTime CreatedDate { get; set; } = System.DateTime.UtcNow;
        #endregion
        #region Constructors
        /// <summary>
        /// ReadReceipts starts empty and CreatedDate at construction time.
        /// </summary>
        public ItemReadReceiptBase() : base() { }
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
            // Validation also normalizes ReadReceipts to match IsRead, so it mutates the object.
            var rvr = new ValidationResponse();

            rvr.CheckRequiredAndValid($"{prefix}{nameof(Reader)}", Reader);
            rvr.CheckRequiredAndValid($"{prefix}{nameof(Item)}", Item);
            rvr.CheckRequired($"{prefix}{nameof(ReadType)}", ReadType);
  
            // if it is not read, then no receipts should be there
            if (!IsRead)
            {
                // Unread state always discards stored receipts.
                ReadReceipts = new HashSet<ReadReceipt>();
            }
            else
            {
                // if no receipts, then create one using information from the parent entity
                if (Validator.IsNullOrEmpty(ReadReceipts))
                {
                    // Throws (400) if ReadType is not a supported read type.
                    ReadReceipts = new HashSet<ReadReceipt>() { new ReadReceipt(ReadType, ReadDate.Value) };
                }

                // validate that there are valid receipts
                rvr.CheckValid($"{prefix}{nameof(ReadReceipts)}", ReadReceipts);
            }

            return rvr;
        }

        /// <summary>
        /// Marks the notification as unread, by removing the read
        /// receipt from the object.
        /// </summary>
        /// <param name="readType">the kind of action performed by the user when reading the notification</param>
        /// <returns>returns <c>true</c> if the notification was newly marked as unread</returns>
        public bool MarkUnread(string readType = null)
        {
            // Already unread: nothing changes and false is returned.
            if (!IsRead) return false;

            // no read type, clear all read status
            if (Validator.IsNullOrEmpty(readType, false))
            {
                // Null or empty read type clears every receipt at once.
                ReadDate = null;
                ReadReceipts = new HashSet<ReadReceipt>();
                return true;
            }

            // remove the specific read receipt
            var rr = new ReadReceipt(readType);
            // Removal matches by read type only (see ReadReceipt.Equals); the new receipt's date
            // is irrelevant. Throws on an unsupported read type.
            if (ReadReceipts !=null && ReadReceipts.Remove(rr) ) {
                // all read receipt are removed, mark the notification as unread
                if (Validator.IsNullOrEmpty(ReadReceipts))
                {
                    // Removing one of several receipts leaves the item read and returns false.
                    ReadDate = null;                    
                    return true;
                }
            }
            // not marked as unread
            return false;
        }

        /// <summary>
        /// Marks the notification as read, by adding the read
        /// receipt to the object.
        /// </summary>
        /// <param name="readType">the kind of action performed by the user when reading the notification</param>
        /// <returns>returns <c>true</c> if the notification was newly marked as read</returns>
        public bool MarkRead(string readType = ReadReceipt.ReadTypeNotification)
        {
            // Throws (400) on an unsupported read type before any state changes.
            var rr = new ReadReceipt(readType);

            // First read sets the item's date and type and resets receipts; later reads keep the
            // original ReadDate and ReadType.
            if (!IsRead)
            {
                ReadDate = rr.ReadDate;
                ReadType = readType;
                ReadReceipts = new HashSet<ReadReceipt>();
            }

            // False when a receipt of the same read type already exists; the earlier date is kept.
            return ReadReceipts.Add(rr);
         }
        #endregion
    }

       
}
