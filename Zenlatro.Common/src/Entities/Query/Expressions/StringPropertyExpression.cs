/*
 * A text property with builder methods for prefix, contains, equality, ordering, IN and null tests
 * against a string. The comparison operators are overloaded to return Expression nodes, so name ==
 * "x" builds an EqualExpression rather than testing for a match. Equality and hashing compare
 * names without regard to case, as in the base class.
 */
using System;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Factory;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class StringPropertyExpression : PropertyExpression
    {
        /// <summary>
        /// Uses the base class's default resolver, with Category left at None.
        /// </summary>
        public StringPropertyExpression(string name) : base(name)
        {
            ValueType = PropertyType.Text;
        }

        internal StringPropertyExpression(string name, PropertyCategory category, IPropertyNameResolver resolver)
            : base(name, resolver)
        {
            ValueType = PropertyType.Text;
            Category = category;
        }

        public Expression BeginsWith(string value)
        {
            return new BeginsWithExpression(this, value);
        }

        public Expression Contains(string phrase)
        {
            // Nodes built here cannot be rendered into Azure Table filter text, because that
            // visitor throws on ContainsExpression.
            return new ContainsExpression(this, phrase);
        }

        public Expression EqualTo(string value)
        {
            return new EqualExpression(this, value);
        }

        public Expression NotEqualTo(string value)
        {
            return new NotEqualExpression(this, value);
        }

        public Expression GreaterThan(string value)
        {
            return new GreaterThanExpression(this, value);
        }

        public Expression GreaterThanOrEqualTo(string value)
        {
            return new GreaterThanOrEqualExpression(this, value);
        }

        public Expression LessThan(string value)
        {
            return new LessThanExpression(this, value);
        }

        public Expression LessThanOrEqualTo(string value)
        {
            return new LessThanOrEqualExpression(this, value);
        }

        public Expression In(string value)
        {
            // The comma-style or other list string is handed unchanged to
            // EnumerableStringValueExpression.
            return new InExpression(this, new EnumerableStringValueExpression(value));
        }

        public Expression IsNull()
        {
            return new IsNullExpression(this);
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Returns a node, not a bool, so the result can be combined into larger filter trees. C#
        /// requires == and != to be overloaded together, as it does for &lt; and &gt; and for &lt;=
        /// and &gt;=.
        /// </summary>
        public static Expression operator ==(StringPropertyExpression property, string value)
        {
            return property.EqualTo(value);
        }

        public static Expression operator !=(StringPropertyExpression property, string value)
        {
            return property.NotEqualTo(value);
        }

        public static Expression operator <(StringPropertyExpression property, string value)
        {
            return property.LessThan(value);
        }

        public static Expression operator >(StringPropertyExpression property, string value)
        {
            return property.GreaterThan(value);
        }

        public static Expression operator <=(StringPropertyExpression property, string value)
        {
            return property.LessThanOrEqualTo(value);
        }

        public static Expression operator >=(StringPropertyExpression property, string value)
        {
            return property.GreaterThanOrEqualTo(value);
        }

        public override bool Equals(object obj)
        {
            PropertyExpression property = obj as PropertyExpression;

            // Any PropertyExpression whose name matches ignoring case is equal, whatever its value
            // type.
            return property != null && Name.ToLower() == property.Name.ToLower();
        }

        /// <summary>
        /// The hash ignores the case of Name, as Equals does, so names that differ only in case
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.ToLower().GetHashCode();
        }
    }
}
