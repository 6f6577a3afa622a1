/*
 * Equality comparer that treats two facets as equal when PropertyExpressionComparer considers
 * their properties equal, so hash-based collections match facets by property; Default is a shared
 * instance.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class FacetComparer : IEqualityComparer<Facet<PropertyExpression>>
    {
        public static FacetComparer Default { get; } = new FacetComparer();

        public bool Equals(Facet<PropertyExpression> lhs, Facet<PropertyExpression> rhs)
        {
            // Any null argument gives false, even when both are null, while GetHashCode maps null
            // to 0.
            if (lhs == null || rhs == null)
            {
                return false;
            }

            return PropertyExpressionComparer.Default.Equals(lhs.Property, rhs.Property);
        }

        public int GetHashCode(Facet<PropertyExpression> f)
        {
            if (f == null)
            {
                return 0;
            }

            return PropertyExpressionComparer.Default.GetHashCode(f.Property);
        }
    }
}
