namespace Zenlatro.PeopleSync.Core.Entities.M365;

/// <summary>
/// One membership of a user (or of a child group) in a group. IsSet false means the membership
/// was removed.
/// </summary>
public class UserGroup
{
    public string UserId { get; set; }

    public string GroupId { get; set; }

    public bool IsSet { get; set; } = true;
}
