/*
 * Rebuilds an expression tree as a fresh copy, node by node, bottom up. Each Visit overload leaves
 * its rebuilt node in the single Tree property. Composite nodes visit a child, read Tree, then
 * visit the next child and read Tree again before building their own node, so the order of those
 * steps matters. Call Transform, then read Tree. An InExpression with no property gets a default
 * string property.
 */
namespace Zenlatro.Common.Entities.Query.AzureSearch
{
	using Zenlatro.Common.Entities.Query.Expressions;
	using Zenlatro.Common.Enums;

	internal class AzureSearchTransformVisitor : ExpressionVisitor
	{
		/// <summary>
		/// Holds only the most recently rebuilt node; after Transform it is the root of the copy.
		/// </summary>
		internal Expression Tree { get; set; }

		public void Transform(Expression expression)
		{
			this.Visit(expression);
		}

		public override void Visit(Expression expression)
		{
			// Double dispatch: the node's Accept picks the Visit overload that matches its
			// concrete type.
			expression.Accept(this);
		}

		public override void Visit(EnumerableStringValueExpression expression)
		{
			this.Tree = new EnumerableStringValueExpression(expression.Value);
		}

		public override void Visit(AndExpression expression)
		{
			expression.Left.Accept(this);
			// The left result must be saved here because visiting the right child overwrites Tree.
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

		public override void Visit(PropertyExpression expression)
		{
			// The node itself is handed back to Accept, so the node decides which overload handles
			// it.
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

		public override void Visit(NotExpression expression)
		{
			expression.Expression.Accept(this);
			var left = this.Tree;
			this.Tree = new NotExpression(left);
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

		public override void Visit(IsNullExpression expression)
		{
			expression.Property.Accept(this);
			// If the rebuilt child is not a PropertyExpression, the new node gets a null property.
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
			PropertyExpression property = null;
			if (expression.Property != null)
			{
				// A missing property stays null in the copy rather than being replaced.
				this.Visit(expression.Property);
				property = this.Tree as PropertyExpression;
			}

			this.Visit(expression.Phrase);
			// A hard cast: a phrase that does not rebuild to a StringValueExpression throws
			// InvalidCastException here.
			var phrase = (StringValueExpression)this.Tree;
			// Every keyword node is rebuilt with the mode the builder chose for its own query text.
			this.Tree = new KeywordExpression(property, phrase.Value, expression.Mode);
		}

		public override void Visit(ContainsExpression expression)
		{
			PropertyExpression property = null;
			if (expression.Property != null)
			{
				this.Visit(expression.Property);
				property = this.Tree as PropertyExpression;
			}

			this.Visit(expression.Phrase);
			// Unlike the keyword case, any ValueExpression<string> is accepted as the phrase.
			var phrase = (ValueExpression<string>)this.Tree;
			this.Tree = new ContainsExpression(property, phrase);
		}//Visit(ContainsExpression)

		public override void Visit(BeginsWithExpression expression)
		{
			PropertyExpression property = null;
			if (expression.Property != null)
			{
				this.Visit(expression.Property);
				property = this.Tree as PropertyExpression;
			}

			this.Visit(expression.Phrase);
			var phrase = (ValueExpression<string>)this.Tree;
			this.Tree = new BeginsWithExpression(property, phrase);
		}

		public override void Visit(InExpression expression)
		{
			if (expression.Property == null)
			{
				//az_search requires a property in which key phrase must be searched against, applied default RowKey for Personas table
				this.Visit(PropertyExpression.CreateStringProperty("RowKey"));
			}
			else
			{
				this.Visit(expression.Property);
			}

			// Tree now holds either the rebuilt property or the default one from the branch above.
			var property = this.Tree as PropertyExpression;
			this.Visit(expression.Phrase);
			// The phrase is not cast, so any rebuilt value node, such as an
			// EnumerableStringValueExpression, is kept as is.
			Expression phrase = new InExpression(property, this.Tree);
			this.Tree = phrase;
		}
	}
}
