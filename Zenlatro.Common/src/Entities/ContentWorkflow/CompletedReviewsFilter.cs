/*
 * Paged query for a site's completed reviews, narrowed by list, item, language and reviewer, and
 * by outcome. Defaults are page 1, size 10, sorted on ReviewedDate. The full constructor parses
 * its sort from a "Field|flag" string. Validate adds its own checks to those of PageFilter.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.ContentWorkflow
{
    public class CompletedReviewsFilter : PageFilter
    {
        /// <summary>
        /// Used only by the parameterless constructor; the other constructor's default string
        /// "ReviewedDate|false" names the same column and flag.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy("ReviewedDate", false);

        public CompletedReviewsFilter() : base(pageIndex: 1, pageSize: 10, orderBy: DefaultOrderBy)
        {
            // Set after the base constructor has run, so this value wins over anything the base
            // assigns.
            SupportsPagePosition = false;
        }

        /// <summary>
        /// includeAutoApprovedReviews and applyMasterReview default to null rather than false, and
        /// Validate treats null and false differently for the first.
        /// </summary>
        public CompletedReviewsFilter(ushort pageIndex, ushort pageSize, string currentSiteIdWebId,
            string listId = null, int itemId = 0, int languageId = 0,
            string reviewerId = null,
            bool includeApprovedReviews = true, bool? includeAutoApprovedReviews = null, bool includeRejectedReviews = true,
            bool includeHistory = false, bool? applyMasterReview = null,

            string orderBy = "ReviewedDate|false"
        )
            : base(pageIndex: pageIndex, pageSize: pageSize, orderBy: new OrderBy(orderBy))
        {
            CurrentSiteIdWebId = currentSiteIdWebId;
            ListId = listId;
            ItemId = itemId;
            LanguageId = languageId;
            ReviewerId = reviewerId;
            IncludeApprovedReviews = includeApprovedReviews;
            IncludeAutoApprovedReviews = includeAutoApprovedReviews;
            ApplyMasterReview = applyMasterReview;
            IncludeRejectedReviews = includeRejectedReviews;
            IncludeHistory = includeHistory;
            
            SupportsPagePosition = false;
        }

        public string CurrentSiteIdWebId { get; set; }
        public string ReviewerId { get; set; }

        public bool IncludeApprovedReviews { get; set; }
        /// <summary>
        /// Only HasValue is tested in Validate, so an explicit false still counts as a chosen
        /// outcome.
        /// </summary>
        public bool? IncludeAutoApprovedReviews { get; set; }
        public bool IncludeRejectedReviews { get; set; }
        public bool IncludeHistory { get; set; }
        public bool? ApplyMasterReview { get; set; }

        public string ListId { get; set; }
        public int ItemId { get; set; }
        public int LanguageId { get; set; }


        // -----------------------------------------------------

        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);

            result.CheckRequired(nameof(this.CurrentSiteIdWebId), this.CurrentSiteIdWebId);
            // Example: approved false, rejected false, auto-approved null fails; the same with
            // auto-approved false passes.
            result.CheckIsTrue(IncludeApprovedReviews || IncludeRejectedReviews || IncludeAutoApprovedReviews.HasValue, nameof(this.IncludeApprovedReviews),
                $"{nameof(this.IncludeApprovedReviews)}, {nameof(this.IncludeRejectedReviews)} or {nameof(this.IncludeAutoApprovedReviews)} must be true");

            return result;
        }

        /// <summary>
        /// List, item, language and paging values are left out of this text.
        /// </summary>
        public override string ToString()
        {
            return
                $"CurrentSiteIdWebId: {CurrentSiteIdWebId}, ReviewerId: {ReviewerId}, IncludeApprovedReviews = {IncludeApprovedReviews}, IncludeAutoApprovedReviews = {IncludeAutoApprovedReviews}, IncludeRejectedReviews = {IncludeRejectedReviews}";
        }
    }
}
