/*
 * A negation of one inner expression; the Azure Table visitor prefixes the inner expression's text
 * with "not ".
 */
using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class NotExpression : Expression
    {
        public NotExpression(Expression expression)
        {
            this.Expression = expression;
        }

        public Expression Expression { get; set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
