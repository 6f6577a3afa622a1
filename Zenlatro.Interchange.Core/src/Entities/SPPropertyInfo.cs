using Zenlatro.Interchange.Core.Enums;
using MappingFieldType = Zenlatro.Common.Enums.MappingFieldType;
using System;

namespace Zenlatro.Interchange.Core.Entities
{
    //
    //  Entity
    //
    [System.Serializable]
    public class SPPropertyInfo : System.ICloneable
    {
        /// <summary>
        /// DefaultValue is kept as text whatever FieldTypeKind is.
        /// </summary>
        public string DefaultValue { get; set; }
        public String Title { get; set; }
        public String InternalName { get; set; }
        public String TypeDisplayName { get; set; }
        public String Description { get; set; }
        public String EntityPropertyName { get; set; }
        public String Group { get; set; }
        public bool Hidden { get; set; }
        public bool Required { get; set; }
        public bool ReadOnlyField { get; set; }

        /// <summary>
        /// Column XML Schema
        /// </summary>
        public string SchemaXml { get; set; }

        /// <summary>
        /// Column Field Type , to be used while grouping
        ///
        /// ie. Text, Note, Lookup, Choice, User, Date, Number, Calc, Boolean, File
        /// </summary>
        public MappingFieldType FieldTypeKind { get; set; }

        /// <summary>
        /// Shallow copy. Every member is a string, bool or enum, so the copy shares no mutable
        /// state with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
