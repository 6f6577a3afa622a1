using System;

namespace Zenlatro.Common.Entities.Query.Expressions
{
    /// <summary>
    /// Joins two conditions, and the table visitor writes it as "(left or right)".
    /// </summary>
    [Serializable]
    public class OrExpression : BinaryExpression
    {
        public OrExpression(Expression left, Expression right)
        {            
            Left = left;
            Right = right;
        }

        /// <summary>
        /// The table visitor never reads this property, since it uses Left and Right.
        /// </summary>
        public Expression Expression { get; set; }

        public override void Accept(ExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
