using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// This object is used to store the activities that the user no longer wishes to see.  It could also be a later feature where the Leaders could control the
    /// activities for there team.  It was decided to exclude the Activity for the current user that others are able to read. 
    /// </summary>
    public class HideActivity : IAzureResource, ICosmosEntity, IValidatable
    {
        /// <summary>
        /// The entity type for a hidden activity in cosmos db
        /// </summary>
        public static readonly string Entity_Type = "HA";

        /// <summary>
        /// Ninety days
        /// </summary>
        private const long DefaultTtl = 7776000; //60s * 60m * 24h * 90 = 7,776,000

        /// <summary>
        /// The User id of the user that this object is linked to
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// The associated UserStreamActivity Id 
        /// </summary>
        public string ActivityId { get; set; }

        /// <inheritdoc cref="IAzureResource.TenantId" />
        public string TenantId { get; set; }

        /// <inheritdoc cref="IAzureResource.SiteId" />
        public string SiteId { get; set; }

        /// <inheritdoc cref="ICosmosEntity.EntityType" />
        public string EntityType => Entity_Type;

        /// <summary>
        /// Builds a partition key for this user
        /// </summary>
        public string PartitionKey => BuildPartitionKey(this.SiteId, this.UserId);

        /// <inheritdoc cref="ICosmosEntity.id" />
        public string id => ActivityId;

        /// <inheritdoc cref="ICosmosEntity.ttl" />
        public long ttl => DefaultTtl;


        /// <inheritdoc cref="IValidatable"/>
        public ValidationResponse Validate(string prefix = "")
        {
            // Every check passes false as the third argument, which differs from the calls
            // elsewhere that omit it.
            ValidationResponse vr = new ValidationResponse();

            vr.CheckRequired(prefix + nameof(this.ActivityId), ActivityId, false);
            vr.CheckRequired(prefix + nameof(this.UserId), UserId, false);
            vr.CheckRequired(prefix + nameof(this.TenantId), TenantId, false);
            vr.CheckRequired(prefix + nameof(this.SiteId), SiteId, false);

            return vr;
        }

        /// <inheritdoc cref="CosmosObject.PartitionKey" />
        public static string BuildPartitionKey(string siteId, string userId)
        {
            // The key joins the prefix, site and user with no separator, for example "HA" plus
            // "s1" plus "u1" gives "HAs1u1".
            return Entity_Type + siteId + userId;
        }


        /// <inheritdoc cref="object.ToString()" />
        public override string ToString()
        {
            // The output is the partition key, a colon, then the activity id.
            return PartitionKey + ":" + this.ActivityId;
        }
    }
}
