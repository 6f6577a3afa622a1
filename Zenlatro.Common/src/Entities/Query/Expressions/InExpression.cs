/*
 * A membership test of one property against Phrase. It is not a BinaryExpression, so it exposes
 * Property and Phrase rather than Left and Right. Phrase can be a list-style value expression, any
 * expression, or a single scalar that the constructors wrap for multi-value properties. Accept
 * dispatches to the InExpression visitor overload.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class InExpression : Expression
    {
        public InExpression(PropertyExpression property, EnumerableStringValueExpression phrase)
        {
            Property = property;
            Phrase = phrase;
        }

        public InExpression(PropertyExpression property, Expression value)
        {
            Property = property;
            // No type check is made here, so Phrase may be any expression.
            Phrase = value;
        }

        public InExpression(StringMultiValuePropertyExpression property, string value)
        {
            Property = property;
            Phrase = new StringValueExpression(value);
        }

        public InExpression(NumericMultiValuePropertyExpression property, long value)
        {
            Property = property;
            Phrase = new NumericValueExpression(value);
        }

        public InExpression(DateMultiValuePropertyExpression property, DateTime value)
        {
            Property = property;
            // Unlike the comparison nodes, this date value is built without an IncludeTimeValue
            // argument.
            Phrase = new DateValueExpression(value);
        }

        public Expression Phrase { get; protected set; }

        public PropertyExpression Property { get; protected set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
