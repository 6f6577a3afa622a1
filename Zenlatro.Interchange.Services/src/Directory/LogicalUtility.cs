using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core.Entities.Connector;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Services.Directory
{
    public static class LogicalUtility
    {
        /// <summary>
        /// Produces one expression per value, all combined with OR. Values containing spaces are
        /// tokenised further inside Build.
        /// </summary>
        public static Expression BuildOr(string propertyName, IReadOnlyList<string> propertyValues, FilterOperator filterOp)
        {
            List<Expression> expressionList = new List<Expression>();
            foreach (var propertyValue in propertyValues)
            {
                expressionList.Add(Build(propertyName, propertyValue, filterOp));
            }
            return Expression.Or(expressionList);
        }

        public static Expression BuildAnd(string propertyName, IReadOnlyList<string> propertyValues, FilterOperator filterOp)
        {
            List<Expression> expressionList = new List<Expression>();

            foreach (var propertyValue in propertyValues)
            {
                // Split(' ') keeps empty entries, so a double space or a leading space adds a term
                // for an empty string; Build's own splitting removes empty entries.
                var splitPropertyValues = propertyValue.Split(' ');
                foreach (var splitPropertyValue in splitPropertyValues)
                {
                    expressionList.Add(Build(propertyName, splitPropertyValue, filterOp));
                }
            }
            return Expression.And(expressionList);
        }

        /// <summary>
        ///  There is the generic concept of wild cards - characters that represent and match any or an undetermined amount.
        ///Within the query language - an operator extension <c>/exp/</c>extends the implementation syntax by allowing regular expressions - effectively standardizing and exposing the wild card concept.
        ///Regular expressions are a standard that already exist - once people are comfortable with the concept using regular expressions to build queries is natural and has immediate benefits.The advantage over wild cards is the ability to also indicate the position of the match.
        ///
        ///The operator portion of the syntax is a regular expression plus '/' escape character case insensitive and can contain any combination of any text - wild cards and <b>/.NET regular expression special characters/</b>.
        /// </summary>
        /// <param name="propertyName">Property Name should match with search property </param>
        /// <param name="propertyValue">Property Value</param>
        /// <param name="filterOp">Filter Operator. If filter operator id <c>Contains</c>, use <c>Regex Constains</c>. For details please visit: <see href="https://docs.microsoft.com/en-us/openspecs/sharepoint_protocols/ms-wssearchql/159e7456-1e59-4ae5-8ffd-bddc61c27260"> this page </see> </param>
        /// <returns>Query Property Expression</returns>
        public static Expression Build(string propertyName, string propertyValue, FilterOperator filterOp)
        {
            Log.Debug($"Build({propertyName}) => {propertyValue}");

            // For pattern operators, values containing spaces are split into tokens that are all
            // required, so "John Smith" becomes John AND Smith under the same operator.
            if (propertyValue.Contains(" ")
                && (filterOp == FilterOperator.StartsWith
                    || filterOp == FilterOperator.EndsWith
                    || filterOp == FilterOperator.Contains
                    || filterOp == FilterOperator.ContainsForApproleAssignment
                    || filterOp == FilterOperator.ContainsForUserGroupMemberId))
            {
                return BuildExpressionForValueWithSpaces(propertyName, propertyValue, filterOp);
            }

            switch (filterOp)
            {
                case FilterOperator.StartsWith:
                    // StartsWith uses a trailing "*" wildcard rather than the /regex/ form, e.g.
                    // "jo" becomes "jo*".
                    return new StringPropertyExpression(propertyName).Contains($"{propertyValue}*");
                case FilterOperator.EndsWith:
                    return new StringPropertyExpression(propertyName).Contains($"/.*{propertyValue}/");
                case FilterOperator.Contains:
                case FilterOperator.ContainsForApproleAssignment:
                case FilterOperator.ContainsForUserGroupMemberId:
                    return new StringPropertyExpression(propertyName).Contains($"/.*{propertyValue}.*/");
                case FilterOperator.NotEquals:
                    return new StringPropertyExpression(propertyName).NotEqualTo(propertyValue);
                // Any other operator falls back to exact equality.
                default:
                    return new StringPropertyExpression(propertyName).EqualTo(propertyValue);
            }
        }

        /// <summary>
        /// When the user enters "John Smith" - we can't directly look at the value like we can with strings like "john" or "John". In the case of "John Smith" - we need to break the string apart into tokens ("John" and "Smith") and then perform a search for people who has both tokens in their Name.
        /// </summary>
        /// <param name="propertyName"> Property Name </param>
        /// <param name="propertyValue"> Property Value </param>
        /// <param name="filterOp">Filter Operator. If filter operator id <c>Contains</c>, use <c>Regex Constains</c>. For details please visit: <see href="https://docs.microsoft.com/en-us/openspecs/sharepoint_protocols/ms-wssearchql/159e7456-1e59-4ae5-8ffd-bddc61c27260"> this page </see> </param>
        /// <returns>Composite Property Expression</returns>
        private static Expression BuildExpressionForValueWithSpaces(string propertyName, string propertyValue, FilterOperator filterOp)
        {
            List<Expression> expressions = new List<Expression>();

            Log.Debug($"BuildExpressionForValueWithSpaces({propertyName}) => {propertyValue}");

            // break value by using space and create individual expression
            foreach (var stringToken in propertyValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each token contains no spaces, so the call to Build never recurses past one
                // level.
                expressions.Add(Build(propertyName, stringToken, filterOp));
            }

            //join all expression by using AND operator
            return Expression.And(expressions);
        }
    }
}
