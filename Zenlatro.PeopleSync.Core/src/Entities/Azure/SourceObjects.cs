using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.PeopleSync.Core.Entities.Azure;

/// <summary>
/// One user or group as the source returned it: its id, what the sync is to do with it, and its
/// mapped fields.
/// </summary>
public class SourceObject
{
    public string Id { get; set; }

    public DataActionType ActionType { get; set; }

    public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
}

public class User : SourceObject
{
    /// <summary>
    /// Null when the source has no manager for the user.
    /// </summary>
    public User Manager { get; set; }

    public User GetManager()
    {
        return Manager;
    }
}

public class Group : SourceObject
{
    /// <summary>
    /// Ids of the group's members, filled only where the group was fetched with its users.
    /// </summary>
    public List<string> Members { get; set; } = new List<string>();
}
