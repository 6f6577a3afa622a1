using System;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Taxonomy
{
    /// <summary>
    /// Mapping terms store class which has Id and Name
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class MappingTermStore
    {
        /// <summary>
        /// Id.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
    }
}
