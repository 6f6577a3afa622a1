using System;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Factory;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    /// <summary>
    /// Represents an expression containing the Rank Value.
    /// </summary>
    [Serializable]
    public class RankPropertyExpression : NumericPropertyExpression
    {
        /// <summary>
        /// A numeric property for rank. The parameterless form uses the name "rank" and marks
        /// IsDefault. The forms that take an id store it in RankId and clear IsDefault. The
        /// internal constructor passes the resolver's numeric name to the base as the property's
        /// name. Accept routes to the visitor's RankPropertyExpression overload.
        /// </summary>
        public RankPropertyExpression() : this("rank")
        { }
        public RankPropertyExpression(string name) : base(name)
        {
            IsDefault = true;
        }
        public RankPropertyExpression(string name,string id) : base(name)
        {
            RankId = id;
            IsDefault = false;
        }
        internal RankPropertyExpression(string id, string name, PropertyCategory category, IPropertyNameResolver resolver)
            : base(resolver.Resolve(name, category, PropertyType.Numeric))
        {
            RankId = id;
            IsDefault = false;
        }
        public string RankId { get; internal set; }
        public bool IsDefault { get; internal set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
