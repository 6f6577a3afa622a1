/*
 * Serializable data holders for a taxonomy tree. MappingTaxonomyItem is a common base with
 * identity and term store; MappingTermSetItem adds a child term list and tagging settings.
 */
using System;

namespace Zenlatro.Interchange.Core.Taxonomy
{
    [Serializable]
    public class MappingTaxonomyItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int WssId { get; set; }
        public MappingTermStore TermStore { get; set; }
    }

    [Serializable]
    public class MappingTermSetItem : MappingTaxonomyItem
    {
        public MappingTermSetItem()
        {
            // Created here so that MappingTerms is non-null unless a caller assigns null.
            MappingTerms = new System.Collections.Generic.List<MappingTerm>();
        }

        public System.Collections.Generic.List<MappingTerm> MappingTerms { get; set; }
        public string CustomSortOrder { get; set; }
        public bool IsAvailableForTagging { get; set; }
    }
}
