/*
 * Collects query criteria and turns them into a SqlQueryRequest. The constructor records the
 * filter expression, paging, select fields and keyword mode from the criteria; AddQueryText can
 * add keyword text afterwards. Build reads that state only when called: it joins the keyword
 * expression and the filter with AND, then runs SqlQueryTransformVisitor over the result. It
 * renders the transformed tree through SqlQueryExpressionVisitor, using the table alias as a
 * property prefix, and fills the request. AddScope, AddOrderData and AddRefinementCriteria return
 * the builder without recording anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Common.Entities.Query.Sql
{
    [Serializable]
    public class SqlQueryRequestBuilder : IQueryRequestBuilder<SqlQueryRequest>
    {
        #region Member Variables
            private readonly SqlQueryRequest _queryRequest;
            private readonly HashSet<PropertyExpression> _returnProperties;
            private Expression _expressionTree;
            private string _queryText;
            /// <summary>
            /// Empty or null means property names are emitted without any prefix.
            /// </summary>
            private string _tableAlias = string.Empty;
        #endregion

        #region Constructor
            /// <summary>
            /// The criteria argument is dereferenced immediately, and a null SelectFields makes
            /// AddReturnProperties throw ArgumentNullException.
            /// </summary>
            public SqlQueryRequestBuilder(GenericPropertyQueryCriteria criteria, string aliasTableName)
            {
                //Instantiate the request
                _queryRequest = new SqlQueryRequest();

                //Instantiate the collection of properties
                _returnProperties = new HashSet<PropertyExpression>();

                //Save the table alias
                _tableAlias = aliasTableName;

                //Determine how multiple tokens should be handled (e.g.: the phrase is applied against each token as implicit OR)
                ImplicitAnd = criteria.ImplicitAnd;

                //Process the QueryCriteria
                AddExpression(criteria.Filter);
                AddOrderData(criteria.OrderBy);
                AddPaging(criteria.Paging);
                AddReturnProperties(criteria.SelectFields);
            }
        #endregion

        #region IQueryRequestBuilder Members
            /// <summary>
            /// Stored straight on the request, so the value Build sees picks between
            /// KeywordMode.ImplicitAnd and ImplicitOr.
            /// </summary>
            public bool ImplicitAnd
            {
                get { return _queryRequest.ImplicitAnd;  }
                set { _queryRequest.ImplicitAnd = value; }
            }

            /// <summary>
            /// The out expression is the combined tree before transformation, or null when there is
            /// neither text nor filter. The same request instance is returned and overwritten on
            /// every call.
            /// </summary>
            public SqlQueryRequest Build(out Expression expression)
            {
                //Combine the query text into the expression tree if supplied
                Expression copy = null;
                // Whitespace-only keyword text is ignored, the same as none.
                if (!string.IsNullOrWhiteSpace(_queryText))
                    copy = new KeywordExpression(_queryText, ImplicitAnd ? Enums.KeywordMode.ImplicitAnd : Enums.KeywordMode.ImplicitOr);

                if (_expressionTree != null)
                {
                    // When both are present they are combined with &=, keyword expression on the
                    // left.
                    if (copy == null)
                        copy = _expressionTree;
                    else
                        copy &= _expressionTree;
                }
                
                //Convert the query expression to SQL language
                string queryText = null;
                if (copy != null)
                {
                    var transformer = new SqlQueryTransformVisitor();
                    var generator = new SqlQueryExpressionVisitor();

                    // The alias plus a dot is trimmed, so " t" becomes "t." and names render as
                    // "t.Name".
                    if (string.IsNullOrEmpty(_tableAlias))
                        generator.PropertyPrefix = "";
                    else
                        generator.PropertyPrefix = (_tableAlias + ".").Trim(); ;

                    // Generation runs over transformer.Tree, not the copy, so the transformed
                    // shape reaches the SQL while the caller's out expression stays untransformed.
                    transformer.Transform(copy);
                    transformer.Tree.Accept(generator);
                    queryText = generator.ToString();
                }

                //Fix up the wildcard if the keyword text was escaped; an asterisk between escaped quote pairs is left alone
                if (queryText != null)
                    queryText = Regex.Replace(queryText, "(?<!')'\\*'(?!')", "*");

                //Save the Query
                _queryRequest.QueryText = queryText ?? "";

                //Save the Select columns
                _queryRequest.ReturnProperties = _returnProperties.Select(p => p.Name).ToArray();

                //Return the query expression and request
                expression = copy;
                // Callers holding an earlier result see it change if Build runs again.
                return _queryRequest;
            }

            public IQueryRequestBuilder<SqlQueryRequest> AddQueryText(string queryText)
            {
                // Replaces any previous text; it takes effect only at the next Build.
                _queryText = queryText;
                return this;
            }

            public IQueryRequestBuilder<SqlQueryRequest> AddExpression(Expression expression)
            {
                // Replaces the filter the constructor took from the criteria rather than combining
                // with it.
                _expressionTree = expression;
                return this;
            }

            public IQueryRequestBuilder<SqlQueryRequest> AddScope(List<ScopeExpression> scopes)
            {
                return this;
            }

            /// <summary>
            /// Duplicates collapse according to PropertyExpression equality, and the order of
            /// ReturnProperties follows the set's enumeration.
            /// </summary>
            public IQueryRequestBuilder<SqlQueryRequest> AddReturnProperties(HashSet<PropertyExpression> properties)
            {
                if (properties == null)
                    throw new ArgumentNullException(nameof(properties));

                foreach (var property in properties)
                    _returnProperties.Add(property);
                
                return this;
            }

            public IQueryRequestBuilder<SqlQueryRequest> AddOrderData(List<SortOrder> orderData)
            {
                return this;
            }

            public IQueryRequestBuilder<SqlQueryRequest> AddPaging(Paging paging)
            {
                // Passed through unchanged and may be null.
                _queryRequest.Paging = paging;
                return this;
            }

            public IQueryRequestBuilder<SqlQueryRequest> AddRefinementCriteria(Kql.RefinementCriteria refinementCriteria)
            {
                //No refiners for this class
                return this;
            }
        #endregion
    }
}
