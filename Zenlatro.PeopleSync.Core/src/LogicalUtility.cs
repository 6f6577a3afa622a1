/*
 * Builds query filter expressions that test a string property against one or more values under a
 * chosen operator. Build maps each operator to an equality, inequality or pattern test. For
 * pattern operators it splits a spaced value into words joined by And. BuildOr and BuildAnd
 * combine one Build result per value.
 */
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.PeopleSync.Core.Enums;
using System;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Core
{
    public static class LogicalUtility
    {
        /// <summary>
        /// For example, values "a" and "b" with Equals give Or(EqualTo a, EqualTo b).
        /// </summary>
        public static Expression BuildOr(
            string propertyName,
            IReadOnlyList<string> propertyValues,
            FilterOperator filterOp)
        {
            var expressions = new List<Expression>();

            foreach (var value in propertyValues)
            {
                expressions.Add(Build(propertyName, value, filterOp));
            }
            return Expression.Or(expressions);
        }

        /// <summary>
        /// Splits every value on single spaces before calling Build, including for Equals and
        /// NotEquals. So ["a b"] with Equals gives And(EqualTo a, EqualTo b). Consecutive spaces
        /// leave empty pieces, which are built as they are.
        /// </summary>
        public static Expression BuildAnd(
            string propertyName,
            IReadOnlyList<string> propertyValues,
            FilterOperator filterOp)
        {
            var expressions = new List<Expression>();
            foreach (var value in propertyValues)
            {
                var splitValues = value.Split(' ');
                foreach (var splitValue in splitValues)
                {
                    expressions.Add(Build(propertyName, splitValue, filterOp));
                }
            }
            return Expression.And(expressions);
        }

        public static Expression Build(
            string propertyName,
            string propertyValue,
            FilterOperator filterOp)
        {
            // For pattern operators, a value with spaces is handled per word and ANDed, so "a b"
            // matches values containing both words in any order. Equals and NotEquals compare the
            // whole value.
            if (propertyValue.Contains(" ") && filterOp != FilterOperator.Equals && filterOp != FilterOperator.NotEquals)
            {
                return BuildExpressionForValueWithSpaces(propertyName, propertyValue, filterOp);
            }
            // StartsWith appends a trailing wildcard. EndsWith, Contains, JsonPath and IndexOf use
            // slash-delimited regex forms with .* before the value, and also after it except for
            // EndsWith. Every other operator, Equals included, falls through to EqualTo.
            switch (filterOp)
            {
                case FilterOperator.StartsWith:
                    return new StringPropertyExpression(propertyName).Contains(propertyValue + "*");
                case FilterOperator.EndsWith:
                    return new StringPropertyExpression(propertyName).Contains("/.*" + propertyValue + "/");
                case FilterOperator.NotEquals:
                    return new StringPropertyExpression(propertyName).NotEqualTo(propertyValue);
                case FilterOperator.Contains:
                case FilterOperator.JsonPath:
                case FilterOperator.IndexOf:
                    return new StringPropertyExpression(propertyName).Contains("/.*" + propertyValue + ".*/");

                default:
                    return new StringPropertyExpression(propertyName).EqualTo(propertyValue);
            }
        }

        private static Expression BuildExpressionForValueWithSpaces(
            string propertyName,
            string propertyValue,
            FilterOperator filterOp)
        {
            var expressions = new List<Expression>();
            var inputValues = propertyValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in inputValues)
            {
                expressions.Add(Build(propertyName, item, filterOp));
            }

            return Expression.And(expressions);
        }
    }
}
