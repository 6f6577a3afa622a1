/*
 * Record of one subscription request: partition and row keys, contact details, tenant and site
 * location, DNS naming, client details and setup options.
 */
using System;

namespace Zenlatro.Common.Entities
{
    [Serializable]
    public class SubscriptionRequest
    {
        public string Type { get; set; } = "SR";
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
        public string Environment { get; set; }
        public string DnsName { get; set; }
        public string DnsPrefix { get; set; }
        public string Name { get; set; }
        public string Company { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Mode { get; set; }
        public int RequestStatus { get; set; } = 0;
        public string TenantId { get; set; }
        public string SharepointUri { get; set; }
        public string SiteName { get; set; }
        public string IpAddress { get; set; }
        public string Connector { get; set; }
        public string Browser { get; set; }
        /// <summary>
        /// Each new instance gets a fresh GUID string; a deserializer that sets RequestId replaces
        /// it.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// A string, not a bool, with a default of "true".
        /// </summary>
        public string ConfigurePeopleSync { get; set; } = "true";

        public string CustomFilterAssembly { get; set; } = string.Empty;

        public string FieldsMappingSource { get; set; } = string.Empty;
    }
}
