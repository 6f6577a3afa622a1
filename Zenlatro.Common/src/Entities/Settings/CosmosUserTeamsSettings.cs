/*
 * Stores a user's Teams settings under tenant and site keys, in the same way as the notification
 * settings record. Its document id comes from the bot and user ids instead of a generated Id.
 * Partition key and id are computed on every read, so changing TenantId, BotId or UserId changes
 * where the record is addressed and under which id.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Settings
{
    public class CosmosUserTeamsSettings : UserTeamsSettings, ICosmosEntity
    {
        public const string Entity_Type = "UT-";

        public CosmosUserTeamsSettings() : base() { }

        public CosmosUserTeamsSettings(string tenantId, string siteId, UserTeamsSettings src) : base(src) {
            TenantId = tenantId;
            SiteId = siteId;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string PartitionKey { get => BuildPartitionKey(TenantId); }

        public string EntityType { get => Entity_Type; }

        /// <summary>
        /// Example: BotId "b1" and UserId "u1" give "b1:u1". A null part concatenates as an empty
        /// string, so a null BotId gives ":u1".
        /// </summary>
        public string id { get => BuildUniqueId(BotId, UserId); }

        public long ttl { get => -1; }

        /// <summary>
        /// Only the two keys are required; BotId and UserId are not checked here, even though the
        /// id is built from them.
        /// </summary>
        public ValidationResponse Validate(string prefix="")
        {
            var r = new ValidationResponse();
            r.CheckRequired(prefix + nameof(TenantId), TenantId);
            r.CheckRequired(prefix + nameof(SiteId), SiteId);
            return r;
        }

        public static string BuildPartitionKey(string tenantId)
        {
            return Entity_Type + tenantId;
        }

        public static string BuildUniqueId(string botId, string userId)
        {
            return botId + ":" + userId;
        }

        public override string ToString()
        {
            return "TenantId = " + TenantId + "; " +
                   "SiteId = " + SiteId;
        }
    }
}
