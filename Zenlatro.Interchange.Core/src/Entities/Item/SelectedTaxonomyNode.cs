/*
 * Data-contract types for chosen taxonomy terms. Each node carries a label, a term GUID, a numeric
 * WssId, and parent term, SSP and term set ids. SelectedTaxonomyNodes wraps a list of them, and
 * TemplateField serializes that wrapper to JSON as a field default.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Item
{
    using System;

    [Serializable]
    [DataContract]
    public class SelectedTaxonomyNode
    {
        [DataMember]
        public string Label { get; set; }
        [DataMember]
        public string TermGuid { get; set; }
        [DataMember]
        public int WssId { get; set; }
        [DataMember]
        public string ParentTermGuid { get; set; }
        [DataMember]
        public string SspId { get; set; }
        [DataMember]
        public string TermSetId { get; set; }
    }

    [Serializable]
    [DataContract]
    public class SelectedTaxonomyNodes
    {
        [DataMember]
        public List<SelectedTaxonomyNode> SelectedNodes { get; set; }

        /// <summary>
        /// Starting empty makes an unselected value serialize as an empty array rather than null.
        /// </summary>
        public SelectedTaxonomyNodes()
        {
            SelectedNodes = new List<SelectedTaxonomyNode>();
        }
    }
}
