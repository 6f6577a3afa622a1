/*
 * Collects search criteria into an AzureSearchQueryRequest and, in Build, turns the keyword text
 * and the filter expression into one filter string. The constructor passes each part of the
 * criteria through the Add methods, which keep it in fields or write it straight onto the request.
 * Build joins the keyword and filter trees with AND, passes the result through
 * AzureSearchTransformVisitor, and renders the transformed tree with
 * AzureSearchExpressionFilterVisitor. Every Build call returns the same request object,
 * overwriting its text and return properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Query.AzureSearch;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Kql;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.AzureSearch
{
    [Serializable]
    public class AzureSearchQueryFilterRequestBuilder : IQueryRequestBuilder<AzureSearchQueryRequest>
    {
        private readonly AzureSearchQueryRequest _queryRequest;
        private readonly HashSet<PropertyExpression> _returnProperties;
        private Expression _expressionTree;
        private string _queryText;

        public AzureSearchQueryFilterRequestBuilder(GenericPropertyQueryCriteria criteria)
        {
            // Changes the caller's criteria: with neither text nor filter the text becomes "true",
            // so Build still creates a keyword. Whitespace-only text is not replaced here, and
            // Build skips it, which leaves QueryText empty.
            if (string.IsNullOrEmpty(criteria.QueryText) && criteria.Filter == null)
            {
                criteria.QueryText = "true";
            }

            this._queryRequest = new AzureSearchQueryRequest();
            this._returnProperties = new HashSet<PropertyExpression>();
            this.ImplicitAnd = criteria.ImplicitAnd;

            AddQueryText(criteria.QueryText);
            if(criteria.Filter != null) AddExpression(criteria.Filter);
            AddOrderData(criteria.OrderBy);
            AddPaging(criteria.Paging);
            // SelectFields must not be null: AddReturnProperties throws ArgumentNullException, so
            // construction fails.
            AddReturnProperties(criteria.SelectFields);
        }

        /// <summary>
        /// Stored only on the request, so the flag and the request always agree; Build reads it to
        /// choose the keyword mode.
        /// </summary>
        public bool ImplicitAnd
        {
            get { return this._queryRequest.ImplicitAnd; }
            set { this._queryRequest.ImplicitAnd = value; }
        }

        /// <summary>
        /// The out parameter receives the combined tree before transformation, or null when there
        /// was neither text nor filter.
        /// </summary>
        public AzureSearchQueryRequest Build(out Expression expression)
        {
            //First Build a resulting expression tree from _queryText and _expressionTree
            Expression expressionTree = null;

            if (!string.IsNullOrWhiteSpace(this._queryText))
            {
                expressionTree = new KeywordExpression(this._queryText, this.ImplicitAnd ? KeywordMode.ImplicitAnd: KeywordMode.ImplicitOr);
            }

            if (this._expressionTree != null)
            {
                if (expressionTree == null)
                {
                    expressionTree = this._expressionTree;
                }
                else
                {
                    // Keyword first, filter second, joined by the & operator defined for
                    // Expression.
                    expressionTree &= this._expressionTree;
                }
            }

            string filter = null;

            if (expressionTree != null)
            {
                var transformer = new AzureSearchTransformVisitor();
                var visitor = new AzureSearchExpressionFilterVisitor();
                // Transform has to run before Accept: the filter visitor renders transformer.Tree,
                // the transformed result, not expressionTree.
                transformer.Transform(expressionTree);
                transformer.Tree.Accept(visitor);
                filter = visitor.ToString();
            }

            // Replaces every occurrence of 'true' with its quotes by a bare true; the match is
            // case-sensitive.
            filter = filter?.Replace("'true'", "true");
            this._queryRequest.QueryText = filter ?? "";
            // Only the Name of each property is sent; the HashSet has already dropped duplicates
            // by PropertyExpression equality.
            this._queryRequest.ReturnProperties = this._returnProperties.Select(p => p.Name).ToArray();
            expression = expressionTree;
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

        /// <summary>
        /// Adds to the stored set rather than replacing it, so repeated calls accumulate
        /// properties.
        /// </summary>
        public IQueryRequestBuilder<AzureSearchQueryRequest> AddReturnProperties(HashSet<PropertyExpression> properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }

            foreach (var p in properties)
            {
                this._returnProperties.Add(p);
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
        /// A null argument leaves the request unchanged. Enabled criteria with items turn
        /// refinements on and flatten each item's mapped refinements into one array; otherwise the
        /// refiners are cleared, while EnableQueryRefinements keeps whatever value it had.
        /// </summary>
        public IQueryRequestBuilder<AzureSearchQueryRequest> AddRefinementCriteria(RefinementCriteria refinementCriteria)
        {
            if(refinementCriteria != null)
            {
                if (refinementCriteria.IsEnabled && refinementCriteria.Items != null)
                {
                    _queryRequest.EnableQueryRefinements = true;
                    var kqlRefine = refinementCriteria.Items.SelectMany(refinementInfo =>
                            Query.Kql.RefinementQueryHelper.MapRefinementInfoToKqlQueryRefinement(refinementInfo),
                        (refinementInfo, refinement) => refinement);
                    _queryRequest.QueryRefiners = kqlRefine.ToArray();
                }
                else
                {
                    _queryRequest.QueryRefiners = null;
                }
            }
            return this;
        }
    }
}
