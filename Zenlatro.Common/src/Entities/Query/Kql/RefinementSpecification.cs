using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// A property to refine on, with the refiner values chosen for it (none at first).
    /// </summary>
    [Serializable]
    public class RefinementSpecification<T>
        where T : PropertyExpression
    {
        public RefinementSpecification(T property)
        {
            Property = property;
            Refinements = new List<Refinement>();
        }

        public T Property { get; protected set; }

        public List<Refinement> Refinements { get; set; }
    }
}
