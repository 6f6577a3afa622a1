using System;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Reactions
{
    /// <summary>
    /// A user's reaction to an item, stored as a document in a site partition.
    /// </summary>
    public class Reaction : ReactionBase, IValidatable, IAzureResource, ICosmosEntity
    {
        /// <summary>
        /// This is a static readonly field rather than a const, unlike SC-, but it still serves as
        /// the partition prefix.
        /// </summary>
        public static readonly string Entity_Type = "R-";

        #region Constructors
        public Reaction() { }
        #endregion Constructors

        #region ICosmosEntity

        /// <summary>
        /// One document per item and author pair, so the same user reacting again to the same item
        /// lands on the same id. For item "42" and author "u7" the id is "42-u7". A null part
        /// becomes empty, giving for example "42-".
        /// </summary>
        public string Id => BuildId(Item?.Id, Author?.Id);

        public UserId Author { get; set; }

        public DateTime LastModifiedDate { get; set; } = DateTime.UtcNow;

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        /// <summary>
        /// For example, site "abc" gives "R-abc".
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId);

        public string EntityType => Entity_Type;

        public string id => Id;

        /// <summary>
        /// Time to live.  Set to -1 for no TTL expiration (REST auto-generated or computed property not allowed!)
        /// </summary>
        public long ttl => -1;

        /// <summary>
        /// Validate the current object's fields to make sure they don't cause errors when stored to Cosmos
        /// </summary>
        /// <param name="prefix">Prefix for all reported validation errors (used for sub-objects such as Item etc.)</param>
        /// <returns></returns>
        public new ValidationResponse Validate(string prefix = "")
        {
            var r = base.Validate(prefix);      // Return value
            r.CheckRequired(prefix + "TenantId", TenantId);
            r.CheckRequired(prefix + "SiteId", SiteId);
            r.CheckRequiredAndValid(prefix + "Author", Author);

            return r;
        }

        /// <summary>
        /// Build the CosmotDB PartitionKey using the Reaction prefix Entity_Type + the site ID (AKA TenantId)
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public static string BuildPartitionKey(string siteId) =>
            Entity_Type + siteId;

        /// <summary>
        /// Build the CosmotDB id using item id, and author Id
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="authorId"></param>
        /// <returns></returns>
        public static string BuildId(string itemId, string authorId) =>
            itemId + "-" + authorId;

        /// <summary>
        /// Returns a text string for logging that contains the Reaction PartitionKey, Reaction id, author Id, and Author Name
        /// </summary>
        /// <returns></returns>
        public override string ToString() =>
            $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}, AuthorName:{Author?.Name}";
        #endregion ICosmosEntity
    }
}
