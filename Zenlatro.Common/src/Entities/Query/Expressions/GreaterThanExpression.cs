/*
 * A binary "greater than" node. The general constructor checks its operand pair with
 * ValidateComparisonExpression. The typed constructors pair a property with a literal wrapped in
 * the matching value expression and skip that check. Accept routes visitors to their
 * GreaterThanExpression overload, which the Azure Table visitor renders as "(left gt right)".
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class GreaterThanExpression : BinaryExpression
    {
        public GreaterThanExpression(Expression left, Expression right)
        {
            ValidateComparisonExpression(left, right);
            Left = left;
            Right = right;
        }

        public GreaterThanExpression(NumericPropertyExpression property, long value)
        {
            Left = property;
            Right = new NumericValueExpression(value);
        }

        public GreaterThanExpression(DatePropertyExpression property, DateTime value)
        {
            Left = property;
            // The date literal takes the property's IncludeTimeValue flag, so the property decides
            // whether the time of day is kept.
            Right = new DateValueExpression(value, property.IncludeTimeValue);
        }

        public GreaterThanExpression(StringPropertyExpression property, string value)
        {
            Left = property;
            Right = new StringValueExpression(value);
        }

        public GreaterThanExpression(DoublePropertyExpression property, double value)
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
