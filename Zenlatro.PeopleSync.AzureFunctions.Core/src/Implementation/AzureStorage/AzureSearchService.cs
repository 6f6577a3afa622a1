/*
 * Maintains Azure AI Search indexes, Cosmos DB data sources and scheduled indexers for each
 * configured index suffix, keeping index fields in step with a tenant schema. The constructor
 * builds the service endpoint, the index and indexer clients and three custom analyzers, then
 * records for every suffix and index type whether that index already exists on the service.
 * CreateUpdateIndex sends each index type either to CreateIndex, which creates the index, its data
 * source and its indexer in that order, or to UpdateIndex, which appends missing fields, rewrites
 * the data source query and reindexes. The Exists flags held in _indexes are the shared state:
 * creation and deletion set them, and the delete, document-removal and detail methods pass over
 * indexes whose flag is false. GetField supplies the field definitions and
 * GenerateCosmosContainerQuery the source query, both from the same list of property names.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Utilities;
using Azure;
using Azure.Search.Documents;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents.Indexes.Models;
using Azure.Search.Documents.Models;

using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureStorage
{
    public class AzureSearchService
    {
        /// <summary>
        /// The configured service name is placed into {0} to form the endpoint when the
        /// configuration does not already hold a full address.
        /// </summary>
        private const string AzureSearchServiceUrl = "https://{0}.search.windows.net";
        /// <summary>
        /// The three analyzers are built once in the constructor and added to every index that
        /// CreateIndex creates; GetField refers to them only by name, so a field can use one only
        /// in an index that carries its definition.
        /// </summary>
        private readonly CustomAnalyzer _standardV2Analyzer;
        private readonly CustomAnalyzer _asciiAnalyzer;
        private readonly CustomAnalyzer _asciiKeywordAnalyzer;
        private readonly SearchConfiguration _config;
        private readonly AzureKeyCredential _credential;
        private readonly PeopleDataKeyFields _fields;
        private readonly SearchIndexClient _indexClient;
        private readonly SearchIndexerClient _indexerClient;
        private readonly ILogger _log;
        private readonly StorageConfiguration _storage;

        /// <summary>
        /// Keyed by index suffix from SearchIndexSuffixList; each SearchService holds the
        /// SearchIndexOptions for each index type (such as "users" or "groups"), including the
        /// Exists flag the other methods test.
        /// </summary>
        private readonly Dictionary<string, SearchService> _indexes = new();
        /// <summary>
        /// Holds the configured value as given, which may be a bare service name or a full address.
        /// </summary>
        public string AzureSearchSericeName = string.Empty;

        public AzureSearchService(SearchConfiguration configuration, StorageConfiguration storage, ILogger log)
        {
            _log = log;
            _config = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _fields = storage.Fields;
            AzureSearchSericeName = _config.AzureSearchServiceName;
            // A full address (starting with "http") passes through; a service name is formatted into the service's address.
            var endpoint = new Uri(_config.AzureSearchServiceName.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? _config.AzureSearchServiceName : string.Format(AzureSearchServiceUrl, _config.AzureSearchServiceName));
            // The one key credential is shared by the index client, the indexer client and the
            // per-call SearchClient used to delete documents.
            _credential = new AzureKeyCredential(_config.AzureSearchServiceApiKey);
            _indexClient = new SearchIndexClient(endpoint, _credential);
            _indexerClient = new SearchIndexerClient(endpoint, _credential);
            // Exists flags set from this listing reflect the service at construction; indexes
            // created or removed later by anything other than this instance are not seen until a
            // new instance is built.
            var indexes = _indexClient.GetIndexes();

            // Custom Analyzer
            _standardV2Analyzer = new CustomAnalyzer("StandardV2Tokenizer", LexicalTokenizerName.Standard);
            // Standard tokenizer followed by the token-count limit and lowercasing; the analyzer
            // name is the value GetField writes into AnalyzerName.
            _standardV2Analyzer.TokenFilters.Add(TokenFilterName.Limit);
            _standardV2Analyzer.TokenFilters.Add(TokenFilterName.Lowercase);

            // Ascii folding maps accented letters to plain ones before lowercasing, so a value
            // like "José" is indexed as "jose" and matches either spelling.
            _asciiAnalyzer = new CustomAnalyzer("CustomAsciiAnalyzer", LexicalTokenizerName.Standard);
            _asciiAnalyzer.TokenFilters.Add(TokenFilterName.AsciiFolding);
            _asciiAnalyzer.TokenFilters.Add(TokenFilterName.Lowercase);

            // Chains the token limit, ascii folding and lowercasing in that order on the standard
            // tokenizer.
            _asciiKeywordAnalyzer = new CustomAnalyzer("CustomAsciiKeywordAnalyzer", LexicalTokenizerName.Standard);
            _asciiKeywordAnalyzer.TokenFilters.Add(TokenFilterName.Limit);
            _asciiKeywordAnalyzer.TokenFilters.Add(TokenFilterName.AsciiFolding);
            _asciiKeywordAnalyzer.TokenFilters.Add(TokenFilterName.Lowercase);

            // A suffix listed twice makes the Add at the end of this loop throw ArgumentException,
            // because _indexes already holds that key.
            foreach (var suffix in _config.SearchIndexSuffixList)
            {
                var searchService = new SearchService(_config.SearchIndexPrefix, suffix, _storage.StoreInSingleContainer);
                foreach (var index in searchService.SearchIndexes)
                {
                    var searchIndex = index.Value;
                    searchIndex.SearchUri = endpoint;
                    // The name match is exact and case-sensitive against the index names listed
                    // above.
                    searchIndex.Exists = indexes.Any(i => i.Name == searchIndex.IndexName);
                    searchIndex.StandardV2TokenizerList = _config.StandardV2TokenizerList;
                    // The changed options are written back into the suffix's SearchService after
                    // each assignment.
                    searchService.SetSearchService(index.Key, searchIndex);
                }

                _indexes.Add(suffix, searchService);
            }
        }

        /// <summary>
        /// An unknown suffix makes the dictionary lookup throw KeyNotFoundException. Index types
        /// with no matching schema properties are skipped entirely, so they are neither created nor
        /// updated on this call.
        /// </summary>
        internal void CreateUpdateIndex(List<TenantSchema> properties, FetchPropertyList fetchPropertyList, string suffix)
        {
            _log.LogInformation($"CreateUpdateIndex: started for suffix = {suffix}");
            var searchService = _indexes[suffix];
            if (searchService == null)
            {
                return;
            }

            foreach (var index in searchService.SearchIndexes)
            {
                // For example, the "users" index receives only schema entries whose Type is
                // "users"; this filtered list is what CreateIndex may extend with default fields.
                var filteredProperties = properties.Where(p => p.Type == index.Key).ToList();
                if (!filteredProperties.Any())
                {
                    continue;
                }

                // UpdateIndex returns nothing and never changes the Exists flag; its failures are
                // only logged.
                if (index.Value.Exists)
                {
                    UpdateIndex(index.Key, index.Value, filteredProperties, fetchPropertyList, suffix);
                }
                else
                {
                    // Exists turns true only when index, data source and indexer were all created;
                    // on false the next call takes this branch again, and the create-or-update
                    // calls for index and data source let it overwrite what the failed attempt
                    // left behind.
                    index.Value.Exists = CreateIndex(index.Key, index.Value, filteredProperties, fetchPropertyList, suffix);
                    _indexes[suffix].SetSearchService(index.Key, index.Value);
                }
            }
            _log.LogInformation($"CreateUpdateIndex: completed for suffix = {suffix}");
        }        

        /// <summary>
        /// Removes every index this instance believes exists for the suffix, together with its data
        /// source and indexer, and clears each flag only on full success.
        /// </summary>
        internal void DeleteIndex(string suffix)
        {
            _log.LogInformation($"DeleteIndex: started for suffix = {suffix}");
            var searchService = _indexes[suffix];
            if (searchService == null)
            {
                return;
            }

            foreach (var index in searchService.SearchIndexes)
            {
                if (index.Value.Exists)
                {
                    // The private overload returns true on success, so the negation sets Exists to
                    // false only when all three deletions went through.
                    index.Value.Exists = !DeleteIndex(index.Value, suffix);
                    _indexes[suffix].SetSearchService(index.Key, index.Value);
                }
            }
            _log.LogInformation($"DeleteIndex: completed for suffix = {suffix}");
        }

        /// <summary>
        /// indexName is the index-type key used inside SearchService (such as "users"), not the
        /// name on the service; entries are key values of the documents to remove.
        /// </summary>
        internal void DeleteDocumentFromSearchIndex(string suffix, string indexName, List<string> entries)
        {
            _log.LogInformation($"DeleteDocumentFromSearchIndex: started for suffix = {suffix}; indexName = {indexName}");
            var searchService = _indexes[suffix];
            if (searchService == null)
            {
                return;
            }

            var searchInfo = searchService.SearchIndexes[indexName];
            if (!searchInfo.Exists)
            {
                return;
            }

            // The client
            var client = new SearchClient(searchInfo.SearchUri, searchInfo.IndexName, _credential);

            // "akkey" is the field GetField marks as the index key, so each string in entries is
            // matched against that field's value.
            var deleteEntires = client.DeleteDocuments("akkey", entries);
            _log.LogInformation($"Cleared {entries.Count} documents...");
            _log.LogInformation($"Delete Document Result : {deleteEntires.Value} ...");

        }

        /// <summary>
        /// Returns the existing indexes of a suffix keyed by their service-side names, each
        /// enriched with its indexer's last run; a null or empty indexName returns all of them,
        /// otherwise only the index type with that key.
        /// </summary>
        internal Dictionary<string, SearchIndexOptions> GetSearchIndexDetails(string suffix, string? indexName = null)
        {
            _log.LogInformation($"GetSearchIndexDetails: started for suffix = {suffix}; indexName = {indexName}");
            Dictionary<string, SearchIndexOptions> indexes = new();
            var searchService = _indexes[suffix];
            if (searchService == null)
            {
                return indexes;
            }

            foreach (var index in searchService.SearchIndexes)
            {
                if (!index.Value.Exists)
                {
                    continue;
                }

                // With indexName "groups" the "users" entry is skipped; with null or empty
                // indexName the first test is true but the second false, so nothing is skipped.
                if (index.Key != indexName && !string.IsNullOrEmpty(indexName))
                {
                    continue;
                }

                // The first entry of the execution history is taken as the last run; when the
                // history is empty the status fields keep whatever values they already held.
                var lastIndexerStatus = _indexerClient.GetIndexerStatus(index.Value.IndexerName).Value.ExecutionHistory.FirstOrDefault();
                if (lastIndexerStatus != null)
                {
                    index.Value.IndexerLastRunStatus = lastIndexerStatus.Status.ToString();
                    index.Value.IndexerLastRunEndTime = lastIndexerStatus.EndTime;
                }

                // Results are keyed by the service-side index name rather than the index-type key
                // used for the lookup.
                indexes.Add(index.Value.IndexName, index.Value);

            }
            _log.LogInformation($"GetSearchIndexDetails: completed for suffix = {suffix}; indexName = {indexName}");
            return indexes;
        }

        /// <summary>
        /// Runs three steps in order, since the data source query is built from the index's field
        /// list and the indexer refers to both by name; each failure is logged and returns false
        /// without undoing earlier steps.
        /// </summary>
        private bool CreateIndex(string index, SearchIndexOptions indexOption,
            List<TenantSchema> properties, FetchPropertyList fetchPropertyList, string suffix)
        {
            _log.LogInformation($"CreateIndex: started for suffix = {suffix}; index = {index}");
            List<string> CreateIndexProperties = new();
            try
            {
                _log.LogInformation($"Creating Index [{indexOption.IndexName}] ({_config.AzureSearchServiceName})...");
                var fields = new List<SearchField>();
                // The users index always gets the office location field and the groups index the
                // visibility field; they are added to the caller's list, so the same list passed
                // to CreateUpdateIndex's filter result is changed in place.
                if (index == "users" && !properties.Any(p => p.Property == _fields.OfficeLocation))
                {
                    properties.Add(new TenantSchema { Property = _fields.OfficeLocation });
                }
                if (index == "groups" && !properties.Any(p => p.Property == _fields.Visibility))
                {
                    properties.Add(new TenantSchema { Property = _fields.Visibility });
                }
                // CreateIndexProperties collects the field names that later become the select list
                // of the data source query.
                foreach (var property in properties)
                {
                    CreateIndexProperties.Add(property.Property);
                    fields.Add(GetField(property.Property, fetchPropertyList));
                }

                // RowId is filled by DocumentId(c) in the source query, which is why
                // GenerateCosmosContainerQuery leaves it out of the selected properties.
                fields.Add(new SearchField("RowId", SearchFieldDataType.String)
                {
                    IsKey = false,
                    IsSearchable = true,
                    IsFilterable = true,
                    IsSortable = true,
                    IsFacetable = true
                });

                var searchIndex = new SearchIndex(indexOption.IndexName)
                {
                    Fields = fields
                };

                // Vector and semantic configuration are built only for the users index, and only
                // when VectorSearch is configured to a non-empty value.
                if (index == "users" && !string.IsNullOrEmpty(_config.VectorSearch))
                {
                    // An empty suffix gives "user-vector-profile"; suffix "eu" gives
                    // "user-vector-profile-eu", so each suffix's index carries its own distinct
                    // profile, algorithm and semantic configuration names.
                    string profileName = suffix == string.Empty ? "user-vector-profile" : "user-vector-profile-" + suffix;
                    string configName = suffix == string.Empty ? "user-hnsw-vector-config" : "user-hnsw-vector-config-" + suffix;
                    string semanticConfigName = suffix == string.Empty ? "user-semantic-config" : "user-semantic-config-" + suffix;

                    //Remove Existing Vector Fields to avoid duplicate fields
                    SemanticPrioritizedFields sPriFields = new SemanticPrioritizedFields();
                    foreach (string field in _config.VectorSearchList)
                    {
                        // For a VectorSearchList entry "skills", any schema-derived fields named
                        // "skillsvector" or "skillstext" are dropped so the definitions added
                        // below are the only ones with those names.
                        List<SearchField> filteredFields = fields.Where(f => f.Name == field + "vector" || f.Name == field + "text").Select(f => f).ToList();
                        if (filteredFields != null && filteredFields.Count > 0)
                        {
                            foreach (SearchField f in filteredFields)
                            {
                                fields.Remove(f);
                            }
                        }

                        // The vector field is a collection of Single values with a fixed dimension
                        // count and is tied to the profile defined below by profileName.
                        fields.Add(new SearchField(field + "vector", SearchFieldDataType.Collection(SearchFieldDataType.Single))
                        {
                            IsSearchable = true,
                            VectorSearchDimensions = 3072,
                            VectorSearchProfileName = profileName
                        });

                        fields.Add(new SearchField(field + "text", SearchFieldDataType.String)
                        {
                            IsKey = false,
                            IsSearchable = true,
                            IsFilterable = true,
                            IsSortable = true,
                            IsFacetable = true
                        });
                        // Guards keep each generated name once in the list that becomes the source
                        // query's select list.
                        if (!CreateIndexProperties.Contains(field + "vector"))
                            CreateIndexProperties.Add(field + "vector");
                        if (!CreateIndexProperties.Contains(field + "text"))
                            CreateIndexProperties.Add(field + "text");

                        // Each generated text field is a semantic content field; the display name
                        // field becomes the title below.
                        sPriFields.ContentFields.Add(new SemanticField(field + "text"));
                    }
                    sPriFields.TitleField = new SemanticField(_storage.Fields.DisplayName);

                    // One vector profile pointing to one HNSW algorithm configuration with its
                    // default parameters, named per suffix.
                    searchIndex.VectorSearch = new VectorSearch()
                    {
                        Profiles =
                        {
                            new VectorSearchProfile(profileName, configName)
                        },

                        Algorithms =
                        {
                            new HnswAlgorithmConfiguration(configName)
                        }
                    };

                    searchIndex.SemanticSearch = new SemanticSearch()
                    {
                        Configurations =
                        {
                            new SemanticConfiguration(semanticConfigName, sPriFields)
                        }
                    };
                }

                // Custom Analyzer
                searchIndex.Analyzers.Add(_standardV2Analyzer);
                // All three analyzers are attached to every created index, whether or not any
                // field names them.
                searchIndex.Analyzers.Add(_asciiAnalyzer);
                searchIndex.Analyzers.Add(_asciiKeywordAnalyzer);

                _log.LogInformation("Fields mapped with the Index - " + indexOption.IndexName);
                // The serialized list shows exactly which properties the index and its data source
                // query were built from.
                _log.LogInformation(JsonConvert.SerializeObject(CreateIndexProperties, Formatting.Indented));

                // Create-or-update lets a repeated call after a partial failure succeed even
                // though the index already exists.
                _indexClient.CreateOrUpdateIndex(searchIndex);
            }
            catch (Exception ex)
            {
                _log.LogError($"Error creating index: {indexOption.IndexName} ({_config.AzureSearchServiceName})");
                _log.LogError("Error Details: " + ex.Message);
                return false;
            }

            // The data source query projects exactly the properties in CreateIndexProperties,
            // filtered on this suffix.
            _log.LogInformation("Creating Data Source [" + indexOption.DataSourceName + "]...");
            var dataSource = GetDataSource(indexOption, CreateIndexProperties, index, suffix);
            try
            {
                _indexerClient.CreateOrUpdateDataSourceConnection(dataSource);
            }
            catch (Exception ex)
            {
                _log.LogError("Error creating data source: " + ex.Message);
                // The index already exists at this point but the method reports false. A later
                // call creates or updates the index and data source again.
                return false;
            }

            _log.LogInformation("Creating Indexer and syncing data...");
            // The indexer runs every five minutes; assumeOrderByHighWaterMarkColumn tells it the
            // source query already orders by _ts, which matches the ORDER BY clause
            // GenerateCosmosContainerQuery emits.
            var indexer = new SearchIndexer(indexOption.IndexerName, indexOption.DataSourceName, indexOption.IndexName)
            {
                Description = indexOption.IndexerName,
                Schedule = new IndexingSchedule(TimeSpan.FromMinutes(5)),
                Parameters = new IndexingParameters()
                {
                    IndexingParametersConfiguration = new IndexingParametersConfiguration
                    {
                        {"assumeOrderByHighWaterMarkColumn", "true"}
                    }
                }
            };

            try
            {
                // A newly created indexer starts its first run right away, so the initial data
                // sync begins here.
                _indexerClient.CreateIndexer(indexer);
            }
            catch (Exception ex)
            {
                _log.LogInformation("Error creating and running indexer: " + ex.Message);
                return false;
            }

            _log.LogInformation($"CreateIndex: completed for suffix = {suffix}; index = {index}");
            return true;
        }

        /// <summary>
        /// Only adds fields: schema properties whose lowercased names are missing from the live
        /// index become new fields, and existing fields are never changed or removed. Errors are
        /// logged and swallowed, leaving the Exists flag untouched.
        /// </summary>
        private void UpdateIndex(string index, SearchIndexOptions indexOption,
            List<TenantSchema> properties, FetchPropertyList fetchPropertyList, string suffix)
        {
            try
            {
                _log.LogInformation($"Updating Index [{indexOption.IndexName}] ({_config.AzureSearchServiceName})...");
                Response<SearchIndex> indexProperties = _indexClient.GetIndex(indexOption.IndexName);
                var searchIndexField = indexProperties.Value.Fields;
                // Names are lowercased so a schema property "Department" matches an index field
                // "department" and is not added twice.
                var currentProperties = searchIndexField.Select(s => s.Name.ToLower()).ToList();
                var CreateIndexProperties = new List<string>();
                var newIndexProperties = new List<SearchField>();
                foreach (var property in properties)
                {
                    if (!currentProperties.Contains(property.Property.ToLower()))
                    {
                        CreateIndexProperties.Add(property.Property);
                        newIndexProperties.Add(GetField(property.Property, fetchPropertyList));
                    }
                }

                if (index == "users" && !string.IsNullOrEmpty(_config.VectorSearch))
                {
                    string profileName = suffix == string.Empty ? "user-vector-profile" : "user-vector-profile-" + suffix;
                    string configName = suffix == string.Empty ? "user-hnsw-vector-config" : "user-hnsw-vector-config-" + suffix;
                    string semanticConfigName = suffix == string.Empty ? "user-semantic-config" : "user-semantic-config-" + suffix;

                    //Remove Existing Vector Fields to avoid duplicate fields
                    SemanticPrioritizedFields sPriFields = new SemanticPrioritizedFields();
                    foreach (string field in _config.VectorSearchList)
                    {
                        // Vector and text fields are generated only for entries whose vector field
                        // is not yet in the index, and only those text fields are queued as
                        // semantic content fields.
                        if (!currentProperties.Contains((field + "vector").ToLower()))
                        {
                            List<SearchField> filteredFields = newIndexProperties.Where(f => f.Name == field + "vector" || f.Name == field + "text").Select(f => f).ToList();
                            if (filteredFields != null && filteredFields.Count > 0)
                            {
                                foreach (SearchField f in filteredFields)
                                {
                                    newIndexProperties.Remove(f);
                                }
                            }

                            newIndexProperties.Add(new SearchField(field + "vector", SearchFieldDataType.Collection(SearchFieldDataType.Single))
                            {
                                IsSearchable = true,
                                VectorSearchDimensions = 3072,
                                VectorSearchProfileName = profileName
                            });

                            newIndexProperties.Add(new SearchField(field + "text", SearchFieldDataType.String)
                            {
                                IsKey = false,
                                IsSearchable = true,
                                IsFilterable = true,
                                IsSortable = true,
                                IsFacetable = true
                            });

                            if (!CreateIndexProperties.Contains(field + "vector"))
                                CreateIndexProperties.Add(field + "vector");
                            if (!CreateIndexProperties.Contains(field + "text"))
                                CreateIndexProperties.Add(field + "text");

                            sPriFields.ContentFields.Add(new SemanticField(field + "text"));
                        }
                    }
                    // An existing vector configuration is kept unchanged; only an index without
                    // one gets the profile and HNSW configuration named for this suffix.
                    if (indexProperties.Value.VectorSearch == null)
                    {
                        indexProperties.Value.VectorSearch = new VectorSearch()
                        {
                            Profiles =
                        {
                            new VectorSearchProfile(profileName, configName)
                        },

                            Algorithms =
                        {
                            new HnswAlgorithmConfiguration(configName)
                        }
                        };
                    }

                    if (indexProperties.Value.SemanticSearch == null)
                    {
                        sPriFields.TitleField = new SemanticField(_storage.Fields.DisplayName);
                        indexProperties.Value.SemanticSearch = new SemanticSearch()
                        {
                            Configurations =
                        {
                            new SemanticConfiguration(semanticConfigName, sPriFields)
                        }
                        };
                    }
                    else
                    {
                        // With a semantic configuration already present, the new text fields are
                        // appended to the content fields of its first configuration.
                        if (sPriFields.ContentFields != null && sPriFields.ContentFields.Count > 0)
                        {
                            foreach (var field in sPriFields.ContentFields)
                            {
                                indexProperties.Value.SemanticSearch.Configurations[0].PrioritizedFields.ContentFields.Add(field);
                            }
                        }
                    }
                }

                // Nothing is sent to the service unless at least one field is new; vector fields
                // count, because they are added to newIndexProperties.
                if (newIndexProperties.Count > 0)
                {
                    _log.LogInformation($"Search Index \"{indexOption.IndexName}\" needs to be updated with \"{string.Join(',', CreateIndexProperties)}\".");

                    // New fields are appended to the fetched index definition, and the whole
                    // definition is sent back by the create-or-update call.
                    foreach (var field in newIndexProperties.ToList())
                    {
                        searchIndexField.Add(field);
                    }

                    indexProperties.Value.Fields = searchIndexField;

                    _indexClient.CreateOrUpdateIndex(indexProperties);

                    _log.LogInformation("Updating Data Source [" + indexOption.DataSourceName + "]...");
                    var dataSource = _indexerClient.GetDataSourceConnection(indexOption.DataSourceName);
                    // The query is rebuilt from every field now in the index, not only the new
                    // ones, so the indexer reads the old and new properties alike.
                    dataSource.Value.Container.Query =
                        GenerateCosmosContainerQuery(indexOption.IndexIdentity, searchIndexField.Select(s => s.Name).ToList(), suffix);
                    _indexerClient.CreateOrUpdateDataSourceConnection(dataSource);
                    _log.LogInformation(
                        $"Search Index \"{indexOption.IndexName}\" Successfully updated with \"{string.Join(',', CreateIndexProperties)}\".");

                    // Resetting clears the indexer's high-water mark so the run reads every
                    // document again and fills the new fields; RunIndexer starts it now instead of
                    // waiting for the five-minute schedule.
                    _indexerClient.ResetIndexer(indexOption.IndexerName);
                    _indexerClient.RunIndexer(indexOption.IndexerName);
                }
                else
                {
                    _log.LogInformation($"Fields in Search Index \"{indexOption.IndexName}\" are up to date. No change require.");
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"Error Updating index: {indexOption.IndexName} ({_config.AzureSearchServiceName})");
                _log.LogError("Error Details: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes index, data source and indexer in that order; the first failure skips the
        /// remaining deletions and returns false, so the caller keeps Exists set to true.
        /// </summary>
        private bool DeleteIndex(SearchIndexOptions indexOption, string suffix)
        {
            try
            {
                _log.LogInformation($"Deleteing Index [{indexOption.IndexName}] ({_config.AzureSearchServiceName})...");
                _indexClient.DeleteIndex(indexOption.IndexName);

                _log.LogInformation($"Deleteing Data Source [{indexOption.DataSourceName}] ({_config.AzureSearchServiceName})...");
                _indexerClient.DeleteDataSourceConnection(indexOption.DataSourceName);

                _log.LogInformation($"Deleteing Indexer [{indexOption.IndexerName}] ({_config.AzureSearchServiceName})...");
                _indexerClient.DeleteIndexer(indexOption.IndexerName);
            }
            catch (Exception ex)
            {
                _log.LogError($"Error deleting index: {indexOption.IndexName} ({_config.AzureSearchServiceName})");
                _log.LogError("Error Details: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks the type String by default, DateTimeOffset or Boolean when the key appears in
        /// those lists, matched without regard to case; Boolean wins when a key is in both because
        /// it is checked last. String fields are searchable; every non-key field is filterable,
        /// sortable and facetable.
        /// </summary>
        private SearchField GetField(string key, FetchPropertyList fetchPropertyList)
        {
            SearchFieldDataType dataType = SearchFieldDataType.String;
            if (fetchPropertyList.DateTimeOffsetPropertiesList.Any(s => s.Equals(key, StringComparison.OrdinalIgnoreCase)))
            {
                dataType = SearchFieldDataType.DateTimeOffset;
            }

            if (fetchPropertyList.BooleanPropertiesList.Any(s => s.Equals(key, StringComparison.OrdinalIgnoreCase)))
            {
                dataType = SearchFieldDataType.Boolean;
            }

            var field = new SearchField(key, dataType)
            {
                IsKey = false,
                IsSearchable = dataType == SearchFieldDataType.String,
                IsFilterable = true,
                IsSortable = true,
                IsFacetable = true
            };

            // The "akkey" field, matched case-insensitively, becomes the document key and is
            // excluded from search, filter, sort and facet.
            if (field.Name.ToLower() == "akkey")
            {
                field = new SearchField(key, dataType)
                {
                    IsKey = true,
                    IsSearchable = false,
                    IsFilterable = false,
                    IsSortable = false,
                    IsFacetable = false
                };
            }

            // Large content fields are rebuilt as searchable only; this replaces any earlier
            // definition, including the key settings when a key is also in this list.
            if (fetchPropertyList.LargeContentPropertiesList.Any(s => s.Equals(key, StringComparison.OrdinalIgnoreCase)))
            {
                field = new SearchField(key, dataType)
                {
                    IsKey = false,
                    IsSearchable = true,
                    IsFilterable = false,
                    IsSortable = false,
                    IsFacetable = false
                };
            }

            // The analyzer comes from the first list holding the lowercased key, so the lists must
            // contain lowercase names; a key in none of them keeps the service's default analyzer.
            if (_config.AsciiFoldingAnalyzerList.Contains(key.ToLower()))
            {
                field.AnalyzerName = _asciiAnalyzer.Name;
            }
            else if (_config.AsciiFoldingKeywordAnalyzerList.Contains(key.ToLower()))
            {
                field.AnalyzerName = _asciiKeywordAnalyzer.Name;
            }
            else if (_config.StandardV2TokenizerList.Contains(key.ToLower()))
            {
                field.AnalyzerName = _standardV2Analyzer.Name;
            }
            else if (_config.KeywordAnalyzerList.Contains(key.ToLower()))
            {
                field.AnalyzerName = "keyword";
            }

            return field;
        }

        /// <summary>
        /// tableName receives the index-type key (such as "users"), which Utility.GetTableName
        /// turns into the container name. With local auth disabled the connection is a ResourceId
        /// with token-based identity and needs subscription and resource group; otherwise the
        /// endpoint value is used as the connection string.
        /// </summary>
        private SearchIndexerDataSourceConnection GetDataSource(SearchIndexOptions index,
            IEnumerable<string> properties, string tableName, string suffix)
        {
            SearchIndexerDataSourceConnection dataSource;
            if (_storage.ExternalConnection.IsLocalAuthDisabled)
            {
                if (string.IsNullOrEmpty(_storage.ExternalConnection.SubscriptionId) ||
    string.IsNullOrEmpty(_storage.ExternalConnection.ResourceGroup))
                {
                    Console.WriteLine("To proceed further on create search index. For Cosmos DB DisableLocalAuth = true configuration CosmosDbSubscriptionId and CosmosDbResourceGroup values should be set at AppManager key vault ExternalConnection section.");
                    throw new Exception("Create Search Index data source failed. Due to for Cosmos DB DisableLocalAuth = true configuration CosmosDbSubscriptionId and CosmosDbResourceGroup values are not set at AppManager key vault ExternalConnection section.");
                }

                var accountName = _storage.ExternalConnection.EndpointUrl.Split('.')[0].ToLower().Replace("https://", "");
                dataSource = new SearchIndexerDataSourceConnection(
                       index.DataSourceName,
                       SearchIndexerDataSourceType.CosmosDb,
                       $"ResourceId=/subscriptions/{_storage.ExternalConnection.SubscriptionId}/resourceGroups/{_storage.ExternalConnection.ResourceGroup}/providers/Microsoft.DocumentDB/databaseAccounts" +
                           $"/{accountName};Database={_storage.ExternalConnection.Database};IdentityAuthType=AccessToken",
                       new SearchIndexerDataContainer(Utility.GetTableName(tableName, _storage))) { };
            }
            else
            {
                // Trailing semicolons are trimmed first so appending ";Database=" leaves exactly
                // one separator.
                dataSource = new SearchIndexerDataSourceConnection(
                                   index.DataSourceName,
                                   SearchIndexerDataSourceType.CosmosDb,
                                   _storage.ExternalConnection.EndpointUrl.TrimEnd(';') + ";Database=" + _storage.ExternalConnection.Database,
                                   new SearchIndexerDataContainer(Utility.GetTableName(tableName, _storage)));
            }            

            dataSource.Container.Query =
                GenerateCosmosContainerQuery(index.IndexIdentity, properties, suffix);
            // Change detection on _ts pairs with the query's _ts > @HighWaterMark filter, so each
            // scheduled run reads only documents modified since the last one.
            dataSource.DataChangeDetectionPolicy = new HighWaterMarkChangeDetectionPolicy("_ts");

            // Source documents whose IsDeleted field holds "true" are removed from the index on
            // the next run.
            dataSource.DataDeletionDetectionPolicy = new SoftDeleteColumnDeletionDetectionPolicy()
            {
                SoftDeleteColumnName = _storage.Fields.IsDeleted,
                SoftDeleteMarkerValue = "true"
            };

            return dataSource;
        }

        private string GenerateCosmosContainerQuery(string keyPrefix, IEnumerable<string> properties, string suffix)
        {
            // RowId is dropped here because the template below always produces it from
            // DocumentId(c).
            var fields = string.Join(",", properties.Where(p => p != "RowId").Select(x => "c." + x));

            return $"Select {fields}, c._ts, c.{_storage.Fields.IsDeleted}, DocumentId(c) as RowId From c Where c._ts > @HighWaterMark " +
            $"AND c.{_storage.Fields.SearchIndexSuffix} = '{suffix}' " +
                $"{(_storage.StoreInSingleContainer ? "AND StartsWith(c.PartitionKey, '" + keyPrefix + "') " : "")}ORDER BY c._ts";
        }
    }
}
