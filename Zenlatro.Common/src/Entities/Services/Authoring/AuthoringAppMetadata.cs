/*
 * Carries the metadata for one authoring app: its name, the list it is bound to, four loosely
 * typed field groups, its configuration and a map from action name to a bool flag. It is marked
 * for both binary and data-contract serialization, and every property carries a DataMember
 * attribute so it is included.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    [System.Serializable]
    [System.Runtime.Serialization.DataContract]
    public class AuthoringAppMetadata
    {
        /// <summary>
        /// Creates an empty AppConfiguration so callers can set its members without a null check;
        /// AllowedActions and the four field groups stay null until assigned.
        /// </summary>
        public AuthoringAppMetadata()
        {
            this.AppConfiguration = new AppConfiguration();
        }

        [System.Runtime.Serialization.DataMember]
        public string Name { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string AppListName { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string AppListId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string AppListInternalName { get; set; }

        [System.Runtime.Serialization.DataMember]
        public object EditorialFields { get; set; }

        [System.Runtime.Serialization.DataMember]
        public object PropertiesFields { get; set; }

        [System.Runtime.Serialization.DataMember]
        public object SearchFields { get; set; }

        [System.Runtime.Serialization.DataMember]
        public object PersonaFields { get; set; }

        [System.Runtime.Serialization.DataMember]
        public AppConfiguration AppConfiguration { get; set; }

        [System.Runtime.Serialization.DataMember]
        public Dictionary<string, bool> AllowedActions { get; set; }
    }
}
