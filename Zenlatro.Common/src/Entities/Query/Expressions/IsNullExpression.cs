using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    /// <summary>
    /// A BinaryExpression with the property as Left and no right operand. Only the
    /// PropertyExpression constructor fills in Property; the Expression constructor leaves it null.
    /// </summary>
    [Serializable]
    public class IsNullExpression : BinaryExpression
    {

        public IsNullExpression(PropertyExpression property)
        {
            Property = property;
            Left = property;
        }

        public IsNullExpression(Expression property)
        {
            Left = property;
            Right = null;
        }

        public PropertyExpression Property { get; set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
