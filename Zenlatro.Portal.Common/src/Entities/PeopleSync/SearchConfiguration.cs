/*
 * Holds the settings for a search service: service name and key, an index prefix with a suffix
 * list, and several comma-separated option strings. Each option string has a matching list
 * property that lower-cases it and splits it on commas, returning an empty list when the string is
 * null or empty. SearchIndex builds a PeopleDataEntity from the prefix with an empty suffix. The
 * lists are rebuilt on every read, so editing a returned list leaves the source string unchanged.
 */
using System.Collections.Generic;
using System.Linq;

using Zenlatro.Common.Entities;

using Newtonsoft.Json;


namespace Zenlatro.Portal.Common.Entities.PeopleSync
{
    public class SearchConfiguration
    {
        public string AzureSearchServiceName { get; set; }
        public string AzureSearchServiceApiKey { get; set; }

        public string SearchIndexPrefix { get; set; }
        public List<string> SearchIndexSuffixList { get; set; }

        public PeopleDataEntity SearchIndex
        {
            get
            {
                // A new entity is built on each read from the prefix alone; SearchIndexSuffixList
                // plays no part here.
                return new PeopleDataEntity(SearchIndexPrefix, "");
            }
        }

        public string StandardV2Tokenizer { get; set; }
        public List<string> StandardV2TokenizerList
        {
            get
            {
                if (!string.IsNullOrEmpty(StandardV2Tokenizer))
                {
                    // Entries are not trimmed, so "Users, Groups" yields "users" and " groups"
                    // with a leading space, and ",," leaves empty entries in the list.
                    return StandardV2Tokenizer.ToLower().Split(',').ToList();
                }
                else
                {
                    return new List<string>();
                }
            }
        }

        /// <summary>
        /// Defaults to empty so the list below stays empty unless configured; StandardV2Tokenizer
        /// has no default and may be null, which also yields an empty list.
        /// </summary>
        public string AsciiFoldingAnalyzer { get; set; } = string.Empty;
        public List<string> AsciiFoldingAnalyzerList
        {
            get
            {
                if (!string.IsNullOrEmpty(AsciiFoldingAnalyzer))
                {
                    return AsciiFoldingAnalyzer.ToLower().Split(',').ToList();
                }
                else
                {
                    return new List<string>();
                }
            }
        }

        public string AsciiFoldingKeywordAnalyzer { get; set; } = string.Empty;
        public List<string> AsciiFoldingKeywordAnalyzerList
        {
            get
            {
                if (!string.IsNullOrEmpty(AsciiFoldingKeywordAnalyzer))
                {
                    return AsciiFoldingKeywordAnalyzer.ToLower().Split(',').ToList();
                }
                else
                {
                    return new List<string>();
                }
            }
        }

        public string KeywordAnalyzer { get; set; } = string.Empty;
        public List<string> KeywordAnalyzerList
        {
            get
            {
                if (!string.IsNullOrEmpty(KeywordAnalyzer))
                {
                    return KeywordAnalyzer.ToLower().Split(',').ToList();
                }
                else
                {
                    return new List<string>();
                }
            }
        }

        public string VectorSearch { get; set; } = string.Empty;
        public List<string> VectorSearchList
        {
            get
            {
                if (!string.IsNullOrEmpty(VectorSearch))
                {
                    return VectorSearch.ToLower().Split(',').ToList();
                }
                else
                {
                    return new List<string>();
                }
            }
        }
    }
}
