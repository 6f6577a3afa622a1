using Zenlatro.Common.Entities.Query.Kql;

namespace Zenlatro.Common.Entities.Query
{
    /// <summary>
    /// KeywordQueryCriteria contains the criteria to be used to select
    /// list entities by their associated KQL Keyword Query Language syntax 
    /// and properties. It also provides paging and sorting information
    /// </summary>
    [System.Serializable]
    public class KeywordQueryCriteria : ExpressionCriteria
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public KeywordQueryCriteria()
        {
            // QueryText starts empty, not null. Refinement is never null on a new instance, and
            // the default scope is included.
            QueryText = string.Empty;
            ImplicitAnd = true;
            Refinement = new RefinementCriteria();
            IncludeDefaultScope = true;
        }

        /// <summary>
        /// IndexName
        /// </summary>
       public string IndexName { get; set; }

        /// <summary>
        /// KeywordQueryText
        /// </summary>
        public string QueryText { get; set; }


        /// <summary>
        /// Should the expressions be combined with an implicit And when the
        /// expressions are stored in a list. This is used in the place where
        /// explicit And expressions are not easy to construct.
        /// </summary>
        public bool ImplicitAnd { get; set; }

        /// <summary>
        /// Refinement used specify the information/criteria to refine
        /// </summary>
        public RefinementCriteria Refinement { get; set; }

        /// <summary>
        /// Include the DefaultScope
        /// </summary>
        public bool IncludeDefaultScope { get; set; }

        /// <summary>
        /// Facets to search by
        /// </summary>
        public string[] Facets { get; set; }
    }
}
