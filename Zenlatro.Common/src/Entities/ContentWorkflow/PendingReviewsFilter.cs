/*
 * Paged query for reviews still waiting on a user or a set of roles, scoped to a tenant and site.
 * It can be narrowed by list, item, language, title, people and dates. Defaults are page 1, size
 * 10, sorted on ReviewCreatedDate. Validate requires the current site and either a user or role
 * ids, and drops ListName when ListId is present.
 */
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ContentWorkflow
{
    /// <summary>
    /// Filter used to get the ItemReviews which the specified User has not yet Approved or Rejected
    /// </summary>
    public class PendingReviewsFilter : PageFilter
    {
        /// <summary>
        /// Used only by the parameterless constructor; the full constructor's default string
        /// "ReviewCreatedDate|true" matches it.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy("ReviewCreatedDate", true);

        public PendingReviewsFilter() : base(pageIndex: 1, pageSize: 10, orderBy: DefaultOrderBy)
        {
            SupportsPagePosition = false;
        }

        /// <summary>
        /// ReviewerRoleIds is not a parameter; set it after construction when no User is passed.
        /// The date arguments are stored as unparsed strings.
        /// </summary>
        public PendingReviewsFilter(ushort pageIndex, ushort pageSize, string tenantId, string customerSiteId, string currentSiteIdWebId, User user,
            string listId = "", int itemId = 0, int languageId = 0,
            string orderBy = "ReviewCreatedDate|true",
            string listName = null, string itemTitle = null,
            string createdBy = null, string createdDate = null,
            string modifiedBy = null, string modifiedDate = null)
            : base(pageIndex: pageIndex, pageSize: pageSize, orderBy: new OrderBy(orderBy))
        {
            TenantId = tenantId;
            CustomerSiteId = customerSiteId;
            CurrentSiteIdWebId = currentSiteIdWebId;
            User = user;
            ListId = listId;
            ItemId = itemId;
            LanguageId = languageId;
            ListName = listName;
            ItemTitle = itemTitle;
            CreatedBy = createdBy;
            CreatedDate = createdDate;
            ModifiedBy = modifiedBy;
            ModifiedDate = modifiedDate;
            SupportsPagePosition = false;
        }


        public string TenantId { get; set; }
        public string CustomerSiteId { get; set; }
        public string CurrentSiteIdWebId { get; set; }
        public string ListId { get; set; }
        public int ItemId { get; set; }
        public string ListName { get; set; }
        public string ItemTitle { get; set; }
        public int LanguageId { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public string ModifiedDate { get; set; }


        public User User { get; set; }

        /// <summary>
        /// This is almost never directly used: we map the role ids to the user id,
        /// e.g. the roles set by Administrator via the CMSC's Corporate Review Groups
        /// </summary>
        public ISet<string> ReviewerRoleIds { get; set; }

        public new ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);

            // This method checks only CurrentSiteIdWebId among the ids; TenantId and
            // CustomerSiteId are not checked here.
            result.CheckRequired(nameof(this.CurrentSiteIdWebId), this.CurrentSiteIdWebId);
            // Example: User null with empty role ids fails, and the error is reported against
            // ReviewerRoleIds; either one present passes.
            result.CheckIsTrue(User != null || !Validator.IsNullOrEmpty(ReviewerRoleIds), nameof(ReviewerRoleIds), "either User or ReviewerRoleIds is required");

            // ListId takes priority: after validation, a filter that had both keeps only the list
            // id.
            if (!Validator.IsNullOrEmpty(ListId))
            {
                ListName = null;
            }

            return result;
        }

        public override string ToString()
        {
            // Shows the role count, 0 when the set is null; the user is not shown.
            return $"CurrentSiteIdWebId: {CurrentSiteIdWebId}, ReviewerRoleIds: {ReviewerRoleIds?.Count ?? 0}";
        }
    }
}
