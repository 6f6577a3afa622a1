/*
 * Turns query criteria into a JsonQueryPathRequest. The constructor copies the filter, paging,
 * return fields and keyword mode from the criteria. Build then joins any keyword text with the
 * filter, copies the tree through JsonQueryPathTransformVisitor and writes it out with
 * JsonQueryPathExpressionVisitor. Finally it wraps the text in the criteria prefix and suffix.
 */
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zenlatro.Common.Entities.Query.Json
{
    [Serializable]
    public class JsonQueryPathRequestBuilder : IQueryRequestBuilder<JsonQueryPathRequest>
    {
        private readonly JsonQueryPathRequest _queryRequest;
        private readonly HashSet<PropertyExpression> _returnProperties;
        private Expression _expressionTree;
        private string _queryText;
        private string _criteriaPrefix = string.Empty;
        private string _criteriaSuffix = string.Empty;
        private string _propertyPrefix = string.Empty;

        /// <summary>
        /// criteria.SelectFields must not be null, because AddReturnProperties throws
        /// ArgumentNullException for a null set.
        /// </summary>
        public JsonQueryPathRequestBuilder(GenericPropertyQueryCriteria criteria, string propertyPrefix, string criteriaPrefix, string criteriaSuffix)
        {
            _queryRequest = new JsonQueryPathRequest();
            _returnProperties = new HashSet<PropertyExpression>();

            _propertyPrefix = propertyPrefix;
            _criteriaPrefix = criteriaPrefix;
            _criteriaSuffix = criteriaSuffix;

            ImplicitAnd = criteria.ImplicitAnd;
            AddExpression(criteria.Filter);
            AddOrderData(criteria.OrderBy);
            AddPaging(criteria.Paging);
            AddReturnProperties(criteria.SelectFields);
        }

        /// <summary>
        /// Stored on the request itself, and read back when Build picks the keyword mode.
        /// </summary>
        public bool ImplicitAnd { get => _queryRequest.ImplicitAnd; set => _queryRequest.ImplicitAnd = value; }

        public JsonQueryPathRequest Build(out Expression expression)
        {
            Expression queryTree = null;
            // Keyword text that is null, empty or whitespace adds no keyword node.
            if (!string.IsNullOrWhiteSpace(_queryText))
            {
                queryTree = new KeywordExpression(_queryText, ImplicitAnd ? Enums.KeywordMode.ImplicitAnd : Enums.KeywordMode.Or);
            }

            if (_expressionTree != null)
            {
                if (queryTree == null)
                {
                    queryTree = _expressionTree;
                }
                else
                {
                    // When both keyword text and a filter exist, they are joined with Expression's
                    // & operator.
                    queryTree &= _expressionTree;
                }
            }

            string queryText = null;
            if (queryTree != null)
            {
                // Both visitors are created fresh on each Build, so text from an earlier call is
                // never carried over.
                var transformVisitor = new JsonQueryPathTransformVisitor();
                var queryPathVisitor = new JsonQueryPathExpressionVisitor()
                {
                    PropertyPrefix = _propertyPrefix
                };

                transformVisitor.Transform(queryTree);
                transformVisitor.Tree.Accept(queryPathVisitor);
                // A string literal "*" is written as '*', and the replacement below turns it into
                // a bare *, so @.name == '*' becomes @.name == *.
                queryText = queryPathVisitor.ToString();
            }

            // special handling for wildcard; an asterisk between escaped quote pairs is left alone
            queryText = queryText == null ? null : Regex.Replace(queryText, "(?<!')'\\*'(?!')", "*");

            // add criteria prefix and suffix
            queryText = _criteriaPrefix + queryText + _criteriaSuffix;

            // Without a query tree, the text is just the criteria prefix followed by the suffix.
            _queryRequest.QueryText = queryText ?? "";
            // Names come from the set filled by AddReturnProperties, so additions made across
            // several calls accumulate.
            _queryRequest.ReturnProperties = _returnProperties.Select(p => p.Name).ToArray();
            // The caller receives the combined tree as built here, not the transformed copy.
            expression = queryTree;

            // Every Build returns the same request instance, so a later Build overwrites the
            // earlier result.
            return _queryRequest;
        }

        public IQueryRequestBuilder<JsonQueryPathRequest> AddQueryText(string queryText)
        {
            _queryText = queryText;
            return this;
        }

        /// <summary>
        /// Replaces any earlier expression; Build uses only the last one.
        /// </summary>
        public IQueryRequestBuilder<JsonQueryPathRequest> AddExpression(Expression expression)
        {
            _expressionTree = expression;
            return this;
        }

        public IQueryRequestBuilder<JsonQueryPathRequest> AddScope(List<Expressions.ScopeExpression> scopes)
        {
            return this;
        }

        public IQueryRequestBuilder<JsonQueryPathRequest> AddReturnProperties(HashSet<PropertyExpression> properties)
        {
            if (properties == null)
            {
                throw new ArgumentNullException(nameof(properties));
            }

            foreach (var property in properties)
            {
                _returnProperties.Add(property);
            }

            return this;
        }

        public IQueryRequestBuilder<JsonQueryPathRequest> AddOrderData(List<SortOrder> orderData)
        {
            return this;
        }

        public IQueryRequestBuilder<JsonQueryPathRequest> AddPaging(Paging paging)
        {
            _queryRequest.Paging = paging;
            return this;
        }

        public IQueryRequestBuilder<JsonQueryPathRequest> AddRefinementCriteria(Kql.RefinementCriteria refinementCriteria)
        {
            return this;
        }
    }
}
