/*
 * Renders a filter expression tree as CAML query XML by walking the tree in visitor style and
 * appending every fragment to one StringBuilder. Logical and comparison nodes open their element
 * and let each child Accept this same visitor, so the child writes its FieldRef or Value in place,
 * and then close the element. The output therefore nests exactly as the tree does. Property nodes
 * become FieldRef elements and value nodes become typed Value elements, with text escaped for XML.
 * Output only accumulates, so one instance renders one tree and ToString is read after the walk; a
 * Not node throws, so negation must be gone by then.
 */
using System;
using System.Security;
using System.Text;
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Caml
{
    internal class CamlExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Collects fragments in visit order and is never cleared, so a second Visit call appends
        /// after the first tree's XML.
        /// </summary>
        private readonly StringBuilder m_sbQuery;

        public CamlExpressionVisitor()
        {
            m_sbQuery = new StringBuilder();
        }

        public override void Visit(Expression expression)
        {
            // Only forwards; the node's Accept calls back the overload that matches its runtime
            // type.
            expression.Accept(this);
        }

        public override void Visit(AndExpression expression)
        {
            // Left is written before Right, so And(a, b) yields <And>a b</And>. A chain And(a,
            // And(b, c)) nests a second And inside the first.
            m_sbQuery.Append("<And>");

            expression.Left.Accept(this);
            expression.Right.Accept(this);

            m_sbQuery.Append("</And>");
        }

        public override void Visit(OrExpression expression)
        {
            m_sbQuery.Append("<Or>");

            expression.Left.Accept(this);
            expression.Right.Accept(this);

            m_sbQuery.Append("</Or>");
        }

        public override void Visit(PropertyExpression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            // Stays empty unless the check below matches, which leaves a plain FieldRef.
            var lookupId = "";
            // Check for collection field. If so, set LookupId to "TRUE"
            if (expression.Name.Equals("Author", StringComparison.InvariantCultureIgnoreCase)
                || expression.Name.Equals("Editor", StringComparison.InvariantCultureIgnoreCase)
                || expression.Name.Equals("AssignedTo", StringComparison.InvariantCultureIgnoreCase) || expression.LookupId)
            {
                lookupId = " LookupId=\"TRUE\"";
            }

            // For Name "author" in any case the result is <FieldRef Name ="author"
            // LookupId="TRUE"/>. The three listed names get the attribute even when LookupId is
            // false; any other field gets it only when LookupId is set.
            m_sbQuery.AppendFormat("<FieldRef Name =\"{0}\"{1}/>", expression.Name, lookupId);
        }

        /// <summary>
        /// Boolean, date, double and string properties all render the same bare FieldRef; only
        /// numeric properties can carry LookupId.
        /// </summary>
        public override void Visit(BooleanPropertyExpression expression)
        {
            m_sbQuery.AppendFormat("<FieldRef Name =\"{0}\"/>", expression.Name);
        }

        public override void Visit(DatePropertyExpression expression)
        {
            m_sbQuery.AppendFormat("<FieldRef Name =\"{0}\"/>", expression.Name);
        }

        public override void Visit(DoublePropertyExpression expression)
        {
            m_sbQuery.AppendFormat("<FieldRef Name =\"{0}\"/>", expression.Name);
        }

        public override void Visit(StringPropertyExpression expression)
        {
            m_sbQuery.AppendFormat("<FieldRef Name =\"{0}\"/>", expression.Name);
        }

        public override void Visit(NumericValueExpression expression)
        {
            const string type = "Number";
            m_sbQuery.AppendFormat("<Value Type=\"{0}\">{1}</Value>", type, expression.Value);
        }

        public override void Visit(StringValueExpression expression)
        {
            const string type = "Text";
            // SecurityElement.Escape turns &, <, >, " and ' into entities, so "a<b" is written as
            // a&lt;b and cannot open a new element.
            m_sbQuery.AppendFormat("<Value Type=\"{0}\">{1}</Value>", type, SecurityElement.Escape(expression.Value));
        }

        public override void Visit(EnumerableStringValueExpression expression)
        {
            const string type = "Text";
            m_sbQuery.Append("<Values>");
            // Each comma-separated piece becomes its own Text Value inside Values: "a,b" gives two
            // values, and an empty string gives one empty Value. Pieces are not trimmed.
            var values = expression.Value.Split(',');
            foreach (var value in values)
            {
                m_sbQuery.AppendFormat("<Value Type=\"{0}\">{1}</Value>", type, SecurityElement.Escape(value));
            }
            m_sbQuery.Append("</Values>");
        }

        public override void Visit(EnumerableNumericValueExpression expression)
        {
            const string type = "Number";
            m_sbQuery.Append("<Values>");
            var values = expression.Value.Split(',');
            foreach (var value in values)
            {
                // Numeric list items go in as split and XML-escaped, with no trimming, so "1, 2"
                // keeps the space before 2.
                m_sbQuery.AppendFormat("<Value Type=\"{0}\">{1}</Value>", type, SecurityElement.Escape(value));
            }
            m_sbQuery.Append("</Values>");
        }

        public override void Visit(BooleanValueExpression expression)
        {
            const string type = "Boolean";
            // The flag is written as 1 or 0, not as true or false.
            m_sbQuery.AppendFormat("<Value Type=\"{0}\">{1}</Value>", type, expression.Value ? 1 : 0);
        }

        public override void Visit(DateValueExpression expression)
        {
            const string type = "DateTime";
            // The Z is a literal in the format string, so a local time is converted to UTC first.
            var value = expression.Value.Kind == DateTimeKind.Local ? expression.Value.ToUniversalTime() : expression.Value;
            // IncludeTimeValue picks the variant that carries the IncludeTimeValue and StorageTZ
            // attributes, and both variants use the same timestamp text. Utc and Unspecified
            // values are written unchanged; only Local ones are shifted.
            m_sbQuery.AppendFormat(expression.IncludeTimeValue ? "<Value Type=\"{0}\" IncludeTimeValue='TRUE' StorageTZ='TRUE'>{1:yyyy-MM-ddTHH:mm:ssZ}</Value>" : "<Value Type=\"{0}\">{1:yyyy-MM-ddTHH:mm:ssZ}</Value>", type, value);
        }

        public override void Visit(DoubleValueExpression expression)
        {
            const string type = "Number";
            // Doubles share the Number type with integer values.
            m_sbQuery.AppendFormat("<Value Type=\"{0}\">{1}</Value>", type, expression.Value);
        }

        public override void Visit(EqualExpression expression)
        {
            m_sbQuery.Append("<Eq>");

            expression.Left.Accept(this);
            expression.Right.Accept(this);

            m_sbQuery.Append("</Eq>");
        }

        public override void Visit(NotExpression expression)
        {
            // No CAML element exists for negation here, so a Not ends the whole render with
            // NotSupportedException. CamlTransformVisitor cancels double negations, but a single
            // Not that remains still lands here.
            throw new NotSupportedException();
        }

        public override void Visit(NotEqualExpression expression)
        {
            m_sbQuery.Append("<Neq>");

            expression.Left.Accept(this);
            expression.Right.Accept(this);

            m_sbQuery.Append("</Neq>");
        }

        public override void Visit(IsNullExpression expression)
        {
            // IsNull reads Left while IsNotNull reads Property. In both, only the field is
            // written, with no Value.
            m_sbQuery.Append("<IsNull>");
            expression.Left.Accept(this);
            m_sbQuery.Append("</IsNull>");
        }

        public override void Visit(LessThanExpression expression)
        {
            m_sbQuery.Append("<Lt>");

            expression.Left.Accept(this);
            expression.Right.Accept(this);

            m_sbQuery.Append("</Lt>");
        }

        public override void Visit(GreaterThanExpression expression)
        {
            m_sbQuery.Append("<Gt>");

            expression.Left.Accept(this);
            expression.Right.Accept(this);

            m_sbQuery.Append("</Gt>");
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            m_sbQuery.Append("<Leq>");

            expression.Left.Accept(this);
            expression.Right.Accept(this);

            m_sbQuery.Append("</Leq>");
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            m_sbQuery.Append("<Geq>");

            expression.Left.Accept(this);
            expression.Right.Accept(this);

            m_sbQuery.Append("</Geq>");
        }

        public override void Visit(IsNotNullExpression expression)
        {
            m_sbQuery.Append("<IsNotNull>");

            expression.Property.Accept(this);

            m_sbQuery.Append("</IsNotNull>");
        }

        public override void Visit(KeywordExpression expression)
        {
            // A keyword search becomes a Contains on the Title field with the same phrase. This
            // Visit call binds to the ContainsExpression overload, so the phrase-type check below
            // applies to keywords too.
            var containsExpression = new ContainsExpression(PropertyExpression.CreateStringProperty("Title"), expression.Phrase);
            Visit(containsExpression);
        }

        public override void Visit(ContainsExpression expression)
        {
            // A phrase that is not a string value expression writes nothing, not even the Contains
            // element, so a parent And or Or then holds one child fewer.
            if(!(expression.Phrase is ValueExpression<string> phrase)) return;

            m_sbQuery.Append("<Contains>");

            expression.Property.Accept(this);
            phrase.Accept(this);
         
            m_sbQuery.Append("</Contains>");
        }

        public override void Visit(InExpression expression)
        {
            // The phrase writes its own Value or Values markup inside In. A non-string phrase
            // skips the whole element, as with Contains.
            if (!(expression.Phrase is ValueExpression<string> phrase)) return;

            m_sbQuery.Append("<In>");

            expression.Property.Accept(this);
            phrase.Accept(this);

            m_sbQuery.Append("</In>");
        }

        public override void Visit(BeginsWithExpression expression)
        {
            // The same pattern as Contains: property first, then phrase, and a non-string phrase
            // writes nothing.
            if (!(expression.Phrase is ValueExpression<string> phrase)) return;

            m_sbQuery.Append("<BeginsWith>");

            expression.Property.Accept(this);
            phrase.Accept(this);

            m_sbQuery.Append("</BeginsWith>");
        }

        public override string ToString()
        {
            // Trim drops surrounding whitespace. The result is empty when nothing was visited.
            return m_sbQuery.ToString().Trim();
        }
    }
}
