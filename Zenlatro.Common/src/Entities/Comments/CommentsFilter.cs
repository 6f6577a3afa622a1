/*
 * Paging filter for listing the comments of one tenant and site, narrowed by item, user, source,
 * languages, nesting or review mode. The default constructor asks for page 1 with 10 items,
 * ordered by CreatedDate. Validate both checks and adjusts the filter: it derives IsNested from
 * ParentId, and in a review mode it clears IsHidden and, for in-review listing, requires a
 * moderator and an item.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Comments
{
    public class CommentsFilter : PageFilter
    {
        public const string ReviewModeIgnore = "";
        public const string ReviewModeApproved = "A";
        public const string ReviewModeInReview = "R";

        /// <summary>
        /// Null or empty means no review mode; ReviewModeApproved and ReviewModeInReview switch
        /// Validate into review handling.
        /// </summary>
        public string ReviewMode { get; set; } = null;

        public User Moderator { get; set; } = null;

        public CommentsFilter() : base(1, 10, null, new OrderBy(nameof(CommentsView.CreatedDate), false))
        {
            SupportsPagePosition = false;
        }

        public CommentsFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy,
            string tenantId = null, string siteId = null, string itemId = null, string userId = null,
            string itemSource = null, bool includeItemChildren = false, string languageIds = null
            ) : base(pageIndex, pageSize, null, orderBy)
        {
            TenantId = tenantId;
            SiteId = siteId;
            ItemId = itemId;
            UserId = userId;
            ItemSource = itemSource;
            SupportsPagePosition = false;
            IncludeItemChildren = includeItemChildren;
            // languageIds is a comma-separated list, so "1,3" yields {1, 3} and duplicates
            // collapse in the set. A non-numeric or empty entry, as in "1,,3", makes int.Parse
            // throw a FormatException from the constructor.
            if (!Validator.IsNullOrEmpty(languageIds))
            {
                LanguageIds = new HashSet<int>();
                foreach (var strLangId in languageIds.Split(','))
                {
                    LanguageIds.Add(int.Parse(strLangId));
                }
            }
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string UserId { get; set; }
        public string ItemId { get; set; }
        public bool IncludeItemChildren { get; set; }
        public string ItemSource { get; set; }

        public bool? IsHidden { get; set; }
        public bool? IsNested { get; set; }
        public string ParentId { get; set; }
        public ISet<int> LanguageIds { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            SupportsPagePosition = false;
            var vr = base.Validate(prefix);
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            if (!Validator.IsNullOrEmpty(ParentId))
            {
                // A ParentId implies nested comments and overrides an IsNested that was false or
                // null.
                IsNested = true;
            }
            if (!Validator.IsNullOrEmpty(ReviewMode))
            {
                // Review modes list comments whatever their hidden state, so any hidden filter set
                // by the caller is dropped.
                IsHidden = null;
                if (ReviewMode == ReviewModeInReview)
                {
                    // In-review listing needs a valid moderator and a single item; approved mode
                    // needs neither.
                    vr.CheckRequiredAndValid(prefix + nameof(Moderator), Moderator);
                    vr.CheckRequired(prefix + nameof(ItemId), ItemId);
                }
            }
            return vr;
        }

        public override string ToString()
        {
            return base.ToString() + "; TenantId = " + TenantId + "; SiteId = " + SiteId + "; ItemId = "
               + ItemId + "; UserId = " + UserId + "; ReviewMode = " + ReviewMode;
        }
    }
}
