/*
 * Holds settings as raw comma-separated strings of property names and filters. FetchPropertyList
 * splits them into arrays and lists. Each is left out of serialized JSON when null.
 */
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Entities
{
    public class FetchProperties
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TagExtension { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TypeExtension { get; set; }
        /// <summary>
        /// An empty string here, unlike a missing value, splits into one empty entry. Entries are
        /// not trimmed, so "a, b" yields "a" and " b".
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UserProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DelveProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UserExtendedProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string GroupProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PersonaUserProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UserGroupUserProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SkipGroups { get; set; }
        /// <summary>
        /// Lowercased before splitting, unlike SkipGroups and SkipUsers, which keep their case.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AcceptGroups { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SkipUsers { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LargeContentProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ExpandProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ConvertValueToLowerCase { get; set; }
        /// <summary>
        /// Lowercased, then split by GroupNameSlicerSplitter, or by a comma when that is null or
        /// empty. A list longer than ten entries is dropped.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string GroupNameSlicer { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string GroupNameSlicerSplitter { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DateTimeOffsetProperties { get; set; }

        /// <summary>
        /// Every field here is optional in JSON; FetchPropertyList gives a missing UserProperties,
        /// UserExtendedProperties, GroupProperties or ExpandProperties an empty array.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string BooleanProperties { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SavePeoplePictureAs { get; set; }
    }
}
