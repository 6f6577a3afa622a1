/*
 * Abstract refinement specification that adds a collection of bounded thresholds of type U to the
 * property held by RefinementSpecification. The collection is stored as given and can be replaced
 * through its setter.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public abstract class BoundedRefinementSpecification<T, U> : RefinementSpecification<T>
        where T : PropertyExpression
    {
        protected BoundedRefinementSpecification(T property, ICollection<BoundedValue<U>> thresholds)
            : base(property)
        {
            Thresholds = thresholds;
        }

        public ICollection<BoundedValue<U>> Thresholds { get; set; }
    }
}
