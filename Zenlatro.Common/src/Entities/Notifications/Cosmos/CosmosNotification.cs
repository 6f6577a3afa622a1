/*
 * Notification as read back from the store, using its timestamp to recover a missing expiration
 * date.
 */
using System;

namespace Zenlatro.Common.Entities.Notifications.Cosmos
{
    public class CosmosNotification : Notification
    {
        private const long MinTtl = 60;

        //cosmos calc from epoch/unix secs
        public long _ts { get; set; } //cosmos managed epoch secs

        public new void SyncExpirationAndTtl(long defaultTtlSecs = MinTtl)
        {
            // Example: _ts 1000 and ttl 60 give an expiration of 1060 epoch seconds, set before
            // the base sync runs.
            if (!ExpirationDate.HasValue && _ts > 0)
            {
                ExpirationDate = DateTimeOffset.FromUnixTimeSeconds(_ts + ttl).UtcDateTime;
            }

            base.SyncExpirationAndTtl(defaultTtlSecs);
        }
    }
}
