/*
 * Renders a filter expression tree as a SQL-like predicate string for a document database query,
 * with field names prefixed by a container alias. Like the CAML renderer, it walks the tree
 * through Accept and appends fragments to one StringBuilder in visit order. Comparison nodes, And
 * and Or are wrapped in parentheses so the text keeps the tree's grouping. String literals are
 * double-quoted with backslashes and quotes escaped, dates become quoted timestamps and booleans
 * are lowercase. Output only accumulates, so one instance renders one tree, read through ToString
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.NoSql
{
    [Serializable]
    public class DocumentDbQueryExpressionVisitor : ExpressionVisitor
    {
        private readonly StringBuilder _sbQuery;
        /// <summary>
        /// Written before each field name and followed by a dot. When null or empty, names are
        /// written bare.
        /// </summary>
        private readonly string _containerAlias;

        public DocumentDbQueryExpressionVisitor(string containerAlias)
        {
            _sbQuery = new StringBuilder();
            _containerAlias = containerAlias;
        }

        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(AndExpression expression)
        {
            // With alias "c", And(Equal(Name, "x"), Equal(Age, 3)) gives ((c.Name = "x") and
            // (c.Age = 3)).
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
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            AppendContainerAlias();
            _sbQuery.Append(expression.Name);
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            AppendContainerAlias();
            _sbQuery.Append(expression.Name);
        }

        public override void Visit(DatePropertyExpression expression)
        {
            AppendContainerAlias();
            _sbQuery.Append(expression.Name);
        }

        public override void Visit(StringPropertyExpression expression)
        {
            AppendContainerAlias();
            _sbQuery.Append(expression.Name);
        }

        public override void Visit(NumericValueExpression expression)
        {
            _sbQuery.Append(expression.Value.ToString());
        }

        public override void Visit(StringValueExpression expression)
        {
            // A value such as a"b is written as "a\"b".
            _sbQuery.Append("\"").Append(EscapeStringLiteral(expression.Value)).Append("\"");
        }

        public override void Visit(BooleanValueExpression expression)
        {
            _sbQuery.Append(expression.Value ? "true" : "false");
        }

        public override void Visit(DateValueExpression expression)
        {
            // The value is formatted as it stands, with a literal Z. Unlike the CAML renderer,
            // there is no conversion from local time.
            _sbQuery.Append(string.Format("\"{0:yyyy-MM-ddTHH:mm:ssZ}\"",expression.Value));
        }

        public override void Visit(EqualExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" = ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(NotEqualExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(" != ");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(LessThanExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            // Relational operators get no surrounding spaces, as in (c.Age<3), while = and != are
            // spaced.
            _sbQuery.Append("<");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(GreaterThanExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(">");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(NotExpression expression)
        {
            // NOT adds no parentheses of its own and relies on the child for grouping, e.g. NOT
            // (c.A = 1), since comparisons, And and Or parenthesize themselves.
            _sbQuery.Append("NOT ");
            expression.Expression.Accept(this);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append(">=");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            _sbQuery.Append("(");
            expression.Left.Accept(this);
            _sbQuery.Append("<=");
            expression.Right.Accept(this);
            _sbQuery.Append(")");
        }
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

        public override void Visit(KeywordExpression expression)
        {
            // With a property this emits property:phrase, e.g. c.Title:"abc"; without one, only
            // the phrase is written.
            if (expression.Property != null)
            {
                Visit(expression.Property);
                _sbQuery.Append(":");
            }
            Visit(expression.Phrase);
        }

        public override void Visit(ContainsExpression expression)
        {
            // With alias "c", a string phrase gives contains(c.Name,"abc").
            _sbQuery.Append("contains(");
            Visit(expression.Property);
            _sbQuery.Append(",");
            Visit(expression.Phrase);
            _sbQuery.Append(")");
        }

        public override void Visit(InExpression expression)
        {
            // A phrase that is not a string value expression writes nothing for the whole In.
            if (!(expression.Phrase is ValueExpression<string> phrase)) return;

            expression.Property.Accept(this);
            _sbQuery.Append(" IN (");
            // When the phrase reaches the enumerable string overload, the result reads c.Tag IN
            // ("a","b").
            phrase.Accept(this);
            _sbQuery.Append(")");
        }

        public override void Visit(EnumerableStringValueExpression expression)
        {
            var values = new List<string>();
            // Splits on commas without trimming, so "a, b" gives "a"," b", and each piece is
            // escaped separately.
            var bArr = expression.Value.Split(',');
            foreach (var b in bArr)
            {
                values.Add("\"" + EscapeStringLiteral(b) + "\"");
            }
            _sbQuery.Append(string.Join(",",values));
        }

        public override void Visit(BeginsWithExpression expression)
        {
            _sbQuery.Append("startswith(");
            Visit(expression.Property);
            _sbQuery.Append(",");
            Visit(expression.Phrase);
            _sbQuery.Append(")");
        }

        public override string ToString()
        {
            // Returned untrimmed, exactly as appended.
            return _sbQuery.ToString();
        }

        private void AppendContainerAlias()
        {
            if (!string.IsNullOrEmpty(_containerAlias))
            {
                _sbQuery.Append(_containerAlias + ".");
            }
        }

        private static string EscapeStringLiteral(string value)
        {
            // Backslashes are doubled before quotes are escaped; in the other order, the backslash
            // added for each quote would be doubled again. Null comes back as null, and appending
            // null adds nothing, so a null string renders as "".
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
