/*
 * Sets up indexes, data sources and indexers on an Azure Cognitive Search service for one sync
 * request, then drives and watches indexer runs. The constructor builds the service clients and
 * three custom analyzers. GetField turns each property name into a typed search field, and
 * CreateIndex and AddIndexField both call it. GetDataSource and GenerateCosmosContainerQuery build
 * the source connection and projection query that SyncDataFromSource and AddIndexField register.
 * SyncDataFromSource and RunIndexer poll indexer status at the configured retry delay until a run
 * ends in success or failure. UpdateDocuments pushes merges straight into an index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Azure;
using Azure.Data.Tables;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents.Indexes.Models;
using System.Threading;
using Newtonsoft.Json;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Zenlatro.Common.Utilities;

namespace Zenlatro.PeopleSync.Storage.AzureStorage
{
    public class SearchAdmin : ISearchAdmin
    {
        private const string AzureSearchServiceUrl = "https://{0}.search.windows.net";
        private readonly string _indexerName;
        /// <summary>
        /// Property names from the tenant's fetch configuration. GetField compares them without
        /// regard to case to choose each field's type and flags.
        /// </summary>
        private readonly List<string> _largeContentProperties;
        private readonly List<string> _dateTimeOffsetProperties;
        private readonly List<string> _booleanProperties;
        private readonly SyncRequest _syncRequest;

        /// <summary>
        /// Three analyzers built once in the constructor. CreateIndex registers all three on every
        /// new index, so any field that GetField points at one of their names resolves within that
        /// index.
        /// </summary>
        private readonly CustomAnalyzer _standardV2Analyzer;
        private readonly CustomAnalyzer _asciiAnalyzer;
        private readonly CustomAnalyzer _asciiKeywordAnalyzer;
        private readonly AzureKeyCredential _credential;
        private readonly SearchIndexClient _indexClient;
        private readonly SearchIndexerClient _indexerClient;

        public SearchAdmin(SyncRequest syncRequest, string indexerName = "")
        {
            _indexerName = indexerName;
            _syncRequest = syncRequest;
            _largeContentProperties = syncRequest.TenantConfiguration.FetchPropertyList.LargeContentPropertiesList;
            _dateTimeOffsetProperties = syncRequest.TenantConfiguration.FetchPropertyList.DateTimeOffsetPropertiesList;
            _booleanProperties = syncRequest.TenantConfiguration.FetchPropertyList.BooleanPropertiesList;
            // A full address (starting with "http") passes through; a service name is formatted into the service's address.
            var serviceName = _syncRequest.StorageConfiguration.AzureSearchServiceName;
            // Both clients below share this one address and one API key credential.
            var serviceUri = new Uri(serviceName.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? serviceName : string.Format(AzureSearchServiceUrl, serviceName));
            _credential = new (_syncRequest.StorageConfiguration.AzureSearchServiceApiKey);
            _indexClient = new (serviceUri, _credential);
            _indexerClient = new (serviceUri, _credential);

            // Custom analyzer for standard tokenizer for keyword strategy.
            _standardV2Analyzer = new ("StandardV2Tokenizer", LexicalTokenizerName.Standard);
            // Limit comes before Lowercase, so this analyzer caps the token count and then
            // lowercases what remains.
            _standardV2Analyzer.TokenFilters.Add(TokenFilterName.Limit);
            _standardV2Analyzer.TokenFilters.Add(TokenFilterName.Lowercase);

            _asciiAnalyzer = new ("CustomAsciiAnalyzer", LexicalTokenizerName.Standard);
            _asciiAnalyzer.TokenFilters.Add(TokenFilterName.AsciiFolding);
            _asciiAnalyzer.TokenFilters.Add(TokenFilterName.Lowercase);

            // Combines the other two chains: limit, then fold accented characters to ASCII, then
            // lowercase.
            _asciiKeywordAnalyzer = new ("CustomAsciiKeywordAnalyzer", LexicalTokenizerName.Standard);
            _asciiKeywordAnalyzer.TokenFilters.Add(TokenFilterName.Limit);
            _asciiKeywordAnalyzer.TokenFilters.Add(TokenFilterName.AsciiFolding);
            _asciiKeywordAnalyzer.TokenFilters.Add(TokenFilterName.Lowercase);
        }

        /// <summary>
        /// Deletes in this order: index, then data source, then indexer. The first exception stops
        /// the sequence and returns false, so anything after the failing step stays on the service.
        /// For example, if the index delete throws, the data source and the indexer are both left
        /// in place.
        /// </summary>
        public bool DeleteIndexingResources(string dataSourceName, string indexerName, string indexName)
        {
            try
            {
                ConsoleLogger.ShowError($"Deleteing Index [{indexName}] ({_syncRequest.StorageConfiguration.AzureSearchServiceName})...");
                _indexClient.DeleteIndex(indexName);

                ConsoleLogger.ShowError($"Deleteing Data Source [{dataSourceName}] ({_syncRequest.StorageConfiguration.AzureSearchServiceName})...");
                _indexerClient.DeleteDataSourceConnection(dataSourceName);

                ConsoleLogger.ShowError($"Deleteing Indexer [{indexerName}] ({_syncRequest.StorageConfiguration.AzureSearchServiceName})...");
                _indexerClient.DeleteIndexer(indexerName);
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError("Error deleting indexing resources: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a field for each key in properties, adds a few fixed fields, attaches the custom
        /// analyzers and creates the index. Exceptions are only logged, so the method returns
        /// normally even when the index was not created.
        /// </summary>
        public void CreateIndex(string indexName, dynamic properties, string dataSourceType)
        {
            try
            {
                ConsoleLogger.ShowInfo($"Creating Index [{indexName}] ({_syncRequest.Environment})...");
                List<SearchField> fields = new();
                List<string> fieldsKeyList = new();
                
                // Check & add OfficeLocation property if only not exists.
                if (indexName.EndsWith("users") && !properties.ContainsKey(_syncRequest.StorageConfiguration.Fields.OfficeLocation))
                {
                    properties.Add(_syncRequest.StorageConfiguration.Fields.OfficeLocation, "string".GetType());
                }
                // Check & add visibility property if only not exists.
                if (!indexName.EndsWith("usergroups") && indexName.EndsWith("groups")&& !properties.ContainsKey(_syncRequest.StorageConfiguration.Fields.Visibility))
                {
                    properties.Add(_syncRequest.StorageConfiguration.Fields.Visibility, "string".GetType());
                }
                foreach (dynamic item in properties)
                {
                    fieldsKeyList.Add(item.Key);
                    fields.Add(GetField(item.Key));
                }

                // The Cosmos query from GenerateCosmosContainerQuery projects DocumentId(c) as
                // RowId, so the index needs a matching field to receive it.
                if (dataSourceType.ToLower() == "cosmosdocumentdb")
                {
                    fields.Add(new SearchField("RowId", SearchFieldDataType.String)
                    {
                        IsKey = false,
                        IsSearchable = true,
                        IsFilterable = true,
                        IsSortable = true,
                        IsFacetable = true,
                    });
                }

                SearchIndex searchIndex = new (indexName) { Fields = fields };
                searchIndex.Analyzers.Add(_standardV2Analyzer);
                searchIndex.Analyzers.Add(_asciiAnalyzer);
                searchIndex.Analyzers.Add(_asciiKeywordAnalyzer);

                ConsoleLogger.ShowSuccess($"Fields mapped with the Index - {indexName}:");
                ConsoleLogger.ShowSuccess(JsonConvert.SerializeObject(fieldsKeyList, Formatting.Indented));

                // The analyzers must be on the SearchIndex before this call, because fields from
                // GetField may refer to them by name.
                _indexClient.CreateIndex(searchIndex);
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError($"Error creating index: {indexName} ({_syncRequest.Environment} - {_syncRequest.StorageConfiguration.AzureSearchServiceName})");

                ConsoleLogger.ShowError($"Error Details: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the data source, then an indexer that runs every 5 minutes, then blocks until
        /// the service reports that a run has finished. If creating either resource fails, it logs
        /// and returns early. An exception thrown inside GetDataSource, such as missing keyless
        /// settings, is not caught here and reaches the caller.
        /// </summary>
        public void SyncDataFromSource(string dataSourceName, string indexerName, string indexName, string dataSourceType, string keyPrefix, dynamic properties, string tableName)
        {
            ConsoleLogger.ShowInfo($"Creating Data Source [{dataSourceName}]...");

            // To support new added fields search
            List<string> fieldsKeyList = new();
            // Only the property names are kept. They become the column list of the Cosmos
            // projection query.
            foreach (dynamic item in properties)
            {
                fieldsKeyList.Add(item.Key);
            }

            SearchIndexerDataSourceConnection dataSource = GetDataSource(dataSourceName, indexName, dataSourceType, keyPrefix, fieldsKeyList, tableName);

            try
            {
                _indexerClient.CreateDataSourceConnection(dataSource);
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError("Error creating data source: " + ex.Message);
                return;
            }

            ConsoleLogger.ShowInfo("Creating Indexer and syncing data...");
            SearchIndexer indexer = new(indexerName, dataSource.Name, indexName)
            {
                Description = indexerName,
                Schedule = new IndexingSchedule(TimeSpan.FromMinutes(5))
            };

            // The container query ends with ORDER BY c._ts, and the data source tracks _ts as its
            // high-water mark. This setting tells the indexer that rows come in that order.
            if (dataSourceType.ToLower() == "cosmosdocumentdb")
            {
                // To avoid index 100 limit
                indexer.Parameters = new()
                {
                    IndexingParametersConfiguration = new IndexingParametersConfiguration
                    {
                        {
                            "assumeOrderByHighWaterMarkColumn", "true"
                        }
                    }
                };
            }

            try
            {
                _indexerClient.CreateIndexer(indexer);
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError("Error creating and running indexer: " + ex.Message);
                return;
            }

            // Track indexing progress by checking status 
            Boolean running = true;
            ConsoleLogger.ShowInfo("Indexer running...");
            // The loop ends when LastResult reports success or failure, or on a status error. It
            // keeps polling while LastResult is null or in progress.
            while (running)
            {
                SearchIndexerStatus status;
                try
                {
                    status = _indexerClient.GetIndexerStatus(indexerName).Value;
                }
                catch (Exception ex)
                {
                    ConsoleLogger.ShowError("Error polling for indexer status: " + ex.Message);
                    break;
                }

                var lastResult = status.LastResult;
                // A null LastResult means no run has been recorded yet. The loop simply polls
                // again.
                if (lastResult != null)
                {
                    switch (lastResult.Status)
                    {
                        case IndexerExecutionStatus.InProgress:
                            ConsoleLogger.ShowInfo("Indexer running...");
                            // The delay comes from the sync configuration and is the same wait
                            // that RunIndexer uses between polls.
                            Thread.Sleep(_syncRequest.SyncConfiguration.RetryDelayInMilliseconds);
                            break;

                        case IndexerExecutionStatus.Success:
                            running = false;
                            ConsoleLogger.ShowInfo($"Indexed {lastResult.ItemCount} rows...\n");
                            break;

                        default:
                            running = false;
                            ConsoleLogger.ShowInfo($"Indexer failed with status code {lastResult.Status.ToString()}: {lastResult.ErrorMessage}\n");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Queues an on-demand run of the indexer named at construction, then polls its status
        /// until the new run ends. An empty name makes this a no-op. Exceptions from the first
        /// status read or from queueing are caught by the outer handler and logged in full.
        /// </summary>
        public void RunIndexer()
        {
            try
            {
                // If indexer name is empty then just return
                if (string.IsNullOrEmpty(_indexerName)) return;
                ConsoleLogger.ShowInfo($"Indexer {_indexerName} running...");

                // RunIndexer only queues a run. The status poll below skips a LastResult whose
                // start time matches the run seen before queueing.
                var previousStartTime = _indexerClient.GetIndexerStatus(_indexerName).Value.LastResult?.StartTime;
                _indexerClient.RunIndexer(_indexerName);
                Boolean running = true;
                while (running)
                {
                    SearchIndexerStatus status;
                    try
                    {
                        status = _indexerClient.GetIndexerStatus(_indexerName).Value;
                    }
                    catch (Exception ex)
                    {
                        ConsoleLogger.ShowError("Error polling for indexer status: " + ex.Message);
                        return;
                    }

                    var lastResult = status.LastResult;
                    // An unchanged start time means the service still reports the run from before
                    // queueing. Reading its Success or failure would end the loop too early.
                    if (lastResult == null || lastResult.StartTime == previousStartTime)
                    {
                        Thread.Sleep(_syncRequest.SyncConfiguration.RetryDelayInMilliseconds);
                    }
                    else
                    {
                        switch (lastResult.Status)
                        {
                            case IndexerExecutionStatus.InProgress:
                                ConsoleLogger.ShowInfo("Indexer " + _indexerName + " running...");
                                Thread.Sleep(_syncRequest.SyncConfiguration.RetryDelayInMilliseconds);
                                break;

                            case IndexerExecutionStatus.Success:
                                running = false;
                                ConsoleLogger.ShowInfo($"Indexed {lastResult.ItemCount} rows...\n");
                                break;

                            default:
                                running = false;
                                ConsoleLogger.ShowInfo($"Indexer failed with status code {lastResult.Status.ToString()}: {lastResult.ErrorMessage}\n");
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError(ex.ToString());
            }
        }
        
        /// <summary>
        /// Targets the index whose name is _indexerName, the value given to the constructor.
        /// Documents are merged one at a time.
        /// </summary>
        public void UpdateDocuments(dynamic documents)
        {
            var searchClient = _indexClient.GetSearchClient(_indexerName);

            foreach (var doc in documents)
            {
                try
                {
                    searchClient.MergeDocuments(doc);
                }
                catch (RequestFailedException ex)
                {
                    // Each document must support ["id"] for this message. The rethrow stops the
                    // loop: documents already merged stay merged, and later ones are not sent.
                    ConsoleLogger.ShowInfo(string.Format("Failed to index document with key: {0}: {1}", doc["id"], ex.Message));
                    throw;
                }
            }
        }

        public dynamic GetSearchIndexDetails(string indexName)
        {
            // Blocks the calling thread until the asynchronous lookup completes.
            return Utility.GetSearchIndexDetails(_syncRequest, indexName).Result;
        }

        /// <summary>
        /// Adds newFields to an existing index. For Cosmos sources it also rewrites the data source
        /// query so the new columns are read, then resets the indexer. searchIndexFields supplies
        /// the names already in the index, which must appear in the regenerated query together with
        /// the new ones.
        /// </summary>
        public void AddIndexField(string indexName, string keyPrefix, dynamic searchIndexFields, dynamic newFields, string dataSourceType, dynamic analyzers)
        {
            List<string> searchFieldNames = new(searchIndexFields.Keys);

            var existingIndex = _indexClient.GetIndex(indexName);
            IList<SearchField> existingFields = existingIndex.Value.Fields;
            List<SearchField> fieldsToUpdate = new ();

            foreach (var field in newFields)
            {
                searchFieldNames.Add(field);
                // Each new field gets the same type, flag and analyzer rules as fields created by
                // CreateIndex.
                SearchField newSearchField = GetField(field);
                
                // Copies GetField's settings into a fresh SearchField. AnalyzerName is set only
                // when GetField chose one.
                if (newSearchField.AnalyzerName != null)
                {
                    fieldsToUpdate.Add(new SearchField(newSearchField.Name, newSearchField.Type)
                    {
                        IsKey = newSearchField.IsKey,
                        IsSearchable = newSearchField.IsSearchable,
                        IsFilterable = newSearchField.IsFilterable,
                        IsSortable = newSearchField.IsSortable,
                        IsFacetable = newSearchField.IsFacetable,
                        AnalyzerName = newSearchField.AnalyzerName
                    });
                }
                else
                {
                    fieldsToUpdate.Add(new SearchField(newSearchField.Name, newSearchField.Type)
                    {
                        IsKey = newSearchField.IsKey,
                        IsSearchable = newSearchField.IsSearchable,
                        IsFilterable = newSearchField.IsFilterable,
                        IsSortable = newSearchField.IsSortable,
                        IsFacetable = newSearchField.IsFacetable
                    });
                }
            }

            if (dataSourceType.ToLower() == "cosmosdocumentdb")
            {
                // Looks up the data source by the index name, so this path requires the data
                // source to share the index's name.
                var existingDataSource = _indexerClient.GetDataSourceConnection(indexName);
                if (_syncRequest.StorageConfiguration.ExternalConnection.IsLocalAuthDisabled)
                {
                    if (string.IsNullOrEmpty(_syncRequest.StorageConfiguration.ExternalConnection.SubscriptionId) ||
                        string.IsNullOrEmpty(_syncRequest.StorageConfiguration.ExternalConnection.ResourceGroup))
                    {
                        Console.WriteLine("To proceed further on create search index. For Cosmos DB DisableLocalAuth = true configuration CosmosDbSubscriptionId and CosmosDbResourceGroup values should be set at AppManager key vault ExternalConnection section.");
                        throw new Exception("Create Search Index data source failed. Due to for Cosmos DB DisableLocalAuth = true configuration CosmosDbSubscriptionId and CosmosDbResourceGroup values are not set at AppManager key vault ExternalConnection section.");
                    }
                    // In case DisableLocalAuth=true, we need to use resource id, subscription id and resource group name instead of authorization key.
                    var cosmosDbAccountName = _syncRequest.StorageConfiguration.ExternalConnection.EndpointUrl.Split('.')[0].ToLower().Replace("https://","");
                    existingDataSource.Value.ConnectionString = $"ResourceId=/subscriptions/{_syncRequest.StorageConfiguration.ExternalConnection.SubscriptionId}/resourceGroups/{_syncRequest.StorageConfiguration.ExternalConnection.ResourceGroup}/providers/Microsoft.DocumentDB/databaseAccounts" +
                                                     $"/{cosmosDbAccountName};Database={_syncRequest.StorageConfiguration.ExternalConnection.Database};IdentityAuthType=AccessToken";
                }

                // The query is built from the combined old and new names, so that after the reset
                // every field is fetched, not only the new ones.
                existingDataSource.Value.Container.Query = GenerateCosmosContainerQuery(keyPrefix, searchFieldNames);

                _indexerClient.CreateOrUpdateDataSourceConnection(existingDataSource);
            }

            // Appending to the fetched field list keeps every existing field definition and adds
            // the new ones after them.
            foreach (var item in fieldsToUpdate)
            {
                existingFields.Add(item);
            }
            existingIndex.Value.Fields = existingFields;
            _indexClient.CreateOrUpdateIndex(existingIndex);

            // Waits for Utility.ResetIndexer to finish before returning. Only then has the whole
            // update taken effect.
            Utility.ResetIndexer(_syncRequest, indexName).Wait();
        }

        /// <summary>
        /// Builds a connection for the two supported source types, with keyless and key-based
        /// variants of each. For any other type string, it returns null. The keyless variants throw
        /// if the subscription or resource group setting is empty.
        /// </summary>
        private SearchIndexerDataSourceConnection GetDataSource(string dataSourceName, string indexName, string dataSourceType, string keyPrefix, IEnumerable<string> properties, string tableName)
        {
            SearchIndexerDataSourceConnection dataSource = null;
            switch (dataSourceType.ToLower())
            {
                case "cosmosdocumentdb":
                    if (_syncRequest.StorageConfiguration.ExternalConnection.IsLocalAuthDisabled)
                    {
                        // In case DisableLocalAuth=true, we need to use resource id, subscription id and resource group name instead of authorization key.
                        if (string.IsNullOrEmpty(_syncRequest.StorageConfiguration.ExternalConnection.SubscriptionId) ||
                            string.IsNullOrEmpty(_syncRequest.StorageConfiguration.ExternalConnection.ResourceGroup))
                        {
                            Console.WriteLine("To proceed further on create search index. For Cosmos DB DisableLocalAuth = true configuration CosmosDbSubscriptionId and CosmosDbResourceGroup values should be set at AppManager key vault ExternalConnection section.");
                            throw new Exception("Create Search Index data source failed. Due to for Cosmos DB DisableLocalAuth = true configuration CosmosDbSubscriptionId and CosmosDbResourceGroup values are not set at AppManager key vault ExternalConnection section.");
                        }
                        // Uses the same account-name derivation as AddIndexField, taking the text
                        // before the first dot with the scheme removed.
                        var cosmosDbAccountName = _syncRequest.StorageConfiguration.ExternalConnection.EndpointUrl.Split('.')[0].ToLower().Replace("https://","");
                        dataSource = new(
                            dataSourceName,
                            SearchIndexerDataSourceType.CosmosDb,
                            $"ResourceId=/subscriptions/{_syncRequest.StorageConfiguration.ExternalConnection.SubscriptionId}/resourceGroups/{_syncRequest.StorageConfiguration.ExternalConnection.ResourceGroup}/providers/Microsoft.DocumentDB/databaseAccounts" +
                            $"/{cosmosDbAccountName};Database={_syncRequest.StorageConfiguration.ExternalConnection.Database};IdentityAuthType=AccessToken",
                            new SearchIndexerDataContainer(Utility.GetTableName(tableName, _syncRequest.StorageConfiguration)));
                    }
                    else
                    {
                        dataSource = new(
                           dataSourceName,
                           SearchIndexerDataSourceType.CosmosDb,
                           _syncRequest.StorageConfiguration.ExternalConnection.EndpointUrl.TrimEnd(';') + ";Database=" + _syncRequest.StorageConfiguration.ExternalConnection.Database,
                           new SearchIndexerDataContainer(Utility.GetTableName(tableName, _syncRequest.StorageConfiguration)));
                    }

                    dataSource.Container.Query = GenerateCosmosContainerQuery(keyPrefix, properties);
                    // _ts must also appear in the container query, which selects c._ts and filters
                    // on it against @HighWaterMark, so each run reads only documents changed since
                    // the last one.
                    dataSource.DataChangeDetectionPolicy = new HighWaterMarkChangeDetectionPolicy("_ts");

                    break;
                case "azuretablestorage":
                    // Check connection string is keyless or not
                    if (!CommonUtility.TryGetValueByKey(_syncRequest.StorageConfiguration.AzureStorageConnectionString, ';', "AccountKey", out _))
                    {
                        if (string.IsNullOrEmpty(_syncRequest.StorageConfiguration.RemoteStorageSubscriptionId) ||
                            string.IsNullOrEmpty(_syncRequest.StorageConfiguration.RemoteStorageResourceGroupName))
                        {
                            Console.WriteLine("To proceed further on create search index. For storage account keyless configuration Storage account RemoteStorageSubscriptionId and RemoteStorageResourceGroupName values should be set at AppManager key vault.");
                            throw new Exception("Create Search Index data source failed. Due to for storage account keyless configuration RemoteStorageSubscriptionId and RemoteStorageResourceGroupName values are not set at AppManager key vault.");
                        }

                        // Reads AccountName from the parsed connection string. The keyless
                        // resource id needs it.
                        string storageAccountName = Utility.ParseConnectionString(_syncRequest.StorageConfiguration.AzureStorageConnectionString)["AccountName"];

                        dataSource = new(
                            dataSourceName,
                            SearchIndexerDataSourceType.AzureTable,
                            $"ResourceId=/subscriptions/{_syncRequest.StorageConfiguration.RemoteStorageSubscriptionId}/resourceGroups/{_syncRequest.StorageConfiguration.RemoteStorageResourceGroupName}/providers/Microsoft.Storage/storageAccounts" +
                            $"/{storageAccountName}/;IdentityAuthType=AccessToken",
                            new SearchIndexerDataContainer(tableName));
                    }
                    else
                    {
                        dataSource = new(
                            dataSourceName,
                            SearchIndexerDataSourceType.AzureTable,
                            _syncRequest.StorageConfiguration.AzureStorageConnectionString,
                            new SearchIndexerDataContainer(tableName));
                    }
                    break;
            }
            return dataSource;
        }

        private string GenerateCosmosContainerQuery(string keyPrefix, IEnumerable<string> properties)
        {
            // RowId is left out of the select list because the query produces it from
            // DocumentId(c).
            string selectProperties = string.Join(",", properties.Where(p => p != "RowId").Select(x => $"c.{x}"));
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added before each quote would itself be doubled.
            string safeKeyPrefix = keyPrefix?.Replace("\\", "\\\\").Replace("'", "\\'");
            return "Select " + selectProperties + ", c._ts, DocumentId(c) as RowId From c Where c._ts > @HighWaterMark " + (_syncRequest.StorageConfiguration.StoreInSingleContainer ? "AND StartsWith(c.PartitionKey, '" + safeKeyPrefix + "') " : "") + "ORDER BY c._ts";
        }

        /// <summary>
        /// Maps a property name to a search field. The type defaults to String. Rules are applied
        /// in order, and a later rule overrides an earlier one.
        /// </summary>
        private SearchField GetField(string key)
        {
            var type = SearchFieldDataType.String;

            if (_dateTimeOffsetProperties.Any(s => s.Equals(key, StringComparison.OrdinalIgnoreCase)))
            {
                type = SearchFieldDataType.DateTimeOffset;
            }

            // This check runs after the DateTimeOffset check, so a name in both lists ends up
            // Boolean.
            if (_booleanProperties.Any(s => s.Equals(key, StringComparison.OrdinalIgnoreCase)))
            {
                type = SearchFieldDataType.Boolean;
            }

            var searchField = new SearchField(key, type)
            {
                IsKey = false,
                IsSearchable = type == SearchFieldDataType.String,
                IsFilterable = true,
                IsSortable = true,
                IsFacetable = true,
            };

            // The name is compared in lowercase, so any casing of "akkey" becomes the index key.
            // Every other ability is turned off on the key field.
            if (searchField.Name.ToLower() == "akkey")
            {
                searchField = new SearchField(key, type)
                {
                    IsKey = true,
                    IsSearchable = false,
                    IsFilterable = false,
                    IsSortable = false,
                    IsFacetable = false,
                };
            }

            // A large-content match replaces the field built so far, including a key field, with a
            // searchable-only field of the same type.
            if (_largeContentProperties.Any(s => s.Equals(key, StringComparison.OrdinalIgnoreCase)))
            {
                searchField = new SearchField(key, type)
                {
                    IsKey = false,
                    IsSearchable = true,
                    IsFilterable = false,
                    IsSortable = false,
                    IsFacetable = false,
                };
            }

            // These lists are checked against the lowercased name, so their entries must be
            // lowercase to match. Only the first matching list sets the analyzer. For example, a
            // name in both the ASCII-folding list and the keyword list gets CustomAsciiAnalyzer.
            if (_syncRequest.StorageConfiguration.AsciiFoldingAnalyzerList.Contains(key.ToLower()))
            {
                searchField.AnalyzerName = _asciiAnalyzer.Name;
            }
            else if (_syncRequest.StorageConfiguration.AsciiFoldingKeywordAnalyzerList.Contains(key.ToLower()))
            {
                searchField.AnalyzerName = _asciiKeywordAnalyzer.Name;
            }
            else if (_syncRequest.StorageConfiguration.StandardV2TokenizerList.Contains(key.ToLower()))
            {
                searchField.AnalyzerName = _standardV2Analyzer.Name;
            }
            // Following KeywordAnalyzer, need to cover the scenario when these fields are used for search only.
            // If these fields are required for search along with filter then this will not work.
            else if (_syncRequest.StorageConfiguration.KeywordAnalyzerList.Contains(key.ToLower()))
            {
                // This is the service's built-in keyword analyzer, not one of the three custom
                // analyzers registered by CreateIndex.
                searchField.AnalyzerName = "keyword";
            }

            return searchField;
        }
    }
}
