/*
 * Turns ExpressionCriteria into a CAML view request and builds the paging string that goes with
 * such views. Build transforms the filter with CamlTransformVisitor, renders the transformed tree
 * with CamlExpressionVisitor, and fills XmlViewTemplate format strings with the select, where,
 * order-by, row-limit and recursion parts. BuildPagePosition does not use Build and works on
 * strings only.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zenlatro.Common.Entities.Query.Caml
{
    /// <summary>
    /// QueryText holds the filled view template. ReturnProperties lists the selected field names in
    /// the order they appear in the view.
    /// </summary>
    [Serializable]
    public class CamlQueryRequest
    {
        public string QueryText { get; set; }

        public List<string> ReturnProperties { get; set; }

    }

    public static class CamlQueryRequestBuilder
    {
        public static CamlQueryRequest Build(ExpressionCriteria criteria, int rowLimit)
        {
            var request = new CamlQueryRequest();

            var sbOrderBy = new StringBuilder();
            var sbSelect = new StringBuilder();

            // Transfrom the expresssion tree
            var transformVisitor = new CamlTransformVisitor();
            // Both visitors are created per call because each keeps state that is never reset:
            // Tree in one, the string buffer in the other.
            var visitor = new CamlExpressionVisitor();
            var returnPropertiesList = new List<string>();
            
            //Filter
            var whereCamlText = string.Empty;
            // With no filter the where slot receives an empty string. SelectFields and OrderBy
            // must be non-null, because foreach over null throws.
            if (criteria.Filter != null)
            {
                transformVisitor.Transform(criteria.Filter);
                visitor.Visit(transformVisitor.Tree);
                whereCamlText = visitor.ToString();
            }
            foreach (var selectFields in criteria.SelectFields)
            {
                sbSelect.Append(string.Format(XmlViewTemplate.SelectTemplate, selectFields.Name));
                returnPropertiesList.Add(selectFields.Name);
            }
            
            foreach (var orderBy in criteria.OrderBy)
            {
                // Ascending writes TRUE; any other direction writes FALSE.
                sbOrderBy.Append(string.Format(XmlViewTemplate.OrderByTemplate, orderBy.Property.Name, orderBy.Direction == Enums.SortDirection.Ascending ? "TRUE" : "FALSE"));
            }

            request.ReturnProperties = returnPropertiesList;
            // Arguments fill the placeholders by position: {0} select, {1} where, {2} order-by,
            // {3} row limit, {4} the recursive part or an empty string. An empty SelectFields list
            // switches to the no-select template, which still receives all five arguments.
            request.QueryText = string.Format(criteria.SelectFields.Count > 0 ? XmlViewTemplate.ViewXml : XmlViewTemplate.ViewXmlNoSelect, sbSelect,
                whereCamlText,
                sbOrderBy, rowLimit, criteria.IsRecursive ? XmlViewTemplate.RecursiveAllTemplate : string.Empty);

           
 
            return request;
        }


        /// <summary>
        /// Builds a Caml page position json object
        /// </summary>
        /// <param name="listitemId"></param>
        /// <param name="sortColumnName"></param>
        /// <param name="sortColumnValue"></param>
        /// <param name="propertyType"></param>
        /// <param name="prevPage"></param>
        /// <returns></returns>
        public static string BuildPagePosition(string listitemId, string sortColumnName, string sortColumnValue, string propertyType, bool prevPage = false)
        {
            // Builds a query-string fragment. For example, id "42", column "Title" and value "a b"
            // give Paged=TRUE&p_ID=42&p_Title=a%20b. With prevPage, PagedPrev=TRUE& is put in
            // front.
            var result = $"Paged=TRUE&p_ID={listitemId}&p_{sortColumnName}=";

            if (prevPage)
            {
                result = "PagedPrev=TRUE&" + result;
            }

            // The type match ignores case and surrounding spaces, so " DateTime " takes the date
            // branch. Every other type is only URI-escaped.
            switch (propertyType.ToLower().Trim())
            {
                case "datetime":
                    //Base to UTC time, Caml page position expects UTC time
                    var sortColumnValueDateTime = DateTime.Parse(sortColumnValue);
                    // DateTime.Parse uses the current culture, and ToUniversalTime treats an
                    // Unspecified result as local time. After formatting, escaping turns the space
                    // into %20 and each colon into %3A.
                    sortColumnValueDateTime = sortColumnValueDateTime.ToUniversalTime();
                    result = result + Uri.EscapeDataString(sortColumnValueDateTime.ToString("yyyyMMdd HH':'mm':'ss"));
                    break;
                default:
                    result += Uri.EscapeDataString(sortColumnValue);
                    break;
            }
            return result;
        }
    }
}
