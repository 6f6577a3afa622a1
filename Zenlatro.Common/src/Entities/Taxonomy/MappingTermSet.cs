using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Taxonomy
{
    /// <summary>
    /// Represents Term Set Object
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class MappingTermSet : MappingTermSetItem
    {
        /// <summary>
        /// MappingTerms.
        /// </summary>
        public MappingTermSet()
        {
            // Runs after the MappingTermSetItem constructor, so MappingTerms ends up a fresh empty
            // list.
            MappingTerms = new List<MappingTerm>();
        }
    }
}
