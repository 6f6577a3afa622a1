/*
 * Abstract base for facets, holding the property they summarise; only subclasses can reassign it
 * afterwards.
 */
using System;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public abstract class Facet<T> where T : PropertyExpression
    {
        protected Facet(T property)
        {
            Property = property;
        }

        public T Property { get; protected set; }
    }
}
