/*
 * A facet on one property expression; the constructor passes that property unchanged to the Facet
 * base.
 */
using System;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class NumericFacet : Facet<PropertyExpression>
    {
        public NumericFacet(PropertyExpression property)
            : base(property)
        {
        }
    }
}
