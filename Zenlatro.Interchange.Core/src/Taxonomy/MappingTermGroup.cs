/*
 * A term group holding term sets. The constructor starts with an empty MappingTermSets list so
 * callers can add sets without a null check.
 */
using System;

namespace Zenlatro.Interchange.Core.Taxonomy
{
    [Serializable]
    public class MappingTermGroup : MappingTaxonomyItem
    {
        public MappingTermGroup()
        {
            MappingTermSets = new System.Collections.Generic.List<MappingTermSet>();
        }

        public string Description { get; set; }
        public System.Collections.Generic.List<MappingTermSet> MappingTermSets { get; set; }
    }
}
