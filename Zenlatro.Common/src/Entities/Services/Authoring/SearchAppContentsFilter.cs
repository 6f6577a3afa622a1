using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using Zenlatro.Common.Entities.Query;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    /// <summary>
    /// Client options for searching content within one app.
    /// </summary>
    public class SearchAppContentsRequest
    {

        /// <summary>
        /// Contains the Page Index and SortProperty
        /// </summary>
        public Zenlatro.Common.Entities.Rest.PageFilter Paging { get; set; } = new Zenlatro.Common.Entities.Rest.PageFilter();

        /// <summary>
        /// Search Text used by Text Searches  
        /// </summary>
        public string SearchText { get; set; }

        /// <summary>
        /// List of Fields to Select, if left empty will default to your App Configuration
        /// </summary>
        public string SelectFields { get; set; }

        /// <summary>
        /// OrderBy Property that contains the SortProperty Name, If Descending and Type
        /// </summary>
        public string OrderBy { get; set; } = "LastModifiedTime|false|DateTime";
        
        /// <summary>
        /// List of Advanced Filters to Filter the Response
        /// </summary>
        public List<AdvancedFilter> Filters { get; set; }

        /// <summary>
        /// If this value is set to false it will return all multi-language versions of content for your current site
        /// </summary>
        public bool ApplyLanguageFilter { get; set; } = true;

        /// <summary>
        /// If Folder Path set entire site search will be performed under that folder. Folder path can be a part of path.
        /// </summary>
        public string folderServerRelativeUrl { get; set; }

    }

    /// <summary>
    /// Paged filter built from SearchAppContentsRequest, with paging and order passed separately.
    /// </summary>
    public class SearchAppContentsFilter : PageFilter, Interfaces.Rest.IValidatable
    {
        public SearchAppContentsFilter(string appId, SearchAppContentsRequest options, ushort pageIndex, ushort pageSize, OrderBy orderBy) : base (pageIndex, pageSize, null, orderBy)
        {
            // Page position is turned off, so paging relies on index and size.
            this.SupportsPagePosition = false;
            this.AppId = appId;
            this.Filters = options.Filters;
            // Comma-separated fields become a list with empty entries dropped, so "a,,b" gives
            // ["a","b"]. Null stays null until Validate runs.
            this.SelectFields = options.SelectFields?.Split(",".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries).ToList();
            this.SearchText = options.SearchText;
            this.ApplyLanguageFilter = options.ApplyLanguageFilter;
            this.folderServerRelativeUrl = options.folderServerRelativeUrl;
        }

        public string AppId { get; set; }
        public List<AdvancedFilter> Filters { get; set; }
        public string SearchText { get; set; }
        public List<string> SelectFields { get; set; }
        public bool ApplyLanguageFilter { get; set; }
        public bool IsRecursive { get; set; } = false;
        public string folderServerRelativeUrl { get; set; }

        /// <summary>
        /// Nulls are replaced with empty values before the base validation, so later code sees
        /// non-null SearchText, Filters and SelectFields after Validate.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            this.SearchText = this.SearchText ?? "";
            this.Filters = this.Filters ?? new List<AdvancedFilter>();
            this.SelectFields = this.SelectFields ?? new List<string>();
            var result = base.Validate(prefix);
            result.CheckRequired($"{prefix}AppId", this.AppId);

            return result;
        }
        public override string ToString()
        {
            // Filters and SelectFields print as their type names, not their contents.
            return $"{base.ToString()}; AppId = {this.AppId}; PageIndex = {this.PageIndex}; PageSize = {this.PageSize}; Filters = {this.Filters}; SearchText = {this.SearchText}; SearchFields = {this.SelectFields};";
        }

        /// <summary>
        /// A static field that is not read-only, so reassigning it changes the default for every
        /// caller.
        /// </summary>
        public static OrderBy DefaultOrderBy = new Rest.OrderBy("LastModifiedTime", false);
    }

    /// <summary>
    /// Paged filter for listing authoring apps.
    /// </summary>
    public class AuthoringAppFilter : PageFilter, Interfaces.Rest.IValidatable
    {
        public AuthoringAppFilter(ushort pageIndex, ushort pageSize, OrderBy orderBy, string dssSiteId, string appUsage, string searchKeyword, string appType) : base(pageIndex, pageSize, null, orderBy)
        {
            this.SupportsPagePosition = false;
            this.DssSiteId = dssSiteId;
            this.AppUsage = appUsage;
            this.SearchKeyword = searchKeyword;
            // Comma-separated types become an array, so "a,b" gives ["a","b"]. Null or empty gives
            // an empty array, which keeps the string.Join in ToString from receiving null.
            this.AppType = string.IsNullOrEmpty(appType) ? new string[] { } : appType.Split(',');
        }

        public string DssSiteId { get; set; }
        public string AppUsage { get; set; }
        public string SearchKeyword { get; set; }
        public string[] AppType { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            // Set again here, so a change made after construction is undone before the base
            // validation.
            this.SupportsPagePosition = false;
            return base.Validate(prefix);
        }
        public override string ToString()
        {
            return $"{base.ToString()}; DssSiteId = {this.DssSiteId}; PageIndex = {this.PageIndex}; AppUsage = {this.AppUsage}; SearchKeyword = {this.SearchKeyword}; AppType = {string.Join(",", this.AppType)}";
        }

        public static OrderBy DefaultOrderBy = new Rest.OrderBy("alphabetical", true);
    }
}
