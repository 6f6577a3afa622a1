/*
 * Root settings object deserialized from the configuration JSON with Newtonsoft.Json. It nests the
 * sync, fetch, email, storage, backup and per-environment settings. Members marked
 * NullValueHandling.Ignore are omitted from output when null. Members marked JsonIgnore are never
 * read from or written to JSON, so they stay unset until code assigns them.
 */
namespace Zenlatro.PeopleSync.Core.Entities
{
    using Newtonsoft.Json;
    using System.Collections.Generic;

    [Serializable]
    public class Configuration
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string StorageConnection { get; set; }

        /// <summary>
        /// This bool can never be null, so Ignore only matters on input: a JSON null is skipped and
        /// the value stays false.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool AppInsightLocalAuthDisabled { get; set; }

        /// <summary>
        /// Fixed table name "logs". It is computed and never serialized.
        /// </summary>
        [JsonIgnore]
        public string LogTableName
        {
            get
            {
                return "logs";
            }
        }

        /// <summary>
        /// Defaults to an empty string rather than null, so it is written out even when nothing is
        /// configured.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TrackingConnectionString { get; set; } = "";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Region { get; set; }
        public SyncConfiguration SyncConfiguration { get; set; }
        public FetchOptions FetchOptions { get; set; }
        public FetchProperties FetchProperties { get; set; }
        public EmailSettings EmailSettings { get; set; }
        public List<EnvironmentConfiguration> Environments { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public StorageConfiguration StorageConfiguration { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BackupSettings BackupSettings { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ConfigMapping> ConfigMapping { get; set; }

        /// <summary>
        /// Not part of the JSON, so this stays null unless assigned after loading.
        /// </summary>
        [JsonIgnore]
        public string ConfigPath { get; set; }

        /// <summary>
        /// Null when absent from the JSON, and then left out again on serialization.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? DequeueProcessRunTime { get; set; }

        /// <summary>
        /// Never filled from JSON. FetchPropertyList's constructor builds this split form from
        /// FetchProperties, and it must be assigned explicitly.
        /// </summary>
        [JsonIgnore]
        public FetchPropertyList FetchPropertyList { get; set; }

        [JsonIgnore]
        public SyncSourceConfiguration SyncSourceConfiguration { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public GraphPreferencesSettings GraphPreferencesSettings { get; set; }
    }
}
