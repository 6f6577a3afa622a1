/*
 * Holds one app's configuration as a flat data bag of ids, list details, settings, localized names
 * and allowed actions, with no logic of its own.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    /// <summary>
    /// Marked for both binary and data contract serialization; under the data contract, only
    /// members carrying DataMember are written.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DssConfigData
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string AppId { get; set; }

        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Icon { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string AppUsage { get; set; }

        [DataMember]
        public string AppListName { get; set; }

        [DataMember]
        public string AppListServerRelativeUrl { get; set; }

        [DataMember]
        public string AppListEntityTypeName { get; set; }

        [DataMember]
        public string AppListId { get; set; }

        [DataMember]
        public string AppAuthorization { get; set; }

        [DataMember]
        public ContentAppSettings AppSettings { get; set; }

        [DataMember]
        public Dictionary<string, string> MultilingualNames { get; set; }

        [DataMember]
        public Dictionary<string, string> MultilingualDescription { get; set; }

        [DataMember]
        public string ContentAppImage { get; set; }
        /// <summary>
        /// Maps a string key to a flag; it stays null unless a caller or deserializer sets it.
        /// </summary>
        [DataMember]
        public Dictionary<string, bool> AllowedActions { get; set; }
    }
}
