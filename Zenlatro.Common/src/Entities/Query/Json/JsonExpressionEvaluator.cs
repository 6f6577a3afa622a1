/*
 * Decides whether one JSON object satisfies a query expression tree by walking the tree as a
 * visitor and keeping the outcome in Result. Evaluate stores the object in _jsonObject and resets
 * Result. Logical nodes then combine the Result of their children, while comparison and text nodes
 * read property values from the object through GetStringValue and ExtractValue. Because the object
 * and Result are instance state, one instance should evaluate one tree at a time.
 */
using Zenlatro.Common.Entities.Query.Expressions;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Zenlatro.Common.Entities.Query.Json
{
    [Serializable]
    public class JsonExpressionEvaluator : ExpressionVisitor
    {
        private JObject _jsonObject;

        public bool Result { get; private set; } = true;

        /// <summary>
        /// Result starts true, so a tree made only of a leaf property or value, whose visits change
        /// nothing, evaluates to true.
        /// </summary>
        public bool Evaluate(Expression expression, JObject json)
        {
            _jsonObject = json;
            Result = true;
            expression.Accept(this);
            return Result;
        }

        public override void Visit(Expression expression)
        {
            expression.Accept(this);
        }

        /// <summary>
        /// Both sides are always visited; the left outcome is saved first because visiting the
        /// right side overwrites Result.
        /// </summary>
        public override void Visit(AndExpression expression)
        {
            expression.Left.Accept(this);
            var leftResult = Result;
            expression.Right.Accept(this);
            Result = leftResult && Result;
        }

        public override void Visit(OrExpression expression)
        {
            expression.Left.Accept(this);
            var leftResult = Result;
            expression.Right.Accept(this);
            Result = leftResult || Result;
        }

        public override void Visit(NotExpression expression)
        {
            expression.Expression.Accept(this);
            Result = !Result;
        }

        /// <summary>
        /// Equals compares boxed values, so the types must match: a string property "5" against the
        /// numeric value 5 gives false, because "5" is not equal to 5.0.
        /// </summary>
        public override void Visit(EqualExpression expression)
        {
            Result = Compare(expression.Left, expression.Right, (a, b) => a.Equals(b));
        }

        public override void Visit(NotEqualExpression expression)
        {
            Result = Compare(expression.Left, expression.Right, (a, b) => !a.Equals(b));
        }

        public override void Visit(GreaterThanExpression expression)
        {
            // CompareTo between different types, such as a string and a double, throws; Compare
            // catches the exception and returns false.
            Result = Compare(expression.Left, expression.Right, (a, b) => a.CompareTo(b) > 0);
        }

        public override void Visit(LessThanExpression expression)
        {
            Result = Compare(expression.Left, expression.Right, (a, b) => a.CompareTo(b) < 0);
        }

        public override void Visit(GreaterThanOrEqualExpression expression)
        {
            Result = Compare(expression.Left, expression.Right, (a, b) => a.CompareTo(b) >= 0);
        }

        public override void Visit(LessThanOrEqualExpression expression)
        {
            Result = Compare(expression.Left, expression.Right, (a, b) => a.CompareTo(b) <= 0);
        }

        public override void Visit(ContainsExpression expression)
        {
            // Case-insensitive substring match; a missing property yields null and therefore
            // false.
            var value = GetStringValue(expression.Property);
            var search = GetStringValue(expression.Phrase);
            Result = value?.ToLowerInvariant().Contains(search.ToLowerInvariant()) == true;
        }

        public override void Visit(BeginsWithExpression expression)
        {
            var value = GetStringValue(expression.Property);
            var search = GetStringValue(expression.Phrase);
            Result = value?.StartsWith(search, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override void Visit(InExpression expression)
        {
            var value = GetStringValue(expression.Property);
            // A missing or empty property never matches any list.
            if (string.IsNullOrEmpty(value)) { Result = false; return; }

            switch (expression.Phrase)
            {
                case EnumerableStringValueExpression enumExpr:
                    // Example: the list "Sales, HR" and the property " hr " give the set {Sales,
                    // HR} and the trimmed value hr, which matches when case is ignored.
                    Result = enumExpr.Value
                        .Split(',')
                        .Select(v => v.Trim())
                        .ToHashSet(StringComparer.OrdinalIgnoreCase)
                        .Contains(value.Trim());
                    break;
                case StringValueExpression str:
                    Result = value.Equals(str.Value, StringComparison.OrdinalIgnoreCase);
                    break;
                default:
                    Result = false;
                    break;
            }
        }

        /// <summary>
        /// Leaves are read by their parent comparison through GetStringValue or ExtractValue, so
        /// visiting a leaf alone leaves Result unchanged.
        /// </summary>
        public override void Visit(PropertyExpression expression) { }
        public override void Visit(NumericPropertyExpression expression) { }
        public override void Visit(BooleanPropertyExpression expression) { }
        public override void Visit(DatePropertyExpression expression) { }
        public override void Visit(StringPropertyExpression expression) { }
        public override void Visit(NumericValueExpression expression) { }
        public override void Visit(StringValueExpression expression) { }
        public override void Visit(BooleanValueExpression expression) { }
        public override void Visit(DateValueExpression expression) { }
        public override void Visit(KeywordExpression expression) { }

        private string GetStringValue(Expression expression)
        {
            // Only a present property or a string literal yields text; any other node gives null.
            if (expression is PropertyExpression prop && _jsonObject.TryGetValue(prop.Name, out var val))
                return val?.ToString();
            if (expression is StringValueExpression str)
                return str.Value;
            return null;
        }

        private bool Compare(Expression left, Expression right, Func<IComparable, IComparable, bool> comparator)
        {
            var leftVal = ExtractValue(left);
            var rightVal = ExtractValue(right);

            // A property missing on either side makes every comparison false, including not-equal.
            if (leftVal == null || rightVal == null) return false;

            try
            {
                return comparator(leftVal, rightVal);
            }
            catch
            {
                return false;
            }
        }

        private IComparable ExtractValue(Expression expr)
        {
            switch (expr)
            {
                // The numeric literal is cast to double to match the doubles parsed from numeric
                // properties.
                case NumericValueExpression num: return (double)num.Value;
                case StringValueExpression str: return str.Value;
                case BooleanValueExpression b: return b.Value;
                case DateValueExpression d: return d.Value;

                case PropertyExpression prop:
                    if (_jsonObject.TryGetValue(prop.Name, out var val))
                    {
                        // Typed properties are parsed from their JSON text. Text that fails to
                        // parse falls through as a string, so an ordered comparison with a typed
                        // literal throws and comes out false.
                        if (prop is NumericPropertyExpression && double.TryParse(val.ToString(), out var num)) return num;
                        if (prop is BooleanPropertyExpression && bool.TryParse(val.ToString(), out var b)) return b;
                        if (prop is DatePropertyExpression && DateTime.TryParse(val.ToString(), out var d)) return d;
                        return val.ToString();
                    }
                    break;
            }

            return null;
        }
    }
}
