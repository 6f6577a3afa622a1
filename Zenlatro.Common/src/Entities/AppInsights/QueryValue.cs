using System;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.AppInsights
{    
    public class QueryValue: IValidatable
    {
        public QueryValue() { }

        public QueryValue(string columnName, string op, string value, string alternateColumnName = null)
        {
            ColumnName = columnName;
            Operator = op;
            Value = value;
            AlternateColumnName = alternateColumnName;
        }

        /// <summary>Name of AI query column.</summary>
        public string ColumnName { get; set; }

        /// <summary>Allows for use of a second dimension for a query result. Sometimes required in lieu of a single customer ID column name. </summary>
        public string AlternateColumnName { get; set; }

        /// <summary>See App Insights help for details; applies to where clauses, ex. whereX == 'YYY'.</summary>
        public string Operator { get; set; }

        /// <summary>Value for filtering oon (displayed in a TextBox).</summary>
        public string Value { get; set; }

        public string EndRangeValue { get; set; }

        public string QueryExpression()
        {
            string valueExpression = string.IsNullOrEmpty(EndRangeValue) ? "(<<ColumnName>> " + Operator + " " + PrepareValue(Value) + ")" : "(<<ColumnName>> >= " + PrepareValue(Value) + " and <<ColumnName>> <= " + PrepareValue(EndRangeValue) + ")";
            string primaryExp = valueExpression.Replace("<<ColumnName>>", ColumnName);
            return string.IsNullOrEmpty(AlternateColumnName) ? primaryExp :"(" + primaryExp + " or " + valueExpression.Replace("<<ColumnName>>", AlternateColumnName) + ")";
        }
        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequired(prefix + "ColumnName", ColumnName, false);
            response.CheckRequired(prefix + "Operator", Operator, false);
            if(response.CheckRequired(prefix + "Value", Value, false))
            {
                response.CheckIsFalse(IsQueryValueSuspicious(Value), prefix + ColumnName + ".Value", "potential SQL injection detected; change query value");
                response.CheckIsFalse(IsQueryValueSuspicious(EndRangeValue), prefix + ColumnName + ".EndRangeValue", "potential SQL injection detected; change query value");
            }
            return response;
        }

        private bool IsNumber()
        {
            if (string.IsNullOrEmpty(ColumnName))
                return false;
            string columnNameLowerCase = ColumnName.ToLower();
            return columnNameLowerCase == "severitylevel" || columnNameLowerCase == "duration" || columnNameLowerCase == "durationms" || 
                columnNameLowerCase.StartsWith("todouble(") || columnNameLowerCase.StartsWith("toint(");
        }

        private string PrepareValue(string value)
        {
            if (string.IsNullOrEmpty(Value))
                return value;

            bool isQuoted = IsQuoted(value), isNumber = IsNumber();
            if (isQuoted ^ isNumber)
                return value;
            return isNumber ? value.Substring(1, value.Length - 2) : "'" + value.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        public static bool IsQuoted(string value)
        {
            return !string.IsNullOrEmpty(value) && ((value.StartsWith("'") && value.EndsWith("'")) || (value.StartsWith("\"") && value.EndsWith("\"")));
        }

        /// <summary>Basic check that the query predicate value does not contain " OR " together with a closing parenthesis, nor the sequence ")OR " (case-insensitive). Returns false for a null or empty value.</summary>
        public static bool IsQueryValueSuspicious(string value)
        {
            return !string.IsNullOrEmpty(value) && ((value.IndexOf(" OR ", StringComparison.OrdinalIgnoreCase) >= 0 && value.IndexOf(")") >= 0) || value.IndexOf(")OR ", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
