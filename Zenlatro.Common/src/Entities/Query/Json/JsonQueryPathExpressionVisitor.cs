/*
 * Writes an expression tree out as filter query text by visiting each node and appending to one
 * StringBuilder. Operators become infix symbols such as && and ==, and every property name is
 * written with PropertyPrefix in front. Literals are quoted or encoded according to their type.
 * ToString returns everything appended so far.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Json
{
    [Serializable]
    public class JsonQueryPathExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Never cleared, so each instance builds the text of a single tree.
        /// </summary>
        private readonly StringBuilder _sbQuery;

        public JsonQueryPathExpressionVisitor()
        {
            _sbQuery = new StringBuilder();
        }

        /// <summary>
        /// Prepended to every property name: prefix "@." and name "age" give "@.age".
        /// </summary>
        public string PropertyPrefix { get; set; }

        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        /// <summary>
        /// Neither side is wrapped in parentheses; the text is just left, operator, right.
        /// </summary>
        public override void Visit(AndExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" && ");
            expression.Right.Accept(this);
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" || ");
            expression.Right.Accept(this);
        }

        /// <summary>
        /// Accept dispatches to the typed property overload, which writes the name.
        /// </summary>
        public override void Visit(PropertyExpression expression)
        {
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
            // Single quotes are doubled inside the quoted literal, so O'Brien becomes 'O''Brien'.
            _sbQuery.Append($"'{expression.Value.Replace("'", "''")}'");
        }

        public override void Visit(BooleanValueExpression expression)
        {
            // Booleans are written as 1 or 0 rather than true or false.
            _sbQuery.Append(expression.Value ? "1" : "0");
        }

        /// <summary>
        /// Only the date part is kept and the time is forced to midnight UTC, so 2022-03-15 14:30
        /// is written as 2022-03-15T00:00:00Z.
        /// </summary>
        public override void Visit(DateValueExpression expression)
        {
            // The format used for date/time property values is yyyy-mm-ddTHH:mm:ssZ, 
            // where yyyy-mm-dd appears before T to represent a date, and HH:mm:ssZ appears after T to represent time; 
            // for example, 2022-03-15T13:00:00Z.
            _sbQuery.Append($"{expression.Value:yyyy-MM-dd}T00:00:00Z");
        }

        public override void Visit(EqualExpression expression)
        {
            expression.Left.Accept(this);
            _sbQuery.Append(" == ");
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
            // The operand is parenthesised, so "!" applies to the whole operand.
            _sbQuery.Append("!(");
            expression.Expression.Accept(this);
            _sbQuery.Append(")");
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

        /// <summary>
        /// Written as a parenthesised group, for example (@.age IS NULL) with prefix "@.".
        /// </summary>
        public override void Visit(IsNullExpression expression)
        {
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

        /// <summary>
        /// Writes property:phrase when a property is present and the phrase alone otherwise;
        /// Visit(Expression) dispatches each part through Accept.
        /// </summary>
        public override void Visit(KeywordExpression expression)
        {
            if (expression.Property != null)
            {
                Visit(expression.Property);
                _sbQuery.Append(":");
            }

            Visit(expression.Phrase);
        }

        public override void Visit(ContainsExpression expression)
        {
            // Example: property title with prefix "@." and phrase "a.b/c" gives
            // @.title=~/a\.b\/c/. Regex.Escape escapes the dot, and the slash is escaped so it
            // cannot end the pattern.
            expression.Property.Accept(this);
            _sbQuery.Append($"=~/");
            // The phrase is escaped and inserted between slashes, and the cast throws
            // when the phrase is not a string literal.
            _sbQuery.Append(Regex.Escape(((StringValueExpression)expression.Phrase).Value).Replace("/", "\\/"));
            _sbQuery.Append($"/");
        }

        /// <summary>
        /// Returns the accumulated text; calling it does not reset the builder.
        /// </summary>
        public override string ToString()
        {
            return _sbQuery.ToString();
        }
    }
}
