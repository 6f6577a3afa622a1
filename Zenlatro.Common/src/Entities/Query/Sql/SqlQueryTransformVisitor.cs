/*
 * Deep-copies a query expression tree by visiting it and rebuilding each node from its rebuilt
 * children. Transform starts the walk, and each Visit leaves its result in Tree. Composite nodes
 * visit Left before Right and save Tree in between, because visiting the right side overwrites it.
 * Property nodes are recreated from their names (date properties also keep IncludeTimeValue), and
 * a node type with no override here falls through to ExpressionVisitor and throws
 * NotSupportedException. After Transform returns, Tree holds the root of the copy.
 */
using Zenlatro.Common.Entities.Query.Expressions;

namespace Zenlatro.Common.Entities.Query.Sql
{
    internal class SqlQueryTransformVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Result slot shared by all Visit methods. Each Visit overwrites it, so it is meaningful
        /// only right after a child's Accept returns, and a second Transform on the same instance
        /// replaces the earlier result.
        /// </summary>
        internal Expression Tree { get; set; }

        /// <summary>
        /// Returns nothing; callers read the rebuilt root from Tree afterwards.
        /// </summary>
        public void Transform(Expression expression)
        {
            this.Visit(expression);
        }

        /// <summary>
        /// Turns a node whose static type is only Expression into a typed call through its Accept.
        /// </summary>
        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        /// <summary>
        /// For And(Eq(Id, 5), Eq(Title, "x")), the left branch is rebuilt into Tree and saved in
        /// left before the right branch overwrites Tree. The two copies then form a new
        /// AndExpression.
        /// </summary>
        public override void Visit(AndExpression expression)
        {
            expression.Left.Accept(this);
            var left = this.Tree;
            expression.Right.Accept(this);
            var right = this.Tree;
            this.Tree = new AndExpression(left, right);
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            var left = this.Tree;
            expression.Right.Accept(this);
            var right = this.Tree;
            this.Tree = new OrExpression(left, right);
        }

        /// <summary>
        /// Reached when a caller passes a PropertyExpression-typed value, as the Contains and
        /// BeginsWith visits do. Accept then re-dispatches, so a type with its own overload, such
        /// as NumericPropertyExpression, lands on that overload.
        /// </summary>
        public override void Visit(PropertyExpression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            this.Tree = new NumericPropertyExpression(expression.Name);
        }

        /// <summary>
        /// The public constructor used here sets ValueType but not Category, so the copy does not
        /// carry the source's Category.
        /// </summary>
        public override void Visit(BooleanPropertyExpression expression)
        {
            this.Tree = new BooleanPropertyExpression(expression.Name);
        }

        /// <summary>
        /// Copies the name and IncludeTimeValue from the source property.
        /// </summary>
        public override void Visit(DatePropertyExpression expression)
        {
            this.Tree = new DatePropertyExpression(expression.Name) { IncludeTimeValue = expression.IncludeTimeValue };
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

        /// <summary>
        /// The copy keeps both the value and IncludeTimeValue.
        /// </summary>
        public override void Visit(DateValueExpression expression)
        {
            this.Tree = new DateValueExpression(expression.Value, expression.IncludeTimeValue);
        }

        /// <summary>
        /// Rebuilt through the validating (Expression, Expression) constructor, so the copy is
        /// checked again. A date equality passes because left is a DatePropertyExpression and right
        /// a DateValueExpression.
        /// </summary>
        public override void Visit(EqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = this.Tree;
            expression.Right.Accept(this);
            var right = this.Tree;
            this.Tree = new EqualExpression(left, right);
        }

        public override void Visit(NotEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = this.Tree;
            expression.Right.Accept(this);
            var right = this.Tree;
            this.Tree = new NotEqualExpression(left, right);
        }

        public override void Visit(LessThanExpression expression)
        {
            expression.Left.Accept(this);
            var left = this.Tree;
            expression.Right.Accept(this);
            var right = this.Tree;
            this.Tree = new LessThanExpression(left, right);
        }

        public override void Visit(GreaterThanExpression expression)
        {
            expression.Left.Accept(this);
            var left = this.Tree;
            expression.Right.Accept(this);
            var right = this.Tree;
            this.Tree = new GreaterThanExpression(left, right);
        }

        /// <summary>
        /// Single-child node: the inner result is taken from Tree and wrapped.
        /// </summary>
        public override void Visit(NotExpression expression)
        {
            expression.Expression.Accept(this);
            var inner = this.Tree;
            this.Tree = new NotExpression(inner);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = this.Tree;
            expression.Right.Accept(this);
            var right = this.Tree;
            this.Tree = new GreaterThanOrEqualExpression(left, right);
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            var left = this.Tree;
            expression.Right.Accept(this);
            var right = this.Tree;
            this.Tree = new LessThanOrEqualExpression(left, right);
        }

        /// <summary>
        /// The rebuilt child is converted with `as`. If it comes back as something other than a
        /// PropertyExpression, the new node gets a null property instead of an exception.
        /// </summary>
        public override void Visit(IsNullExpression expression)
        {
            expression.Property.Accept(this);
            var node = this.Tree as PropertyExpression;
            this.Tree = new IsNullExpression(node);
        }

        public override void Visit(IsNotNullExpression expression)
        {
            expression.Property.Accept(this);
            var node = this.Tree as PropertyExpression;
            this.Tree = new IsNotNullExpression(node);
        }

        /// <summary>
        /// The property is optional. When it is absent, property stays null and only the phrase is
        /// rebuilt. The phrase must come back as a StringValueExpression or the cast throws
        /// InvalidCastException. The rebuilt node keeps the mode the source had.
        /// </summary>
        public override void Visit(KeywordExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                this.Visit(expression.Property);
                property = this.Tree as PropertyExpression;
            }
            this.Visit(expression.Phrase);
            var prop = (StringValueExpression)this.Tree;
            this.Tree = new KeywordExpression(property, prop.Value, expression.Mode);

        }

        public override void Visit(ContainsExpression expression)
        {
            // Property is optional here too. The phrase must rebuild as a ValueExpression<string>,
            // so a DateValueExpression or BooleanValueExpression phrase throws
            // InvalidCastException at the cast.
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                this.Visit(expression.Property);
                property = this.Tree as PropertyExpression;
            }
            this.Visit(expression.Phrase);
            var prop = (ValueExpression<string>)this.Tree;
            // Because property is typed PropertyExpression, this binds to the (PropertyExpression,
            // Expression) constructor.
            this.Tree = new ContainsExpression(property, prop);

        }


        /// <summary>
        /// Same steps as the Contains visit: the rebuilt phrase must be a
        /// ValueExpression&lt;string&gt;, and the node is recreated through the
        /// (PropertyExpression, Expression) constructor.
        /// </summary>
        public override void Visit(BeginsWithExpression expression)
        {
            PropertyExpression property = null;
            if (expression.Property != null)
            {
                this.Visit(expression.Property);
                property = this.Tree as PropertyExpression;
            }
            this.Visit(expression.Phrase);
            var prop = (ValueExpression<string>)this.Tree;
            this.Tree = new BeginsWithExpression(property, prop);
        }
    }
}
