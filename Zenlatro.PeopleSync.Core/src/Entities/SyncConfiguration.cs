/*
 * Holds the settings for a sync run: scheduling, retries, sampling sizes, the persona delete
 * delay, the type names of the services to load, and feature switches. Several properties keep a
 * private backing field and correct odd values when read, so a value read back can differ from the
 * one set.
 */
using System;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Entities;

[Serializable]
public class SyncConfiguration
{
    public bool ContinueOnSchedule { get; set; }
    public bool ExitConsoleWhenDone { get; set; }
    public bool ResumeOnError { get; set; }
    public int ScheduleIntervalInSeconds { get; set; }
    public int QueueItemVisibilityTimeoutInMin { get; set; }
    private int _retryDelayInMilliseconds = 1000;

    public int RetryDelayInMilliseconds
    {
        // Any value of zero or below reads as 1000, e.g. set -5, get 1000, while the field still
        // holds -5.
        get => _retryDelayInMilliseconds > 0 ? _retryDelayInMilliseconds : 1000; //Defaulting to 1 sec
        set => _retryDelayInMilliseconds = value;
    }


    public int MaxRetryAttempt { get; set; } = 3;
    private int _samplingCount = 1000;

    public int SamplingCount
    {
        // Only exactly zero falls back to 1000; a negative count such as -10 is returned
        // unchanged.
        get => _samplingCount != 0 ? _samplingCount : 1000; //Defaulting to 1000
        set => _samplingCount = value;
    }

    private int _samplingPageCount;

    public int SamplingPageCount
    {
        // Zero falls back to SamplingCount, so if neither is set both read 1000; with
        // SamplingCount 500 and this left at 0, this reads 500.
        get => _samplingPageCount != 0 ? _samplingPageCount : SamplingCount;
        set => _samplingPageCount = value;
    }

    private int _personaDeleteDelayInMins;

    public int PersonaDeleteDelayInMins
    {
        // Clamps to -1440: a stored -2000 reads as -1440, while -30 and 0 read unchanged.
        get => _personaDeleteDelayInMins < -1440 ? -1440 : _personaDeleteDelayInMins;
        // Positive input is stored negated, e.g. 30 becomes -30; zero and negative values are
        // kept.
        set => _personaDeleteDelayInMins = value > 0 ? value * -1 : value;
    }


    public string QueueAssemblyType { get; set; }
    /// <summary>
    /// The defaults are pairs of comma-separated names; QueueAssemblyType, MetricsAssemblyType and
    /// CustomFilterAssemblyType have no default and stay null unless set.
    /// </summary>
    public string StorageAssemblyType { get; set; } = "Zenlatro.PeopleSync.Storage.AzureStorage, Zenlatro.PeopleSync.Storage.AzureStorage.CloudTableStorage";
    public string ProfilePictureStorageAssemblyType { get; set; } = "Zenlatro.PeopleSync.Storage.AzureStorage, Zenlatro.PeopleSync.Storage.AzureStorage.CloudBlobStorage";
    public string PersonaAssemblyType { get; set; } = "Zenlatro.PeopleSync.Storage.AzureStorage, Zenlatro.PeopleSync.Storage.AzureStorage.PersonaStorageClient";
    public string SearchAssemblyType { get; set; } = "Zenlatro.PeopleSync.Storage.AzureStorage, Zenlatro.PeopleSync.Storage.AzureStorage.SearchAdmin";
    public string SyncSourceAssemblyType { get; set; } = "Zenlatro.PeopleSync.AzureActiveDirectory, Zenlatro.PeopleSync.AzureActiveDirectory.SyncSource";
    public string SyncUserPreferenceAssemblyType { get; set; } = "Zenlatro.PeopleSync.Storage.AzureStorage, Zenlatro.PeopleSync.Storage.AzureStorage.UserPreferenceStorage";
    public string SubscriptionProvisioningAssemblyType { get; set; } = "Zenlatro.Subscriptions, Zenlatro.Subscriptions.SubscriptionProvisioning";
    public string MetricsAssemblyType { get; set; }
    public string CustomFilterAssemblyType { get; set; }

    /// <summary>
    /// Both service objects are skipped by Newtonsoft, so they are empty after loading JSON and
    /// must be attached in code.
    /// </summary>
    [JsonIgnore]
    public ICustomFilter CustomFilter { get; set; }

    [JsonIgnore]
    public IExternalSyncSource ExternalSource { get; set; }

    public SyncConfiguration Clone()
    {
        // A shallow copy: the copy shares DisableSynchronization, CustomFilter and ExternalSource,
        // and raw backing fields are copied without the getter fallbacks.
        return (SyncConfiguration)MemberwiseClone();
    }

    /// <summary>
    /// Parts of the sync that are switched off, e.g. { "Persona": true }.
    /// </summary>
    public Dictionary<SyncEntities, bool> DisableSynchronization { get; set; } = new Dictionary<SyncEntities, bool>();

    /// <summary>
    /// Logs extra counts while syncing.
    /// </summary>
    public bool Debug { get; set; }

    /// <summary>
    /// Name of the source, the partition its users and groups are stored under.
    /// </summary>
    public string SourceProvider { get; set; } = "AzureActiveDirectory";

    public bool EnablePreferenceIndexing { get; set; }

    /// <summary>
    /// Pictures are sent again every this many runs.
    /// </summary>
    public int ProfilePictureSyncDayCycle { get; set; } = 7;

    /// <summary>
    /// A user with a field longer than this many characters is held back (0: no limit).
    /// </summary>
    public int MaxAttributeAllowedSize { get; set; } = 32000;

    public int? DequeueProcessRunTime { get; set; }
}
