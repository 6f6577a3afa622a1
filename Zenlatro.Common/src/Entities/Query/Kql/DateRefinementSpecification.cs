/*
 * Refinement specification for a date property whose DateTime thresholds hold the bounds of each
 * refinement range. The overloads mirror DateFacet: a single- or multi-value date property, with
 * or without a threshold list, where omitting the list starts from an empty one.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class DateRefinementSpecification : BoundedRefinementSpecification<PropertyExpression, DateTime>
    {
        /// <summary>
        /// The cast selects the single-value overload; a bare null would match both one-argument
        /// constructors and not compile.
        /// </summary>
        public DateRefinementSpecification()
            : this((DatePropertyExpression)null)
        {
        }

        public DateRefinementSpecification(DatePropertyExpression property)
            : this(property, new List<BoundedValue<DateTime>>())
        {
        }

        public DateRefinementSpecification(DatePropertyExpression property, ICollection<BoundedValue<DateTime>> thresholds)
            : base(property, thresholds)
        {
        }

        public DateRefinementSpecification(DateMultiValuePropertyExpression property)
            : this(property, new List<BoundedValue<DateTime>>())
        {
        }

        public DateRefinementSpecification(DateMultiValuePropertyExpression property, ICollection<BoundedValue<DateTime>> thresholds)
            : base(property, thresholds)
        {
        }
    }
}
