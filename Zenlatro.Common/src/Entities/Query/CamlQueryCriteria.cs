namespace Zenlatro.Common.Entities.Query
{
    /// <summary>
    /// CamlQueryCriteria contains the CAML criteria to be used to select
    /// list entities. It also provides paging and sorting information
    /// </summary>
    [System.Serializable]
    public class CamlQueryCriteria : ExpressionCriteria
    {
        /// <summary>
        /// Apply the language filter to the query
        /// </summary>
        public bool ApplyLanguageFilter { get; set; } = true;
        /// <summary>
        /// Both flags are off by default.
        /// </summary>
        public bool SkipAppManagerFilters { get; set; } = false;
        public bool FetchItemLevelPermissions { get; set; } = false;
        /// <summary>
        /// Constructor
        /// </summary>
        public CamlQueryCriteria()
        {
            // Expressions are ANDed by default, and the multi-select check is on.
            ImplicitAnd = true;
            CheckAllowMultipleValuesField = true;
        }

        /// <summary>
        /// Is the user interested in knowing how many entities are beyond the limit of what you have queried when using paging
        /// </summary>
        public bool FetchCount { get; set; }

        /// <summary>
        /// The server relative URL of the folder (content type) where the search needs to be fetched
        /// </summary>
        public string FolderServerRelativeUrl { get; set; }

        /// <summary>
        /// Should the expressions be combined with an implicit And when the
        /// expressions are stored in a list.
        /// This is used in the place where explicit And expressions are not
        /// easy to construct.
        /// </summary>
        public bool ImplicitAnd { get; set; }

        /// <summary>
        /// If we are attempting to query by list name
        /// </summary>
        public string ListName { get; set; }

        /// <summary>
        /// If we are attempting to group the results by app
        /// </summary>
        public bool GroupByApp { get; set; }
        /// <summary>
        ///when this is true , the query engine validates whether –
        ///Include Multi-Select Field Values – is checked on the query panel
        /// </summary>
        public bool CheckAllowMultipleValuesField { get; set; }

        /// <summary>
        /// Adm App Id to which the query maps
        /// </summary>
        public string AppId { get; set; }
        /// <summary>
        /// Strings with no default, so they may be null.
        /// </summary>
        public string SiteId { get; set; }
        public string SiteUrl { get; set; }
        /// <summary>A query text that replaces the one built from the criteria (a server's case-corrected query).</summary>
        public string QueryText { get; set; }
    }
}
