using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    /// <summary>
    /// Currency column definition read by CreateListColumnInfo. MinLength and the inherited
    /// MaxLength become Min and Max, DecimalPlaces becomes Decimals, and Format becomes LCID.
    /// </summary>
    [Serializable, DataContract]
    public class SpCurrency : BaseField
    {
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string MinLength { get; set; }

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
        public string DecimalPlaces { get; set; }
        [DataMember]
        public bool ShowPercentage { get; set; }

        [DataMember]
        public string CurrencyFormat { get; set; }
    }
}
