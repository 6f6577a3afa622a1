/*
 * Describes a site-specific kind of concern that users can raise, with translated names inherited
 * from TextTranslations and a review threshold. Validate requires an Id that is a valid URL
 * segment, lowercases it, and requires a tenant, a site and at least one translation. Equality and
 * hashing depend on Id alone.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.Comments
{
    public class CommentConcernType : TextTranslations, IAzureResource, ICosmosEntity, IValidatable
    {
        public static readonly string Entity_Type = "CCT-";

        public static readonly string DefaultCommentConcernTypeId = "abusive";

        public static readonly string DefaultCommentConcernTypeName = "Abusive";

        public string Id { get; set; }

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public string PartitionKey { get => BuildPartitionKey(SiteId); }

        public byte ReviewThreshold { get; set; } = 1;

        public string EntityType => Entity_Type;

        public string id => Id;

        public long ttl => -1;

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            if (vr.CheckIsValidUrlSegment(prefix + nameof(Id), Id))
            {
                // Lowercased only after the segment check passes, so "Abusive" is stored and
                // compared as "abusive".
                Id = Id.ToLower();
            }
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            vr.CheckIsFalse(Validator.IsNullOrEmpty(Translations), nameof(Translations), "is required");
            return vr;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        /// <summary>
        /// Copies only the translations and the threshold; the stored entity keeps its own Id,
        /// tenant and site.
        /// </summary>
        public void Update(CommentConcernType newCct)
        {
            Translations = newCct.Translations;
            ReviewThreshold = newCct.ReviewThreshold;
        }

        public IdName ToIdName(int languageId, int fallbackLanguageId)
        {
            var name = GetTranslatedText(languageId, fallbackLanguageId, Id);
            return new IdName(Id, name);
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;
            return Equals((CommentConcernType)obj);
        }

        public bool Equals(CommentConcernType cct)
        {
            // Null Ids are replaced with different placeholders, so two types that both lack an Id
            // never compare equal. Ids compare case-sensitively, and Validate lowercases them.
            return cct != null &&
                Validator.Nvl(Id, "x").Equals(Validator.Nvl(cct.Id, "y"));
        }

        public override int GetHashCode()
        {
            // A fixed 13 for a null Id keeps hashing consistent with Equals, because objects that
            // are equal by Id share the hash of that Id.
            return Id == null ? 13 : Id.GetHashCode();
        }
    }
}
