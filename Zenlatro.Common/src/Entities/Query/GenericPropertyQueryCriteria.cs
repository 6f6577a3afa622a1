using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query
{
    /// <summary>
    /// GenericPropertyQueryCriteria contains the criteria to be used to select
    /// entities by their associated properties. It also provides paging and
    /// sorting information
    /// </summary>
    [Serializable()]
    public class GenericPropertyQueryCriteria : ICloneable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public GenericPropertyQueryCriteria()
        {
            // Expressions are ANDed by default, and the collections start empty so callers can add
            // to them without null checks. Filter starts as null, meaning no filter.
            ImplicitAnd = true;
            OrderBy = new List<SortOrder>();
            Paging = new Paging();
            SelectFields = new HashSet<PropertyExpression>();
            Filter = null;
            SearchFields = new HashSet<string>();
        }

        /// <summary>
        /// KeywordQueryText
        /// </summary>
        public string QueryText { get; set; }

        /// <summary>
        /// Is the user interested in knowing how many entities are beyond the limit of what you have queried when using paging
        /// </summary>
        public bool FetchCount { get; set; }

        /// <summary>
        /// Should the expressions be combined with an implicit And when the expressions are stored in a list.
        /// This is used in the place where explicit And expressions are not easy to construct.
        /// </summary>
        public bool ImplicitAnd { get; set; }

        /// <summary>
        /// SourceName
        /// </summary>
        public string SourceName { get; set; }

        /// <summary>
        /// List of SortOrder
        /// </summary>
        public List<SortOrder> OrderBy { get; set; }

        /// <summary>
        /// Paging
        /// </summary>
        public Paging Paging { get; set; }

        /// <summary>
        /// SelectFields        
        /// </summary>
        public HashSet<PropertyExpression> SelectFields { get; set; }

        /// <summary>
        /// Filter
        /// </summary>
        public Expression Filter { get; set; }

        /// <summary>
        /// BinaryFilter
        /// </summary>
        public byte[] BinaryFilter { get; set; }

        /// <summary>
        /// Fields on which the freetext search term will apply
        /// </summary>
        public HashSet<string> SearchFields { get; set; }

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns> A deep copy of this object </returns>
        public object Clone()
        {
            // Deep copy through BinaryFormatter. Every object this refers to must be
            // [Serializable], or Serialize throws.
            using (var ms = new MemoryStream())
            {
                var bf = new BinaryFormatter();
                bf.Serialize(ms, this);

                // The stream has to be rewound before reading back, or Deserialize starts at the
                // end.
                ms.Position = 0;
                return bf.Deserialize(ms);
            }
        }
    }
}
