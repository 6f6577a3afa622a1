/*
 * The base class for property nodes. It keeps the raw name (Base), a category, a value type and a
 * name resolver, and derives Name from them on first read. Static factories create typed
 * subclasses: the public ones use the defaults, the internal ones add a category and a
 * CamlPropertyNameResolver. And and Or throw, so properties must first be compared to values
 * before being combined. Equality is by name, ignoring case, and PropertyExpressionComparer offers
 * an ordinal ignore-case comparer for the same purpose.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Factory;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class PropertyExpression : Expression
    {
        /// <summary>
        /// Holds the resolved name; it stays null until Name is first read.
        /// </summary>
        private string _name;

        /// <summary>
        /// Properties created without an explicit resolver get a CamlPropertyNameResolver.
        /// </summary>
        protected PropertyExpression(string name) : this(name, new CamlPropertyNameResolver())
        {
        }

        protected PropertyExpression(string name, IPropertyNameResolver resolver)
        {
            Base = name;
            ValueType = PropertyType.None;
            Category = PropertyCategory.None;
            Resolver = resolver;
        }

        /// <summary>
        /// The first resolution is cached, so later changes to Base, Category or ValueType do not
        /// change Name. Subclass constructors set ValueType after this constructor runs, which
        /// works because Name is not read until later.
        /// </summary>
        public virtual string Name => _name ?? (_name = Resolver.Resolve(Base, Category, ValueType));
        /// <summary>
        /// Has a public setter, but a new value takes effect on Name only if Name has not been read
        /// yet.
        /// </summary>
        public string Base{ get; set; }
        public PropertyCategory Category { get; protected set; }
        public PropertyType ValueType { get; protected set; }
        protected IPropertyNameResolver Resolver { get; }

        public static StringPropertyExpression CreateStringProperty(string name)
        {
            return new StringPropertyExpression(name);
        }
        internal static StringPropertyExpression CreateStringProperty(string name, PropertyCategory category)
        {
            // Each internal factory creates a new CamlPropertyNameResolver for the property it
            // builds.
            IPropertyNameResolver resolver = new CamlPropertyNameResolver();
            return new StringPropertyExpression(name, category, resolver);
        }

        public static NumericPropertyExpression CreateNumericProperty(string name)
        {
            return new NumericPropertyExpression(name);
        }
        internal static NumericPropertyExpression CreateNumericProperty(string name, PropertyCategory category)
        {
            IPropertyNameResolver resolver = new CamlPropertyNameResolver();
            return new NumericPropertyExpression(name, category, resolver);
        }

        public static BooleanPropertyExpression CreateBooleanProperty(string name)
        {
            return new BooleanPropertyExpression(name);
        }
        internal static BooleanPropertyExpression CreateBooleanProperty(string name, PropertyCategory category)
        {
            IPropertyNameResolver resolver = new CamlPropertyNameResolver();
            return new BooleanPropertyExpression(name, category, resolver);
        }

        public static DatePropertyExpression CreateDateProperty(string name)
        {
            return new DatePropertyExpression(name);
        }
        internal static DatePropertyExpression CreateDateProperty(string name, PropertyCategory category)
        {
            IPropertyNameResolver resolver = new CamlPropertyNameResolver();
            return new DatePropertyExpression(name, category, resolver);
        }

        public static DoublePropertyExpression CreateDoubleProperty(string name)
        {
            return new DoublePropertyExpression(name);
        }
        internal static DoublePropertyExpression CreateDoubleProperty(string name, PropertyCategory category)
        {
            IPropertyNameResolver resolver = new CamlPropertyNameResolver();
            return new DoublePropertyExpression(name, category, resolver);
        }

        public override Expression And(Expression right)
        {
            // Properties cannot be combined with AND directly; they must first be turned into
            // comparisons.
            throw new NotSupportedException("AND operator is not supported for expressions of type PropertyExpression.");
        }

        public override Expression Or(Expression right)
        {
            throw new NotSupportedException("OR operator is not supported for expressions of type PropertyExpression.");
        }

        /// <summary>
        /// Virtual so that the multi-value subclasses can replace it with a throwing version.
        /// </summary>
        public virtual Expression IsNotNull()
        {
            return new IsNotNullExpression(this);
        }

        public override string ToString()
        {
            // Renders as the resolved name, which can trigger the first resolution.
            return Name;
        }

        public override bool Equals(object obj)
        {
            PropertyExpression property = obj as PropertyExpression;

            // Compares names lower-cased with current-culture ToLower; the type of the other
            // property is not compared.
            return property != null && Name.ToLower() == property.Name.ToLower();
        }

        public override int GetHashCode()
        {
            return Name.ToLower().GetHashCode();
        }
    }

    /// <summary>
    /// Compares resolved names with OrdinalIgnoreCase. A null property, or one with a blank name,
    /// never counts as equal to anything, including another blank-named property.
    /// </summary>
    internal class PropertyExpressionComparer : IEqualityComparer<PropertyExpression>
    {
        public static PropertyExpressionComparer Default { get; } = new PropertyExpressionComparer();

        public bool Equals(PropertyExpression lhs, PropertyExpression rhs)
        {
            if (lhs == null || rhs == null || string.IsNullOrWhiteSpace(lhs.Name) || string.IsNullOrWhiteSpace(rhs.Name))
            {
                return false;
            }

            return string.Compare(lhs.Name, rhs.Name, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public int GetHashCode(PropertyExpression pe)
        {
            // Null or blank names hash to 0, in line with Equals treating them as distinct.
            return string.IsNullOrWhiteSpace(pe?.Name) ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(pe.Name);
        }
    }
}
