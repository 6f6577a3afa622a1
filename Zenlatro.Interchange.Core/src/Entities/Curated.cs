/*
 * Data contracts for a curated site entry: site id, title, content type and a list of CuratedList
 * items, each holding only a list title. Both classes carry DataContract and Serializable, so they
 * can go through either data-contract or binary serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    [DataContract]
    public class Curated
    {
        [DataMember]
        public string SiteId { get; set; }
        [DataMember]
        public string SiteTitle { get; set; }
        [DataMember]
        public string ContentType { get; set; }

        [DataMember]
        public List<CuratedList> CuratedList { get; set; }
    }

    [Serializable]
    [DataContract]
    public class CuratedList
    {
        [DataMember]
        public string ListTitle { get; set; }
    }
}
