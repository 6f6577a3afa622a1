namespace Zenlatro.PeopleSync.Core.Entities;

/// <summary>
/// What a queued entry asks for. Completed closes a stage; Processed and IncludeEmpty mark a
/// group that was handled without members.
/// </summary>
public enum DataActionType
{
    Create,
    Delete,
    IncludeEmpty,
    Processed,
    Completed
}

/// <summary>
/// The kind of entity a queued entry carries.
/// </summary>
public enum QueueOperation
{
    User,
    Group,
    UserGroup
}

/// <summary>
/// The sync stage a queued entry belongs to; the sync waits for each stage's queue to drain.
/// </summary>
public enum QueueOperationType
{
    UserSync,
    ProfileSync,
    MembershipSync,
    PersonaSync,
    UserPreferenceSync,
    UpdateManagerUserChange,
    GroupSync,
    ProfilePicture,
    UserPersonaChange
}

/// <summary>
/// Parts of the sync that SyncConfiguration.DisableSynchronization can switch off, and the keys
/// of their bookmarks.
/// </summary>
public enum SyncEntities
{
    User,
    Group,
    UserGroup,
    UserPicture,
    UserPreference,
    Persona,
    Cleanup,
    ClearCache
}

public enum UserFetchTypes
{
    FullFetch = 0,
    Sync = 1
}

/// <summary>
/// Checks kept in the attribute constraint collection.
/// </summary>
public enum FetchMetaData
{
    AttributeExceedResponseSize
}

/// <summary>
/// Names of the object mappings in SyncRequest.Mapping.
/// </summary>
public enum ObjectMappingNames
{
    User,
    Group
}

/// <summary>
/// One queued entry: the action, the entity it applies to and its tenant.
/// </summary>
public class DataAction<T>
{
    public DataActionType ActionType { get; set; }

    public T Content { get; set; }

    public string TenantId { get; set; }

    /// <summary>
    /// Replace the stored fields instead of merging into them.
    /// </summary>
    public bool ForceReplace { get; set; }
}

/// <summary>
/// Entity fields as sent to the queue, matched without regard to case.
/// </summary>
public class SyncEntity : Dictionary<string, object>
{
    public SyncEntity(IDictionary<string, object> properties)
        : base(properties ?? new Dictionary<string, object>(), StringComparer.InvariantCultureIgnoreCase)
    {
    }

    protected string GetText(string key)
    {
        return TryGetValue(key, out object value) ? value?.ToString() : null;
    }
}

public class UserEntity : SyncEntity
{
    public UserEntity(IDictionary<string, object> properties) : base(properties)
    {
    }

    /// <summary>
    /// Normalized alias of the user's manager, kept in the "manager" field.
    /// </summary>
    public string Manager
    {
        get => GetText("manager");
        set => this["manager"] = value;
    }
}

public class GroupEntity : SyncEntity
{
    public GroupEntity(IDictionary<string, object> properties) : base(properties)
    {
    }

    /// <summary>
    /// The source id of the group ("objectId" field).
    /// </summary>
    public string AssociateId => GetText("objectId");
}

public class UserGroupEntity : SyncEntity
{
    public UserGroupEntity(IDictionary<string, object> properties) : base(properties)
    {
    }
}

/// <summary>
/// Profile picture sync counter, kept as a blob in the picture store.
/// </summary>
public class Bookmark
{
    public int LastProcessedCount { get; set; }

    public DateTime LastSync { get; set; }
}

/// <summary>
/// Persona sites a user joined or left.
/// </summary>
public class PersonaChangeRequest
{
    public string Alias { get; set; }

    public HashSet<string> Added { get; set; }

    public HashSet<string> Deleted { get; set; }
}
