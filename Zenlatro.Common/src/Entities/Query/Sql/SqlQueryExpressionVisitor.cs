/*
 * Renders a query expression tree as SQL-style condition text by double dispatch: each node's
 * Accept calls back the matching Visit overload, which appends its fragment to one shared
 * StringBuilder. Binary nodes write the left operand, then the operator, then the right operand,
 * so the text follows the tree in order with no added grouping except around null checks. Property
 * names get PropertyPrefix in front, and literals are rendered per type. The text is read with
 * ToString after a traversal. SqlQueryRequest is the plain container the builder fills with that
 * text, the selected property names, paging and the keyword mode.
 */
using System;
using System.Text;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Sql
{
    [Serializable]
    public class SqlQueryExpressionVisitor : ExpressionVisitor
    {
        public SqlQueryExpressionVisitor()
        {
            _sbQuery = new StringBuilder();
        }

        /// <summary>
        /// Text accumulates across every Visit call and nothing clears it, so a second traversal on
        /// the same instance appends after the first; use one visitor per expression.
        /// </summary>
        private readonly StringBuilder _sbQuery;        

        /// <summary>
        /// Prepended verbatim to every property name: prefix "t." and name "Title" give "t.Title".
        /// A null prefix concatenates as empty.
        /// </summary>
        public string PropertyPrefix { get; set; }

        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(AndExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" AND ");
            expression.Right.Accept(this);
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" OR ");
            expression.Right.Accept(this);
        }

        public override void Visit(PropertyExpression expression)
        {
            // Accept dispatches to the overload for the node's concrete property type, which
            // writes the prefixed name.
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            _sbQuery.Append(PropertyPrefix + expression.Name);
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            _sbQuery.Append(PropertyPrefix + expression.Name);
        }

        public override void Visit(DatePropertyExpression expression)
        {
            _sbQuery.Append(PropertyPrefix + expression.Name);
        }

        public override void Visit(StringPropertyExpression expression)
        {
            _sbQuery.Append(PropertyPrefix + expression.Name);
        }

        public override void Visit(NumericValueExpression expression)
        {
            _sbQuery.Append(expression.Value.ToString());
        }

        public override void Visit(StringValueExpression expression)
        {
            // Embedded single quotes are doubled inside the quoted literal, so it's becomes
            // 'it''s'.
            _sbQuery.Append("'").Append(expression.Value.Replace("'", "''")).Append("'");
        }

        public override void Visit(BooleanValueExpression expression)
        {
            // Booleans are written as numeric literals rather than TRUE or FALSE.
            _sbQuery.Append((expression.Value ? "1" : "0"));
        }

        public override void Visit(DateValueExpression expression)
        {
            // The time of day is kept only when IncludeTimeValue is set, a local time converted to
            // UTC first; otherwise it is midnight.
            var value = expression.IncludeTimeValue && expression.Value.Kind == DateTimeKind.Local ? expression.Value.ToUniversalTime() : expression.Value;
            // With time included the value is written as quoted date, T, hours:minutes:seconds and
            // a trailing Z, so 14:30:05 stays 14:30:05. Without it, any time of day is dropped and
            // T00:00:00Z is appended to the date.
            _sbQuery.Append(string.Format(expression.IncludeTimeValue ? "'{0:yyyy-MM-ddTHH:mm:ss}Z'" : "'{0:yyyy-MM-dd}T00:00:00Z'", value));
        }

        public override void Visit(EqualExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" = ");
            expression.Right.Accept(this);
        }

        public override void Visit(NotEqualExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" != ");
            expression.Right.Accept(this);
        }

        public override void Visit(LessThanExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" < ");
            expression.Right.Accept(this);
        }

        public override void Visit(GreaterThanExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" > ");
            expression.Right.Accept(this);
        }

        public override void Visit(NotExpression expression)
        {
            // NOT is written directly before the operand with no parentheses, so it binds to
            // whatever text the operand produces.
            _sbQuery.Append(" NOT ");
            expression.Expression.Accept(this);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" >= ");
            expression.Right.Accept(this);
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" <= ");
            expression.Right.Accept(this);
        }

        public override void Visit(IsNullExpression expression)
        {
            // Null checks are the only nodes wrapped in their own parentheses, keeping "name IS
            // NULL" together beside AND and OR.
            _sbQuery.Append("(");
            expression.Property.Accept(this);
            _sbQuery.Append(" IS NULL)");
        }

        public override void Visit(IsNotNullExpression expression)
        {
            _sbQuery.Append("(");
            expression.Property.Accept(this);
            _sbQuery.Append(" IS NOT NULL)");
        }

        public override void Visit(BeginsWithExpression expression)
        {
            // Emitted as a function call: prefixed property, comma, then the phrase rendered by
            // its own Visit overload, for example a quoted string.
            _sbQuery.Append(" StartsWith(");
            expression.Property.Accept(this);
            _sbQuery.Append(", ");
            Visit(expression.Phrase);
            _sbQuery.Append(")");
        }

        public override void Visit(ContainsExpression expression)
        {
            _sbQuery.Append(" Contains(");
            expression.Property.Accept(this);
            _sbQuery.Append(", ");
            Visit(expression.Phrase);
            _sbQuery.Append(")");
        }

        public override string ToString()
        {
            return _sbQuery.ToString();
        }
    }

    /// <summary>
    /// Result object handed back by SqlQueryRequestBuilder.Build; it holds no logic of its own.
    /// </summary>
    [Serializable]
    public class SqlQueryRequest
    {
        #region Properties

        /// <summary>
        /// Generated condition text. The builder sets it to an empty string when there is neither
        /// keyword text nor a filter.
        /// </summary>
        public string QueryText { get; set; }
        /// <summary>
        /// Names of the properties to return, taken from the builder's set, so there are no
        /// duplicates.
        /// </summary>
        public string[] ReturnProperties { get; set; }
        public bool ImplicitAnd { get; set; }
        public Paging Paging { get; set; }
        public string FieldPrefix { get; set; }
        #endregion
    }
}
