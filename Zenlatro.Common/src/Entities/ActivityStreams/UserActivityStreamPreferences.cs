using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// This object is used to store the user preferences as it relates to the Activity Stream
    /// </summary>
    public class UserActivityStreamPreferences : IAzureResource, ICosmosEntity, IValidatable
    {
        /// <summary>
        /// The entity type for the activity stream preferences in cosmos db
        /// </summary>
        public static readonly string Entity_Type = "UASP";

        /// <summary>
        /// <inheritdoc cref="UserBase" />
        /// </summary>
        public UserBase User { get; set; }

        /// <summary>
        /// If the user wants emails or not. While we identified the preferences as to what is coming over the stream type we only have single toggle for email (true/false)
        /// </summary>
        public bool AllowEmail { get; set; }

        /// <summary>
        /// <inheritdoc cref="PunchClockEntry" />
        /// </summary>
        public PunchClockEntry LastModified { get; set; }


        /// <inheritdoc cref="IAzureResource.TenantId" />
        public string TenantId { get; set; }

        /// <inheritdoc cref="IAzureResource.SiteId" />
        public string SiteId { get; set; }

        /// <summary>
        /// Builds a partition key for this user
        /// </summary>
        public string PartitionKey => BuildPartitionKey(this.SiteId);


        /// <inheritdoc cref="ICosmosEntity.EntityType" />
        public string EntityType => Entity_Type;

        /// <inheritdoc cref="ICosmosEntity.id" />
        public string id => this.User.Id;

        /// <inheritdoc cref="EvictionProcess" />
        public long ttl => -1;

        /// <inheritdoc cref="IValidatable"/>
        public ValidationResponse Validate(string prefix)
        {
            // User has to be present and valid, because id reads User.Id.
            ValidationResponse vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(this.TenantId), TenantId, false);
            vr.CheckRequired(prefix + nameof(this.SiteId), SiteId, false);
            vr.CheckRequiredAndValid(prefix + nameof(this.User), this.User);

            return vr;
        }

        /// <summary>
        /// Updates this object with values from the target
        /// </summary>
        /// <param name="newPrefs">The preferences we want to update to</param>
        public void Update(UserActivityStreamPreferences newPrefs)
        {
            // Only AllowEmail and LastModified are copied, and User, tenant and site stay as they
            // are.
            this.AllowEmail = newPrefs.AllowEmail;
            this.LastModified = newPrefs.LastModified;
        }

        /// <inheritdoc cref="PartitionKey" />
        public static string BuildPartitionKey(string siteId)
        {
            // The key is built from the site only, so every user's preferences for a site share
            // one partition.
            return Entity_Type + siteId;
        }

        /// <inheritdoc cref="object.ToString()" />
        public override string ToString()
        {
            // The null-conditional stops a missing User from throwing here, unlike the id
            // property.
            return $"{this.User?.Name}: AllowEmail: {this.AllowEmail}";
        }
    }
}
