/*
 * Holds a taxonomy term as a serializable tree node linked to its parent and children.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Taxonomy
{
    /// <summary>
    /// IsReference preserves object identity, so the cyclic parent and child links serialize
    /// without endless recursion.
    /// </summary>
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
