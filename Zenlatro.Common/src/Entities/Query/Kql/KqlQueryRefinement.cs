/*
 * Serializable description of one refinement for a keyword query: its facet, parameter values
 * grouped by name, optional interval bounds, a value type and a range flag.
 */
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// Custom Refinemnt Filter value that allows us to build a metadata driven search filter
    /// </summary>
    [Serializable]
    public class KqlQueryRefinement
    {
        public KqlQueryRefinement()
        {
            // Keys ignore case under the invariant culture, so Title and title address the same
            // value list.
            ParamValues = new Dictionary<string, ICollection<KqlTypedValue>>(StringComparer.InvariantCultureIgnoreCase);
        }

        public string RefinementId { get; set; }

        public string FacetId { get; set; }

        public string FacetName { get; set; }

        public IDictionary<string, ICollection<KqlTypedValue>> ParamValues { get; set; }

        public string UpperInterval { get; set; }

        public string LowerInterval { get; set; }

        public KqlValueType ValType { get; set; }

        public bool IsRange { get; set; }
    }
}
