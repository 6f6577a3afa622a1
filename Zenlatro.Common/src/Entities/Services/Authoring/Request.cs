/*
 * Defines request and metadata shapes for authoring services. These cover existence checks for
 * item values, app searches with paging defaults, language variations that validate themselves and
 * parse their id list, user or group lookups, and filter metadata describing which search controls
 * an app offers. FilterMetadata sits inside AdvancedFilterMetadata and gathers filters keyed by
 * int, each holding options that can be marked selected. Types with constructors create their
 * nested objects and collections empty so callers can fill them directly. LanguageVariations is
 * the only type here with a Validate method.
 */
using Zenlatro.Common.Entities.Item;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    /// <summary>
    /// Request for an existence check of item field values in a named list; CheckTitleValidation
    /// copies every member of it, so a new member here must also be copied there.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CheckItemsRequest
    {
        [DataMember]
        public List<CheckItemsField> Items { get; set; }
        [DataMember]
        public string ListName { get; set; }
        [DataMember]
        public string LanguagesId { get; set; }
        [DataMember]
        public bool AutoTranslate { get; set; }
        [DataMember]
        public bool AppendLanguageCode { get; set; }
        [DataMember]
        public string ItemId { get; set; }
    }

    [Serializable]
    [DataContract]
    public class CheckItemsField
    {
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public string ItemId { get; set; }
        [DataMember]
        public bool Exist { get; set; }
    }

    [Serializable]
    [DataContract]
    public class AppSearchRequest
    {
        [DataMember]
        public string AppType { get; set; } = "";

        [DataMember]
        public string AppUsage { get; set; } = "";

        [DataMember]
        public string SearchText { get; set; } = "";

        /// <summary>
        /// PageIndex starts at 1 and PageSize at 50; as ushort both are limited to the range 0
        /// through 65535.
        /// </summary>
        [DataMember]
        public ushort PageIndex { get; set; } = 1;

        [DataMember]
        public ushort PageSize { get; set; } = 50;

        /// <summary>
        /// Pipe-separated pair of a sort name and a flag, here alphabetical with true.
        /// </summary>
        [DataMember]
        public string OrderBy { get; set; } = "alphabetical|true";
    }

    [Serializable]
    [DataContract]
    public class LanguageVariations : Interfaces.Rest.IValidatable
    {
        [DataMember]
        public string ListName { get; set; }

        /// <summary>
        /// Defaults to empty, so ConvertLangIdsToList returns null rather than failing when no ids
        /// are sent.
        /// </summary>
        [DataMember]
        public string LanguageIds { get; set; } = "";

        [DataMember]
        public string AppId { get; set; }

        [DataMember]
        public int ItemId { get; set; }

        [DataMember]
        public bool AutoTranslate { get; set; }

        /// <summary>
        /// Runs one required check each for ListName, AppId and ItemId, keyed by the caller's
        /// prefix plus the property name, such as body.ListName for prefix body.
        /// </summary>
        public Entities.Rest.ValidationResponse Validate(string prefix = "")
        {
            var result = new Entities.Rest.ValidationResponse();

            result.CheckRequired($"{prefix}ListName", this.ListName);
            result.CheckRequired($"{prefix}AppId", this.AppId);
            result.CheckRequired($"{prefix}ItemId", this.ItemId);

            return result;
        }

        /// <summary>
        /// Converts string to int list
        /// </summary>
        public List<int> ConvertLangIdsToList()
        {
            // Splits on commas and parses each piece, so "1,5,12" gives [1, 5, 12]. Null or empty
            // input gives null, and an empty piece as in "1,,2" or a non-number makes int.Parse
            // throw FormatException.
            return !string.IsNullOrEmpty(this.LanguageIds) ? this.LanguageIds.Split(',').Select(int.Parse).ToList() : null;
        }
    }

    /// <summary>
    /// List of Additional Properties that can be used to Filter List Content Request
    /// </summary>
    public class ListFilterRequest
    {
        /// <summary>
        /// Contains the Page Index and SortProperty
        /// </summary>
        public Zenlatro.Common.Entities.Rest.PageFilter Paging { get; set; } = new Zenlatro.Common.Entities.Rest.PageFilter();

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
        public List<Zenlatro.Common.Entities.Query.AdvancedFilter> Filters { get; set; }

        /// <summary>
        /// If this value is set to false it will return all multi-language versions of content for your current site
        /// </summary>
        public bool ApplyLanguageFilter { get; set; } = true;

        /// <summary>
        /// Validates if you have permissions to view the item (Personalization Per Item) when filtering
        /// </summary>
        public bool FetchItemLevelPermissions { get; set; } = false;
    }

    [Serializable]
    [DataContract]
    public class SiteDetails
    {
        [DataMember]
        public string SiteUrl { get; set; }
        [DataMember]
        public bool IsSubSite { get; set; }
        [DataMember]
        public string SiteId { get; set; }
    }

    [Serializable]
    [DataContract]
    public class UserOrGroupRequest
    {
        [DataMember]
        public string SearchTerm { get; set; }

        /// <summary>
        /// Unlike AppSearchRequest, paging here has no defaults, so an unset PageSize or PageNumber
        /// arrives as 0.
        /// </summary>
        [DataMember]
        public int PageSize { get; set; }

        [DataMember]
        public int PageNumber { get; set; }

        [DataMember]
        public string GroupFilter { get; set; }

        [DataMember]
        public string UserSelectionMode { get; set; }
    }

    [Serializable]
    [DataContract]
    public class AdvancedFilterMetadata
    {
        /// <summary>
        /// Creates an empty FilterMetadata so its dictionaries can be filled straight away.
        /// </summary>
        public AdvancedFilterMetadata()
        {
            this.FilterMetadata = new FilterMetadata();
        }

        [DataMember]
        public string CurrentAppId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string AppListName { get; set; }

        [DataMember]
        public string AppListId { get; set; }

        [DataMember]
        public FilterMetadata FilterMetadata { get; set; }
    }

    [Serializable]
    [DataContract]
    public class FilterMetadata
    {
        /// <summary>
        /// Starts every dictionary empty rather than null so callers can add entries at once; the
        /// three Has flags all start false and ContentListName stays null.
        /// </summary>
        public FilterMetadata()
        {
            
            this.AppSearchFilters = new Dictionary<int, AppSearchFilter>();
            this.ContentStateFilters = new Dictionary<int, ContentStateFilter>();
            this.UserSearches = new Dictionary<int, UserSearchFilter>();
            this.ListColumnFilters = new Dictionary<int, ListColumnFilter>();
            this.ListColumnOperators = new Dictionary<int, ListColumnOperator>();
            // Holds one option set per string key, each set indexed by int.
            this.SupportedOperators = new Dictionary<string, Dictionary<int, FilterOption>>();
            this.HasAdvancedSearch = false;
        }

        [DataMember]
        public bool HasTermSearch { get; set; }

        [DataMember]
        public bool HasFilterDateRange { get; set; }

        [DataMember]
        public bool HasAdvancedSearch { get; set; }

        [DataMember]
        public Dictionary<int, AppSearchFilter> AppSearchFilters { get; set; }

        [DataMember]
        public Dictionary<int, ContentStateFilter> ContentStateFilters { get; set; }

        [DataMember]
        public Dictionary<int, UserSearchFilter> UserSearches { get; set; }

        [DataMember]
        public Dictionary<int, Authoring.ListColumnFilter> ListColumnFilters { get; set; }

        [DataMember]
        public Dictionary<int, Authoring.ListColumnOperator> ListColumnOperators { get; set; }

        [DataMember]
        public Dictionary<string, Dictionary<int, FilterOption>> SupportedOperators { get; set; }

        [DataMember]
        public string ContentListName { get; set; }
    }

    /// <summary>
    /// A labeled control with its own option set, which the constructor starts empty;
    /// ContentStateFilter has the same shape.
    /// </summary>
    public class AppSearchFilter
    {
        public AppSearchFilter()
        {
             this.FilterOptions = new Dictionary<int, FilterOption>();
        }

       
        public string Label { get; set; }

        public string ControlId { get; set; }

        public Dictionary<int, FilterOption> FilterOptions { get; set; }
    }

    public class ContentStateFilter
    {
        public ContentStateFilter() 
        {
            this.FilterOptions = new Dictionary<int, FilterOption> ();
        }
        public string Label { get; set; }

        public string ControlId { get; set; }

        public Dictionary<int, FilterOption> FilterOptions { get; set; }
    }

    /// <summary>
    /// Holds only a label and control id; unlike the other filters, it carries no option set.
    /// </summary>
    public class UserSearchFilter
    {
        public string Label { get; set; }
        public string ControlId { get; set; }
    }

    /// <summary>
    /// Column filters and operators share one shape, holding AdvancedFilterOption entries that add
    /// a column type and choices to the plain option fields.
    /// </summary>
    public class ListColumnFilter
    {
        public ListColumnFilter()
        {
            this.FilterOptions = new Dictionary<int, AdvancedFilterOption>();
        }

        public string ControlId { get; set; }

        public Dictionary<int, AdvancedFilterOption> FilterOptions { get; set; }
    }

    public class ListColumnOperator
    {
        public ListColumnOperator()
        {
            this.FilterOptions = new Dictionary<int, AdvancedFilterOption>();
        }

        public string ControlId { get; set; }

        public Dictionary<int, AdvancedFilterOption> FilterOptions { get; set; }
    }

    public class FilterOption
    {
        public string Value { get; set; }

        public string Label { get; set; }

        public bool IsSelected { get; set; } = false;
    }

    public class AdvancedFilterOption
    {
        public string Value { get; set; }

        public string Label { get; set; }

        public bool IsSelected { get; set; } = false;

        /// <summary>
        /// ColumnType and ColumnChoices stay null unless set, since this class has no constructor
        /// to create the list.
        /// </summary>
        public string ColumnType { get; set; }

        public List<string> ColumnChoices { get; set; }
    }

    /// <summary>
    /// Result of an existence check for one language.
    /// </summary>
    public class CheckItemResponse
    {
        public string LanguangeName { get; set; }
        public bool IsExists { get; set; }
    }
}
