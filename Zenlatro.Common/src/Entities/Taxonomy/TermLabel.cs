using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Taxonomy
{
    /// <summary>
    /// Represents Term label class which is a Synonym for a particular term
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class TermLabel
    {
        /// <summary>
        /// LanguageId.
        /// </summary>
        [DataMember]
        public int LanguageId { get; set; }
        
        /// <summary>
        /// The term synonym.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
    }
}
