using System;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// One chosen refiner value: the property refined on and the value (or token) to refine by.
    /// </summary>
    [Serializable]
    public class Refinement
    {
        public Refinement(PropertyExpression property, string data)
        {
            Property = property;
            Data = data;
        }

        public PropertyExpression Property { get; set; }

        public string Data { get; set; }
    }
}
