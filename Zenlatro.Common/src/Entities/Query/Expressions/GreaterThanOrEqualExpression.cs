/*
 * A binary "greater than or equal" node. Operands passed as expressions are checked by
 * ValidateComparisonExpression. The typed overloads build the right-hand value expression from a
 * long, DateTime, string or double without that check. Visitors reach it through Accept, and the
 * Azure Table visitor writes it as "(left ge right)".
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class GreaterThanOrEqualExpression : BinaryExpression
    {
        public GreaterThanOrEqualExpression(Expression left, Expression right)
        {
            ValidateComparisonExpression(left, right);
            Left = left;
            Right = right;
        }

        public GreaterThanOrEqualExpression(NumericPropertyExpression property, long value)
        {
            Left = property;
            Right = new NumericValueExpression(value);
        }

        public GreaterThanOrEqualExpression(DatePropertyExpression property, DateTime value)
        {
            Left = property;
            // The date value inherits IncludeTimeValue from the property it is compared with.
            Right = new DateValueExpression(value, property.IncludeTimeValue);
        }

        public GreaterThanOrEqualExpression(StringPropertyExpression property, string value)
        {
            Left = property;
            Right = new StringValueExpression(value);
        }

        public GreaterThanOrEqualExpression(DoublePropertyExpression property, double value)
        {
            Left = property;
            Right = new DoubleValueExpression(value);
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
