/*
 * Holds one query condition (a column name, an operator string and a value, plus an end value for
 * ranges) and checks that its required parts are set. The static helpers sort a value into
 * numeric, quoted or collection types, use no instance state, and need no call to Validate first.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections;

namespace Zenlatro.Common.Entities.DbStorage
{
    public class QueryValue : IValidatable
    {
        #region Constants

        public const string OperatorIn = "IN";
        public const string OperatorBetween = "BETWEEN";
        public const string OperatorEquals = "=";
        public const string OperatorNotEquals = "!=";
        public const string OperatorGreaterThan = ">";
        public const string OperatorGreaterThanOrEquals = ">=";
        public const string OperatorLessThan = "<";
        public const string OperatorLessThanOrEquals = "<=";

        #endregion

        #region Constructors

        public QueryValue()
        {
        }

        public QueryValue(string columnName, string op, object value)
        {
            ColumnName = columnName;
            Operator = op;
            Value = value;
        }

        #endregion

        #region Properties

        public string ColumnName { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// Validate leaves this unchecked; only the three properties above are required.
        /// </summary>
        public object EndRangeValue { get; set; }

        #endregion

        #region Functions

        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();

            response.CheckRequired(nameof(ColumnName), ColumnName, false);
            response.CheckRequired(nameof(Operator), Operator, false);
            response.CheckRequired(nameof(Value), Value);

            return response;
        }

        public static bool IsNumber(object val)
        {
            // Matches by runtime type only: a boxed 5 or 2.5m counts, the string "5" does not, and
            // char and bool never do.
            return val is int
                || val is long
                || val is byte
                || val is sbyte
                || val is short
                || val is ushort
                || val is uint
                || val is ulong
                || val is float
                || val is double
                || val is decimal;
        }

        public static bool IsQuoted(string value)
        {
            // Both ends must use the same mark, so 'a' passes and 'a" fails; a lone quote
            // character also passes, since it both starts and ends with that mark.
            return !string.IsNullOrEmpty(value) && ((value.StartsWith("\'") && value.EndsWith("\'")) || (value.StartsWith("\"") && value.EndsWith("\"")));
        }

        public static bool IsCollection(object val)
        {
            // Arrays and List<T> match here; a string or a bare IEnumerable does not.
            return val is ICollection;
        }

        #endregion
    }
}
