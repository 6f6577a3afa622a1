/*
 * Describes a date/time column as data-contract members. CreateListColumnInfo reads Unique,
 * Description, DefaultValueType, DefaultValue and DisplayFormat from it, and turns DisplayFormat
 * "Friendly" into a relative friendly display format.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    [Serializable]
    [DataContract]
    public class SpDateTime : BaseField
    {
        [DataMember]
        public bool Unique { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string MinLength { get; set; }

        [DataMember]
        public DefaultValueType DefaultValueType { get; set; }

        [DataMember]
        public string DefaultValue { get; set; }

        [DataMember]
        public string DateTimeFormat { get; set; }

        [DataMember]
        public string DisplayFormat { get; set; }
    }
}
