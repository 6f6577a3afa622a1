/*
 * Describes site exclusions. Each SiteExclusion holds a site id and item strings, plus a site name
 * and library lists that are marked XmlIgnore, so XmlSerializer writes only SiteId, Items and
 * ItemsManuallyIncluded. Exclusion gathers them in a list that starts empty.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{

    [Serializable]
    public class SiteExclusion
    {
        [XmlIgnore]
        public string SiteName { get; set; }
        [XmlIgnore]
        public List<ListResponse> LibraryList { get; set; }
        [XmlIgnore]
        public List<ListResponse> LibraryListAutoExclude { get; set; }
        [XmlIgnore]
        public List<ListResponse> LibraryListNotExcluded { get; set; }
        public string SiteId { get; set; }
        public string Items { get; set; }
        public string ItemsManuallyIncluded { get; set; }
    }
    [Serializable]
    public class Exclusion
    {
        public List<SiteExclusion> Exclusions = new List<SiteExclusion>();
    }

}
