/*
 * Serializable carrier of a built search request: filter text, implicit-AND flag, paging, returned
 * field names and optional refinement settings.
 */
using System;

namespace Zenlatro.Common.Entities.Query.AzureSearch
{
    [Serializable]
    public class AzureSearchQueryRequest
    {
        public bool ImplicitAnd { get; set; }
        public string QueryText { get; set; }
        public Paging Paging { get; set; }
        public string[] ReturnProperties { get; set; }

        public bool EnableQueryRefinements { get; set; }
        public Query.Kql.KqlQueryRefinement[] QueryRefiners { get; set; }
    }
}
