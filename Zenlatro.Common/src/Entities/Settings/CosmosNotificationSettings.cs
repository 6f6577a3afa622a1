/*
 * Wraps notification settings with the tenant and site keys needed to store them. The copy
 * constructor takes every setting from a source through the base copy constructor, then attaches
 * TenantId and SiteId. PartitionKey and id are computed on each read from TenantId and the
 * inherited Id, so they always follow those values and are never stored on their own.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

using System;

namespace Zenlatro.Common.Entities.Settings
{
    public class CosmosNotificationSettings : NotificationSettings, ICosmosEntity
    {
        public const string Entity_Type = "NS-";

        public CosmosNotificationSettings() : base() { }

        public CosmosNotificationSettings(string tenantId, string domain, NotificationSettings src) : base(src)
        {
            TenantId = tenantId;
            SiteId = domain;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        /// <summary>
        /// Example: TenantId "t1" gives "NS-t1", so all settings records of one tenant share a
        /// partition key.
        /// </summary>
        public string PartitionKey { get => BuildPartitionKey(TenantId); }

        public string EntityType { get => Entity_Type; }

        public string id { get => Id; }

        public long ttl { get => -1; }

        public ValidationResponse Validate(string prefix="")
        {
            var r = new ValidationResponse();
            r.CheckRequired(prefix + nameof(TenantId), TenantId);
            r.CheckRequired(prefix + nameof(SiteId), SiteId);

            // A new Id is generated only when both keys pass the required checks and Id is empty,
            // so a failed validation leaves Id as it was.
            if (!r.IsError() && Validator.IsNullOrEmpty(Id))
            {
                Id = Guid.NewGuid().ToString();
            }

            return r;
        }

        public static string BuildPartitionKey(string tenantId)
        {
            return Entity_Type + tenantId;
        }

        public override string ToString()
        {
            return "TenantId = " + TenantId + "; " +
                   "SiteId = " + SiteId + ";";
        }
    }
}
