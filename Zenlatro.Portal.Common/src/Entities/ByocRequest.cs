/*
 * Table row for one BYOC upload request, recording who uploaded which zip, its image settings,
 * status, addresses, instance count and processing time. AssignPartitionKey puts every request in
 * the single ByocUploads partition, and AssignRowKey uses the request id, so each row is found by
 * its id.
 */
using Azure;
using Azure.Data.Tables;
using System;
using Zenlatro.Portal.Common.Enums;
namespace Zenlatro.Portal.Common.Entities;
public class ByocRequest : ITableEntity, IEntity
{
    public string RequestId { get; set; } = Guid.NewGuid().ToString();
    public string SubscriptionRequestId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string ContainerApiUrl { get; set; } = string.Empty;
    /// <summary>
    /// Starts at the enum's zero value until processing moves it on.
    /// </summary>
    public ByocRequestStatus Status { get; set; } = 0;
    public string UploadedBy { get; set; } = string.Empty;
    public DateTimeOffset UploadedOn { get; set; } = DateTimeOffset.UtcNow;
    public string ErrorMessage { get; set; } = string.Empty;
    public string ZipFileName { get; set; } = string.Empty;
    public string BaseImage { get; set; } = string.Empty;
    public string EntryPoint { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string PublicIpAddress { get; set; } = string.Empty;
    public string PrivateIpAddress { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string SiteName { get; set; } = string.Empty;
    public int NumberOfInstances { get; set; } = 1;
    public ByocRequestType RequestType { get; set; } = 0;
    /// <summary>
    /// 1440 minutes is 24 hours.
    /// </summary>
    public int IdleTimeoutInMinutes { get; set; } = 1440;
    /// <summary>
    /// Stays null until the request has been processed.
    /// </summary>
    public DateTimeOffset? ProcessedOn { get; set; }
    public void AssignPartitionKey()
    {
        PartitionKey = "ByocUploads";
    }

    public void AssignRowKey()
    {
        // A null RequestId gives an empty row key instead of null.
        RowKey = RequestId ?? "";
    }

    public string PartitionKey { get; set; } = string.Empty;
    public string RowKey { get; set; } = string.Empty;
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }
}
