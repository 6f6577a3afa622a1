/*
 * Callers fill the data fields and then call AssignPartitionKey and AssignRowKey. The keys are
 * copied once rather than tracked, so TenantId, Domain and YearMonthSort must be set before those
 * calls, and the calls must be repeated after any of those fields changes.
 */
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities.Reports;

/// <summary>
/// Front Door request count of one domain in one month; one row per domain and month, partitioned
/// by tenant.
/// </summary>
public class RequestCountData : ITableEntity, IEntity
{
    public string TenantId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string AppManagerDomain { get; set; } = string.Empty;
    public string AppManagerCustomDomain { get; set; } = string.Empty;
    public string HeadlessDomain { get; set; } = string.Empty;
    public string HeadlessCustomDomain { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string DnsName { get; set; } = string.Empty;
    public long TotalRequests { get; set; }
    public int Year { get; set; }
    public int MonthNumber { get; set; }
    public string Month { get; set; } = string.Empty;
    public int YearMonthSort { get; set; }
    public string PartitionKey { get; set; } = string.Empty;
    public string RowKey { get; set; } = string.Empty;
    /// <summary>
    /// The table service sets Timestamp and ETag when the row is stored.
    /// </summary>
    public DateTimeOffset? Timestamp { get; set; }
    public ETag ETag { get; set; }

    public void AssignPartitionKey()
    {
        // A null TenantId gives an empty partition key instead of null.
        PartitionKey = TenantId ?? "";
    }

    /// <summary>
    /// Because the row key is made of the domain and the month, writing the same domain and month
    /// again for a tenant reaches the same row.
    /// </summary>
    public void AssignRowKey()
    {
        // e.g. "site.example.com:202503"
        RowKey = $"{Domain}:{YearMonthSort}";
    }
}
