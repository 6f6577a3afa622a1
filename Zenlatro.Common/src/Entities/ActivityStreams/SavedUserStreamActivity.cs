using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    /// <summary>
    /// Represents an object that a user saved for future reference not using time for its viewing expiration timestamp (TTL)
    /// </summary>
    public class SavedUserStreamActivity : UserStreamActivity, IValidatable
    {
        /// <summary>
        /// The entity type for a saved activity in cosmos db
        /// </summary>
        public static string Entity_Type = "SUSA";


        /// <inheritdoc cref="ICosmosEntity.EntityType" />
        public string EntityType => Entity_Type;

        /// <inheritdoc cref="ICosmosEntity.PartitionKey" />
        public string PartitionKey => BuildPartitionKey(this.SiteId, this.UserId);


        /// <summary>
        /// Representing the Customizable folder in the stream.  <see cref="UserStreamActivity.Uac"/>
        /// </summary>
        public string Folder => Uac;

        /// <inheritdoc cref="IValidatable.Validate(string)" />
        public new ValidationResponse Validate(string prefix = "")
        {
            // The base rules run first, and then UserId is checked without the prefix applied.
            ValidationResponse vr = base.Validate(prefix);
            vr.CheckRequired(nameof(UserId), UserId, false);
            // Validation forces ttl to -1, so a saved item ends up with -1 whatever ttl it had
            // before.
            this.ttl = -1;
            return vr;
        }

        /// <summary>
        /// Builds the containers key that is based on the site id and user id to ensure the spread across the containers
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="userId"></param>
        public static string BuildPartitionKey(string siteId, string userId)
        {
            // The key joins the prefix, site and user with no separator, for example
            // "SUSA"+"s1"+"u1" gives "SUSAs1u1".
            return Entity_Type + siteId + userId;
        }

        /// <inheritdoc cref="BuildPartitionKey(string, string)" />
        public static string BuildPartitionKey(string siteId)
        {
            // A saved item's partition key always needs the user, so the site-only overload
            // throws.
            throw new NotSupportedException("Use BuildPartitionKey(siteId, userId)");
        }

        /// <summary>
        /// Builds the "Saved" for the user from an activity
        /// </summary>
        /// <param name="usa"></param>
        /// <param name="userId"></param>
        /// <param name="folder">The UAC alias, destination folder to save into</param>
        /// <returns></returns>
        public static SavedUserStreamActivity Build(UserStreamActivity usa, string userId, string folder)
        {
            // A null activity or an empty user id gives null instead of throwing.
            if (null == usa || String.IsNullOrEmpty(userId))
            {
                return null;
            }
            // Only the listed fields are copied; the id and any other fields of the activity keep
            // their defaults.
            var build = new SavedUserStreamActivity
            {
                ActionDate = usa.ActionDate,
                Activity = usa.Activity,
                Priority = usa.Priority,
                ZenlatroUrl = usa.ZenlatroUrl,
                TenantId = usa.TenantId,
                SiteId = usa.SiteId,
                ttl = -1,
                EventSubscriptionId = usa.EventSubscriptionId,
                MonitoredResourceTypeId = usa.MonitoredResourceTypeId, 
                Uac = folder,
                UserId = userId, 
                CanDelete = true
            };

            return build;
        }
    }
}
