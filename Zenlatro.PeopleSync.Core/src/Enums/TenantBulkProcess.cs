/*
 * The two tenant-wide processes, numbered 0 and 1 by default.
 */
namespace Zenlatro.PeopleSync.Core.Enums;

public enum TenantBulkProcess
{
    ResetTenant,
    RemoveStale
}
