using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Taxonomy
{
    /// <summary>
    /// Represents TermSet Item class which will store both top level MappingTerms and Direct Children Entities (terms and termsets group)
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class MappingTermSetItem : MappingTaxonomyItem
    {
        public MappingTermSetItem()
        {
            // DataContractSerializer does not run constructors, so a deserialized instance can
            // still have null MappingTerms.
            MappingTerms = new List<MappingTerm>();
        }

        /// <summary>
        /// Highest Level Terms
        /// </summary>
        [DataMember]
        public List<MappingTerm> MappingTerms { get; set; }

        [DataMember]
        public string CustomSortOrder { get; set; }

        [DataMember]
        public bool IsAvailableForTagging { get; set; }
    }
}
