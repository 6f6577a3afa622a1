/*
 * Facet bucket whose key is a bounded range of T, paired with the hit count passed to the base.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class BoundedFacetBucket<T> : FacetBucket
    {
        public BoundedFacetBucket(BoundedValue<T> value, long count)
            : base(count)
        {
            Value = value;
        }

        public BoundedValue<T> Value { get; set; }
    }
}
