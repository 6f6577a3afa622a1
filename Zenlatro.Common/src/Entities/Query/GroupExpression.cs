using System;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Query
{
    ///<summary>
    /// This class gets the values for nested querying
    ///</summary>
    [DataContract]
    [Serializable]
    public class GroupExpression
    {
        #region Properties
        /// <summary>
        /// Clause operator (AND / OR)
        /// </summary>
        [DataMember]
        public string RowOperator { get; set; }

        /// <summary>
        /// Left side of the group
        /// </summary>
        [DataMember]
        public GroupExpression Left { get; set; }

        // Right side of the group
        [DataMember]
        public GroupExpression Right { get; set; }

        #endregion
    }
}
