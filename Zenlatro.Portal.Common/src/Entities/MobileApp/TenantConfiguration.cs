/*
 * Stored per-tenant mobile settings, keyed by bundle id, environment and tenant id. Supported
 * domains are held twice: as a comma string that is persisted and as an array marked
 * IgnoreDataMember. Each setter rewrites the other so both stay in step.
 */
using Azure;
using Azure.Data.Tables;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Zenlatro.Portal.Common.Entities.MobileApp;

public class TenantConfiguration : Azure.Data.Tables.ITableEntity, IEntity
{
    private string _supportedDomains = string.Empty;
    private string[] _supportedDomainsList = [];

    public string BundleId { get; set; } = string.Empty;

    public string Environment { get; set; } = string.Empty;

    public string TenantName { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;

    public string AppHost { get; set; } = string.Empty;

    public string HeadlessHost { get; set; } = string.Empty;

    public string SignoutUrl { get; set; } = string.Empty;

    public bool MAM { get; set; }

    public string ExternalLinksInBrowser { get; set; } = string.Empty;

    public bool DisableMSAL { get; set; }

    public bool BrokerRetirectUriRegistered { get; set; }

    public string AuthorizationUserAgent { get; set; } = string.Empty;

    public string DeviceTokenUri { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;

    public string SharePointResource { get; set; } = string.Empty;

    public string ExternalLinks { get; set; } = string.Empty;

    public bool EnableFileLogging { get; set; }

    public string CustomAgent { get; set; } = string.Empty;

    /// <summary>
    /// The three timing defaults reach the mobile app unchanged through MobileTenantConfiguration.
    /// </summary>
    public int MinRequiredElapsedMinutes { get; set; } = 30;

    public int UrlClickElapsedMinutes { get; set; } = 45;

    public int DebounceIntervalInSeconds { get; set; } = 15;

    [IgnoreDataMember]
    public string[] SupportedDomainsList
    {
        get
        {
            return _supportedDomainsList;
        }
        set
        {
            _supportedDomainsList = value;
            // An empty or null array clears the string, and ["a","b"] gives "a,b"; a null array
            // itself is kept as null while the string becomes empty.
            _supportedDomains = _supportedDomainsList is { Length: > 0 } ? string.Join(',', _supportedDomainsList) : string.Empty;
        }
    }

    public string SupportedDomains
    {
        get
        {
            return _supportedDomains;
        }
        set
        {
            _supportedDomains = value;
            // Splits on commas without trimming; a null or empty string gives an empty array, so
            // after this setter the list is never null.
            _supportedDomainsList = !string.IsNullOrEmpty(_supportedDomains) ? value.Split(',') : [];
        }
    }


    /// <summary>
    /// MobileTenantConfiguration upper-cases this, so it must not be null when that constructor
    /// runs.
    /// </summary>
    public string PushNotificationServiceProvider { get; set; } = string.Empty;


    public string PushNotificationServiceProviderId { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    public string PartitionKey { get; set; } = string.Empty;

    public string RowKey { get; set; } = string.Empty;

    public void AssignPartitionKey()
    {
        PartitionKey = "TenantConfiguration";
    }

    public void AssignRowKey()
    {
        // For example, "com.app", "Prod" and "t1" give "com:app-Prod-t1".
        RowKey = $"{BundleId.Replace(".", ":")}-{Environment}-{TenantId}";
    }

    public DateTimeOffset? Timestamp { get; set; }

    public ETag ETag { get; set; }
}
