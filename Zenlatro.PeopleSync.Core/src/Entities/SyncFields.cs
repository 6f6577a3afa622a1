/*
 * Groups the sync field settings: a prefix with its exclusions and, for users, groups, user-group
 * links, personas and user preferences, a dictionary of field names; each stays null until set.
 */
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Core.Entities;

public class SyncFields
{
    public string SyncFieldPrefix { get; set; }
    public List<string> SyncFieldPrefixExcludes { get; set; }
    public Dictionary<string, string> UserSyncFields { get; set; }
    public Dictionary<string, string> GroupSyncFields { get; set; }
    public Dictionary<string, string> UserGroupSyncFields { get; set; }
    public Dictionary<string, string> PersonaSyncFields { get; set; }
    public Dictionary<string, string> UserPreferenceSyncFields { get; set; }
}
