using System;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// One sort key of a query: the property and its direction.
    /// </summary>
    [Serializable]
    public class SortOrder
    {
        public SortOrder(PropertyExpression property, SortDirection direction)
        {
            Property = property;
            Direction = direction;
        }

        public PropertyExpression Property { get; set; }

        public SortDirection Direction { get; set; }
    }
}
