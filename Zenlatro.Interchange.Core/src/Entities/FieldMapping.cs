/*
 * Holds the serializable description of one mapped field: its name, ID, mapping type, data type
 * and whether it is required, plus flags and settings for validation, hints, visibility, images,
 * auto-translation and display order. The four-argument constructor passes false for the required
 * flag to the five-argument one. Under DataContract serialization only the DataMember-marked
 * properties are written.
 */
using Zenlatro.Interchange.Core.Enums;
using MappingFieldType = Zenlatro.Common.Enums.MappingFieldType;
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    /// <summary>
    /// FieldMapping class
    /// </summary>
    [DataContract]
    [Serializable]
    public class FieldMapping
    {
        /// <summary>
        /// Leaves every property at its default, so ValidationString and Hint stay null here rather
        /// than empty.
        /// </summary>
        public FieldMapping() { }
        /// <summary>
        /// Constructor: Takes in four parameters, Name of the field, the ID of field, the mapping type and the data type. The field is not required.
        /// </summary>
        /// <param name="name">Name of the Field</param>
        /// <param name="id">ID of the Field</param>
        public FieldMapping(string name, string id, FieldMappingType mappingType, Type dataType)
            : this(name, id, mappingType, dataType, false)
        {
        }

        public FieldMapping(string name, string id, FieldMappingType mappingType, Type dataType, bool isRequired)
        {
            Name = name;
            ID = id;
            MappingType = mappingType;
            DataType = dataType;
            IsRequired = isRequired;
            // ValidationString and Hint start as empty strings; IsHidden is set to false
            // explicitly, while the other flags stay false, Validation null and DisplayOrder zero.
            ValidationString = "";
            Hint = "";
            IsHidden = false;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public FieldMappingType MappingType { get; set; }

        [DataMember]
        public Type DataType { get; set; }

        [DataMember]
        public bool IsRequired { get; set; }

        [DataMember]
        public string ValidationString { get; set; }

        [DataMember]
        public string Hint { get; set; }

        [DataMember]
        public bool IsMetaDataField { get; set; }

        [DataMember]
        public bool IsHidden { get; set; }

        [DataMember]
        public bool IsImage { get; set; }

        [DataMember]
        public bool IsAutoTranslate { get; set; }

        [DataMember]
        public bool CanAutoTranslate { get; set; }

        [DataMember]
        public Validation Validation { get; set; }

        [DataMember]
        public int DisplayOrder { get; set; }

        /// <summary>
        /// This type comes from the Common enums through the alias above, not from
        /// FieldMappingType.
        /// </summary>
        [DataMember]
        public MappingFieldType FieldType { get; set; }
    }
}
