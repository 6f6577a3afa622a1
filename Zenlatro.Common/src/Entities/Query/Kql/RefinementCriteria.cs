using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// Which properties a search is refined on; off until IsEnabled is set.
    /// </summary>
    [Serializable]
    public class RefinementCriteria
    {
        public RefinementCriteria()
        {
            Items = new List<RefinementSpecification<PropertyExpression>>();
        }

        public bool IsEnabled { get; set; }

        public List<RefinementSpecification<PropertyExpression>> Items { get; set; }
    }
}
