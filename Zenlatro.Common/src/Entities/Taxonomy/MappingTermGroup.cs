using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Taxonomy
{
    /// <summary>
    /// Represents Term Group Object.
    /// </summary>
    [System.Serializable]
    public class MappingTermGroup : MappingTaxonomyItem
    {
        public MappingTermGroup()
        {
            // Starts empty so callers can add term sets without a null check.
            MappingTermSets = new List<MappingTermSet>();
        }

        /// <summary>
        /// Description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// MappingTermSets.
        /// </summary>
        public List<MappingTermSet> MappingTermSets { get; set; }
    }
}
