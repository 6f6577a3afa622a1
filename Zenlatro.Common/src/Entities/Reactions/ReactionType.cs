using System;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Reactions
{
    public class ReactionType : IAzureResource, ICosmosEntity, IValidatable, IComparable<ReactionType>
    {
        public static readonly string Entity_Type = "RT-";
        /// <summary>
        /// A shared static instance that can be changed: assigning to its properties changes it for
        /// every user of DefaultLike.
        /// </summary>
        public static ReactionType DefaultLike = new ReactionType() { Id = "LIKE", CssClass = "fa fa-thumbs-up", IsPositive = true };
        

        #region IAzureResource, ICosmosEntity: Azure/Cosmos fields such as PK, RK, TTL, etc

        /// <summary>
        /// Unique DB ID for this ReactionType
        /// </summary>
        public string Id { get; set; }

        public string CssClass { get; set; }
        
        public bool IsPositive { get; set; }

        public TextTranslations Labels { get; set; }

        public uint DisplayOrder { get; set; } = 0;

        /// <summary>
        /// Customer that owns this ReactionType
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// The site that owns this ReactionType
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Ordered by DisplayOrder; a null other sorts first. Equal orders give 0, even when the
        /// ids differ.
        /// </summary>
        public int CompareTo(ReactionType other) => other != null && (DisplayOrder <= other.DisplayOrder) ? (DisplayOrder < other.DisplayOrder ? -1 : 0) : 1;

        #endregion

        #region ICosmosEntity
        /// <summary>
        /// Cosmos Partiion Key
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId);

        /// <summary>
        /// Logical entity name used by Cosmos
        /// </summary>
        public string EntityType => Entity_Type;

        /// <summary>
        /// Globally unique Id used by Cosmos
        /// Set to DB ReactionTypeId (in DB storage form)
        /// </summary>
        public string id => Id;

        /// <summary>
        /// Time to live.  Set to -1 for no TTL expiration (REST auto-generated or computed property not allowed!)
        /// </summary>
        public long ttl => -1;
        #endregion  // ICosmosEntity

        #region IValidatable

        /// <summary>
        /// Check if the object is valid for database processing
        /// </summary>
        /// <param name="prefix">Prefix added to each failure message field name to allow context aware validation exceptions</param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            var r = new ValidationResponse();   // Return Value
            r.CheckRequired(prefix + "TenantId", TenantId);
            r.CheckRequired(prefix + "SiteId", SiteId);

            // Validation changes the object: a valid Id is upper-cased, so "like" is stored as
            // "LIKE". Check it before reading Id elsewhere.
            if (r.CheckIsValidUrlSegment(prefix + "Id", Id))
            {
                Id = Id.ToUpper();
            }

            r.CheckRequired(prefix + "CssClass", CssClass);
            return r;
        }
        #endregion  // IValidatable

        /// <summary>
        /// Build the CosmotDB PartitionKey using the ReactionType prefix Entity_Type + the site ID (AKA TenantId)
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public static string BuildPartitionKey(string siteId) => Entity_Type + siteId;

        /// <summary>
        /// Returns a text string for logging that contains the ReactionType PartitionKey, ReactionType id
        /// </summary>
        /// <returns></returns>
        public override string ToString() => $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}";

        /// <summary>
        /// Equality depends on the runtime type matching exactly; subclasses never equal the base.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ((obj == null) || (GetType() != obj.GetType()))
            {
                return false;
            }
            return Equals((ReactionType)obj);
        }

        public bool Equals(ReactionType rt)
        {
            if (rt == null)
                return false;

            // Ids are compared ordinally and case-sensitively. The different fallbacks make two
            // null Ids unequal, while GetHashCode gives both the hash 13.
            return Validator.Nvl(Id, "x").Equals(Validator.Nvl(rt.Id, "y"));
        }

        public override int GetHashCode() => Id == null ? 13 : Id.GetHashCode();
    }
}
