using Zenlatro.Common.Entities.Rest;
using System;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Describes the capabilities of search criteria for an <see cref="ItemReadReceipt"/>
    /// notification (or email) read receipts.
    /// </summary>
    public class ItemReadReceiptsFilter : PageFilter
    {
        /// <summary>
        /// Defaults: first page of 30, newest-first by ReadDate presumably (descending flag false
        /// as given), no page-position tracking.
        /// </summary>
        public ItemReadReceiptsFilter() : base(pageIndex: 1,pageSize: 30, startIdAfterSort: null,
            new OrderBy("ReadDate", false)) { SupportsPagePosition = false; }

        public ItemReadReceiptsFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string siteId, string itemId, bool? isRead, string readType="", string readerId="")
            : base(pageIndex: pageIndex, pageSize: pageSize, startIdAfterSort: null, orderBy)
        {
            SiteId = siteId;
            ItemId = itemId;
            IsRead = isRead;
            ReadType = readType;
            ReaderId = readerId;
            SupportsPagePosition = false;
        }
        
        public string SiteId { get; set; }
        /// <summary>
        /// The ItemId.
        /// </summary>
        public string ItemId { get; set; }
        /// <summary>
        /// If present, filters the owner's read receipts that are on those with the corresponding read status.
        /// If absent, returns all read receipts.
        /// </summary>
        public bool? IsRead { get; set; }
        /// <summary>
        /// If present, filters the owner's read receipts of a specific user.
        /// If absent, returns all read receipts.
        /// </summary>
        public string ReaderId { get; set; }
        /// <summary>
        /// Returns read receits of some specific read type (such as notification or email).
        /// <para/> Can only be used when <seealso cref="IsRead"/> is <c>true</c>
        /// </summary>
        public string ReadType { get; set; }
        /// <summary>
        /// Start date of a read-period.
        /// </summary>
        public string DateStart { get; set; }
        /// <summary>
        /// End date of a read-period.
        /// </summary>
        public string DateEnd { get; set; }

        /// <summary>
        /// True when DateEnd starts with the first 10 characters of DateStart, e.g. "2024-05-01T00"
        /// and "2024-05-01T23"; assumes date strings begin with a yyyy-MM-dd style prefix.
        /// </summary>
        public bool IsOneDayDateRange()
        {
            return 
                !Validator.IsNullOrEmpty(DateStart, false) &&
                !Validator.IsNullOrEmpty(DateEnd, false) &&
                DateStart.Length >= 10 &&
                DateEnd.StartsWith(DateStart.Substring(0, 10));
            }
    
        public override ValidationResponse Validate(string prefix)
        {
            // Forced off here too, so a caller that set it after construction is overridden.
            SupportsPagePosition = false; // tracking paging across queries need own mechanism
            var vr = base.Validate(prefix);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            vr.CheckRequired(prefix + nameof(ItemId), ItemId);
            // ReadType filtering is allowed only with IsRead explicitly true; null IsRead counts
            // as not true.
            vr.CheckIsTrue(Validator.IsNullOrEmpty(ReadType,false) || (IsRead.HasValue && IsRead.Value),nameof(ReadType),"can only be used when IsRead=true");
            return vr;
        }
        public override string ToString()
        {
            return $"{base.ToString()}; SiteId = {SiteId}; ItemId = {ItemId}; " +
                $"IsRead = {IsRead}; ReadType = {ReadType}; RecipientId = {ReaderId}";
        }
    }

    /// <summary>
    /// Counts of read receipts by their <see cref="ItemReadReceipt.ReadType"/>.
    /// </summary>
    public class ItemReadReceiptCount
    {
        public string ReadType { get; set; }
        /// <summary>
        /// Counts are unsigned; they cannot go negative.
        /// </summary>
        public uint ReadCount { get; set; }
        public uint UnreadCount { get; set; }
    }
}
