/*
 * Holds the paging, ordering and search criteria for listing email newsletters, and turns the raw
 * constructor arguments into nullable filter fields. An empty author ID becomes null, a display
 * name is kept only when there is no ID, status Any leaves Status null, and keywords become a
 * trimmed set. Validate then runs the base paging checks and adds rules that tie CanReview to role
 * IDs and status, plus a language requirement.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.EmailNewsletter;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.EmailNewsletter
{
    /// <summary>
    /// Common query filter for an Email Newsletter
    /// </summary>
    public class EmailNewsletterFilter : PageFilter, IValidatable
    {
        /// <summary>
        /// The column names below are compile-time constants, so this static initializer can use
        /// CreatedDateColumn even though it is declared later.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy(CreatedDateColumn, false);
        public const string CreatedDateColumn = "CreatedDate";
        public const string StatusDateColumn = "StatusDate";
        public const string TitleColumn = "Title";

        public EmailNewsletterFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string siteId, string processId = "",
            NewsletterStatus status = NewsletterStatus.Any,
            string statusDateStartUtc = "", string statusDateEndUtc = "",
            string createdDateStartUtc = "", string createdDateEndUtc = "",
            string title = "", string authorId = "", string authorDisplayName = "", string keywords = "", bool canReview = false,
            int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS)
            : base(pageIndex, pageSize, null, orderBy)
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            ProcessId = processId;
            Title = title;
            AuthorId = authorId.IsNullOrEmpty() ? null : authorId; //clear out displayname when Id is provided
            // Example: an empty authorId with display name "x" gives AuthorId null and
            // AuthorDisplayName "x"; any non-empty authorId drops the name.
            AuthorDisplayName = AuthorId == null && !authorDisplayName.IsNullOrEmpty() ? authorDisplayName : null;
            CreatedDateFrom = createdDateStartUtc;
            CreatedDateTo = createdDateEndUtc;
            StatusDateFrom = statusDateStartUtc;
            StatusDateTo = statusDateEndUtc;
            // Status stays null, meaning no status criterion, for Any or any value ordered at or
            // below it.
            if (status > NewsletterStatus.Any)
            {
                Status = status;
            }
            if (!keywords.IsNullOrEmpty())
            {
                // Splits on commas, trims and removes duplicates: " a, b ,a" yields {"a", "b"},
                // and "a,,b" also adds an empty entry. Without keywords the set stays null.
                Keywords = keywords.Split(',').Select(k => k.Trim()).ToHashSet();
            }

            CanReview = canReview;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
        }

        public string SiteId { get; set; }
        public string ProcessId { get; set; }
        public string Title { get; set; }
        public string AuthorId { get; set; }
        public string AuthorDisplayName { get; set; }
        public string CreatedDateFrom { get; set; }
        public string CreatedDateTo { get; set; }
        public string StatusDateTo { get; set; }
        public string StatusDateFrom { get; set; }
        public NewsletterStatus? Status { get; set; }
        public ISet<string> Keywords { get; set; }
        public bool CanReview { get; set; }
        public int LanguageId { get; set; }
        public int FallbackLanguageId { get; set; }
        public ISet<string> UserRoleIds { get; set; }

        public new ValidationResponse Validate(string prefix)
        {
            // Page position is switched off before base validation so the base sees it disabled;
            // interface calls reach this new method because the class lists IValidatable again.
            this.SupportsPagePosition = false;

            var vr = base.Validate(prefix);
            // Reviewer searches need the caller's role IDs and may only target the Review status
            // or no status.
            vr.CheckIsTrue(!CanReview || this.UserRoleIds != null, prefix + nameof(CanReview), "must provide user's Role IDs when searching by CanReview");
            vr.CheckIsTrue(!CanReview || (Status == null || Status.Value == NewsletterStatus.Review), nameof(CanReview), "Status must be empty or 'Review'");

            vr.CheckIsTrue(this.LanguageId > 0, nameof(LanguageId), "Provide user's preferred language ID");
            // A missing fallback language is set to Constants.EnUS instead of being reported as an
            // error.
            if (this.FallbackLanguageId <= 0)
            {
                this.FallbackLanguageId = Constants.EnUS;
            }

            return vr;
        }

        public override string ToString()
        {
            return $"{base.ToString()}; SiteId = {SiteId}; AuthorId = {AuthorId}; PageIndex = {PageIndex}";
        }
    }
}
