/*
 * Holds the moderation record for one comment: user reports grouped by concern kind, plus the
 * moderator's decision. AddUserConcern creates the dictionary and the list for a kind as needed,
 * and refuses a second report of the same kind from the same author. Validate checks the tenant,
 * the site, the comment fields, the key of each report and any reviewed decision, and it assigns a
 * GUID Id only when it found no error.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Comments
{
    public class CommentConcern : IAzureResource, ICosmosEntity, IValidatable
    {
        public static readonly string Entity_Type = "CC-";

        public string Id { get; set; }

        public string CommentId { get; set; }

        public MultilingualText CommentMessage { get; set; }
        public UserId CommentAuthor { get; set; }

        public string CommentUrl { get; set; }

        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Keyed by concern kind, and each list holds the reports of that kind. Validate rejects an
        /// entry whose Concern differs from its key, and AddUserConcern always files an entry under
        /// its own Concern.
        /// </summary>
        public Dictionary<string, List<UserConcern>> UserConcerns { get; set; }

        public CommentConcernDecision Decision { get; set; } = new CommentConcernDecision();

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        /// <summary>
        /// Derived on each read: SiteId "s1" gives "CC-s1", so all concerns of one site share a
        /// partition.
        /// </summary>
        public string PartitionKey { get => BuildPartitionKey(SiteId); }

        public string EntityType => Entity_Type;

        public string id => Id;

        public long ttl => -1;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);

            // The message and author are checked only when CommentId is present, so a missing
            // CommentId yields one error rather than three.
            if (vr.CheckRequired(prefix + nameof(CommentId), CommentId))
            {
                vr.CheckRequired(prefix + nameof(CommentMessage), CommentMessage);
                vr.CheckRequired(prefix + nameof(CommentAuthor), CommentAuthor);
            }
            if (vr.CheckRequired(prefix + nameof(UserConcerns), UserConcerns))
            {
                foreach (var uc in UserConcerns)
                {
                    uc.Value?.ForEach(ucv =>
                    {
                        // An entry filed under the wrong key, such as Concern "spam" in the
                        // "abusive" list, is reported and not validated further; only entries that
                        // match their key are validated in full.
                        if (vr.CheckIsTrue(uc.Key == ucv?.Concern,
                            prefix + nameof(UserConcern) + "." + nameof(UserConcern.Concern),
                            ucv?.Concern + " != " + uc.Key))
                        {
                            vr.CheckRequiredAndValid(prefix + nameof(UserConcern) + ".", ucv);
                        }
                    });
                }
            }
            // The decision is validated only once its status is Approved or Deleted, so a default
            // Reported decision passes untouched.
            if (Decision != null && !Validator.IsNullOrEmpty(Decision.Status) && Decision.IsReviewed)
            {
                vr.CheckValid(prefix + nameof(Decision) + ".", Decision);
            }
            if (!vr.IsError())
            {
                if (Validator.IsNullOrEmpty(Id))
                {
                    Id = Guid.NewGuid().ToString();
                }
            }
            return vr;
        }

        public ISet<UserId> GetConcernAuthors()
        {
            HashSet<UserId> authors = new HashSet<UserId>();
            if (UserConcerns != null)
            {
                foreach (var uc in UserConcerns)
                {
                    uc.Value?.ForEach(ucv => authors.Add(ucv.Author));
                }
            }
            return authors;
        }

        public void AddUserConcern(UserConcern uc)
        {
            Validator.AssertNotNullAndValid(nameof(UserConcern), uc);
            // Stays true only when both the dictionary and this kind's list already existed,
            // because only then can a duplicate be present; for a newly created list the search is
            // skipped.
            bool noConcerns = true;
            if (UserConcerns == null)
            {
                UserConcerns = new Dictionary<string, List<UserConcern>>();
                noConcerns = false;
            }
            if (!UserConcerns.ContainsKey(uc.Concern))
            {
                UserConcerns.Add(uc.Concern, new List<UserConcern>());
                noConcerns = false;
            }
            if (noConcerns)
            {
                // check for existing
                var existIdx = UserConcerns[uc.Concern].FindIndex(ucc => ucc?.Author?.Id == uc?.Author?.Id);
                // Duplicates are matched by author Id within the same concern kind, so one user
                // may still report the same comment under another kind.
                if (existIdx >= 0)
                {
                    throw new ApiException(ValidationResponse.InvalidState(nameof(CommentConcern), "user has already submitted a " + uc.Concern + " concern for this comment"));
                }
            }
            UserConcerns[uc.Concern].Add(uc);
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id + ", CommentId:" + CommentId;
        }
    }
}
