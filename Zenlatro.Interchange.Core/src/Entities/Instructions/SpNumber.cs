using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    /// <summary>
    /// Number column definition. MinLength and the inherited MaxLength become the Min and Max
    /// attributes, and ShowPercentage becomes "TRUE" or "FALSE".
    /// </summary>
    [Serializable]
    [DataContract]
    public class SpNumber : BaseField
    {
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public DefaultValueType DefaultValueType { get; set; }

        [DataMember]
        public string DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets whether or not this column will be added to the default view of the list.
        /// </summary>
        [DataMember]
        public bool AddToDefaultView { get; set; }
        /// <summary>
        /// When true, the generated column is also indexed.
        /// </summary>
        [DataMember]
        public bool Unique { get; set; }

        [DataMember]
        public string MinLength { get; set; }

        [DataMember]
        public string DecimalPlaces { get; set; }

        [DataMember]
        public bool ShowPercentage { get; set; }
    }
}
