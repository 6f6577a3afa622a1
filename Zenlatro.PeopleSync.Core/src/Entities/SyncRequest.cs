using System;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Entities;

/// <summary>
/// Complete input for one sync run, combining the configuration sections.
/// </summary>
[Serializable]
public class SyncRequest
{
    public SyncConfiguration SyncConfiguration { get; set; }
    public FetchOptions FetchOptions { get; set; }
    public EmailSettings EmailSettings { get; set; }
    public SyncSourceConfiguration SyncSourceConfiguration { get; set; }
    public StorageConfiguration StorageConfiguration { get; set; }

    /// <summary>
    /// When TenantConfiguration is null the property is left out of the JSON.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public TenantConfiguration TenantConfiguration { get; set; }

    public SyncFields SyncFields { get; set; }

    /// <summary>
    /// Not serialized, so it has to be assigned again after deserialization.
    /// </summary>
    [JsonIgnore]
    public string Environment { get; set; }

    /// <summary>
    /// Shallow copy: both copies share the same nested configuration objects, so changes to one
    /// show in the other.
    /// </summary>
    /// <summary>
    /// Field renames per object kind ("User", "Group"): source field to entity field.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Mapping { get; set; } = new Dictionary<string, Dictionary<string, string>>();

    public UserAttributes UserAttributes { get; set; } = new UserAttributes();

    public GroupAttributes GroupAttributes { get; set; } = new GroupAttributes();

    [JsonIgnore]
    public string TenantId => TenantConfiguration?.TenantId;

    /// <summary>
    /// An inactive user preference request is skipped.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public SyncRequest Clone()
    {
        return (SyncRequest)MemberwiseClone();
    }
}
