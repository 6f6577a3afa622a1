using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Taxonomy
{
    /// <summary>
    /// Represents Term Object
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class MappingTerm : MappingTermSetItem
    {
        /// <summary>
        /// Determines if the term is deprecated or not. 
        /// </summary>
        [DataMember]
        public bool IsDeprecated { get; set; }

        /// <summary>
        /// Determines if the term is a keyword or not. 
        /// </summary>
        [DataMember]
        public bool IsKeyword { get; set; }

        /// <summary>
        /// Determines if the term is root term or not. 
        /// </summary>
        [DataMember]
        public bool IsRoot { get; set; }

        /// <summary>
        /// Determines if the term is source term or not. 
        /// </summary>
        [DataMember]
        public bool IsSourceTerm { get; set; }

        /// <summary>
        /// Represents the parent term which is MappingTerm object.
        /// </summary>
        [DataMember]
        public MappingTerm Parent { get; set; }

        /// <summary>
        /// Sequence of labels from the term label to the parent term
        /// </summary>
        [DataMember]
        public string PathOfTerm { get; set; }

        /// <summary>
        /// Source term.
        /// </summary>
        [DataMember]
        public MappingTerm SourceTerm { get; set; }

        /// <summary>
        /// Number of children terms.
        /// </summary>
        [DataMember]
        public int TermsCount { get; set; }

        /// <summary>
        /// LanguageId.
        /// </summary>
        [DataMember]
        public int LanguageId { get; set; }

        /// <summary>
        /// Get all the synonyms for a particular term
        /// </summary>
        [DataMember]
        public List<TermLabel> TermLabels { get; set; }

        /// <summary>
        /// Determines if the term has child terms or not.
        /// </summary>
        [DataMember]
        public bool HasChildTerms { get; set; }
    }
}
