 /*
  * Serializable data-contract record for one advanced search condition: a column, an operator, a
  * value, the column type and a group operator.
  */
 using System;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Query
{
    [Serializable]
    [DataContract]
    public class AdvancedFilter
    {
        [DataMember]
        public string columnFilter { get; set; }
        [DataMember]
        public string columnOperator { get; set; }
        [DataMember]
        public string columnValue { get; set; }
        [DataMember]
        public string groupOperator { get; set; }
        [DataMember]
        public string columnType { get; set; }
    }
}
