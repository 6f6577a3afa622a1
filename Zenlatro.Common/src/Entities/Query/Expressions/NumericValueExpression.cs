/*
 * Wraps a long as a value node of the query expression tree. Accept calls the visitor's
 * NumericValueExpression overload.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    /// <summary>
    /// Represents a whole number value
    /// </summary>
    [Serializable]
    public class NumericValueExpression : ValueExpression<long>
    {
        public NumericValueExpression(long value)
        {
            Value = value;
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
