/*
 * Builds a KeywordQueryRequest from KeywordQueryCriteria. The constructor loads the criteria into
 * builder state through the Add methods; each returns the builder for chaining and can be called
 * again before Build to replace or extend that state. Build combines the keyword text and the
 * filter tree into one expression, passes it through KqlTransformVisitor and renders the result
 * with KqlExpressionVisitor. It then appends content-source scope clauses and, when requested, a
 * fixed content-class clause. The request object is created once and reused, so each Build call
 * overwrites its query text and return properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.Kql
{
    [Serializable]
    public class KqlQueryRequestBuilder : IQueryRequestBuilder<KeywordQueryRequest>
    {
        private readonly bool _appendDefaultScope;
        private readonly KeywordQueryRequest _queryRequest;
        private readonly HashSet<PropertyExpression> _returnProperties;
        private readonly ContnetSourceData _contentSource;
        private Expression _expressionTree;
        private string _queryText;
        private List<ScopeExpression> _scopeExpression;

        public KqlQueryRequestBuilder(KeywordQueryCriteria criteria)
        {
            _appendDefaultScope = criteria.IncludeDefaultScope;

            // The caller's criteria object is modified: an empty or null QueryText is set to *
            // before it is stored.
            if (string.IsNullOrEmpty(criteria.QueryText))
            {
                criteria.QueryText = "*";
            }

            _contentSource = Entities.Query.Kql.ContnetSourceData.Create();
            _queryRequest = new KeywordQueryRequest();
            _returnProperties = new HashSet<PropertyExpression>();
            _scopeExpression = new List<ScopeExpression>();
            // ImplicitAnd writes straight into the request, so the request must already exist at
            // this point.
            ImplicitAnd = criteria.ImplicitAnd;

            AddQueryText(criteria.QueryText);
            AddExpression(criteria.Filter);
            AddOrderData(criteria.OrderBy);
            AddPaging(criteria.Paging);
            // SelectFields must not be null, because AddReturnProperties throws
            // ArgumentNullException for it.
            AddReturnProperties(criteria.SelectFields);
            AddRefinementCriteria(criteria.Refinement);
        }

        public bool ImplicitAnd { get { return _queryRequest.ImplicitAnd; } set { _queryRequest.ImplicitAnd = value; } }

        public KeywordQueryRequest Build(out Expression expression)
        {
            Expression kqlExpression = null;
            if (!string.IsNullOrWhiteSpace(_queryText))
            {
                // Whitespace-only text adds no keyword node; ImplicitAnd selects KeywordMode.And
                // when true and Or otherwise.
                kqlExpression = new KeywordExpression(_queryText, ImplicitAnd ? KeywordMode.And : KeywordMode.Or);
            }

            if (_expressionTree != null)
            {
                if (kqlExpression == null)
                {
                    kqlExpression = _expressionTree;
                }
                else
                {
                    // When both parts exist they are combined with the Expression type's &
                    // operator, giving one tree for the keyword text and the filter.
                    kqlExpression &= _expressionTree;
                }

            }

            string query = null;
            if (kqlExpression != null)
            {
                var transformVisitor = new KqlTransformVisitor();
                var kqlExpressionVisitor = new KqlExpressionVisitor();

                // Rendering uses the tree exposed by transformVisitor.Tree, while the out
                // parameter later receives the untransformed kqlExpression.
                transformVisitor.Transform(kqlExpression);

                transformVisitor.Tree.Accept(kqlExpressionVisitor);
                query = kqlExpressionVisitor.ToString();
            }

            if (_scopeExpression != null && _scopeExpression.Count > 0)
            {
                // Each scope becomes contentsource:"name", using the builder's content-source name
                // for a DefaultScopeExpression; for example, scopes A and B give
                // contentsource:"A",contentsource:"B".
                var scopeStr = string.Join(",", _scopeExpression.ConvertAll((s) => {
                    return "contentsource:\"" +
                        (s is DefaultScopeExpression
                       ? _contentSource.ContentSourceName
                       : s.Value
                       )
                   + "\"";
                }));

                // The rendered query and the scope list are each parenthesised and joined with
                // AND.
                query = "(" + query + ") AND (" + scopeStr + ")";
            }

            // When there is neither an expression nor a scope, the query falls back to match-all
            // *.
            query = query ?? "*";
            // Every '*' wrapped in single quotes becomes a bare *, so ("Title"='*') becomes
            // ("Title"=*). With IncludeDefaultScope set, the query is further ANDed with a clause
            // limiting contentclass to generic list items, document library items and event items.
            query = _appendDefaultScope ? "(" + query.Replace("'*'", "*") + ") AND (contentclass:STS_ListItem_GenericList OR contentclass:STS_ListItem_DocumentLibrary OR contentclass:STS_ListItem_Events)" : query.Replace("'*'", "*");
            _queryRequest.QueryText = query;
            // Only names are sent: each PropertyExpression in the set contributes its Name.
            _queryRequest.ReturnProperties = _returnProperties.Select(p => p.Name).ToArray();

            expression = kqlExpression;
            return _queryRequest;
        }

        public IQueryRequestBuilder<KeywordQueryRequest> AddQueryText(string queryText)
        {
            _queryText = queryText;
            return this;
        }

        public IQueryRequestBuilder<KeywordQueryRequest> AddExpression(Expression expression)
        {
            _expressionTree = expression;
            return this;
        }

        public IQueryRequestBuilder<KeywordQueryRequest> AddScope(List<ScopeExpression> scopes)
        {
            // Replaces rather than appends: the list is stored as given, and a null or empty list
            // means Build adds no scope clause.
            _scopeExpression = scopes;
            return this;
        }

        public IQueryRequestBuilder<KeywordQueryRequest> AddReturnProperties(HashSet<PropertyExpression> properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException("properties");
            }

            // Adds to the properties already present; the set is never cleared between calls.
            foreach (var p in properties)
            {
                _returnProperties.Add(p);
            }

            return this;
        }

        public IQueryRequestBuilder<KeywordQueryRequest> AddOrderData(List<SortOrder> orderData)
        {
            return this;
        }

        public IQueryRequestBuilder<KeywordQueryRequest> AddPaging(Paging paging)
        {
            _queryRequest.Paging = paging;
            return this;
        }

        public IQueryRequestBuilder<KeywordQueryRequest> AddRefinementCriteria(RefinementCriteria refinementCriteria)
        {
            // A null criteria leaves the request's refinement settings untouched.
            if (refinementCriteria != null)
            {
                if (refinementCriteria.IsEnabled && refinementCriteria.Items != null)
                {
                    _queryRequest.EnableQueryRefinements = true;

                    // Each refinement item may map to several KqlQueryRefinement objects;
                    // SelectMany flattens them into one array, keeping item order.
                    var refinements = refinementCriteria.Items.SelectMany(refinementInfo => RefinementQueryHelper.MapRefinementInfoToKqlQueryRefinement(refinementInfo), (refinementInfo, refinement) => refinement);
                    _queryRequest.QueryRefiners = refinements.ToArray();
                }
                else
                {
                    // Disabled or itemless criteria clear the refiners but leave
                    // EnableQueryRefinements as it was.
                    _queryRequest.QueryRefiners = null;
                }
            }

            return this;
        }
    }
}
