/*
 * Gathers every nomination that one user received for one award in one nomination round, along
 * with the chain of reviews that decides the result. The award-based constructor starts a nominee
 * as Submitted, with reviews built from the award and the first nomination. CompleteReview closes
 * the reviews in list order and sets the final status. BuildAwardNominations expands the nominee
 * back into one AwardNomination per stored nomination.
 */
using Zenlatro.Common.Entities.Accolades;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.TeamProcess;
using Zenlatro.Common.Enums.Accolades;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Accolades
{
    public class AwardNominee : IValidatable
    {
        public AwardNominee()
        {
            Reviews = new List<NomineeReview>();
        }
        /// <summary>
        /// Shallow copy: the Reviews and Nominations lists are shared with src.
        /// </summary>
        public AwardNominee(AwardNominee src)
        {
            Id = src.Id;
            AwardId = src.AwardId;
            Nominee = src.Nominee;
            Status = src.Status;
            Reviews = src.Reviews;
            NominationDateRangeId = src.NominationDateRangeId;
            LastNominatedDate = src.LastNominatedDate;
            Nominations = src.Nominations;
        }

        /// <summary>
        /// Ties the nominee to the award's current round through NominationDateRange.Id, so
        /// award.NominationDateRange must be set.
        /// </summary>
        public AwardNominee(AwardNomination awardNomination, Award award)
        {
            AwardId = awardNomination.AwardId;
            Nominee = awardNomination.Nominee;
            Status = AwardNominationStatus.Submitted;
            NominationDateRangeId = award.NominationDateRange.Id;
            Reviews = NomineeReview.InitializeReviews(award);
            AddNomination(awardNomination);
        }

        public string Id { get; set; }

        public string AwardId { get; set; }

        public string NominationDateRangeId { get; set; }

        public UserBase Nominee { get; set; }

        public DateTime LastNominatedDate { get; set; }

        /// <summary>
        /// Reports 0 when Nominations is null.
        /// </summary>
        public uint NominationCount { get { return (uint)(Nominations?.Count ?? 0); } }

        public List<AwardNominationBase> Nominations { get; set; }

        public List<NomineeReview> Reviews { get; set; }

        /// <summary>
        /// The role of the first review that is still Submitted. It is null once every review is
        /// done.
        /// </summary>
        public string ReviewTaskRoleId { get { return this.GetOpenReview()?.ReviewRoleId; } }

        public AwardNominationStatus Status { get; set; } = AwardNominationStatus.Submitted;

        /// <summary>
        /// Reviews are taken in list order, so the first Submitted one is the review that is due.
        /// </summary>
        private NomineeReview GetOpenReview()
        {
            return Reviews.Find((r) => r.ReviewStatus == AwardNominationStatus.Submitted);
        }

        /// <summary>
        /// Gets the last (or first) review containing the specified status or null if no such review exists.
        /// </summary>
        /// <param name="position">If we should get the last or the first review that has the designated status.</param>
        /// <param name="status">The Status of the Award Nomination.</param>
        public NomineeReview GetReview(AwardNominationStatus status, string position = "last")
        {
            // Only the exact string "last" searches from the end. Any other value, such as "Last",
            // returns the first match.
            return "last".Equals(position) ? Reviews.FindLast((r) => status == r.ReviewStatus) : Reviews.Find((r) => status == r.ReviewStatus);
        }

        /// <summary>
        /// Throws a conflict when the nominee is no longer Submitted or has no open review.
        /// </summary>
        public void CompleteReview(UserId reviewer, NomineeReviewBase review)
        {
            Validator.AssertNotNull("Review", review, ApiException.CODE_BAD_REQUEST);

            Validator.AssertIsTrue(this.Status == AwardNominationStatus.Submitted, "Review", "Nominations have already been reviewed", ApiException.CODE_CONFLICT);
            NomineeReview openReview = GetOpenReview();
            Validator.AssertIsTrue(openReview != null, "Review", "Nominations have already been reviewed", ApiException.CODE_CONFLICT);

            openReview.CompleteReview(reviewer, review.IsApproved, review.Comments);

            // if the submitted review is disapproved or there are no more reviews then the Award Nominee has its final review
            if (!review.IsApproved || (GetOpenReview() == null))
            {
                Status = review.IsApproved ? AwardNominationStatus.Approved : AwardNominationStatus.Rejected;
            }
        }

        public void AddNomination(AwardNominationBase nomination)
        {
            // Takes the date of the nomination added last, even if an earlier nomination was dated
            // later.
            LastNominatedDate = nomination.NominatedDate;
            if (Nominations == null)
            {
                Nominations = new List<AwardNominationBase>();
            }
            // Stores a new AwardNominationBase built from the argument, not the argument itself.
            Nominations.Add(new AwardNominationBase(nomination));
        }
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();

            response.CheckRequired(prefix + nameof(AwardId), AwardId);
            response.CheckRequired(prefix + nameof(NominationDateRangeId), NominationDateRangeId);
            response.CheckRequiredAndValid(prefix + nameof(Nominee), Nominee);
            response.CheckRequired(nameof(Nominations), Nominations);

            // An Id is assigned even when the checks above have failed.
            if (string.IsNullOrEmpty(Id))
            {
                Id = Guid.NewGuid().ToString();
            }
            return response;
        }

        /// <summary>
        /// Each result takes its own nomination data and is stamped with this nominee's award,
        /// nominee and current status.
        /// </summary>
        public List<AwardNomination> BuildAwardNominations()
        {
            List<AwardNomination> awardNominations = new List<AwardNomination>(Nominations.Count);
            foreach (var nomination in Nominations)
            {
                awardNominations.Add(new AwardNomination(nomination)
                {
                    AwardId = AwardId,
                    Nominee = Nominee,
                    Status = Status
                });
            }
            return awardNominations;
        }

        public override string ToString()
        {
            return "AwardId:" + AwardId + ", NomineeUserId:" + Nominee?.Id + ", NominationDateRangeId:" + NominationDateRangeId;
        }
    }
}
