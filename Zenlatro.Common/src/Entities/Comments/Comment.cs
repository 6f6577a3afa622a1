using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

using System;


namespace Zenlatro.Common.Entities.Comments
{
    /// <summary>
    /// A <see cref="Comment"/> can have <see cref="CommentReaction"/> values, and optionally, an instance of
    /// <see cref="CommentReview"/>, which is stored as a collection of revisions, which are comments of the raw comments
    /// in the case that moderation level is set to post reviewed.
    /// </summary>
    public class Comment : CommentBase, IValidatable, IAzureResource, ICosmosEntity
    {
        /// <summary>
        /// Prefix for both EntityType and the partition key. BuildPartitionKey("site1") gives
        /// "C-site1", so all comments of a site share one partition.
        /// </summary>
        public static readonly string Entity_Type = "C-";

        public Comment()
        {
        }

        public string Id { get; set; }

        public UserId Author { get; set; }

        /// <summary>
        /// Set when the object is built. Deserialization replaces it whenever the payload carries a
        /// value.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Not stored, but computed at query time: time of last update to an instance of class Comment with same PartitionKeyValue
        /// and same ParentId.
        /// </summary>
        public DateTime? ThreadLastModifiedDate { get; set; }

        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When true, indicates a moderator has made it hidden from public view.
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// If set to a non-null, non-empty value, this indicates that a moderator has reviewed this instance of Comment.
        /// </summary>
        public DateTime? ReviewedDate { get; set; }

        /// <summary>
        /// If set to a non-null, non-empty value, indicates the user id of the moderator who performed the review.
        /// </summary>
        public string ReviewedById { get; set; }

        /// <summary>
        /// Not stored, but computed at query time: number of child Comments which are in the database with a ParentId GUID matching
        /// this instance's Id.
        /// </summary>
        public int ChildCount { get; set; } = -1;

        #region IAzureResource
        public string TenantId { get; set; }

        public string SiteId { get; set; }
        #endregion

        #region ICosmosEntity
        public string PartitionKey
        {
            get { return BuildPartitionKey(SiteId); }
        }

        public string EntityType
        {
            get { return Entity_Type; }
        }

        /// <summary>
        /// Lowercase id is the document id Cosmos sees. It is only the Id property, so Id must be
        /// set first; Validate assigns it when empty.
        /// </summary>
        public string id
        {
            get { return Id; }
        }

        /// <summary>
        /// A Cosmos ttl of -1 means the document never expires.
        /// </summary>
        public long ttl
        {
            get { return -1; }
        }
        #endregion

        #region IValidatable

        /// <summary>
        /// Fields that are required to be specified by external caller: 
        ///     null or empty <see cref="TenantId"/>
        ///     null or empty <see cref="SiteId"/>
        ///     null <see cref="Author"/> or (invalid <see cref="UserId"/>)
        /// etc. as defined by CommentBase; if null or empty will be set by this method:
        ///     <see cref="Comment.Id"/> since it is server generated and not desired to be generated on client.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            // This hides CommentBase.Validate rather than overriding it. A call made through a
            // CommentBase reference runs only the base checks and never assigns Id.
            ValidationResponse valid = base.Validate(prefix);
            valid.CheckRequired(prefix + nameof(TenantId), TenantId);
            valid.CheckRequired(prefix + nameof(SiteId), SiteId);

            if (valid.CheckRequired(prefix + nameof(Author), Author))
            {
                valid.CheckValid(prefix + nameof(Author) + ".", Author);
            }

            // Id is generated only when every check passes, so an invalid comment keeps a null or
            // empty Id.
            if (!valid.IsError())
            {
                if (Validator.IsNullOrEmpty(Id))
                {
                    Id = Guid.NewGuid().ToString();
                }
            } // if no previous error

            // Per business rule pick only one of ChildCount or ThreadLastModifiedDate for single result set.
            if (!string.IsNullOrEmpty(ParentId))
            {
                // A reply never carries thread aggregates. -1 and null mark ChildCount and
                // ThreadLastModifiedDate as not computed.
                ChildCount = -1;
                ThreadLastModifiedDate = null;
            }
            else
            {
                ParentId = null; // guarantee it's null, not empty string
                // -1 is the "not computed" default. A validated top-level comment reports at least
                // 0 children.
                if (ChildCount == -1)
                {
                    ChildCount = 0;
                }
            }

            return valid;
        }
        #endregion

        /// <summary>
        /// A null siteId still yields "C-", so callers must check SiteId themselves.
        /// </summary>
        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public override string ToString()
        {
            // Author is read with ?. so ToString does not throw on a comment that has not been
            // validated.
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id + ", AuthorName:" + Author?.Name;
        }
    }
}
