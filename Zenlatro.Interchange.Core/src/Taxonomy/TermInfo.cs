/*
 * Data-contract view of a term tree. IsReference = true makes the serializer write Parent and
 * Children links as references, so the child-parent cycle does not recurse endlessly.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Taxonomy
{
    [DataContract(IsReference = true)]
    public class TermInfo
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public TermInfo Parent { get; set; }

        [DataMember]
        public TermInfo[] Children { get; set; }

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public string PathOfTerm { get; set; }

        [DataMember]
        public string SortOrder { get; set; }
    }
}
