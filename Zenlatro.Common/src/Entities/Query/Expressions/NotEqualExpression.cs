/*
 * A binary "not equal" node. Unlike the ordering comparisons, it also has a boolean overload,
 * which wraps the value in a BooleanValueExpression. The general constructor validates its
 * operands; the typed ones do not. Accept sends the node to the visitor's NotEqualExpression
 * overload, which the Azure Table visitor renders as "(left ne right)".
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class NotEqualExpression : BinaryExpression
    {
        public NotEqualExpression(Expression left, Expression right)
        {
            ValidateComparisonExpression(left, right);
            Left = left;
            Right = right;
        }

        public NotEqualExpression(StringPropertyExpression property, string value)
        {
            Left = property;
            Right = new StringValueExpression(value);
        }

        public NotEqualExpression(NumericPropertyExpression property, long value)
        {
            Left = property;
            Right = new NumericValueExpression(value);
        }

        public NotEqualExpression(BooleanPropertyExpression property, bool value)
        {
            Left = property;
            Right = new BooleanValueExpression(value);
        }

        public NotEqualExpression(DatePropertyExpression property, DateTime value)
        {
            Left = property;
            // The date literal takes IncludeTimeValue from the property.
            Right = new DateValueExpression(value, property.IncludeTimeValue);
        }

        public NotEqualExpression(DoublePropertyExpression property, double value)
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
