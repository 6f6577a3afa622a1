/*
 * Serializable, data-contract entity describing one app: its identity, display assets, redirect,
 * site, enablement flags and authorization list. Id is written to JSON as "id" through Newtonsoft.
 * Clone gives a shallow copy, and IsContentApp classifies the app by its Type string.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    [System.Serializable, DataContract]
    public class App : Entity<App>, System.ICloneable
    {
        public App()
            : base()
        {
        }

        public App(bool defaults)
        : base(defaults)
        {
        }

        [DataMember]
        [JsonProperty("id")]
        public string Id { get; set; }

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string SmallIcon { get; set; }

        [DataMember]
        public string RedirectUrl { get; set; }

        [DataMember]
        public string SiteId { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool ExcludeFromExplorerSearchResults { get; set; }

        [DataMember]
        public List<Authorization> Authorization { get; set; }

        /// <summary>
        /// MemberwiseClone copies references, so the clone shares the same Authorization list
        /// object with the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Uses a case-insensitive, culture-invariant compare, so any Type other than admin,
        /// reports or control counts as content. For example, "Admin" gives false and "news" gives
        /// true. Type must not be null.
        /// </summary>
        public bool IsContentApp()
        {
            return (!Type.Equals("admin", System.StringComparison.InvariantCultureIgnoreCase) &&
                !Type.Equals("reports", System.StringComparison.InvariantCultureIgnoreCase) &&
                !Type.Equals("control", System.StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
