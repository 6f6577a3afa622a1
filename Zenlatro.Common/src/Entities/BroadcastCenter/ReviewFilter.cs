/*
 * Describes a query for reviews on one site, along with the records such a query works with.
 * ReviewFilter normalises its reviewer and keyword inputs in the constructor. ReviewerReviewCount
 * holds per-reviewer totals and review times. CompletedReview extends a Review with who decided
 * it, in which role, when it was decided and how long it stayed open.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class ReviewFilter : IValidatable
    {
        public int LanguageId { get; set; } = Constants.EnUS;

        public ReviewFilter(
            bool groupByReviewerRole, OrderBy orderBy, string siteId,
            string processId = "", string reviewDateStartUtc = "",
            string reviewDateEndUtc = "", string createdDateStartUtc = "", string createdDateEndUtc = "",
            string reviewerId = "", string reviewerDisplayName = "", string reviewerRoleId = "", string keywords = "")
        {
            GroupByReviewerRole = groupByReviewerRole;
            OrderBy = orderBy;

            SiteId = siteId;
            ProcessId = processId;

            // Empty reviewer ids become null, and a display name is kept only when no id was
            // given, so an id always takes precedence over a name.
            ReviewerId = Validator.IsNullOrEmpty(reviewerId) ? null : reviewerId;
            ReviewerDisplayName = ReviewerId == null && !Validator.IsNullOrEmpty(reviewerDisplayName) ? reviewerDisplayName : null;

            ReviewerRoleId = reviewerRoleId;

            // Date bounds stay as the caller's strings; nothing here parses or checks them.
            CreatedDateFrom = createdDateStartUtc;
            CreatedDateTo = createdDateEndUtc;

            ReviewDateFrom = reviewDateStartUtc;
            ReviewDateTo = reviewDateEndUtc;

            // Keywords are split on commas and trimmed into a set, so "a, b,a" gives a and b,
            // while "a,,b" keeps an empty entry. With no keywords the set stays null.
            if (!Validator.IsNullOrEmpty(keywords))
            {
                Keywords = keywords.Split(',').Select(k => k.Trim()).ToHashSet();
            }
        }

        public string SiteId { get; set; }
        public string ProcessId { get; set; }
        public OrderBy OrderBy { get; set; }
        
        public string ReviewerId { get; set; }
        public string ReviewerDisplayName { get; set; }
        public string ReviewerRoleId { get; set; }

        public string CreatedDateFrom { get; set; }
        public string CreatedDateTo { get; set; }

        public string ReviewDateTo { get; set; }
        public string ReviewDateFrom { get; set; }

        public ISet<string> Keywords { get; set; }
        public bool GroupByReviewerRole { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            var response = new ValidationResponse();
            response.CheckRequired(nameof(SiteId), SiteId);
            return response;
        }

        public override string ToString()
        {
            // Here base is object, so the text starts with the type's full name.
            return $"{base.ToString()}; SiteId = {SiteId}; ReviewerId = {ReviewerId}; ReviewerRoleId = {ReviewerRoleId}";
        }
    }

    public class ReviewerReviewCount
    {
        public string ReviewerName { get; set; }
        public uint Total { get; set; }
        public double MinReviewTimeSecs { get; set; }
        public double MaxReviewTimeSecs { get; set; }
        public double AvgReviewTimeSecs { get; set; }
    }

    public class CompletedReview : Review, IValidatable
    {
        public CompletedReview()
        {
        }

        /// <summary>
        /// ReviewedDate is the current UTC time, and the reviewer is held as a new UserId built
        /// from the given one.
        /// </summary>
        public CompletedReview(Review review, UserId reviewer, string roleId, double openDurationSecs) : base(review)
        {
            ReviewedDate = DateTime.UtcNow;
            Reviewer = new UserId(reviewer);
            RoleId = roleId;
            OpenDurationSecs = openDurationSecs;
        }

        public DateTime ReviewedDate { get; set; }
        public UserId Reviewer { get; set; }
        public string RoleId { get; set; }

        public double OpenDurationSecs { get; set; }

        public new ValidationResponse Validate(string prefix = "")
        {
            var response = base.Validate(prefix);
            response.CheckRequiredAndValid("Reviewer", Reviewer);
            return response;
        }

        public override string ToString()
        {
            // The text reads like Name Approved message; a null reviewer leaves a leading space.
            return Reviewer?.Name + " " + (IsApproved ? "Approved" : "Rejected") + " message";
        }
    }
}
