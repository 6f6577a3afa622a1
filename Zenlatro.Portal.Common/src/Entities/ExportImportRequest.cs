/*
 * Table row for a request to export or import containers of one site and environment, recording
 * who raised it, which containers, its processed status, its step from ExportImportStatus and
 * whether it is deleted.
 */
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities;

public class ExportImportRequest : ITableEntity, IEntity
{
    public string Environment { get; set; } = string.Empty;
    public string DnsName { get; set; } = string.Empty;
    public string SiteName { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string Type { get; set; } = "CEI";
    public string RequestId { get; set; } = System.Guid.NewGuid().ToString();
    public string ReferenceRequestId { get; set; } = string.Empty;
    /// <summary>
    /// Both DateTime defaults are taken in UTC when the object is created.
    /// </summary>
    public DateTime ReferenceRequestRaisedOn { get; set; } = DateTime.UtcNow;
    public string RequestRaisedBy { get; set; } = string.Empty;
    public DateTime RaisedOn { get; set; } = DateTime.UtcNow;
    public string ContainerList { get; set; } = string.Empty;
    public string ProcessedStatus { get; set; } = string.Empty;
    public bool IsExportRequest { get; set; } = false;
    /// <summary>
    /// Holds ExportImportStatus values as an int: 0, 1 or 100.
    /// </summary>
    public int RequestStatus { get; set; } = 0;
    public bool Deleted { get; set; } = false;
    public string PartitionKey { get; set; } = string.Empty;
    public string RowKey { get; set; } = string.Empty;
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }
    public void AssignPartitionKey()
    {
        PartitionKey = DnsName ?? "";
    }

    public void AssignRowKey()
    {
        // With DnsName "d", Environment "prod" and a GUID request id this gives "d:prod:<guid>";
        // the GUID keeps each request's row separate inside the DnsName partition.
        RowKey = $"{DnsName}:{Environment}:{RequestId}";
    }

    /// <summary>
    /// RequestStatus values: a new request is prepared, then each message exports or imports one
    /// step until completion.
    /// </summary>
    public enum ExportImportStatus
    {
        ExportImportPreparation = 0,
        ExportImportAction = 1,
        Completed = 100
    }
}
