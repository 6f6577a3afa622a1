/*
 * A user's registered device for push delivery, partitioned by tenant as "D-" plus TenantId. Some
 * properties have explicit lower-case JSON names, and Id is a new GUID unless overwritten.
 * Validate requires five fields.
 */
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities
{
    public class UserDeviceInfo : IValidatable
    {
        public static readonly string Entity_Type = "D-";

        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string BundleId { get; set; }
        public string BundleVersion { get; set; }
        [JsonProperty("domain")]
        public string Domain { get; set; }
        [JsonProperty("os")]
        public string Os { get; set; }

        public string DeviceToken { get; set; }
        [JsonProperty("upn")]
        public string Upn { get; set; }

        public string TenantId { get; set; }

        /// <summary>
        /// Matches case-insensitively by lowercasing, e.g. "iOS 17" is iOS. Os must be set before
        /// either flag is read.
        /// </summary>
        public bool IsIos => Os.ToLower().Contains("ios");


        public bool IsAndroid => Os.ToLower().Contains("android");


        public string PartitionKey => BuildPartitionKey(TenantId);

        public string EntityType => Entity_Type;

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(Upn), Upn);
            vr.CheckRequired(prefix + nameof(DeviceToken), DeviceToken);
            vr.CheckRequired(prefix + nameof(Domain), Domain);
            // Os is reported under the name OsInformation.
            vr.CheckRequired(prefix + nameof(Os) + "Information", Os);

            return vr;
        }

        /// <summary>
        /// Prefixes the tenant, e.g. "t1" becomes "D-t1".
        /// </summary>
        public static string BuildPartitionKey(string tenantId) => Entity_Type + tenantId;

    }
}
