using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    public class NotificationsFilter : PageFilter
    {
        /// <summary>
        /// A DisplayIn value starting with this prefix negates the match, so "!x" selects
        /// notifications not displayed in x.
        /// </summary>
        public const string ExcludePrefix = "!";

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string UserId { get; set; }
        public bool? IsRead { get; set; }
        public bool? IsImportant { get; set; }
        public bool? IsExpired { get; set; }
        /// <summary>
        /// If set, a comma-separated list of notification types to filter by "type".  If null, all types will be selected.
        /// </summary>
        public HashSet<string> Types { get; set; }
        /// <summary>
        /// If set, the itemSource to filter. If null, will search by all the items..
        /// </summary>
        public string ItemSource { get; set; }
        /// <summary>
        /// If set, the itemContentType to filter. If null, will search by all the items.
        /// </summary>
        public string ItemContentType { get; set; }
        /// <summary>
        /// If set, will filter only notification with the setting matching the display in (if it starts with a '!' char, the opposite will behave)
        /// </summary>
        public string DisplayIn { get; set; }
        public int LanguageId { get; set; } = Constants.EnUS;
        public int FallbackLanguageId { get; set; } = Constants.EnUS;

        /// <summary>
        /// Defaults to page 1 with 10 items, newest first by CreatedDate.
        /// </summary>
        public NotificationsFilter() : base(1, 10, null, new OrderBy("CreatedDate",false))
        {
            this.SupportsPagePosition = false;  // not supported for cursor pagination
        }

        public NotificationsFilter(ushort pageIndex, ushort pageSize,
            OrderBy orderBy, string tenantId, string siteId, string userId, bool? isRead, bool? isImportant,
            string types = null, string itemSource = null, string itemContentType = null, string displayIn = null, bool? isExpired = null):base(pageIndex, pageSize, null, orderBy)
        {
            this.TenantId = tenantId;
            this.SiteId = siteId;
            this.UserId = userId;
            this.IsRead = isRead;
            this.IsImportant = isImportant;
            if (Validator.IsNullOrEmpty(types,false))
            {
                this.Types = null;
            }
            else
            {
                // All spaces are removed before splitting, so "a, b" gives {a,b}. An entry like
                // "a,,b" keeps an empty type name.
                string[] typeNames = types.Replace(" ", "").Split(',');
                this.Types = new HashSet<string>(typeNames);
            }
            this.ItemSource = itemSource;
            this.ItemContentType = itemContentType;
            this.DisplayIn = displayIn;
            this.IsExpired = isExpired;
            this.SupportsPagePosition = false;  // not supported for cursor pagination
        }

        public bool ShouldExcludeDisplayIn()
        {
            return this.DisplayIn != null && this.DisplayIn.StartsWith(ExcludePrefix);
        }

        public string ExcludedDisplayIn()
        {
            // Example: "!x" gives "x". A value without the prefix gives null.
            return ShouldExcludeDisplayIn() ? this.DisplayIn.Substring(ExcludePrefix.Length) : null;
        }

        /// <summary>
        /// asserts the always needed TenantId and SiteId are set on the filter,
        /// and the filter is normalized (e.g. removed readState filter when displayIn queried)
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public override ValidationResponse Validate(string prefix)
        {
            // Forced on every validate, because a client could have set it through
            // deserialization.
            this.SupportsPagePosition = false;  // not supported for cursor pagination, regardless of client instruction
            ValidationResponse response = base.Validate(prefix);
            response.CheckRequired(prefix + nameof(this.TenantId), this.TenantId, false);
            // SiteId is not required here, even though the summary says it is.
            response.CheckRequired(prefix + nameof(this.UserId), this.UserId, false);
            if (!Validator.IsNullOrEmpty(this.DisplayIn, false))
            {
                // Negated values skip DisplayIn validation and keep the IsRead filter.
                if (!this.ShouldExcludeDisplayIn() && NotificationBase.ValidateDisplayIn(response, prefix + nameof(this.DisplayIn), new HashSet<string>() { this.DisplayIn }))
                {
                    // if a display in was appropriate and passed validation, unset the read state filter (needed for non_acknowledgment_list);
                    this.IsRead = null;
                }
            }
            return response;
        }

        public override string ToString()
        {
            return base.ToString() + "; TenantId = " + this.TenantId + "; SiteId = " + this.SiteId + "; UserId = " + this.UserId;
        }
    }
}
