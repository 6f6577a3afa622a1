using System;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// The query request object.
    /// </summary>
    [Serializable]
    public class KeywordQueryRequest
    {
        /// <summary>
        /// Gets or sets a value indicating whether implicit and.
        /// </summary>
        /// <value><c>true</c> if implicit and; otherwise, <c>false</c>.</value>
        public bool ImplicitAnd { get; set; }

        /// <summary>
        /// Gets or sets the query text.
        /// </summary>
        /// <value>The query text.</value>
        public string QueryText { get; set; }

        /// <summary>
        /// Gets or sets the paging.
        /// </summary>
        /// <value>The paging.</value>
        public Paging Paging { get; set; }

        /// <summary>
        /// Gets or sets the return properties.
        /// </summary>
        /// <value>The return properties.</value>
        public string[] ReturnProperties { get; set; }

        /// <summary>
        /// RefinementCriteria
        /// </summary>
        public bool EnableQueryRefinements { get; set; }

        /// <summary>
        /// Gets or sets the query refiners.
        /// </summary>
        /// <value>Query refinders.</value>
        public KqlQueryRefinement[] QueryRefiners { get; set; }
    }
}
