/*
 * Carries the storage, search and queue settings of the people sync as a JSON-serialisable object.
 * Several names fall back to PeopleDataEntityPrefix when their own value is empty: QueueName
 * appends "queue", while SearchIndexPrefix and SingleContainerName use the prefix as is.
 * Comma-separated analyzer settings are read back as lowercased lists. TableIdentity, TableName,
 * KeyFields and SearchIndex are built fresh on each read from the stored settings. JsonIgnore
 * keeps these derived members out of the JSON.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenlatro.PeopleSync.Core.Entities
{
    [Serializable]
    public class StorageConfiguration
    {
        // Remote Storage
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RemoteStorageSubscriptionId { get; set; } = string.Empty;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RemoteStorageResourceGroupName { get; set; } = string.Empty;

        // ~/Remote Storage

        // Table
        public string AzureStorageConnectionString { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AzureSearchServiceName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AzureSearchServiceApiKey { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ExternalConnection ExternalConnection { get; set; }

        /// <summary>
        /// Empty by default, so QueueName stays derived until a non-empty name is set; assigning
        /// null or empty returns to the derived name.
        /// </summary>
        private string _queueName = string.Empty;
        public string QueueName
        {
            get
            {
                if (!string.IsNullOrEmpty(_queueName))
                {
                    return _queueName;
                }
                // String concatenation treats a null prefix as empty, so with no prefix this
                // returns "queue", and with prefix "acme" it returns "acmequeue".
                return PeopleDataEntityPrefix + "queue";
            }
            set => _queueName = value;
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RootBlobContainer { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PeopleDataEntityPrefix { get; set; }

        private string _searchIndexPrefix = string.Empty;

        /// <summary>
        /// The getter, not the backing field, is serialised, so a fallback prefix is written out
        /// and becomes a stored value once the JSON is read back.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SearchIndexPrefix
        {
            get
            {
                if (!string.IsNullOrEmpty(_searchIndexPrefix))
                {
                    return _searchIndexPrefix;
                }
                return PeopleDataEntityPrefix;
            }
            set => _searchIndexPrefix = value;
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public FieldNameCase FieldNameCasing { get; set; }

        /// <summary>
        /// Not serialised, so it is lost on a JSON round trip and has to be set in code.
        /// </summary>
        [JsonIgnore]
        public PeopleDataKeyFields Fields { get; set; }

        /// <summary>
        /// Only a null or empty assignment makes the getter fall back to PeopleDataEntityPrefix.
        /// </summary>
        private string _singleContainerName = "users";
        /// <summary>
        /// This values is used only if the StoreInSingleContainer is set to true, Default value is users.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SingleContainerName
        {
            get
            {
                if (!string.IsNullOrEmpty(_singleContainerName))
                {
                    return _singleContainerName;
                }
                return PeopleDataEntityPrefix;
            }
            set => _singleContainerName = value;
        }

        public bool StoreInSingleContainer { get; set; }

        public bool UsingSaaS { get; set; }

        [JsonIgnore]
        public PeopleDataIdentity TableIdentity
        {
            get
            {
                // Built anew on every read from the current StoreInSingleContainer value.
                return new PeopleDataIdentity(StoreInSingleContainer);
            }
        }

        [JsonIgnore]
        public PeopleSyncDataEntity TableName
        {
            get
            {
                // Pairs the entity prefix with PreferenceTableName in a new object on each read;
                // either may be null.
                return new PeopleSyncDataEntity(PeopleDataEntityPrefix, PreferenceTableName);
            }
        }

        /// <summary>
        /// Table of the user preferences; preference sync is off when it is not set.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PreferenceTableName { get; set; }

        /// <summary>
        /// SQL store of the people data, when there is one.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SQLConfiguration SQLConfiguration { get; set; }

        [JsonIgnore]
        public StorageKeyFields KeyFields => new StorageKeyFields();

        [JsonIgnore]
        public PeopleDataEntity SearchIndex
        {
            get
            {
                // If we don't specify SearchIndexPrefix, SearchIndex Prefix will default to TablePrefix.
                return new PeopleDataEntity(SearchIndexPrefix, "");
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string StandardV2Tokenizer { get; set; }

        [JsonIgnore]
        public List<string> StandardV2TokenizerList
        {
            get
            {
                if(!string.IsNullOrEmpty(StandardV2Tokenizer))
                {
                    // Lowercases and splits on commas without trimming, so "Name, Title" yields
                    // "name" and " title" with its leading space; a null or empty setting gives an
                    // empty list.
                    return StandardV2Tokenizer.ToLower().Split(',').ToList();
                }
                return new List<string>();
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AsciiFoldingAnalyzer { get; set; }

        [JsonIgnore]
        public List<string> AsciiFoldingAnalyzerList
        {
            get
            { 
                // Same parsing as StandardV2TokenizerList; every read builds a new list, so edits
                // to it are not stored.
                if(!string.IsNullOrEmpty(AsciiFoldingAnalyzer))
                {
                    return AsciiFoldingAnalyzer.ToLower().Split(',').ToList();
                }
                return new List<string>();
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AsciiFoldingKeywordAnalyzer { get; set; }

        [JsonIgnore]
        public List<string> AsciiFoldingKeywordAnalyzerList
        {
            get
            {
                if (!string.IsNullOrEmpty(AsciiFoldingKeywordAnalyzer))
                {
                    return AsciiFoldingKeywordAnalyzer.ToLower().Split(',').ToList();
                }
                return new List<string>();
            }
        }


        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string KeywordAnalyzer { get; set; }

        [JsonIgnore]
        public List<string> KeywordAnalyzerList
        {
            get
            {
                if (!string.IsNullOrEmpty(KeywordAnalyzer))
                {
                    return KeywordAnalyzer.ToLower().Split(',').ToList();
                }
                return new List<string>();
            }
        }


        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TenantsDirectoryName { get; set; }

        #region Methods

        /// <summary>
        /// MemberwiseClone copies field values only: strings and flags are independent afterwards,
        /// but ExternalConnection, Fields and SQLConfiguration still refer to the same objects as
        /// the original.
        /// </summary>
        public StorageConfiguration Clone()
        {
            return (StorageConfiguration)this.MemberwiseClone();
        }

        #endregion Methods
    }
}
