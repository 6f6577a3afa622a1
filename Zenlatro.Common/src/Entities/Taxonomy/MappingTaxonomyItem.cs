using System;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Taxonomy
{
    /// <summary>
    /// Represents a wrapper class around SPTerm, SPTermSet, and SPTermGroup.
    /// </summary>
    [Serializable]
    [DataContract]
    public class MappingTaxonomyItem
    {
        /// <summary>
        /// Unique identifier.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Integer: C# integer corresponds (although of different size) to TSQL int
        /// </summary>
        [DataMember]
        public int WssId { get; set; }

        /// <summary>
        /// MappingTermStore.
        /// </summary>
        [DataMember]
        public MappingTermStore TermStore { get; set; }
    }
}
