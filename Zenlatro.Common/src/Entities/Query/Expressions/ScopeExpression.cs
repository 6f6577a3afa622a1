using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    /// <summary>
    /// A named scope stored as a string value. Default returns a new DefaultScopeExpression on each
    /// access. The implicit conversion to a one-item List lets a single scope be passed wherever a
    /// List&lt;ScopeExpression&gt; is expected, such as AddScope on the request builder.
    /// </summary>
    [Serializable]
    public class ScopeExpression : StringValueExpression
    {
        public ScopeExpression(string name) : base(name)
        {
        }
        public static ScopeExpression Default => new DefaultScopeExpression();

        public static implicit operator List<ScopeExpression>(ScopeExpression scopeExpression)
        {
            return new List<ScopeExpression>{scopeExpression};
        }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
