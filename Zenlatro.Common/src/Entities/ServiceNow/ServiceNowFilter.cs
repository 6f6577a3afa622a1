/*
 * Describes a paged query against a ServiceNow table and turns it into a relative URL with sysparm
 * query parameters.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System.Net;

namespace Zenlatro.Common.Entities.ServiceNow
{
    public class ServiceNowFilter : PageFilter, IValidatable
    {
        /// <summary>
        /// Values for sysparm_display_value: both actual and display values, actual values only, or
        /// display values only.
        /// </summary>
        public const string DisplayValueAll = "all";
        public const string DisplayValueActual = "false";
        public const string DisplayValueDisplay = "true";
        public const string ServiceNowOrderBy = "ORDERBY";
        public string DisplayValue { get; set; } = DisplayValueAll;
        public bool ExcludeReferenceLinks { get; set; } = false;
        public ServiceNowFilter() : base(1, 100, null, new OrderBy("sys_id|true"))
        {
            SupportsPagePosition = false;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string TableName { get; set; }

        public string Query { get; set; }

        public string SelectFields { get; set; }

        /// <summary>
        /// Hides the base method instead of overriding it, so these checks run only when called
        /// through a ServiceNowFilter reference. An empty DisplayValue is reset to all.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var validation = base.Validate(prefix);
            validation.CheckRequired(nameof(TenantId), TenantId);
            validation.CheckRequired(nameof(SiteId), SiteId);
            validation.CheckRequired(nameof(TableName), TableName);
            if (Validator.IsNullOrEmpty(DisplayValue))
            {
                DisplayValue = DisplayValueAll;
            }
            return validation;
        }

        public string BuildRelativeUrl()
        {
            // Pages start at 1: page 3 with a page size of 100 gives offset 200, and page 1 gives
            // offset 0.
            int offset = (PageIndex - 1) * PageSize;
            string orderByString = null;
            if(OrderBy!=null)
            {
                // Builds, for example, ORDERBYnumber for an ascending sort or ORDERBYDESCnumber
                // for a descending sort on a property named number.
                orderByString = ServiceNowOrderBy + (OrderBy.Ascending ? "" : "DESC")  + OrderBy.PropertyName ;
            }

            // ExcludeReferenceLinks is written through bool formatting, so it appears in the URL
            // as True or False.
            string url = string.Format("/{0}?sysparm_display_value={1}&sysparm_no_count=true&sysparm_limit={2}&sysparm_offset={3}&sysparm_exclude_reference_link={4}",
                                                TableName, DisplayValue, PageSize, offset, ExcludeReferenceLinks);

            if (!Validator.IsNullOrEmpty(SelectFields))
            {
                url += "&sysparm_fields="+WebUtility.UrlEncode(string.Join(",", SelectFields));
            }
            if (!Validator.IsNullOrEmpty(Query))
            {
                url += "&sysparm_query="+WebUtility.UrlEncode(Query);
                // The order clause is appended after the encoded query with a caret. It is left
                // out when the query already contains ORDERBY, so an explicit sort in the query
                // wins.
                if(orderByString != null && !Query.Contains(ServiceNowOrderBy))
                {
                    url += "^" + orderByString;
                }
            }
            else if(orderByString != null)
            {
                // Without a query, the order clause becomes the whole query.
                url += "&sysparm_query=" + orderByString; 
            }

            return url;
        }
    }
}
