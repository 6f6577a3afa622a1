/*
 * Describes a page type as five string data members. Its DataContract and Serializable attributes
 * allow both data-contract and runtime serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    [Serializable]
    [DataContract]
    public class PageType
    {
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string ReferenceList { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string PageTypeDefinition { get; set; }
        [DataMember]
        public string AdditionalSelectColumns { get; set; }
    }
}
