/*
 * A string value node like StringValueExpression, but with its own Visit overload so that visitors
 * can render it differently from a plain string.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class QuotedStringValueExpression : ValueExpression<string>
    {
        public QuotedStringValueExpression(string value)
        {
            Value = value;
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
