/*
 * Turns filter values into query expression trees over one string property. BuildOr and BuildAnd
 * combine one Build result per value or per word, and Build maps a FilterOperator to a comparison,
 * passing values that contain spaces under pattern operators to a helper that ANDs each word back
 * through Build.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Portal.Common.Enums;
using System.Collections.Generic;
namespace Zenlatro.Portal.Common.Utilities
{
    public static class LogicalUtility
    {
        public static Expression BuildOr(string propertyName, IReadOnlyList<string> propertyValues, FilterOperator filterOp)
        {
            var expressions = new List<Expression>();

            foreach (var propertyValue in propertyValues)
            {
                expressions.Add(Build(propertyName, propertyValue, filterOp));
            }

            return Expression.Or(expressions);
        }

        public static Expression BuildAnd(string propertyName, IReadOnlyList<string> propertyValues, FilterOperator filterOp)
        {
            var expressions = new List<Expression>();

            foreach (var propertyValue in propertyValues)
            {
                var words = propertyValue.Split(' ');
                foreach (var word in words)
                {
                    expressions.Add(Build(propertyName, word, filterOp));
                }
            }

            return Expression.And(expressions);
        }

        public static Expression Build(string propertyName, string propertyValue, FilterOperator filterOp)
        {
            // For pattern operators, a value containing spaces becomes an AND of its words; empty
            // entries are dropped here. Equals and NotEquals compare the whole value.
            if (propertyValue.Contains(" ") && filterOp != FilterOperator.Equals && filterOp != FilterOperator.NotEquals)
            {
                return BuildExpressionForValueWithSpaces(propertyName, propertyValue, filterOp);
            }
            else
            {
                switch (filterOp)
                {
                    case FilterOperator.StartsWith:
                        return new StringPropertyExpression(propertyName).Contains(propertyValue + "*");
                    case FilterOperator.EndsWith:
                        return new StringPropertyExpression(propertyName).Contains("/.*" + propertyValue + "/");
                    case FilterOperator.Contains:
                    case FilterOperator.JsonPath:
                    case FilterOperator.IndexOf:
                        return new StringPropertyExpression(propertyName).Contains("/.*" + propertyValue + ".*/");
                    case FilterOperator.NotEquals:
                        return new StringPropertyExpression(propertyName).NotEqualTo(propertyValue);
                    // Equals and any operator not listed above compare the whole value for
                    // equality.
                    default:
                        return new StringPropertyExpression(propertyName).EqualTo(propertyValue);
                }
            }
        }

        private static Expression BuildExpressionForValueWithSpaces(string propertyName, string propertyValue, FilterOperator filterOp)
        {
            var expressions = new List<Expression>();

            // Each word has no spaces, so the recursive Build call goes straight to the switch and
            // never comes back here.
            foreach (var word in propertyValue.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                expressions.Add(Build(propertyName, word, filterOp));
            }

            return Expression.And(expressions);
        }
    }
}
