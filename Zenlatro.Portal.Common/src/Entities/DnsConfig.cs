/*
 * Table row describing how one custom DNS name maps onto Azure resources: the DNS zone and its
 * subscription and resource group, a client id and secret, the App Manager and headless web apps,
 * SSL thumbprint and IIS site, and the Front Door profiles, custom domains, endpoints, routing
 * rules and security policies for the app, headless and container sites. Rows are partitioned by
 * DnsName, and the row key joins the DNS name, the app's azurewebsites.net host and the app name,
 * so one DNS name can hold rows for several apps.
 */
using Azure;
using Azure.Data.Tables;
namespace Zenlatro.Portal.Common.Entities
{
    public class DnsConfig : ITableEntity, IEntity
    {
        public string DnsName { get; set; } = string.Empty;
        public string SiteSuffix { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public string Environment { get; set; } = string.Empty;
        public string SubscriptionId { get; set; } = string.Empty;
        public string ZoneSubscriptionId { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string ZoneResourceGroup { get; set; } = string.Empty;
        public string ZoneName { get; set; } = string.Empty;

        /// <summary>
        /// Derived from AppName: AppName "app" gives "app.azurewebsites.net", and an empty AppName
        /// gives ".azurewebsites.net".
        /// </summary>
        public string CnameRecord { get { return AppName + ".azurewebsites.net"; } }
        /// <summary>
        /// Same rule applied to HeadlessAppName.
        /// </summary>
        public string HeadlessCnameRecord { get { return HeadlessAppName + ".azurewebsites.net"; } }
        public string AppResourceGroup { get; set; } = string.Empty;
        public string AppType { get; set; } = "AppManager";
        public string AppName { get; set; } = string.Empty;
        public string HeadlessAppName { get; set; } = string.Empty;
        public string SSLThumbPrint { get; set; } = string.Empty;
        public string IISWebSite { get; set; } = string.Empty;
        /// <summary>
        /// Type "DC" tags this kind of row, as EnvironmentConfig uses "EC".
        /// </summary>
        public string Type { get; set; } = "DC";
        /// <summary>
        /// A fresh GUID for each new instance.
        /// </summary>
        public string RequestId { get; set; } = System.Guid.NewGuid().ToString();
        public string FrontDoorName { get; set; } = string.Empty;
        public string HeadlessFrontDoorName { get; set; } = string.Empty;
        public string ContainersFrontDoorName { get; set; } = string.Empty;
        public string FrontDoorCustomDomain { get; set; } = string.Empty;
        public string HeadlessFrontDoorCustomDomain { get; set; } = string.Empty;
        public string ContainersFrontDoorCustomDomain { get; set; } = string.Empty;
        public string AppManagerFrontDoorEndpoint { get; set; } = string.Empty;
        public string HeadlessFrontDoorEndpoint { get; set; } = string.Empty;
        public string ContainersFrontDoorEndpoint { get; set; } = string.Empty;
        public string FrontDoorRoutingRule { get; set; } = string.Empty;
        public string HeadlessFrontDoorRoutingRule { get; set; } = string.Empty;
        public string ContainersFrontDoorRoutingRule { get; set; } = string.Empty;
        public string FrontDoorSecurityPolicy { get; set; } = string.Empty;
        public string HeadlessFrontDoorSecurityPolicy { get; set; } = string.Empty;
        public string ContainersFrontDoorSecurityPolicy { get; set; } = string.Empty;
        public string CustomDomainVerificationId { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string FrontDoorResourceGroup { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string HeadlessStorageAccountResourceGroup { get; set; } = string.Empty;
        public string AppInsightResourceGroup { get; set; } = string.Empty;
        public bool IsPrimary { get; set; } = true;
        public string PrimaryDomainKey { get; set; } = string.Empty;
        public string PartitionKey { get; set; } = string.Empty;
        public string RowKey { get; set; } = string.Empty;
        public DateTimeOffset? Timestamp { get; set; }
        public ETag ETag { get; set; }
        public bool ConfiguredInWebApps { get; set; }
        public void AssignPartitionKey()
        {
            // A null DnsName yields an empty partition key rather than null.
            PartitionKey = DnsName ?? "";
        }

        public void AssignRowKey()
        {
            // With DnsName "d" and AppName "app" this gives "d:app.azurewebsites.net:app";
            // changing AppName after a save therefore produces a different row key.
            RowKey = $"{DnsName}:{CnameRecord}:{AppName}";
        }


    }
}
