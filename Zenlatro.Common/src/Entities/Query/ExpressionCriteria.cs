using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query
{
    /// <summary>
    /// ExpressionCriteria group the repeated parameters used in query criteria
    /// </summary>
    [System.Serializable]
    public abstract class ExpressionCriteria : System.ICloneable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        protected ExpressionCriteria()
        {
            // The collections start empty so that callers can add to them without null checks. A
            // null Filter means no filter.
            OrderBy = new List<SortOrder>();
            Paging = new Paging();
            SelectFields = new HashSet<PropertyExpression>();
            Filter = null;
            AppIdList = new List<string>();
            ListIdList = new List<string>();
        }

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
        /// The filter to use instead of Expresssion.
        /// It is a serialized TreeNode object.
        /// </summary> 
        public byte[] BinaryFilter { get; set; }

        /// <summary>
        /// SearchInSubFolders
        /// </summary> 
        public bool IsRecursive { get; set; } = false;

        /// <summary>
        /// Adm App Id list to which the query maps
        /// </summary>
        public List<string> AppIdList { get; set; }

        /// <summary>
        /// Adm List Id list to which the query maps
        /// </summary>
        public List<string> ListIdList { get; set; }

        /// <summary>
        /// Language ID for currently logged-in user
        /// </summary>
        public int LanguageId { get; set; }

        /// <summary>
        /// Off by default.
        /// </summary>
        public bool SearchInId { get; set; } = false;

        /// <summary>
        /// Clone
        /// </summary>
        /// <returns> A deep copy of this object </returns>
        public object Clone()
        {
            // Deep copy through the runtime type, so a subclass clones with its own fields too,
            // provided they are serializable.
            using (var ms = new MemoryStream())
            {
                var bf = new BinaryFormatter();
                bf.Serialize(ms, this);

                ms.Position = 0;
                return bf.Deserialize(ms);
            }
        }
    }
}
