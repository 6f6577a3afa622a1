/*
 * Builds a fresh copy of a query expression tree by walking it bottom-up. Each Visit override
 * first visits its children, reads each child's copy from the shared Tree property, then replaces
 * Tree with a new node of the same kind, so after Transform the Tree property holds the copied
 * root. Because every visit overwrites Tree, a parent must read its left child's copy before it
 * visits the right child. Property and value nodes are rebuilt from their Name or Value alone.
 */
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Entities.Query.AzureTable
{
    internal class AzureTableQueryTransformVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Working slot: holds the copy of the node visited most recently, and the copy of the
        /// whole tree once Transform returns.
        /// </summary>
        internal Expression Tree { get; set; }

        /// <summary>
        /// Each call replaces Tree with the copy of the given tree.
        /// </summary>
        public void Transform(Expression expression)
        {
            Visit(expression);
        }

        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(AndExpression expression)
        {
            // Left is saved to a local before Right is visited; otherwise the right subtree's
            // result would overwrite it and both operands would be the same node.
            expression.Left.Accept(this);
            Expression left = this.Tree;
            expression.Right.Accept(this);
            Expression right = this.Tree;
            this.Tree = new AndExpression(left, right);
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = this.Tree;
            expression.Right.Accept(this);
            Expression right = this.Tree;
            this.Tree = new OrExpression(left, right);
        }

        public override void Visit(PropertyExpression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            this.Tree = new NumericPropertyExpression(expression.Name);
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            this.Tree = new BooleanPropertyExpression(expression.Name);
        }

        public override void Visit(DatePropertyExpression expression)
        {
            this.Tree = new DatePropertyExpression(expression.Name);
        }

        public override void Visit(StringPropertyExpression expression)
        {
            this.Tree = new StringPropertyExpression(expression.Name);
        }

        public override void Visit(NumericValueExpression expression)
        {
            this.Tree = new NumericValueExpression(expression.Value);
        }

        public override void Visit(StringValueExpression expression)
        {
            this.Tree = new StringValueExpression(expression.Value);
        }

        public override void Visit(BooleanValueExpression expression)
        {
            this.Tree = new BooleanValueExpression(expression.Value);
        }

        public override void Visit(DateValueExpression expression)
        {
            this.Tree = new DateValueExpression(expression.Value);
        }

        public override void Visit(EqualExpression expression)
        {
            // Same capture order as And: the left copy is saved, then the right, then the
            // comparison is rebuilt from the two.
            expression.Left.Accept(this);
            Expression left = this.Tree;
            expression.Right.Accept(this);
            Expression right = this.Tree;
            this.Tree = new EqualExpression(left, right);
        }

        public override void Visit(NotEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = this.Tree;
            expression.Right.Accept(this);
            Expression right = this.Tree;
            this.Tree = new NotEqualExpression(left, right);
        }

        public override void Visit(LessThanExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = this.Tree;
            expression.Right.Accept(this);
            Expression right = this.Tree;
            this.Tree = new LessThanExpression(left, right);
        }

        public override void Visit(GreaterThanExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = this.Tree;
            expression.Right.Accept(this);
            Expression right = this.Tree;
            this.Tree = new GreaterThanExpression(left, right);
        }

        public override void Visit(NotExpression expression)
        {
            // Unary case: the single child is copied and wrapped in a new NotExpression.
            expression.Expression.Accept(this);
            Expression expr = this.Tree;
            this.Tree = new NotExpression(expr);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = this.Tree;
            expression.Right.Accept(this);
            Expression right = this.Tree;
            this.Tree = new GreaterThanOrEqualExpression(left, right);
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = this.Tree;
            expression.Right.Accept(this);
            Expression right = this.Tree;
            this.Tree = new LessThanOrEqualExpression(left, right);
        }

        public override void Visit(IsNullExpression expression)
        {
            // The copied node is cast with as, so a result that is not a property gives the new
            // node a null property.
            expression.Property.Accept(this);
            var property = this.Tree as PropertyExpression;
            this.Tree = new IsNullExpression(property);
        }

        public override void Visit(IsNotNullExpression expression)
        {
            expression.Property.Accept(this);
            var property = this.Tree as PropertyExpression;
            this.Tree = new IsNotNullExpression(property);
        }

        public override void Visit(KeywordExpression expression)
        {
            // Property stays null when the source keyword had none.
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = this.Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            // The phrase copy must be a StringValueExpression, otherwise this cast throws
            // InvalidCastException; only its Value string is passed on.
            var phrase = ((StringValueExpression)this.Tree);
            // The copy keeps the mode the source keyword had.
            this.Tree = new KeywordExpression(property, phrase.Value, expression.Mode);
        }

        public override void Visit(ContainsExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                Visit(expression.Property);
                property = this.Tree as PropertyExpression;
            }

            Visit(expression.Phrase);
            // The phrase copy must be a ValueExpression<string>, otherwise the cast throws; unlike
            // Keyword, the value node itself goes into the new ContainsExpression.
            var phrase = ((ValueExpression<string>)this.Tree);
            this.Tree = new ContainsExpression(property, phrase);
        }
    }
}
