/*
 * A numeric property that holds several values. It builds Contains, In and IsNull nodes from a
 * long value, and overrides IsNotNull to throw NotSupportedException. Both constructors set
 * ValueType to Numeric. Name is resolved later from Base, Category and ValueType by the resolver
 * the base constructor set up.
 */
using System;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Factory;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    [Serializable]
    public class NumericMultiValuePropertyExpression : PropertyExpression
    {
        public NumericMultiValuePropertyExpression(string name) : base(name)
        {
            Base = name;
            ValueType = PropertyType.Numeric;
            Category = PropertyCategory.None;
        }
        internal NumericMultiValuePropertyExpression(string name, PropertyCategory category, IPropertyNameResolver resolver)
            : base(resolver.Resolve(name, category, PropertyType.Numeric))
        {
            // Overwrites Base, which the base constructor set to the resolver's output, with the
            // raw name.
            Base = name;
            ValueType = PropertyType.Numeric;
            Category = category;
        }

        public Expression Contains(long value)
        {
            // The Azure Table visitor rejects ContainsExpression, so this node cannot be rendered
            // into Azure Table filter text.
            return new ContainsExpression(this, value);
        }

        public Expression In(long value)
        {
            return new InExpression(this, value);
        }

        public override Expression IsNotNull()
        {
            // Overrides the base behaviour, so asking a multi-value numeric property for IsNotNull
            // always throws.
            throw new NotSupportedException();
        }

        public Expression IsNull()
        {
            return new IsNullExpression(this);
        }
        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
