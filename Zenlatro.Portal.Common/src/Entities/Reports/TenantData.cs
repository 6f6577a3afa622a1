using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities.Reports;

/// <summary>
/// Number of stored records of one type for a tenant in one environment; one row per tenant,
/// environment and type.
/// </summary>
public class TenantData : ITableEntity, IEntity
{
    public string TenantId { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public string DnsName { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public int TotalData { get; set; }
    public string Company { get; set; } = string.Empty;
    public string PartitionKey { get; set; } = string.Empty;
    public string RowKey { get; set; } = string.Empty;
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }

    public void AssignPartitionKey()
    {
        PartitionKey = TenantId ?? "";
    }

    public void AssignRowKey()
    {
        // e.g. "a.com:prod:U"
        RowKey = $"{DnsName}:{Environment}:{EntityType}";
    }
}
