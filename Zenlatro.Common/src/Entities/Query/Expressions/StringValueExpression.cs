/*
 * A raw string literal node. The Azure Table visitor wraps it in single quotes and doubles any
 * quote inside it, and ScopeExpression derives from it.
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class StringValueExpression : ValueExpression<string>
    {
        public StringValueExpression(string value)
        {
            Value = value;
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
