using System.Runtime.Serialization;
using System;

namespace Zenlatro.Common.Entities.Query
{
    /// <summary>
    /// Filter for a single Key by a list of column Filter and the matching Filter
    /// </summary>
    [DataContract]
    [Serializable]
    public class FilterExpression
    {
        #region Properties

        /// <summary>
        /// Field to filter by
        /// </summary>
        [DataMember]
        public string Field { get; set; }

        /// <summary>
        /// Field value to compare to
        /// </summary>
        [DataMember]
        public string FieldValue { get; set; }

        /// <summary>
        /// Field data type
        /// </summary>
        [DataMember]
        public string FieldType { get; set; }

        /// <summary>
        /// Comparison operator
        /// </summary>
        [DataMember]
        public string Operator { get; set; }

        /// <summary>
        /// Row operator (AND / OR)
        /// </summary>
        [DataMember]
        public string RowOperator { get; set; }
        #endregion

        /// <summary>
        /// Meant for logging; shows all five parts of the filter.
        /// </summary>
        public override string ToString()
        {
            return $"Field:{Field}, Operator:{Operator}, FieldValue:{FieldValue}, FieldType:{FieldType}, RowOperator:{RowOperator}";
        }
    }
}
