/*
 * Renders a query expression tree as search query text in a field:value style with uppercase AND,
 * OR and NOT. As in the filter visitor, every override appends to one shared StringBuilder and
 * reaches children through Accept, so the output follows a left-to-right walk and ToString returns
 * everything appended. Equality becomes a double-quoted field match, comparisons use symbolic
 * operators, null checks use IS NULL, and a list value for an in-clause becomes a group of quoted
 * terms. String values are appended exactly as stored.
 */
using System;
using System.Text;
using Zenlatro.Common.Entities.Query.Expressions;
using AndExpression = Zenlatro.Common.Entities.Query.Expressions.AndExpression;
using OrExpression = Zenlatro.Common.Entities.Query.Expressions.OrExpression;

namespace Zenlatro.Common.Entities.Query.AzureSearch
{
    [Serializable]
    public class AzureSearchExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Holds the query text; every Visit appends to it and ToString reads it.
        /// </summary>
        private readonly StringBuilder _sbQuery;

        public AzureSearchExpressionVisitor()
        {
            this._sbQuery = new StringBuilder();
        }

        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(AndExpression expression)
        {
            // Example: an and of A and B renders (A AND B), with each side rendered recursively;
            // the parentheses keep the tree's grouping.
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

        #region PropertyExpression

        public override void Visit(PropertyExpression expression)
        {
            expression.Accept(this);
        }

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
            // Written as is, with no quote escaping; any quotes around it come from the calling
            // node, such as equality.
            this._sbQuery.Append(expression.Value);
        }

        public override void Visit(BooleanValueExpression expression)
        {
            this._sbQuery.Append(expression.Value ? "True" : "False");
        }

        public override void Visit(DateValueExpression expression)
        {
            this._sbQuery.Append($"{expression.Value:yyyy-MM-dd}T00:00:00Z");
        }

        #endregion ValueExpression

        #region EqualityOpertors

        public override void Visit(EqualExpression expression)
        {
            // Example: status equal to open renders (status:"open"); the double quotes are added
            // for every value type, so a number gives (count:"3").
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(":");
            this._sbQuery.Append("\"");
            expression.Right.Accept(this);
            this._sbQuery.Append("\"");
            this._sbQuery.Append(")");
        }

        public override void Visit(NotEqualExpression expression)
        {
            // The NOT sits inside the parentheses, so it binds only to this one field match, e.g.
            // (NOT status:"open").
            this._sbQuery.Append("(NOT ");
            expression.Left.Accept(this);
            this._sbQuery.Append(":\"");
            expression.Right.Accept(this);
            this._sbQuery.Append("\")");
        }

        #endregion EqualityOpertors

        #region ComparisonOperators

        public override void Visit(LessThanExpression expression)
        {
            // Comparisons use symbolic operators with no spaces and no quotes, e.g. (age<5).
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append("<");
            expression.Right.Accept(this);
            this._sbQuery.Append(")");
        }

        public override void Visit(GreaterThanExpression expression)
        {
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(">");
            expression.Right.Accept(this);
            this._sbQuery.Append(")");
        }

        #endregion ComparisonOperators

        public override void Visit(NotExpression expression)
        {
            // Writes NOT and then the child with no parentheses of its own; grouping depends on
            // the child, and comparisons and and/or supply their own.
            this._sbQuery.Append("NOT ");
            expression.Expression.Accept(this);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            // A single >= operator, e.g. (age>=5), unlike the gt-or-eq pair the filter visitor
            // writes.
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append(">=");
            expression.Right.Accept(this);
            this._sbQuery.Append(")");
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            this._sbQuery.Append("(");
            expression.Left.Accept(this);
            this._sbQuery.Append("<=");
            expression.Right.Accept(this);
            this._sbQuery.Append(")");
        }

        public override void Visit(IsNullExpression expression)
        {
            // The property name is double-quoted, e.g. ("email" IS NULL); IsNotNull below uses the
            // same shape with IS NOT NULL.
            this._sbQuery.Append("(");
            this._sbQuery.Append("\"");
            expression.Property.Accept(this);
            this._sbQuery.Append("\"");
            this._sbQuery.Append(" IS NULL)");
        }

        public override void Visit(IsNotNullExpression expression)
        {
            this._sbQuery.Append("(");
            this._sbQuery.Append("\"");
            expression.Property.Accept(this);
            this._sbQuery.Append("\"");
            this._sbQuery.Append(" IS NOT NULL)");
        }

        #region Search Specific Expressions

        public override void Visit(KeywordExpression expression)
        {
            // With a property, writes "Name": before the phrase, e.g. "title":report when the
            // phrase renders as report; without one only the phrase appears.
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
            // Contains here and BeginsWith below render the same way, as Name:phrase, with no
            // quotes around the property and no wildcard added.
            if (expression.Property != null)
            {
                Visit(expression.Property);
                this._sbQuery.Append(":");
            }
            Visit(expression.Phrase);
        }

        public override void Visit(BeginsWithExpression expression)
        {
            if (expression.Property != null)
            {
                Visit(expression.Property);
                this._sbQuery.Append(":");
            }
            Visit(expression.Phrase);
        }

        public override void Visit(InExpression expression)
        {
            ValueExpression<string> phrase = expression.Phrase as ValueExpression<string>;

            // Nothing is written when Phrase is not a ValueExpression<string>. The property is
            // followed directly by the phrase, so a list phrase of a,b gives (tag:("a" "b" )).
            if (phrase == null) return;

            this._sbQuery.Append("(");
            expression.Property.Accept(this);
            phrase.Accept(this);
            this._sbQuery.Append(")");
        }

        public override void Visit(EnumerableStringValueExpression expression)
        {
            // Splits Value on commas without trimming and writes each piece in double quotes
            // followed by a space, all inside :( ). Example: a, b gives :("a" " b" ), keeping the
            // space after the comma in the second term.
            this._sbQuery.Append(":(");
            var valueArray = expression.Value.Split(new[] {','});
            foreach (var value in valueArray)
            {
                this._sbQuery.AppendFormat("\"{0}\" ",value);
            }
            this._sbQuery.Append(")");
        }

        #endregion Search Specific Expressions

        public override string ToString()
        {
            return this._sbQuery.ToString();
        }
    }
}
