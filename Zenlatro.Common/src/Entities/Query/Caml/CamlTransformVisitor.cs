/*
 * Rebuilds a filter expression tree into a new tree for CAML rendering and simplifies negation on
 * the way. Each Visit overload transforms its children first, reads Tree right after each child,
 * and then overwrites Tree with its own new node. Tree thus acts as the return value of every call
 * and ends up holding the root. Property and value nodes are copied with their flags, And or Or
 * over two negations is rewritten by De Morgan's laws, and double negations cancel. Keyword,
 * contains, in and begins-with nodes without a property default to a "title" string property. Call
 * Transform, then read Tree.
 */
using Zenlatro.Common.Entities.Query.Expressions;
using NotExpression = Zenlatro.Common.Entities.Query.Expressions.NotExpression;
using OrExpression = Zenlatro.Common.Entities.Query.Expressions.OrExpression;

namespace Zenlatro.Common.Entities.Query.Caml
{
    internal class CamlTransformVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Shared result slot for all overloads: it holds the last node built and, after Transform,
        /// the new root. It is not cleared between calls.
        /// </summary>
        public Expression Tree { get; set; }

        public void Transform(Expression expression)
        {
            // Starts the recursive walk; the result is left in Tree rather than returned.
            Visit(expression);
        }

        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        public override void Visit(AndExpression expression)
        {
            // Left must be captured before the right child is visited, because that visit
            // overwrites Tree.
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            // And(Not a, Not b) becomes Not(Or(a, b)); when only one side is negated, the And is
            // rebuilt as it was. Under an outer Not, as in Not(And(Not a, Not b)), the Not
            // overload then unwraps this result to Or(a, b), leaving no Not for the CAML renderer.
            if (left is NotExpression && right is NotExpression)
            {
                Tree = new NotExpression(
                    new OrExpression(((NotExpression)left).Expression, ((NotExpression)right).Expression));
            }
            else
            {
                Tree = new AndExpression(left, right);
            }
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            var left = Tree;

            expression.Right.Accept(this);
            var right = Tree;

            // The mirror rule: Or(Not a, Not b) becomes Not(And(a, b)), which an enclosing Not can
            // then unwrap.
            if (left is NotExpression && right is NotExpression)
            {
                Tree = new NotExpression(new AndExpression(((NotExpression)left).Expression, ((NotExpression)right).Expression));
            }
            else
            {
                Tree = new OrExpression(left, right);
            }
        }

        public override void Visit(PropertyExpression expression)
        {
            // Forwards through Accept so the typed overloads below do the copying.
            expression.Accept(this);
        }

        public override void Visit(NumericPropertyExpression expression)
        {
            // LookupId is carried over so that the CAML renderer still emits the LookupId
            // attribute for this field.
            var lpExpression = new NumericPropertyExpression(expression.Name) {LookupId = expression.LookupId};
            Tree = lpExpression;
        }

        public override void Visit(BooleanPropertyExpression expression)
        {
            Tree = new BooleanPropertyExpression(expression.Name);
        }

        public override void Visit(DatePropertyExpression expression) 
        {
            Tree = new DatePropertyExpression(expression.Name);
        }

