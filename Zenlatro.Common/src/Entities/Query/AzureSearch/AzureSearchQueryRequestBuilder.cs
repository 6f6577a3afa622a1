/*
 * Turns a GenericPropertyQueryCriteria into an AzureSearchQueryRequest that carries the query
 * text, paging, return fields and refiners. The constructor fills the builder's fields and the
 * request's settings from the criteria. Build then joins the stored keyword text and filter tree
 * into one expression. It rebuilds that expression with AzureSearchTransformVisitor, renders it to
 * a string with AzureSearchExpressionVisitor, and writes the result into the same request object.
 * The Add methods only record state, so they must run before Build to affect its output.
 */
namespace Zenlatro.Common.Entities.Query.AzureSearch
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using Zenlatro.Common.Entities.Query.Expressions;
	using Zenlatro.Common.Entities.Query.Kql;
	using Zenlatro.Common.Enums;
	using Zenlatro.Common.Interfaces;

	[Serializable]
	public class AzureSearchQueryRequestBuilder : IQueryRequestBuilder<AzureSearchQueryRequest>
	{
		private readonly AzureSearchQueryRequest _queryRequest;
		private readonly HashSet<PropertyExpression> _returnProperties;
		private Expression _expressionTree;
		private string _queryText;

		public AzureSearchQueryRequestBuilder(GenericPropertyQueryCriteria criteria)
		{
			// When there is neither text nor a filter, "*" is written back into the caller's
			// criteria object, so the caller sees that change too.
			if (string.IsNullOrEmpty(criteria.QueryText) && criteria.Filter == null)
				criteria.QueryText = "*";

			this._queryRequest = new AzureSearchQueryRequest();
			this._returnProperties = new HashSet<PropertyExpression>();

			// ImplicitAnd has no backing field here; it reads and writes the flag on the request
			// itself.
			this.ImplicitAnd = criteria.ImplicitAnd;

			this.AddQueryText(criteria.QueryText);
			if (criteria.Filter != null)
				this.AddExpression(criteria.Filter);
			this.AddOrderData(criteria.OrderBy);
			this.AddPaging(criteria.Paging);
			// AddReturnProperties throws ArgumentNullException on null, so criteria with null
			// SelectFields make the constructor fail.
			this.AddReturnProperties(criteria.SelectFields);
		}

		public bool ImplicitAnd
		{
			get { return this._queryRequest.ImplicitAnd; }
			set { this._queryRequest.ImplicitAnd = value; }
		}

		public AzureSearchQueryRequest Build(out Expression expression)
		{
			Expression resultExpression = null;
			if (!string.IsNullOrWhiteSpace(this._queryText))
			{
				// The keyword node's mode follows ImplicitAnd, ImplicitAnd when true and OrAnd
				// when false.
				resultExpression = new KeywordExpression(this._queryText, this.ImplicitAnd ? KeywordMode.ImplicitAnd : KeywordMode.OrAnd);
			}

			if (this._expressionTree != null)
			{
				if (resultExpression == null)
				{
					resultExpression = this._expressionTree;
				}
				else
				{
					// With both text and filter present, the two are joined through Expression's &
					// operator, keyword on the left.
					resultExpression &= this._expressionTree;
				}
			}

			string queryText = null;
			if (resultExpression != null)
			{
				var transformVisitor = new AzureSearchTransformVisitor();
				var visitor = new AzureSearchExpressionVisitor();
				// Transform must run first because it sets Tree, the rebuilt copy that the
				// rendering visitor walks.
				transformVisitor.Transform(resultExpression);
				transformVisitor.Tree.Accept(visitor);
				queryText = visitor.ToString();
			}

			// If the renderer quoted a bare wildcard, for example the default "*" as '*', it is
			// turned back into an unquoted *.
			queryText = queryText?.Replace("'*'", "*");

			// With no expression at all the request gets an empty string, never null.
			this._queryRequest.QueryText = queryText ?? "";
			// The HashSet means a property added twice is sent only once, by HashSet equality of
			// PropertyExpression.
			this._queryRequest.ReturnProperties = this._returnProperties.Select(p => p.Name).ToArray();
			// The caller receives the combined expression as it was before the transform copy.
			expression = resultExpression;
			return this._queryRequest;
		}

		public IQueryRequestBuilder<AzureSearchQueryRequest> AddQueryText(string queryText)
		{
			this._queryText = queryText;
			return this;
		}

		public IQueryRequestBuilder<AzureSearchQueryRequest> AddExpression(Expression expression)
		{
			this._expressionTree = expression;
			return this;
		}

		public IQueryRequestBuilder<AzureSearchQueryRequest> AddScope(List<ScopeExpression> scopes)
		{
			return this;
		}

		public IQueryRequestBuilder<AzureSearchQueryRequest> AddReturnProperties(HashSet<PropertyExpression> properties)
		{
			if (properties == null)
			{
				throw new ArgumentNullException("properties");
			}
			foreach (var property in properties)
			{
				this._returnProperties.Add(property);
			}

			return this;
		}

		public IQueryRequestBuilder<AzureSearchQueryRequest> AddOrderData(List<SortOrder> orderData)
		{
			return this;
		}

		public IQueryRequestBuilder<AzureSearchQueryRequest> AddPaging(Paging paging)
		{
			this._queryRequest.Paging = paging;
			return this;
		}

		/// <summary>
		/// Null criteria leave the request untouched. A disabled or item-less criteria clears
		/// QueryRefiners but leaves EnableQueryRefinements as it was.
		/// </summary>
		public IQueryRequestBuilder<AzureSearchQueryRequest> AddRefinementCriteria(RefinementCriteria refinementCriteria)
		{
			if (refinementCriteria != null)
			{
				if (refinementCriteria.IsEnabled == true && refinementCriteria.Items != null)
				{
					this._queryRequest.EnableQueryRefinements = true;
					// Each refinement info can map to several refinements, and SelectMany flattens
					// them into one sequence.
					var refinements = refinementCriteria.Items.SelectMany(refinementInfo => RefinementQueryHelper.MapRefinementInfoToKqlQueryRefinement(refinementInfo), (refinementInfo, refinement) => refinement);

					this._queryRequest.QueryRefiners = refinements.ToArray();
				}
				else
				{
					this._queryRequest.QueryRefiners = null;
				}
			}
			return this;
		}
	}
}
