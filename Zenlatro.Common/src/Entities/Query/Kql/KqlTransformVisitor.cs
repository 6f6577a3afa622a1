/*
 * Builds a copy of a query expression tree out of new nodes. Each node's Accept calls back into
 * the matching Visit overload, which leaves that node's copy in Tree. And, Or and the comparisons
 * save the left copy, visit the right child and combine the two. Not, IsNull and IsNotNull wrap
 * one copied child. Tree keeps the last result until the next Transform replaces it.
 */
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Kql
{
    /// <summary>
    /// Rebuilds the expression tree node by node into Tree for the KQL writer; each Visit
    /// overwrites Tree, so a parent reads each child's copy before visiting the next child.
    /// </summary>
    internal class KqlTransformVisitor : ExpressionVisitor
    {
        internal Expression Tree { get; set; }

        /// <summary>
        /// Returns nothing; the caller reads the copied root from Tree afterwards.
        /// </summary>
        public void Transform(Expression expression)
        {
            Visit(expression);
        }

        /// <summary>
        /// The argument's static type is the base class, so Accept is needed to reach the overload
        /// for its runtime type.
        /// </summary>
        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        /// <summary>
        /// For "a AND b", Tree holds the copy of a after the left visit and is saved in left.
        /// Without that save, visiting b would overwrite it, and both operands of the new And would
        /// be lost except b.
        /// </summary>
        public override void Visit(AndExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;
            expression.Right.Accept(this);
            Tree = new AndExpression(left, Tree);
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;
            expression.Right.Accept(this);
            Tree = new OrExpression(left, Tree);
        }

        /// <summary>
        /// Hands the node back to its own Accept so that the overload for its concrete property
        /// type makes the copy.
        /// </summary>
        public override void Visit(PropertyExpression expression)
        {
            expression.Accept(this);
        }

        /// <summary>
        /// Property nodes are copied by name only, as are the other property kinds below.
        /// </summary>
        public override void Visit(NumericPropertyExpression expression)
        {
            Tree = new NumericPropertyExpression(expression.Name);
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            Tree = new BooleanPropertyExpression(expression.Name);
        }

        public override void Visit(DatePropertyExpression expression)
        {
            Tree = new DatePropertyExpression(expression.Name);
        }

        public override void Visit(StringPropertyExpression expression)
        {
            Tree = new StringPropertyExpression(expression.Name);
        }

        public override void Visit(NumericValueExpression expression)
        {
            Tree = new NumericValueExpression(expression.Value);
        }

        public override void Visit(StringValueExpression expression)
        {
            Tree = new StringValueExpression(expression.Value);
        }

        public override void Visit(BooleanValueExpression expression)
        {
            Tree = new BooleanValueExpression(expression.Value);
        }

        public override void Visit(DateValueExpression expression)
        {
            // IncludeTimeValue is carried over, so the copy still says whether the time part is
            // written.
            Tree = new DateValueExpression(expression.Value, expression.IncludeTimeValue);
        }

        public override void Visit(EqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;
            expression.Right.Accept(this);
            Tree = new EqualExpression(left, Tree);
        }

        public override void Visit(NotEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;
            expression.Right.Accept(this);
            Tree = new NotEqualExpression(left, Tree);
        }

        public override void Visit(LessThanExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;
            expression.Right.Accept(this);
            Tree = new LessThanExpression(left, Tree);
        }

        public override void Visit(GreaterThanExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;
            expression.Right.Accept(this);
            Tree = new GreaterThanExpression(left, Tree);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;
            expression.Right.Accept(this);
            Tree = new GreaterThanOrEqualExpression(left, Tree);
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;
            expression.Right.Accept(this);
            Tree = new LessThanOrEqualExpression(left, Tree);
        }

        public override void Visit(NotExpression expression)
        {
            expression.Expression.Accept(this);
            Tree = new NotExpression(Tree);
        }

        /// <summary>
        /// The `as` cast turns a copy that is not a PropertyExpression into a null property instead
        /// of throwing.
        /// </summary>
        public override void Visit(IsNullExpression expression)
        {
            expression.Property.Accept(this);
            Tree = new IsNullExpression(Tree as PropertyExpression);
        }

        public override void Visit(IsNotNullExpression expression)
        {
            expression.Property.Accept(this);
            Tree = new IsNotNullExpression(Tree as PropertyExpression);
        }

        /// <summary>
        /// The property is optional; when it is absent the new node gets a null property. It is
        /// visited and saved before the phrase, because visiting the phrase overwrites Tree.
        /// </summary>
        public override void Visit(KeywordExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            // The direct cast throws InvalidCastException if the phrase's copy is not a
            // StringValueExpression. Mode is passed on unchanged.
            Tree = new KeywordExpression(property, ((StringValueExpression)Tree).Value, expression.Mode);
        }

        public override void Visit(ContainsExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            // Unlike the keyword case, the phrase copy is passed on as any expression, with no
            // cast.
            Tree = new ContainsExpression(property, Tree);
        }
    }
}
