/*
 * Tracks one reviewer role's verdict on a nominee. InitializeReviews creates one pending
 * NomineeReview per role ID in an award's Reviews list, and CompleteReview later stamps reviewer,
 * time, verdict and comments. ReviewStatus derives the nomination status from the nullable
 * approval. NomineeReviewBase is the lighter input shape carrying a nominee ID, verdict and
 * comments, and only the nominee ID is required.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.Accolades;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.Accolades
{
    [DataContract]
    public class NomineeReview
    {
        [DataMember, JsonProperty(Order = 1)]
        public string ReviewRoleId { get; set; }

        [DataMember, JsonProperty(Order = 2)]
        public DateTime? ReviewedDate { get; set; }

        [DataMember, JsonProperty(Order = 3)]
        public UserId Reviewer { get; set; } = null;

        /// <summary>
        /// This field is written by both the JSON and the data-contract serializers.
        /// IsApproved is the public accessor, and the serializer skips it.
        /// </summary>
        [DataMember, JsonProperty(Order = 4)]
        private bool? isApproved = null;

        [IgnoreDataMember]
        public bool? IsApproved
        {
            get { return isApproved; }
            set { isApproved = value; }
        }

        [DataMember, JsonProperty(Order = 5)]
        public MultilingualText Comments { get; set; } = null;

        [IgnoreDataMember, JsonIgnore]
        public AwardNominationStatus ReviewStatus
        {
            get
            {
                // null means not reviewed yet and maps to Submitted; true maps to Approved and
                // false to Rejected.
                return IsApproved == null ?
                    AwardNominationStatus.Submitted
                  : IsApproved.Value ?
                    AwardNominationStatus.Approved
                  : AwardNominationStatus.Rejected;
            }
        }

        public NomineeReview()
        {
        }

        public NomineeReview(string reviewRoleId)
        {
            this.ReviewRoleId = reviewRoleId;
        }

        public void CompleteReview(UserId reviewer, bool isApproved, MultilingualText comments)
        {
            // The reviewer is stored as a new UserId built from the argument, and ReviewedDate is
            // the UTC time of the call.
            this.Reviewer = new UserId(reviewer);
            this.ReviewedDate = DateTime.UtcNow;
            this.IsApproved = isApproved;
            this.Comments = comments;
        }

        public static List<NomineeReview> InitializeReviews(Award award)
        {
            List<NomineeReview> ret = new List<NomineeReview>();
            // A null Reviews list throws here; a repeated role ID yields two pending reviews for
            // that role.
            foreach (var rr in award.Reviews)
            {
                ret.Add(new NomineeReview(rr));
            }
            return ret;
        }
    }

    public class NomineeReviewBase : IValidatable
    {

        [DataMember]
        public string NomineeUserId { get; set; }

        /// <summary>
        /// A plain bool, so an omitted value reads as false.
        /// </summary>
        [DataMember]
        public bool IsApproved { get; set; }

        [DataMember]
        public MultilingualText Comments { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = new ValidationResponse();

            // required values
            response.CheckRequired(prefix + "NomineeUserId", this.NomineeUserId, false);

            return response;
        }
    }
}
