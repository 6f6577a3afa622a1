/*
 * Shared fields of an app release entry and its history snapshots; the key, Timestamp and ETag
 * members satisfy ITableEntity for the subclasses that declare it.
 */
using System;
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities.MobileApp;

public class AppConfigurationBase
{
    /// <summary>
    /// Each new instance gets a fresh GUID, so a copy has to assign it explicitly to keep the same
    /// one.
    /// </summary>
    public string AppGuid { get; set; } = Guid.NewGuid().ToString();
    public string OS { get; set; } = string.Empty;
    public string BundleId { get; set; } = string.Empty;
    public string BundleVersion { get; set; } = string.Empty;
    public DateTimeOffset ReleaseDate { get; set; }
    public string ReleaseRemarks { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public string DownloadUrl { get; set; } = string.Empty;
    /// <summary>
    /// Comma-separated list; MobileConfiguration splits it into an array.
    /// </summary>
    public string MsalScopes { get; set; } = "https://graph.microsoft.com/.default";
    public string RollbarUser { get; set; } = string.Empty;
    public string RollbarToken { get; set; } = string.Empty;
    public string QueryUrl { get; set; } = "https://graph.microsoft.com/v1.0/me";
    public bool ForceUpdate { get; set; }
    public string LandingPage { get; set; } = string.Empty;
    public string PartitionKey { get; set; } = string.Empty;
    public string RowKey { get; set; } = string.Empty;
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }
}