        public override void Visit(DoublePropertyExpression expression)
        {
            Tree = new DoublePropertyExpression(expression.Name);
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

        public override void Visit(EnumerableStringValueExpression expression)
        {
            Tree = new EnumerableStringValueExpression(expression.Value);
        }

        public override void Visit(EnumerableNumericValueExpression expression)
        {
            Tree = new EnumerableNumericValueExpression(expression.Value);
        }

        public override void Visit(BooleanValueExpression expression)
        {
            Tree = new BooleanValueExpression(expression.Value);
        }

        public override void Visit(DateValueExpression expression)
        {
            // IncludeTimeValue is copied. The DateTime value keeps its Kind, which the renderer
            // checks before converting to UTC.
            var expr = new DateValueExpression(expression.Value) {IncludeTimeValue = expression.IncludeTimeValue};
            Tree = expr;
        }

        public override void Visit(DoubleValueExpression expression)
        {
            Tree = new DoubleValueExpression(expression.Value);
        }

        public override void Visit(EqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;

            expression.Right.Accept(this);
            Expression right = Tree;

            // Comparisons only rebuild the same node type from their transformed operands; the
            // operands are neither swapped nor simplified.
            Tree = new EqualExpression(left, right);
        }

        public override void Visit(NotEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;

            expression.Right.Accept(this);
            Expression right = Tree;

            Tree = new NotEqualExpression(left, right);
        }

        public override void Visit(LessThanExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;

            expression.Right.Accept(this);
            Expression right = Tree;

            Tree = new LessThanExpression(left, right);
        }

        public override void Visit(GreaterThanExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;

            expression.Right.Accept(this);
            Expression right = Tree;

            Tree = new GreaterThanExpression(left, right);
        }

        public override void Visit(NotExpression expression)
        {
            // The child is transformed first, so nested rewrites are already applied. Not(Not a)
            // makes the inner visit yield Not(a), and the outer visit unwraps that to a; three
            // Nots reduce to one.
            expression.Expression.Accept(this);
            Expression child = Tree;

            if (child is NotExpression)
            {
                Tree = ((NotExpression)child).Expression;
            }
            else
            {
                Tree = new NotExpression(child);
            }
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;

            expression.Right.Accept(this);
            Expression right = Tree;

            Tree = new GreaterThanOrEqualExpression(left, right);
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            expression.Left.Accept(this);
            Expression left = Tree;

            expression.Right.Accept(this);
            Expression right = Tree;

            Tree = new LessThanOrEqualExpression(left, right);
        }

        public override void Visit(IsNullExpression expression)
        {
            expression.Property.Accept(this);
            // The as cast yields null when the transformed child is not a property, and that null
            // is stored in the new node.
            var property = Tree as PropertyExpression;

            Tree = new IsNullExpression(property);
        }

        public override void Visit(IsNotNullExpression expression)
        {
            expression.Property.Accept(this);
            var property = Tree as PropertyExpression;

            Tree = new IsNotNullExpression(property);
        }

        public override void Visit(KeywordExpression expression)
        {
            if (expression.Property == null)
            {
                // A missing property defaults to a lower-case "title" string property, visited so
                // that Tree holds its copy.
                Visit(PropertyExpression.CreateStringProperty("title"));
            }
            else
            {
                Visit(expression.Property);
            }
            var property = Tree as PropertyExpression;

            Visit(expression.Phrase);
            // The phrase must transform into a ValueExpression<string>; any other node makes this
            // cast throw InvalidCastException. The rebuilt keyword stores the plain string and
            // keeps Mode.
            var phrase = (ValueExpression<string>)Tree;

            var tspExp = new KeywordExpression(property, phrase.Value, expression.Mode);

            Tree = tspExp;
        }

        public override void Visit(ContainsExpression expression)
        {
            if (expression.Property == null)
            {
                Visit(PropertyExpression.CreateStringProperty("title"));
            }
            else
            {
                Visit(expression.Property);
            }
            var property = Tree as PropertyExpression;
            
            Visit(expression.Phrase);
            // Unlike Keyword, the phrase stays whatever node it became, so the renderer's
            // string-phrase check decides later whether anything is written.
            Expression phrase = Tree;

            Expression exp = new ContainsExpression(property, phrase);

            Tree = exp;
        }

        public override void Visit(InExpression expression)
        {
            if (expression.Property == null)
            {
                Visit(PropertyExpression.CreateStringProperty("title"));
            }
            else
            {
                Visit(expression.Property);
            }
            var property = Tree as PropertyExpression;
            
            Visit(expression.Phrase);
            Expression phrase = Tree;

            // Same steps as Contains: default or transformed property, then the phrase node as it
            // came out.
            Expression exp = new InExpression(property, phrase);

            Tree = exp;
        }

        public override void Visit(BeginsWithExpression expression)
        {
            if (expression.Property == null)
            {
                Visit(PropertyExpression.CreateStringProperty("title"));
            }
            else
            {
                Visit(expression.Property);
            }
            var property = Tree as PropertyExpression;
            
            Visit(expression.Phrase);
            Expression phrase = Tree;

            // Same steps again, producing a fresh BeginsWith node with the defaulted or
            // transformed property.
            Expression exp = new BeginsWithExpression(property, phrase);
            Tree = exp;
        }
    }
}
