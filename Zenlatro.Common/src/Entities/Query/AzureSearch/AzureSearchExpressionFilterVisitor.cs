/*
 * Renders a query expression tree as an Azure Search OData filter string. Each Visit override
 * appends its fragment to one shared StringBuilder and reaches child nodes through Accept, so the
 * text follows a left-to-right walk of the tree. Comparisons and and/or add their own parentheses,
 * so grouping comes from the tree's shape and not from operator precedence. String values have
 * their single quotes doubled before they go between quotes, and search-specific nodes become
 * search.ismatch or search.in calls. Text keeps accumulating across walks, so one instance per
 * tree gives one filter, read through ToString.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.AzureSearch
{
    [Serializable]
    public class AzureSearchExpressionFilterVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Accumulates the filter text; every Visit appends to it and nothing removes from it.
        /// </summary>
        private readonly StringBuilder _sbQuery;

        public AzureSearchExpressionFilterVisitor()
        {
            this._sbQuery = new StringBuilder();
        }

        /// <summary>
        /// Chooses the delimiter written around a right-hand operand: empty for numeric and date
        /// values, which go in bare, and a single quote for every other node type, property
        /// expressions included.
        /// </summary>
        private static string Quote(Expression value)
        {
            return value is NumericValueExpression || value is DateValueExpression ? "" : "'";
        }

        /// <summary>
        /// Double dispatch: Accept calls back the Visit overload that matches the node's runtime
        /// type.
        /// </summary>
        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        /// <summary>
        /// Example: an and of A and B renders as (A and B), with each side rendered recursively;
        /// the parentheses keep nested and/or mixes grouped as in the tree.
        /// </summary>
        public override void Visit(AndExpression expression)
        {
            this._sbQuery.Append("(");
            expression.Left.Accept(this);

            this._sbQuery.Append(" and ");
            expression.Right.Accept(this);
            this._sbQuery.Append(")");
        }

        public override void Visit(OrExpression expression)
        {
            this._sbQuery.Append("(");

            expression.Left.Accept(this);
            this._sbQuery.Append(" or ");

            expression.Right.Accept(this);
            this._sbQuery.Append(")");
        }

        #region PropertyExpression

        public override void Visit(PropertyExpression expression)
        {
            expression.Accept(this);
        }

        /// <summary>
        /// Property nodes of every type write only their Name, unquoted, as the field name.
        /// </summary>
        public override void Visit(NumericPropertyExpression expression)
        {
            this._sbQuery.Append(expression.Name);
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            this._sbQuery.Append(expression.Name);
        }

        public override void Visit(DatePropertyExpression expression)
        {
            this._sbQuery.Append(expression.Name);
        }

        public override void Visit(StringPropertyExpression expression)
        {
            this._sbQuery.Append(expression.Name);
        }

        #endregion PropertyExpression

        #region ValueExpression 

        public override void Visit(NumericValueExpression expression)
        {
            this._sbQuery.Append((expression.Value.ToString()));
        }

        public override void Visit(StringValueExpression expression)
        {
            // Doubles single quotes as a quoted literal needs, e.g. it's becomes it''s; the
            // surrounding quotes come from Quote in the calling comparison.
            this._sbQuery.Append(expression.Value.Replace("'", "''"));
        }

        public override void Visit(BooleanValueExpression expression)
        {
            this._sbQuery.Append(expression.Value ? "True" : "False");
        }

        public override void Visit(DateValueExpression expression)
        {
            // Only the calendar date is kept: the value is formatted as year-month-day and a fixed
            // midnight UTC time is appended, so any time of day is dropped. Quote leaves it
            // unquoted.
            this._sbQuery.Append($"{expression.Value:yyyy-MM-dd}T00:00:00Z");
        }

        #endregion ValueExpression

        #region EqualityOpertors

        public override void Visit(EqualExpression expression)
        {
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            // Every right-hand value except numbers and dates is quoted, booleans included; the
            // request builder later turns 'true' back into a bare true.
            this._sbQuery.Append(" eq " + Quote(expression.Right));
            expression.Right.Accept(this);
            this._sbQuery.Append(Quote(expression.Right) + ")");
        }

      
        /// <summary>
        /// Same shape as equality with ne, e.g. (status ne 'closed') for a string value.
        /// </summary>
        public override void Visit(NotEqualExpression expression)
        {
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(" ne " + Quote(expression.Right));
            expression.Right.Accept(this);
            this._sbQuery.Append(Quote(expression.Right) + ")");
        }

        #endregion EqualityOpertors

        #region ComparisonOperators

        /// <summary>
        /// Example: a numeric right side 5 renders (age lt 5), with no quotes because Quote returns
        /// empty for numbers.
        /// </summary>
        public override void Visit(LessThanExpression expression)
        {
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(" lt " + Quote(expression.Right));
            expression.Right.Accept(this);
            this._sbQuery.Append(Quote(expression.Right) + ")");
        }

        public override void Visit(GreaterThanExpression expression)
        {
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(" gt " + Quote(expression.Right));
            expression.Right.Accept(this);
            this._sbQuery.Append(Quote(expression.Right) + ")");
        }
        #endregion ComparisonOperators

        public override void Visit(NotExpression expression)
        {
            // The negated condition is wrapped in parentheses, so "not" applies to all of it.
            this._sbQuery.Append("not (");
            expression.Expression.Accept(this);
            this._sbQuery.Append(")");
        }

        /// <summary>
        /// Written as a greater-than or equal pair, so both operands are rendered twice; e.g. price
        /// &gt;= 10 renders ((price gt 10) or (price eq 10)).
        /// </summary>
        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            this._sbQuery.Append("(");
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(" gt " + Quote(expression.Right));
            expression.Right.Accept(this);
            this._sbQuery.Append(Quote(expression.Right) + ") or ");
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(" eq " + Quote(expression.Right));
            expression.Right.Accept(this);
            this._sbQuery.Append(Quote(expression.Right) + ")");
            this._sbQuery.Append(")");
        }

        /// <summary>
        /// Mirror of the greater-or-equal case using lt; e.g. price &lt;= 10 renders ((price lt 10)
        /// or (price eq 10)).
        /// </summary>
        public override void Visit(LessThanOrEqualExpression expression)
        {
            this._sbQuery.Append("(");
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(" lt " + Quote(expression.Right));
            expression.Right.Accept(this);
            this._sbQuery.Append(Quote(expression.Right) + ") or ");
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(" eq " + Quote(expression.Right));
            expression.Right.Accept(this);
            this._sbQuery.Append(Quote(expression.Right) + ")");
            this._sbQuery.Append(")");
        }

        public override void Visit(IsNullExpression expression)
        {
            // Writes a bare true without visiting the property, so the clause puts no condition on
            // the document; IsNotNull below does the same.
            this._sbQuery.Append("true");
        }

        public override void Visit(IsNotNullExpression expression)
        {
            this._sbQuery.Append("true");
        }

        #region Search Specific Expressions

        public override void Visit(KeywordExpression expression)
        {
            // With a property, writes "Name": before the phrase; without one, only the phrase is
            // rendered.
            if (expression.Property != null)
            {
                this._sbQuery.Append("\"");
                Visit(expression.Property);
                this._sbQuery.Append("\"");
                this._sbQuery.Append(":");
            }
            Visit(expression.Phrase);
        }

        public override void Visit(ContainsExpression expression)
        {
            if (expression.Property != null)
            {
                ValueExpression<string> phrase = expression.Phrase as ValueExpression<string>;
                var filterArray = phrase.Value.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                List<string> filterList = new List<string>();

                foreach(var filter in filterArray)
                {
                    // Quotes are doubled per term because the whole clause list ends up inside a
                    // single-quoted argument.
                    filterList.Add(string.Format("({0}:/.*{1}.*/)", expression.Property, filter.Replace("'", "''")));
                }

                this._sbQuery.Append(string.Format("search.ismatch('{0}', '{1}', 'full', 'all')", string.Join(" AND ", filterList), expression.Property));
            }
        }

        public override void Visit(BeginsWithExpression expression)
        {
            ValueExpression<string> phrase = expression.Phrase as ValueExpression<string>;

            // Emits a prefix match of property, colon, value and a trailing *, e.g.
            // search.ismatch('P:ab*','P', 'full', 'all') for phrase ab. A null value gives an
            // empty prefix; with no property nothing is written.
            if(expression.Property != null)
            {
                this._sbQuery.Append(string.Format("search.ismatch('{0}:{1}*','{2}', 'full', 'all')", expression.Property, phrase.Value?.Replace("'", "''"), expression.Property));
            }
        }

        public override void Visit(InExpression expression)
        {
            ValueExpression<string> phrase = expression.Phrase as ValueExpression<string>;
            // Nothing is written when Phrase is not a ValueExpression<string>. Otherwise the
            // output is (search.in(Name,'values')), with the values coming from the phrase's own
            // Visit, e.g. (search.in(tag,'a,b')).
            if (phrase == null) return;

            this._sbQuery.Append("(");
            this._sbQuery.Append("search.in(");
            expression.Property.Accept(this);
            this._sbQuery.Append(",'");
            phrase.Accept(this);
            this._sbQuery.Append("'");
            this._sbQuery.Append("))");
        }

        public override void Visit(EnumerableStringValueExpression expression)
        {
            // Doubles single quotes because the list sits inside the single-quoted second argument
            // of search.in; a null Value appends nothing.
            this._sbQuery.Append(expression.Value?.Replace("'", "''"));
        }

        #endregion Search Specific Expressions

        public override string ToString()
        {
            // Returns all text appended so far.
            return this._sbQuery.ToString();
        }
    }
}
