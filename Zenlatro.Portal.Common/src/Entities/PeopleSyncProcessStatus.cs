/*
 * Sync state of one tenant's people data in an environment: when group and user data were last
 * synced and last changed, a run status code and the search index suffix. The timestamps stay null
 * until set.
 */
namespace Zenlatro.Portal.Common.Entities;
public class PeopleSyncProcessStatus
{
    public string Environment { get; set; } = string.Empty;
    public string DnsName { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string TenantName { get; set; } = string.Empty;
    public DateTimeOffset? LastUpdatedOn { get; set; }
    public DateTimeOffset? GroupLastSyncedOn { get; set; }
    public DateTimeOffset? GroupDataChangedOn { get; set; }
    public DateTimeOffset? UserLastSyncedOn { get; set; }
    public DateTimeOffset? UserDataChangedOn { get; set; }
    public int RunStatus { get; set; } = 0;
    public string SearchIndexSuffix { get; set; } = string.Empty;
}
