/*
 * A numeric property with methods that build comparison nodes against a long. The C# comparison
 * operators are overloaded to return Expression nodes rather than bool, so age > 5 yields a
 * GreaterThanExpression. Equality keeps the base rule of comparing names without regard to case,
 * and the hash matches that rule.
 */
using System;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Factory;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class NumericPropertyExpression : PropertyExpression
    {
        /// <summary>
        /// Uses the default resolver from the base constructor, with Category left at None.
        /// </summary>
        public NumericPropertyExpression(string name): base(name)
        {
            ValueType = PropertyType.Numeric;
        }
        /// <summary>
        /// Uses the resolver and category supplied by the internal factory.
        /// </summary>
        internal NumericPropertyExpression(string name, PropertyCategory category, IPropertyNameResolver resolver)
            : base(name, resolver)
        {
            ValueType = PropertyType.Numeric;
            Category = category;
        }

        public bool LookupId { get; set; }

        public Expression EqualTo(long value)
        {
            return new EqualExpression(this, value);
        }

        public Expression NotEqualTo(long value)
        {
            return new NotEqualExpression(this, value);
        }

        public Expression GreaterThan(long value)
        {
           return new GreaterThanExpression(this, value);
        }

        public Expression GreaterThanOrEqualTo(long value)
        {
            return new GreaterThanOrEqualExpression(this, value);
        }

        public Expression LessThan(long value)
        {
            return new LessThanExpression(this, value);
        }

        public Expression LessThanOrEqualTo(long value)
        {
            return new LessThanOrEqualExpression(this, value);
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
        public Expression In(string value)
        {
            // The raw string is handed unchanged to EnumerableNumericValueExpression to serve as
            // the list of values.
            return new InExpression(this, new EnumerableNumericValueExpression(value));
        }
 
        /// <summary>
        /// Example: prop == 7 returns an EqualExpression node, not a bool, so it cannot serve
        /// directly as an if condition. The != operator is defined alongside it because C# requires
        /// the pair.
        /// </summary>
        public static Expression operator ==(NumericPropertyExpression property, long value)
        {
            return property.EqualTo(value);
        }

        public static Expression operator !=(NumericPropertyExpression property, long value)
        {
            return property.NotEqualTo(value);
        }

        /// <summary>
        /// C# requires the &lt; and &gt; overloads as a pair, and likewise &lt;= and &gt;=. Each
        /// one forwards to the matching builder method.
        /// </summary>
        public static Expression operator <(NumericPropertyExpression property, long value)
        {
            return property.LessThan(value);
        }

        public static Expression operator >(NumericPropertyExpression property, long value)
        {
            return property.GreaterThan(value);
        }

        public static Expression operator <=(NumericPropertyExpression property, long value)
        {
            return property.LessThanOrEqualTo(value);
        }

        public static Expression operator >=(NumericPropertyExpression property, long value)
        {
             return property.GreaterThanOrEqualTo(value);
        }

        public override bool Equals(object obj)
        {
            PropertyExpression property = obj as PropertyExpression;

            // Accepts any PropertyExpression subclass, so a numeric "Age" equals a string property
            // named "AGE".
            return property != null && Name.ToLower() == property.Name.ToLower();
        }

        /// <summary>
        /// The hash ignores the case of Name, so two names that differ only in case compare equal and
        /// hash alike, as hash-based sets require.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.ToLower().GetHashCode();
        }
    }
}
