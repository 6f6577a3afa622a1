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
    public SyncRequest Clone()
    {
        return (SyncRequest)MemberwiseClone();
    }
}
