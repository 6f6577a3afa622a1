/*
 * Renders an expression tree into a KQL query string by double dispatch: each node's Accept calls
 * back the matching Visit overload, which appends text to one shared StringBuilder, and ToString
 * returns what has been built so far. AND and OR nodes are wrapped in parentheses around their two
 * operands. Comparison and null-check nodes render as a parenthesised, double-quoted property name
 * followed by an operator and the raw value. The buffer is never cleared, so a second tree
 * accepted by the same instance is appended after the first one's text.
 */
using System;
using System.Text;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class KqlExpressionVisitor : ExpressionVisitor
    {
        private readonly StringBuilder _sbQuery;

        public KqlExpressionVisitor()
        {
            _sbQuery = new StringBuilder();
        }

        public override void Visit(Expression expression)
        {
            // Generic entry point: Accept resolves the node's concrete type and calls back the
            // specific overload below.
            expression.Accept(this);
        }

        public override void Visit(AndExpression expression)
        {
            // Example: A AND B, each an equality, renders as ((...) AND (...)), so nesting is kept
            // explicit regardless of operator precedence.
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" AND ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(OrExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" OR ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(PropertyExpression expression)
        {
            // Hands the node back to its own Accept so that the concrete property type selects the
            // overload that writes its name.
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            _sbQuery.Append(expression.Name);
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            _sbQuery.Append(expression.Name);
        }

        public override void Visit(DatePropertyExpression expression)
        {
            _sbQuery.Append(expression.Name);
        }

        public override void Visit(StringPropertyExpression expression)
        {
            _sbQuery.Append(expression.Name);
        }

        public override void Visit(NumericValueExpression expression)
        {
            _sbQuery.Append(expression.Value.ToString());
        }

        public override void Visit(StringValueExpression expression)
        {
            // Single quotes are doubled, so O'Brien is written O''Brien; no surrounding quotes or
            // other escaping are added here.
            _sbQuery.Append(expression.Value.Replace("'", "''"));
        }

        public override void Visit(BooleanValueExpression expression)
        {
            // Booleans are written as 1 or 0, not true or false.
            _sbQuery.Append(expression.Value ? "1" : "0");
        }

        public override void Visit(DateValueExpression expression)
        {
            // Only the date part is kept: any time of day is dropped and midnight UTC is always
            // written in ISO form.
            _sbQuery.Append(string.Format("{0:yyyy-MM-dd}T00:00:00Z", expression.Value));
        }

        public override void Visit(EqualExpression expression)
        {
            // Example: Title equal to the string value Q3 renders as ("Title"=Q3); the other
            // comparison overloads differ only in the operator written between the operands.
            _sbQuery.Append("(");
            _sbQuery.Append("\"");
            expression.Left.Accept(this);
            _sbQuery.Append("\"");
            _sbQuery.Append("=");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(NotEqualExpression expression)
        {
            _sbQuery.Append("(");
            _sbQuery.Append("\"");
            expression.Left.Accept(this);
            _sbQuery.Append("\"");
            _sbQuery.Append("<>");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(LessThanExpression expression)
        {
            _sbQuery.Append("(");
            _sbQuery.Append("\"");
            expression.Left.Accept(this);
            _sbQuery.Append("\"");
            _sbQuery.Append("<");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(GreaterThanExpression expression)
        {
            _sbQuery.Append("(");
            _sbQuery.Append("\"");
            expression.Left.Accept(this);
            _sbQuery.Append("\"");
            _sbQuery.Append(">");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(NotExpression expression)
        {
            // No parentheses are added here, so NOT prefixes whatever the operand renders; binary
            // operands already bring their own.
            _sbQuery.Append("NOT ");
            expression.Expression.Accept(this);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            _sbQuery.Append("(");
            _sbQuery.Append("\"");
            expression.Left.Accept(this);
            _sbQuery.Append("\"");
            _sbQuery.Append(">=");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            _sbQuery.Append("(");
            _sbQuery.Append("\"");
            expression.Left.Accept(this);
            _sbQuery.Append("\"");
            _sbQuery.Append("<=");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(IsNullExpression expression)
        {
            // The property name is quoted and IS NULL is appended inside the same pair of
            // parentheses; the IS NOT NULL overload differs only in that suffix.
            _sbQuery.Append("(");
            _sbQuery.Append("\"");
            expression.Property.Accept(this);
            _sbQuery.Append("\"");
            _sbQuery.Append(" IS NULL)");
        }

        public override void Visit(IsNotNullExpression expression)
        {
            _sbQuery.Append("(");
            _sbQuery.Append("\"");
            expression.Property.Accept(this);
            _sbQuery.Append("\"");
            _sbQuery.Append(" IS NOT NULL)");
        }

        public override void Visit(KeywordExpression expression)
        {
            // With a property, the phrase is scoped as "Name":phrase; without one, only the phrase
            // is written.
            if (expression.Property != null)
            {
                _sbQuery.Append("\"");
                Visit(expression.Property);
                _sbQuery.Append("\"");
                _sbQuery.Append(":");
            }

            Visit(expression.Phrase);
        }

        public override void Visit(ContainsExpression expression)
        {
            if (expression.Property != null)
            {
                _sbQuery.Append("\"");
                Visit(expression.Property);
                _sbQuery.Append("\"");
                _sbQuery.Append(":");
            }

            Visit(expression.Phrase);
        }

        public override string ToString()
        {
            // Returns everything appended so far without resetting the buffer.
            return _sbQuery.ToString();
        }
    }
}
