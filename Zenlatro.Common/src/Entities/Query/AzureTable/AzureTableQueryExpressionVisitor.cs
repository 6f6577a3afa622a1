/*
 * Turns an expression tree into a filter string for Azure Table queries. It uses double dispatch:
 * each node's Accept calls back into the Visit overload for its own type. That overload appends
 * text to one shared StringBuilder and recurses into the node's children. Every comparison and
 * every and/or is wrapped in its own parentheses, so the tree's nesting carries over into the text
 * without any precedence rules. IS NULL, IS NOT NULL, keyword and CONTAINS nodes throw
 * NotSupportedException, and ToString returns whatever has been appended so far.
 */
using System;
using System.Text;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.AzureTable
{
    [Serializable]
    public class AzureTableQueryExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Shared by every Visit overload and never cleared, so visiting a second tree with the
        /// same instance appends to the first one's text.
        /// </summary>
        private readonly StringBuilder _sbQuery;

        public AzureTableQueryExpressionVisitor()
        {
            _sbQuery = new StringBuilder();
        }

        public override void Visit(Expression expression)
        {
            // Re-dispatches through the node so that its runtime type picks the matching typed
            // overload.
            expression.Accept(this);
        }

        /// <summary>
        /// Example: And(Equal(Age, 5), GreaterThan(Count, 3)) renders as "((Age eq 5) and (Count gt
        /// 3))". The outer pair comes from this overload and each inner pair from a comparison
        /// overload.
        /// </summary>
        public override void Visit(AndExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" and ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(OrExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" or ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(PropertyExpression expression)
        {
            // Relies on the node's own Accept to route to one of the typed property overloads
            // below.
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            // The resolved Name is written bare, with no quoting, as the left or right operand of
            // a comparison.
            _sbQuery.Append(expression.Name); //assume base properties
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            _sbQuery.Append(expression.Name); //assume base properties
        }

        public override void Visit(DatePropertyExpression expression)
        {
            _sbQuery.Append(expression.Name); //assume base properties
        }

        public override void Visit(StringPropertyExpression expression)
        {
            _sbQuery.Append(expression.Name); //assume base properties
        }

        public override void Visit(NumericValueExpression expression)
        {
            // The number is written as returned by ToString, with no quotes or type suffix.
            _sbQuery.Append(expression.Value.ToString());
        }

        /// <summary>
        /// Example: the value O'Brien becomes 'O''Brien', so the inner quote cannot end the literal
        /// early.
        /// </summary>
        public override void Visit(StringValueExpression expression)
        {
            //escape single quotes
            _sbQuery.Append("'")
                .Append(expression.Value.Replace("'", "''"))
                .Append("'");
        }

        public override void Visit(BooleanValueExpression expression)
        {
            // Booleans are written as 1 or 0 rather than true or false.
            _sbQuery.Append(expression.Value ? "1" : "0");
        }

        public override void Visit(DateValueExpression expression)
        {
            // Only the date part of the value is kept, and the time is always written as midnight
            // with a Z suffix. The value's Kind is not consulted, and neither is any time flag on
            // the node.
            _sbQuery.Append(string.Format("{0:yyyy-MM-dd}T00:00:00Z", expression.Value));
        }

        public override void Visit(EqualExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" eq ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(NotEqualExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" ne ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(LessThanExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" lt ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(GreaterThanExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" gt ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(NotExpression expression)
        {
            // No parentheses are added around the operand here. A comparison or and/or operand
            // brings its own parentheses, but a bare property or value operand does not.
            _sbQuery.Append("not ");
            expression.Expression.Accept(this);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" ge ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" le ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        /// <summary>
        /// Throwing here aborts the whole translation, so any tree holding this node cannot be
        /// turned into filter text.
        /// </summary>
        public override void Visit(IsNullExpression expression)
        {
            //IS NULL is not supported for Azure Table search.
            throw new NotSupportedException("IS NULL is not supported for Azure Table search");
        }

        public override void Visit(IsNotNullExpression expression)
        {
            //IS NOT NULL is not supported for Azure Table search.
            throw new NotSupportedException("IS NOT NULL is not supported for Azure Table search");
        }

        public override void Visit(KeywordExpression expression)
        {
            // Any KeywordExpression still in the tree when it reaches this visitor ends the
            // translation with this exception.
            throw new NotSupportedException("KeyWord expression is not supported for Azure Table search");
        }

        public override void Visit(ContainsExpression expression)
        {
            throw new NotSupportedException("CONTAINS is not supported for Azure Table search");
        }

        public override string ToString()
        {
            // Returns an empty string if nothing has been visited yet.
            return _sbQuery.ToString();
        }
    }

}
