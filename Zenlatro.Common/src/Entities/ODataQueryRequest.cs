/*
 * Turns a request's sort spec and filter list into OData $orderby and $filter strings for file
 * list queries. TopRows and SkipRows derive from Paging. Known column names map to fixed paths;
 * any other column is appended to a default prefix. Filters are combined left to right into nested
 * parenthesised groups, each with its own value formatting and operator.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class ODataQueryRequest
    {
        public string AppId { get; set; }

        public string SelectFields { get; set; }

        public List<AdvancedFilter> Filters { get; set; }

        public PageFilter Paging { get; set; } = new PageFilter();

        /// <summary>
        /// Parsed by OrderBy into PropertyName and Ascending when a sort query is built.
        /// </summary>
        public string OrderBy { get; set; } = "Modified|false|Datetime";

        public int TopRows => this.Paging.PageSize;

        /// <summary>
        /// PageIndex is 1-based: page 3 of size 20 skips 40 rows and takes 20.
        /// </summary>
        public int SkipRows => (this.Paging.PageIndex - 1) * this.Paging.PageSize;

        /// <summary>
        /// These overloads use ListItemAllFields/ as the default prefix unless one is passed.
        /// </summary>
        public string GetListItemSortQuery()
        {
            return this.GetListItemSortQueryInternal("ListItemAllFields/");
        }
        public string GetListItemSortQuery(string defaultPrefix)
        {
            return this.GetListItemSortQueryInternal(defaultPrefix);
        }
        public string GetListItemFilterQuery()
        {
            return this.GetListItemFilterQueryInternal("ListItemAllFields/");
        }
        public string GetListItemFilterQuery(string defaultPrefix)
        {
            return this.GetListItemFilterQueryInternal(defaultPrefix);
        }

        private string GetListItemSortQueryInternal(string defaultPrefix)
        {
            var orderBy = new OrderBy(this.OrderBy);

            var field = defaultPrefix + orderBy.PropertyName;
            // Known names ignore the prefix, e.g. "modified" becomes TimeLastModified, while Title
            // with the default prefix becomes ListItemAllFields/Title, followed by " desc" when
            // not ascending.
            switch (orderBy.PropertyName.ToLower().Trim())
            {
                case "author":
                    field = "Author/Title";
                    break;
                case "editor":
                    field = "ModifiedBy/Title";
                    break;
                case "name":
                    field = "ListItemAllFields/FileLeafRef";
                    break;
                case "created":
                    field = "TimeCreated";
                    break;
                case "modified":
                    field = "TimeLastModified";
                    break;
            }

            return field + (orderBy.Ascending ? "" : " desc");
        }
        private string GetListItemFilterQueryInternal(string defaultPrefix)
        {
            // No filter list yields an empty filter string.
            if (this.Filters == null)
                return "";

            string sFilter = "";

            foreach (AdvancedFilter aFilter in this.Filters)
            {
                string filter = string.Empty;
                string field = string.Empty;

                // Filter paths differ from sort paths for some names: author filters on Email but
                // sorts on Title, and name filters on the text value of FileLeafRef.
                switch (aFilter.columnFilter.ToLower().Trim())
                {
                    case "name":
                        field = "ListItemAllFields/FieldValuesAsText/FileLeafRef";
                        break;
                    case "author":
                        field = "Author/Email";
                        break;
                    case "editor":
                        field = "ModifiedBy/Email";
                        break;
                    case "status":
                        field = "ListItemAllFields/_ModerationStatus";
                        break;
                    case "created":
                        field = "TimeCreated";
                        break;
                    case "modified":
                        field = "TimeLastModified";
                        break;
                    case "listitemallfields":
                        field = "ListItemAllFields";
                        break;
                    default:
                        field = defaultPrefix + aFilter.columnFilter;
                        break;
                }

                filter = ParseFilter(field, aFilter.columnType, aFilter.columnOperator, aFilter.columnValue);


                // The first filter stands alone, so its groupOperator is never used. Each later
                // one wraps the text built so far: filters A, B with "and", then C with "or", give
                // (((A) and (B)) or (C)).
                if (sFilter == string.Empty)
                    sFilter = filter;
                else
                    sFilter = "(" + sFilter + " " + aFilter.groupOperator.ToLower() + " " + filter + ")";
            }

            return sFilter.TrimEnd(" and ".ToCharArray()).TrimEnd(" or ".ToCharArray());

        }

        /// <summary>
        /// Text and user values are quoted with escaped apostrophes, and dates become
        /// datetime'...'. Choice, number, boolean and object values are inserted as given. An
        /// unknown type ignores the operator and uses startswith on the quoted value.
        /// </summary>
        private string ParseFilter(string field, string columnType, string columnOperator, string columnValue)
        {
            switch (columnType.ToLower().Trim())
            {
                case "choice":
                    return "(" + CreateFilter(field, columnOperator, columnValue) + ")";
                case "userselector":
                    return "(" + CreateFilter(field, columnOperator, "'" + EscapeLiteral(columnValue) + "'") + ")";
                case "datetime":
                    return "(" + CreateFilter(field, columnOperator, "datetime'" + EscapeLiteral(columnValue) + "'") + ")";
                case "number":
                    return "(" + CreateFilter(field, columnOperator, columnValue) + ")";
                case "text":
                    return "(" + CreateFilter(field, columnOperator, "'" + EscapeLiteral(columnValue) + "'") + ")";
                case "boolean":
                    return "(" + CreateFilter(field, columnOperator, columnValue) + ")";
                case "object":
                    return "(" + CreateFilter(field, columnOperator, columnValue) + ")";
                default:
                    return "(startswith(" + field + ",'" + EscapeLiteral(columnValue) + "'))";
            }
        }

        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes as OData string literals require, e.g. it's becomes it''s;
            // null stays null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Maps operator phrases case-insensitively; any unrecognised phrase falls back to eq.
        /// </summary>
        private string CreateFilter(string field, string columnOperator, string fieldValue)
        {
            switch (columnOperator.ToLower().Trim())
            {
                case "is greater than":
                    return field + " gt " + fieldValue;
                case "is less than":
                    return field + " lt  " + fieldValue;
                case "contains":
                    // substringof takes the value first and the field second, unlike startswith.
                    return "substringof(" + fieldValue + "," + field + ")";
                case "begins with":
                    return "startswith(" + field + "," + fieldValue + ")";
                case "is not equal to":
                    return field + " ne " + fieldValue;
                default:
                    return field + " eq " + fieldValue;
            }
        }
    }
}
