/*
 * Assembles an AzureTableQueryRequest from GenericPropertyQueryCriteria. The constructor takes the
 * filter, paging, selected fields and implicit-and flag from the criteria. Build combines any free
 * text, wrapped as a KeywordExpression, with the filter tree. It runs the result through
 * AzureTableQueryTransformVisitor and renders the transformed tree with
 * AzureTableQueryExpressionVisitor. The scope, ordering and refinement methods accept their input
 * and keep nothing. Each Add method returns the builder for chaining and changes the state that
 * the next Build reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Kql;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.AzureTable
{
    [Serializable]
    public class AzureTableQueryRequestBuilder :  IQueryRequestBuilder<AzureTableQueryRequest>
    {
        /// <summary>
        /// One request object is created per builder, and every Build call fills in and returns
        /// this same instance.
        /// </summary>
        private readonly AzureTableQueryRequest _queryRequest;
        /// <summary>
        /// Membership follows PropertyExpression.Equals and GetHashCode, so properties whose names
        /// differ only in case collapse into one entry.
        /// </summary>
        private readonly HashSet<PropertyExpression> _returnProperties;

        private Expression _expressionTree;
        private string _queryText;

        public AzureTableQueryRequestBuilder(GenericPropertyQueryCriteria criteria)
        {
            _queryRequest = new AzureTableQueryRequest();
            _returnProperties = new HashSet<PropertyExpression>();
            ImplicitAnd = criteria.ImplicitAnd;
            AddExpression(criteria.Filter);
            AddOrderData(criteria.OrderBy);
            AddPaging(criteria.Paging);
            // AddReturnProperties throws ArgumentNullException when SelectFields is null, so the
            // criteria must supply a set, even an empty one.
            AddReturnProperties( criteria.SelectFields);
        }

        public bool ImplicitAnd
        {
            get { return _queryRequest.ImplicitAnd; }
            set { _queryRequest.ImplicitAnd = value; }
        }

        public AzureTableQueryRequest Build(out Expression expression)
        {
            Expression keywordExpression = null;
            // Null, empty or whitespace-only text adds no keyword node.
            if (!String.IsNullOrWhiteSpace(_queryText))
            {
                keywordExpression = new KeywordExpression(_queryText, ImplicitAnd ? KeywordMode.ImplicitAnd : KeywordMode.ExplicitOr);
            }

            if (_expressionTree != null)
            {
                // With only a filter, the filter stands alone; with both, the keyword node is
                // joined to the filter by the & operator.
                keywordExpression = (keywordExpression == null)
                    ? _expressionTree
                    : keywordExpression & _expressionTree;
            }

            string queryText = null;
            if (keywordExpression != null)
            {
                var transformVisitor = new AzureTableQueryTransformVisitor();
                var queryExpressionVisitor = new AzureTableQueryExpressionVisitor();
                // The transform must run first, because rendering reads transformVisitor.Tree
                // rather than the untransformed expression.
                transformVisitor.Transform(keywordExpression);
                transformVisitor.Tree.Accept(queryExpressionVisitor);
                queryText = queryExpressionVisitor.ToString();
            }


            // A quoted lone asterisk is turned into a bare "*". Note that this runs after single
            // quotes have been escaped, so an asterisk between escaped quote pairs is left alone.
            queryText = queryText == null ? null : Regex.Replace(queryText, "(?<!')'\\*'(?!')", "*");

            // When there is neither text nor filter, QueryText is an empty string, never null.
            _queryRequest.QueryText = queryText ?? "";
            // Names are read at build time, and their order follows HashSet enumeration.
            _queryRequest.ReturnProperties = (from p in _returnProperties
                                              select p.Name).ToArray();
            // The caller receives the combined expression as it was before the transform, or null
            // when neither text nor filter was given.
            expression = keywordExpression;

            return _queryRequest;
        }

        public IQueryRequestBuilder<AzureTableQueryRequest> AddQueryText(string queryText)
        {
            // Replaces any earlier text rather than appending to it.
            _queryText = queryText;
            return this;
        }

        public IQueryRequestBuilder<AzureTableQueryRequest> AddExpression(Expression expression)
        {
            // Replaces the filter tree set by the constructor or by an earlier call; the two are
            // not combined.
            _expressionTree = expression;
            return this;
        }

        public IQueryRequestBuilder<AzureTableQueryRequest> AddScope(List<ScopeExpression> scopes)
        {
            // Scopes are ignored for Azure Table requests.
            return this;
        }

        public IQueryRequestBuilder<AzureTableQueryRequest> AddReturnProperties(HashSet<PropertyExpression> properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            // Adds to the set already held, so repeated calls accumulate properties and never
            // remove any.
            foreach (var property in properties)
            {
                _returnProperties.Add(property);
            }
            return this;
        }

        public IQueryRequestBuilder<AzureTableQueryRequest> AddOrderData(List<SortOrder> orderData)
        {
            // Ordering data is discarded, so the request carries no sort order.
            return this;
        }

        public IQueryRequestBuilder<AzureTableQueryRequest> AddPaging(Paging paging)
        {
            _queryRequest.Paging = paging;
            return this;
        }

        public IQueryRequestBuilder<AzureTableQueryRequest> AddRefinementCriteria(RefinementCriteria refinementCriteria)
        {
            return this;
        }
    }
}
