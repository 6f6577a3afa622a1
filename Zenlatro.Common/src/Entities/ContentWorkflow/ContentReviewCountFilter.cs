/*
 * Criteria for counting reviews within a tenant and site, mixing outcome flags with flags that
 * apply to one user. It has no paging, unlike the other filters. Validate ties the per-user flags
 * to User, ties the pending flag to ReviewerRoleIds, and demands at least one flag.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ContentWorkflow
{
    public class ContentReviewCountFilter : IValidatable
    {
        public ContentReviewCountFilter()
        {
        }

        /// <summary>
        /// ReviewerRoleIds is not a parameter and must be set after construction whenever
        /// includePendingForUser is true. The date arguments are stored as unparsed strings. listId
        /// defaults to "" rather than null.
        /// </summary>
        public ContentReviewCountFilter(string tenantId, string customerSiteId, string siteIdWebId,
            string listId = "", int itemId = 0, int languageId = 0,
            User user = null, bool includeApproved = true, bool includeRejected = true, bool includePendingForUser = false,
            bool includeApprovedByUser = false, bool includeRejectedByUser = false, bool includeHistory = false,
            string listName = null, string itemTitle = null,
            string createdBy = null, string createdDate = null,
            string modifiedBy = null, string modifiedDate = null
        )
        {
            TenantId = tenantId;
            CustomerSiteId = customerSiteId;
            SiteIdWebId = siteIdWebId;
            User = user;
            IncludeApproved = includeApproved;
            IncludeRejected = includeRejected;
            IncludePendingForUser = includePendingForUser;
            IncludeApprovedByUser = includeApprovedByUser;
            IncludeRejectedByUser = includeRejectedByUser;
            IncludeHistory = includeHistory;
            ListId = listId;
            ItemId = itemId;
            LanguageId = languageId;
            ListName = listName;
            ItemTitle = itemTitle;
            CreatedBy = createdBy;
            CreatedDate = createdDate;
            ModifiedBy = modifiedBy;
            ModifiedDate = modifiedDate;
        }

        public string TenantId { get; set; }
        public string CustomerSiteId { get; set; }
        public string SiteIdWebId { get; set; }
        /// <summary>
        /// Needed only when one of the three per-user flags is set.
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// This is almost never directly used: we get the role ids from the UserMap,
        /// e.g. set by Administrator via the CMSC's Corporate Review Groups
        /// </summary>
        public ISet<string> ReviewerRoleIds { get; set; }

        /// <summary>
        /// IncludeHistory does not count toward the at-least-one-flag check in Validate.
        /// </summary>
        public bool IncludeApproved { get; set; }
        public bool IncludeRejected { get; set; }
        public bool IncludePendingForUser { get; set; }
        public bool IncludeApprovedByUser { get; set; }
        public bool IncludeRejectedByUser { get; set; }
        public bool IncludeHistory { get; set; }

       
        public string ListId { get; set; }
        public int ItemId { get; set; }
        public int LanguageId { get; set; }

        public string ListName { get; set; }
        public string ItemTitle { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string ModifiedBy { get; set; }
        public string ModifiedDate { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var result = new ValidationResponse();

            result.CheckRequired("TenantId", this.TenantId);

            result.CheckRequired("CustomerSiteId", this.CustomerSiteId);
            result.CheckRequired("SiteIdWebId", this.SiteIdWebId);

            // Example: IncludeApprovedByUser true with User null fails; with all three per-user
            // flags false, User may be null.
            result.CheckIsTrue(User != null || (!IncludeApprovedByUser && !IncludeRejectedByUser && !IncludePendingForUser), "User", "is required");

            // Example: all five of these flags false fails, even when IncludeHistory is true.
            result.CheckIsTrue((IncludeApproved || IncludeRejected) || (IncludePendingForUser || IncludeApprovedByUser) || IncludeRejectedByUser, "IncludeApproved",
                "at least 1 Include option must be set to true");
            // The role ids are required for pending counts even when a User is given.
            result.CheckIsTrue(!IncludePendingForUser || !Validator.IsNullOrEmpty(ReviewerRoleIds), "IncludePendingForUser", "must provide ReviewerRoleIds");

            return result;
        }

        /// <summary>
        /// Each set flag adds a trailing ", ", so the text ends with a comma. IncludeHistory and
        /// LanguageId are not shown.
        /// </summary>
        public override string ToString()
        {
            return $"SiteIdWebId: {SiteIdWebId}, User.Id: {User?.Id}, ListId: {ListId}, ItemId: {ItemId}, " +
                   $"Include: {(IncludeApproved ? "Approved, " : "")}{(IncludeRejected ? "Rejected, " : "")}"
                   + $"{(IncludePendingForUser ? "PendingForUser, " : "")}{(IncludeApprovedByUser ? "ApprovedByUser, " : "")}"
                   + $"{(IncludeRejectedByUser ? "IncludeRejectedByUser, " : "")}";
        }
    }
}
