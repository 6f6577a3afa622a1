/*
 * A serializable data record for a persona: numeric Id, site, name, term set and term ids, query
 * and binary query text, description, icon and an authorization value, with no behavior of its
 * own.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Persona
{
    /// <summary>
    /// DataContractSerializer writes only members marked DataMember, so a new property needs that
    /// attribute to be serialized.
    /// </summary>
    [DataContract]
    [Serializable]
    public class Persona
    {
        #region Public Properties
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string SiteId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string TermSetId { get; set; }

        [DataMember]
        public string TermId { get; set; }

        [DataMember]
        public string Query { get; set; }

        [DataMember]
        public string BinaryQuery { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Icon { get; set; }

        [DataMember]
        public string PersonaAuthorization
        {
            get;
            set;
        }
        #endregion
    }
}
