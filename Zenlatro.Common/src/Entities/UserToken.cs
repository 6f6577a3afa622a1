/*
 * Caches a user's session tokens for Graph, SharePoint and an API, with their expiry times and
 * device details, and decides when they need refreshing by comparing expiries against
 * AppSettings.OAuth.TokenSafeInterval(). The two small classes below carry the parameters for
 * looking up and purging such tokens.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using System;

namespace Zenlatro.Common.Entities
{
    [Serializable]
    public class UserToken
    {
        public UserToken() { }

        public UserToken(String userId, String sessionId, String graphToken, DateTime expireAt)
        {
            this.UserId = userId;
            this.SessionId = sessionId;
            this.ExpireAt = expireAt;
            this.GraphToken = graphToken;
        }

        public string UserId { get; set; }
        public string GraphToken { get; set; }
        public string SharePointToken { get; set; }
        public string SharePointAdminToken { get; set; }
        public string SessionId { get; set; }

        public DateTime ExpireAt { get; set; }

        public string Device { get; set; }
        public string Platform { get; set; }
        public string DeviceToken { get; set; }
        public string ServiceAccountId { get; set; }
        public string ApiToken { get; set; }
        public DateTime ApiTokenExpireAt { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public DateTime SpTokenExpireAt { get; set; }
        public DateTime? SpAdminTokenExpireAt { get; set; }


        public bool ShouldRefreshToken(bool includeAdminToken = false)
        {
            // The Graph token or the regular SharePoint token alone is enough to need a refresh;
            // the admin token counts only when asked for.
            var result = IsGraphTokenExpired() || IsSharePointTokenExpired(false);
            if (includeAdminToken)
                result |= IsSharePointTokenExpired(true);
            return result;
        }

        public bool IsGraphTokenExpired()
        {
            // ToUniversalTime converts Local and Unspecified times and leaves Utc times alone, so
            // expiries of any kind compare on one clock.
            return ExpireAt.ToUniversalTime() < AppSettings.OAuth.TokenSafeInterval();
        }

        public bool IsSharePointTokenExpired(bool checkAdminToken = false)
        {
            if (checkAdminToken)
                return SpAdminTokenExpireAt.HasValue ? SpAdminTokenExpireAt.Value.ToUniversalTime() < AppSettings.OAuth.TokenSafeInterval() : true;
            else
                return SpTokenExpireAt.ToUniversalTime() < AppSettings.OAuth.TokenSafeInterval();
        }
    }

    public class UserTokenQueryContext
    {
        public string UserId { get; set; }

        public string SessionId { get; set; }
    }

    public class UserPurgeTokenQueryContext
    {
        public string UserId { get; set; }
        public int AgeInDays { get; set; }
        /// <summary>
        /// Defaults to three comma-separated column names.
        /// </summary>
        public string ReturnFields { get; set; } = "PartitionKey,RowKey,Timestamp";
    }
}
