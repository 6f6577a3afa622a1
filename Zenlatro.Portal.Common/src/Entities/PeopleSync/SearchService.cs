/*
 * Builds a keyed registry of search index settings from a prefix, a suffix and a container mode.
 * The constructor registers five entries: users, groups, usergroups and persona take their names
 * from PeopleDataEntity and their identities from PeopleDataIdentity, and aiassets is named from
 * the prefix alone. The typed properties and SetSearchService read or replace entries by key in
 * one shared dictionary, which SearchIndexes hands out directly. SearchIndexOptions carries
 * per-index settings, and its indexer and data-source names fall back to the index name when
 * unset.
 */
using System;
using System.Collections.Generic;

using Zenlatro.Common.Entities;


namespace Zenlatro.Portal.Common.Entities.PeopleSync
{
    public class SearchService
    {
        /// <summary>
        /// Keys are the lower-case type strings; a getter throws KeyNotFoundException for a missing
        /// key, but the constructor adds every key the typed properties use.
        /// </summary>
        private Dictionary<string, SearchIndexOptions> _searchIndexes { get; } = new Dictionary<string, SearchIndexOptions>();
        public SearchService(string prefix, string suffix, bool isSingleContainer)
        {
            var dataSets = new PeopleDataEntity(prefix, suffix);
            var identities = new PeopleDataIdentity(isSingleContainer);
            // Dictionary.Add throws on a duplicate key, and each key is added only once here.
            _searchIndexes.Add("users", new SearchIndexOptions() { IndexName = dataSets.Users, Suffix = suffix, IndexIdentity = identities.Users, Type= "users" });
            _searchIndexes.Add("groups", new SearchIndexOptions() { IndexName = dataSets.Groups, Suffix = suffix, IndexIdentity = identities.Groups, Type = "groups" });
            _searchIndexes.Add("usergroups", new SearchIndexOptions() { IndexName = dataSets.UserGroups, Suffix = suffix, IndexIdentity = identities.UserGroups, Type = "usergroups" });
            _searchIndexes.Add("persona", new SearchIndexOptions() { IndexName = dataSets.Persona, Suffix = suffix, IndexIdentity = identities.Persona, Type="persona" });

            // This entry ignores the suffix and uses a fixed identity, so with prefix "dev" the
            // index name is "devaiassets".
            _searchIndexes.Add("aiassets", new SearchIndexOptions() { IndexName = prefix+ "aiassets", Suffix = string.Empty, IndexIdentity = "D-", Type = "aiassets" });
        }

        public SearchIndexOptions UserIndex
        {
            get
            {
                return _searchIndexes["users"];
            }
            set
            {
                // The indexer adds or replaces, so setting never throws for a missing key.
                _searchIndexes["users"] = value;
            }
        }

        public SearchIndexOptions GroupIndex
        {
            get
            {
                return _searchIndexes["groups"];
            }
            set
            {
                _searchIndexes["groups"] = value;
            }
        }

        public SearchIndexOptions UserGroupIndex
        {
            get
            {
                return _searchIndexes["usergroups"];
            }
            set
            {
                _searchIndexes["usergroups"] = value;
            }
        }

        public SearchIndexOptions UserPersonaIndex
        {
            get
            {
                return _searchIndexes["persona"];
            }
            set
            {
                _searchIndexes["persona"] = value;
            }
        }

        public Dictionary<string, SearchIndexOptions> SearchIndexes
        {
            get
            {
                // The live dictionary is returned, so a caller's edits change what the typed
                // properties return.
                return _searchIndexes;
            }
        }

        public void SetSearchService(string key, SearchIndexOptions value)
        {
            // Adds a new key or overwrites an existing one, including the five set in the
            // constructor.
            _searchIndexes[key] = value;
        }
    }

    public class SearchIndexOptions
    {
        private string _dataSourceName = string.Empty;
        private string _indexerName = string.Empty;
        public string? Type { get; set; } = string.Empty;
        public string? IndexIdentity { get; set; } = string.Empty;
        public string? Suffix { get; set; } = string.Empty;
        public string? IndexName { get; set; } = string.Empty;
        public string? IndexerName
        {
            get
            {
                // A null or empty stored name falls back to IndexName, so assigning "" restores
                // the default; with IndexName "x" and nothing assigned, IndexerName reads "x".
                if (!string.IsNullOrEmpty(_indexerName))
                    return _indexerName;
                else
                    return IndexName;
            }
            set
            {
                _indexerName = value;
            }
        }
        public string? DataSourceName
        {
            get
            {
                // Uses the same fallback to IndexName as IndexerName.
                if (!string.IsNullOrEmpty(_dataSourceName))
                    return _dataSourceName;
                else
                    return IndexName;
            }
            set
            {
                _dataSourceName = value;
            }
        }

        public List<string> StandardV2TokenizerList { get; set; } = new List<string>();

        /// <summary>
        /// Exists and the last-run status and end time are plain values that nothing in this class
        /// sets.
        /// </summary>
        public bool Exists { get; set; }
        public string IndexerLastRunStatus { get; set; } = string.Empty;
        public DateTimeOffset? IndexerLastRunEndTime { get; set; }

        public Uri? SearchUri { get; set; }
    }
}
