/*
 * Abstract facet bucket: a hit count from the constructor, plus a Refinement that stays null until
 * assigned.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public abstract class FacetBucket
    {
        protected FacetBucket(long count)
        {
            Count = count;
        }

        public long Count { get; set; }

        public Refinement Refinement { get; set; }
    }
}
