/*
 * Subscription or provisioning request record stored as an Azure Table entity, holding requester
 * contact details, the target tenant and site, domain settings and provisioning flags. Most string
 * fields default to empty rather than null, and each new instance gets a fresh RequestId and a UTC
 * CreatedOn. PartitionKey and RowKey are not derived automatically: callers set DnsName, SiteName
 * and Environment first and then call AssignPartitionKey and AssignRowKey, otherwise both keys
 * remain empty strings.
 */
using System;
using Zenlatro.Portal.Common.Enums;
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities
{
    public class SubscriptionRequest : ITableEntity, IEntity
    {
        public string Environment { get; set; } = string.Empty;

        public string DnsName { get; set; } = string.Empty;
        
        public string DnsPrefix { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;

        public string Phone { get; set; } = string.Empty;

        public string Mode { get; set; } = string.Empty;

        public string TenantId { get; set; } = string.Empty;

        public string SharepointUri { get; set; } = string.Empty;

        public string SiteName { get; set; } = string.Empty;

        public string AppManagerSiteName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string Connector { get; set; } = string.Empty;

        public string Browser { get; set; } = string.Empty;

        /// <summary>
        /// Virtual, so a derived request type can override it; the default is the name of the SR
        /// enum member.
        /// </summary>
        public virtual string Type { get; set; } = ProvisionRequestType.SR.ToString();
        /// <summary>
        /// A new GUID string is generated for each instance, and any value assigned afterward
        /// replaces it.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// New requests start at 0 (NewRequest).
        /// </summary>
        public SubscriptionRequestStatus RequestStatus { get; set; } = 0;

        public virtual bool RunAzurePeopleSync { get; set; } = false;
        public virtual string ConfigurePeopleSync { get; set; } = "true";

        public string CustomFilterAssembly { get; set; } = string.Empty;

        public virtual string FieldsMappingSource { get; set; } = "fieldsmapping.aad.json";

        public string StorageAccountName { get; set; } = string.Empty;

        public string AppManagerCustomDomain { get; set; } = string.Empty;
        public string HeadlessCustomDomain { get; set; } = string.Empty;
        public string ObsoleteAppManagerCustomDomain { get; set; } = string.Empty;
        public string ObsoleteHeadlessCustomDomain { get; set; } = string.Empty;
        
        public bool Deleted { get; set; } = false;
        /// <summary>
        /// Captured in UTC when the object is constructed.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;

        public string Version { get; set; } = string.Empty;


        /// <summary>
        /// Return version and mode of provisioning versions: AppOnic, SecureApps, etc
        /// </summary>
        public ProvisioningMode ProvisioningMode { get; set; }

        /// <summary>
        /// AssignPartitionKey
        /// </summary>
        public void AssignPartitionKey()
        {
            // A null DnsName becomes an empty partition key rather than null.
            PartitionKey = DnsName ?? "";
        }

        /// <summary>
        /// AssignRowKey
        /// </summary>
        public void AssignRowKey()
        {
            // String concatenation treats null as empty, so SiteName "hr" and Environment "prod"
            // give "hr:prod", and both null give ":".
            RowKey = SiteName + ":" + Environment;
        }

        #region "IEntity"
        public string PartitionKey { get; set; } = string.Empty;

        public string RowKey { get; set; } = string.Empty;

        /// <summary>
        /// Timestamp
        /// </summary>
        public DateTimeOffset? Timestamp { get; set; }
        /// <summary>
        /// ETag
        /// </summary>
        public ETag ETag { get; set; }
        #endregion
    }
}
