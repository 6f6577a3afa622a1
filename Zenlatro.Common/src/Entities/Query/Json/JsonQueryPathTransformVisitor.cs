/*
 * Rebuilds an expression tree node by node into new instances of the same types. Each Visit writes
 * its rebuilt node into Tree. A parent visits its children in turn, reads Tree straight after each
 * one, and then builds itself from those results. After Transform returns, Tree holds the rebuilt
 * root.
 */
using Zenlatro.Common.Entities.Query.Expressions;


namespace Zenlatro.Common.Entities.Query.Json
{
    internal class JsonQueryPathTransformVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Holds the node rebuilt by the latest visit.
        /// </summary>
        internal Expression Tree { get; set; }

        /// <summary>
        /// Call Transform and then read Tree; the instance keeps the result until the next
        /// Transform.
        /// </summary>
        public void Transform(Expression expression)
        {
            Visit(expression);
        }

        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        /// <summary>
        /// The left result is copied to a local before the right side is visited, because that
        /// visit overwrites Tree.
        /// </summary>
        public override void Visit(AndExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            Tree = new AndExpression(left, right);
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            Tree = new OrExpression(left, right);
        }

        /// <summary>
        /// Accept dispatches to the typed property overload below, which rebuilds the property from
        /// its name.
        /// </summary>
        public override void Visit(PropertyExpression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            // Only the name is carried into the new property node.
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
            // Leaves are rebuilt from their values, so the output nodes are new objects.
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
            Tree = new DateValueExpression(expression.Value);
        }

        /// <summary>
        /// Comparisons keep their operand order: for age &gt; 30, the rebuilt left operand is the
        /// property and the right operand is the number.
        /// </summary>
        public override void Visit(EqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            Tree = new EqualExpression(left, right);
        }

        public override void Visit(NotEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            Tree = new NotEqualExpression(left, right);
        }

        public override void Visit(LessThanExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            Tree = new LessThanExpression(left, right);
        }

        public override void Visit(GreaterThanExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            Tree = new GreaterThanExpression(left, right);
        }

        public override void Visit(NotExpression expression)
        {
            // The operand is rebuilt first and then wrapped in a new NotExpression.
            expression.Expression.Accept(this);
            var right = Tree;

            Tree = new NotExpression(right);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            Tree = new GreaterThanOrEqualExpression(left, right);
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            Tree = new LessThanOrEqualExpression(left, right);
        }

        public override void Visit(IsNullExpression expression)
        {
            // An operand that does not rebuild as a property becomes null through the as cast.
            expression.Property.Accept(this);
            var left = Tree as PropertyExpression;
            Tree = new IsNullExpression(left);
        }

        public override void Visit(IsNotNullExpression expression)
        {
            expression.Property.Accept(this);
            var left = Tree as PropertyExpression;
            Tree = new IsNotNullExpression(left);
        }

        /// <summary>
        /// A keyword without a property keeps a null property. The phrase must rebuild as a
        /// StringValueExpression, otherwise the cast throws InvalidCastException.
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
            var value = (StringValueExpression)Tree;

            // The original keyword mode is carried over to the rebuilt keyword.
            Tree = new KeywordExpression(property, value.Value, expression.Mode);
        }

        /// <summary>
        /// The property is optional, as it is for keywords. The phrase must rebuild as a
        /// ValueExpression&lt;string&gt;, otherwise the cast throws.
        /// </summary>
        public override void Visit(ContainsExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            var value = (ValueExpression<string>)Tree;

            Tree = new ContainsExpression(property, value);
        }
    }
}
