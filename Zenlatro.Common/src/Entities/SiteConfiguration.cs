/*
 * Per-site push, pull and override settings, with selection state and a free string value. The
 * class is marked both Serializable and DataContract; under DataContract only DataMember members
 * are written, which here is every property.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities
{
    [Serializable]
    [DataContract]
    public class SiteConfiguration
    {
        [DataMember]
        public string SiteId { get; set; }

        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public bool PushEnabled { get; set; }

        [DataMember]
        public bool PullEnabled { get; set; }

        [DataMember]
        public bool OverrideEnabled { get; set; }

        [DataMember]
        public bool Selected { get; set; }

        [DataMember]
        public string Value{ get; set; }
    }
}
