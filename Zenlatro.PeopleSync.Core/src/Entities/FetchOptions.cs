/*
 * Boolean switches choosing what the sync fetches and tracks, read from the configuration JSON.
 * Most default to false when absent. Three defaults are true.
 */
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Entities
{
    public class FetchOptions
    {
        public bool SyncUsers { get; set; }
        public bool SyncGroups { get; set; }
        public bool SyncTags { get; set; }
        public bool SyncTypes { get; set; }
        public bool TrackUserGroupChange { get; set; }
        public bool TrackUserPersonaChange { get; set; }
        public bool MergeGroupFieldsToUserGroup { get; set; }
        public bool CollectMetrics { get; set; }
        public bool SyncUserGroupUsingGroup { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool ForceInitialDataDelete { get; set; }
        /// <summary>
        /// Defaults to true, as do SyncNestedGroups and TrimDuplicates. Leaving them out of the
        /// JSON, or giving null, keeps them on, so only an explicit false turns them off.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool SyncUsersAssignedToNoGroups { get; set; } = true;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool SyncNestedGroups { get; set; } = true;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool SecondarySourceSyncAsFull { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool SecondarySourceAsMergeOnly { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool TrimDuplicates { get; set; } = true;

        /// <summary>
        /// Only download each user's profile picture.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool ProcessOnlyProfilePictureList { get; set; }
        /// <summary>
        /// Nullable, so it has three states: true, false, or null when not configured.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? FetchNestedGroup { get; set; }
    }
}
