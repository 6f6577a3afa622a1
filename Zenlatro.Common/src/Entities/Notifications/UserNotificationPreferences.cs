/*
 * One user's notification opt-outs within a site, seeded from the site-wide preferences.
 * Exclusions work at three levels: whole notification types, types for a given item, and types for
 * the item's parent; IsExcluded applies them in that order after letting important notifications
 * through. The record is keyed by the user's ID inside a partition built from the site ID.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    public class UserNotificationPreferences : IAzureResource, ICosmosEntity, IValidatable
    {
        public static readonly string Entity_Type = "UNP-";

        public UserNotificationPreferences() { }

        /// <summary>
        /// A null systemPrefs leaves tenant, site and type exclusions null, and Validate then
        /// reports the two missing IDs.
        /// </summary>
        public UserNotificationPreferences(UserId user, NotificationPreferences systemPrefs)
        {
            User = user;
            TenantId = systemPrefs?.TenantId;
            SiteId = systemPrefs?.SiteId;
            ExcludeNotificationTypes = systemPrefs?.ExcludeNotificationTypes;
        }

        public UserId User { get; set; }
        public ISet<string> ExcludeNotificationSubscriptionIds { get; set; }
        public ISet<string> ExcludeNotificationTypes { get; set; }
        public Dictionary<string, ISet<string>> ExcludeItemNotificationTypes { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string PartitionKey => BuildPartitionKey(SiteId);
        public string EntityType => Entity_Type;
        public string id => User?.Id;
        public long ttl => -1;

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse vr = new ValidationResponse();

            // The user's own fields are checked only when User is present, under a "User." prefix.
            if (vr.CheckRequired(prefix + nameof(User), User))
            {
                vr.CheckValid(prefix + nameof(User) + ".", User);
            }

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            return vr;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public bool IsExcluded(Notification notification)
        {
            // A notification without a type is always treated as excluded.
            if (notification?.Type == null)
            {
                return true;
            }

            // Important notifications bypass every exclusion below.
            if (notification.IsImportant)
            {
                return false;
            }


            if (ExcludeNotificationTypes?.Contains(notification.Type) ?? false)
            {
                return true;
            }

            // Item-level rule: each key is an item ID and its value holds excluded types. Example:
            // key A holding Comment excludes comments on item A and, through the next check, on
            // items whose parent is A.
            if (notification.Item?.Id != null && ExcludeItemNotificationTypes != null && ExcludeItemNotificationTypes.ContainsKey(notification.Item.Id) &&
                ExcludeItemNotificationTypes[notification.Item.Id].Contains(notification.Type))
            {
                return true;
            }

            if (notification.Item?.ParentId != null && ExcludeItemNotificationTypes != null && ExcludeItemNotificationTypes.ContainsKey(notification.Item.ParentId) &&
                ExcludeItemNotificationTypes[notification.Item.ParentId].Contains(notification.Type))
            {
                return true;
            }

            return false;
        }
    }
}
