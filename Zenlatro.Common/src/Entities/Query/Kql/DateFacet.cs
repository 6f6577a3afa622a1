/*
 * Facet over a date property whose buckets are date ranges (BoundedFacetBucket<DateTime>), each
 * carrying a hit count. Constructors accept a single-value date property, a multi-value date
 * property or any PropertyExpression, all stored through the Facet base. Overloads without a
 * bucket collection start with an empty mutable list, so buckets can be added afterwards; a
 * supplied collection is stored as given.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class DateFacet : Facet<PropertyExpression>
    {
        public DateFacet(DatePropertyExpression property)
            : this(property, new List<BoundedFacetBucket<DateTime>>())
        {
        }

        public DateFacet(DatePropertyExpression property, ICollection<BoundedFacetBucket<DateTime>> buckets)
            : base(property)
        {
            Buckets = buckets;
        }

        public DateFacet(DateMultiValuePropertyExpression property)
            : this(property, new List<BoundedFacetBucket<DateTime>>())
        {
        }

        public DateFacet(DateMultiValuePropertyExpression property, ICollection<BoundedFacetBucket<DateTime>> buckets)
            : base(property)
        {
            Buckets = buckets;
        }

        public DateFacet(PropertyExpression property)
            : base(property)
        {
            Buckets = new List<BoundedFacetBucket<DateTime>>();
        }

        public DateFacet(PropertyExpression property, ICollection<BoundedFacetBucket<DateTime>> buckets)
            : base(property)
        {
            Buckets = buckets;
        }

        public ICollection<BoundedFacetBucket<DateTime>> Buckets { get; set; }
    }
}
