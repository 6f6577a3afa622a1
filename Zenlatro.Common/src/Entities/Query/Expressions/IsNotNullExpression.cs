/*
 * A node asserting that a property has a value. The Azure Table visitor rejects it with
 * NotSupportedException.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class IsNotNullExpression : Expression
    {
        public IsNotNullExpression(PropertyExpression property)
        {
            Property = property;
        }

        public PropertyExpression Property { get; set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
