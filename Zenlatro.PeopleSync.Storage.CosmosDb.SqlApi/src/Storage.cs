/*
 * Reads, writes and deletes people-sync documents in Cosmos DB through one DbClient, and removes
 * matching entries from a search index when documents are deleted. Before each insert or merge,
 * ReplaceData turns configured date properties into DateTime values, and AddKeyField derives AkKey
 * and Id from the partition and row keys. Queries are built as Cosmos SQL text, with values either
 * escaped or bound as parameters. Most of them limit the partition key to the tenant's shards,
 * using a shard count read from the tenant config passed in. Deletes return the AkKeys they
 * removed, and ClearSearchIndex maps the entity type to an index through IndexHelper objects
 * cached per index name. DbClient keeps a per-tenant request-unit total, which CompleteProcess
 * reads and then resets.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.NoSql;
using Zenlatro.Common.Interfaces;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Storage.CosmosDb.SqlApi
{
    /// <summary>
    /// Serves both the general storage contract and group reads from the same DbClient and
    /// configuration. Most synchronous members block on the client's tasks with .Result or .Wait().
    /// </summary>
    public class Storage : IPeopleSyncStorage, IPeopleSyncStorageEntityRead<GroupEntity>
    {
        #region Private Members

        /// <summary>
        /// Container, partition key and request-unit handling all live in this client, so every
        /// call in this class goes through it.
        /// </summary>
        private readonly DbClient _dbClient;
        private readonly SyncRequest _syncRequest;
        /// <summary>
        /// Names of the key columns (partition key, row key, object id, AkKey, Id and others), used
        /// to build every query and to fill key fields.
        /// </summary>
        private readonly PeopleDataKeyFields _keyFields;
        /// <summary>
        /// Index names per entity type, looked up by ClearSearchIndex.
        /// </summary>
        private readonly PeopleDataEntity _searchIndex;
        /// <summary>
        /// Supplies the date-time properties that ReplaceData converts and the persona columns that
        /// ProcessQueryUsingQuery returns.
        /// </summary>
        private readonly FetchPropertyList _fetchPropertyList;

        /// <summary>
        /// Caches one IndexHelper per index name, so each index is set up once per Storage
        /// instance.
        /// </summary>
        private readonly Dictionary<string, IndexHelper> _indexHelper = new Dictionary<string, IndexHelper>();
        /// <summary>
        /// Left empty unless the three-argument constructor gets a target entity; it only appears
        /// in DeleteMatchingEntities log lines.
        /// </summary>
        private readonly string _targetEntity = string.Empty;
        /// <summary>
        /// Value reported by GetDataSourceType.
        /// </summary>
        private const string KeyDataSourceType = "CosmosDocumentDB";

        #endregion Private Members

        #region Ctor

        /// <summary>
        /// Builds a DbClient from the storage configuration alone, without a table name or key
        /// prefix.
        /// </summary>
        public Storage(SyncRequest configuration)
        {
            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _keyFields = _syncRequest.StorageConfiguration.Fields;
            _fetchPropertyList = _syncRequest.TenantConfiguration.FetchPropertyList;
            _searchIndex = _syncRequest.StorageConfiguration.SearchIndex;
            _dbClient = new DbClient(configuration.StorageConfiguration);
        }

        /// <summary>
        /// Points the client at the table name that Utility.GetTableName resolves for targetEntity,
        /// and passes keyPrefix on to DbClient. The same resolved name is kept in _targetEntity for
        /// logging.
        /// </summary>
        public Storage(SyncRequest configuration, string targetEntity, string keyPrefix)
        {
            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _keyFields = _syncRequest.StorageConfiguration.Fields;
            _fetchPropertyList = _syncRequest.TenantConfiguration.FetchPropertyList;
            _searchIndex = _syncRequest.StorageConfiguration.SearchIndex;

            if (!string.IsNullOrEmpty(targetEntity))
            {
                _dbClient = new DbClient(configuration.StorageConfiguration, Utility.GetTableName(targetEntity, configuration.StorageConfiguration), keyPrefix);
                _targetEntity = Utility.GetTableName(targetEntity, configuration.StorageConfiguration);
            }
        }

        #endregion Ctor

        #region Public Methods

        /// <summary>
        /// Makes one container per table name (the single container when StoreInSingleContainer is
        /// set) and the RootBlobContainer one that PersonaClient writes, each partitioned by the key
        /// fields' partition key, in a database made when missing.
        /// </summary>
        public void CreateIfNotExists()
        {
            PeopleSyncDataEntity names = _syncRequest.StorageConfiguration.TableName;
            // Names that resolve to the same container, as they do when everything shares one
            // container, are created once because of Distinct. Empty names are skipped.
            foreach (string container in new[] { names.Users, names.Groups, names.NestedGroups, names.UserGroups, names.Persona, names.Bookmark }
                         .Select(name => Utility.GetTableName(name, _syncRequest.StorageConfiguration))
                         .Append(_syncRequest.StorageConfiguration.RootBlobContainer)
                         .Where(name => !string.IsNullOrEmpty(name)).Distinct())
            {
                _dbClient.CreateContainerIfNotExists(container);
            }
        }
        /// <summary>
        /// A bookmark's row key is "appId:key", so appId "a" and key "b" delete the row "a:b". A
        /// shard size of 1 matches SetBookmark, which writes bookmarks to a single shard, and a
        /// timestamp of 0 puts no age limit on the delete.
        /// </summary>
        public void DeleteBookmark(string tenantId, string appId, string key)
        {
            DeleteData(tenantId, _keyFields.RowKey, $"{appId}:{key}", 0, 1);
        }

        /// <summary>
        /// Groups and users are matched on the object id column and personas on the row key. Any
        /// other type deletes nothing but is still logged. The search-index key tenantId + objectId
        /// equals the AkKey that AddKeyField builds when the partition key is the tenant id and the
        /// row key is the object id.
        /// </summary>
        public void DeleteEntity(string tenantId, string objectId, string type, // users/groups/persona
            dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            ConsoleLogger.ShowNormal($"Deleting:{type}-{objectId}");
            switch (type)
            {
                case "groups":
                    DeleteData(tenantId, _keyFields.ObjectId, objectId, 0, tenantShardSize);
                    ClearSearchIndex(type, new List<string> { tenantId + objectId });
                    break;

                case "users":
                    DeleteData(tenantId, _keyFields.ObjectId, objectId, 0, tenantShardSize);
                    ClearSearchIndex(type, new List<string> { tenantId + objectId });
                    break;

                case "persona":
                    DeleteData(tenantId, _keyFields.RowKey, objectId, 0, tenantShardSize);
                    ClearSearchIndex(type, new List<string> { tenantId + objectId });
                    break;
            }
            ConsoleLogger.ShowSuccess($"Deleting:{type}-{objectId}");
        }

        /// <summary>
        /// When timeStamp is above 0, only documents whose _ts is below it are deleted. _ts is the
        /// Cosmos last-modified time in epoch seconds. Every removed AkKey is cleared from the
        /// user-group index in one pass after all deletes finish, because no type is given to
        /// DeleteData.
        /// </summary>
        public void DeleteUserGroups(string tenantId, string columnName, string value, long timeStamp,
            dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);
            ConsoleLogger.ShowInfo($"Deleting records from User Group Table for {columnName}={value}{(timeStamp > 0 ? $" and _ts < {timeStamp}" : "")}");
            List<string> deletedData = DeleteData(tenantId, columnName, value, timeStamp, tenantShardSize);
            ClearSearchIndex("usergroups", deletedData);
            ConsoleLogger.ShowSuccess($"Deleting records from User Group Table for {columnName}={value} is completed.");
        }

        /// <summary>
        /// Works like DeleteUserGroups. ClearSearchIndex maps "nestedgroups" to an empty index
        /// name, so no search entries are removed here.
        /// </summary>
        public void DeleteNestedGroups(string tenantId, string columnName, string value, long timeStamp,
            dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);
            ConsoleLogger.ShowInfo($"Deleting records from Group Of Group Table for {columnName}={value}{(timeStamp > 0 ? $" and _ts < {timeStamp}" : "")}");
            List<string> deletedData = DeleteData(tenantId, columnName, value, timeStamp, tenantShardSize);
            ClearSearchIndex("nestedgroups", deletedData);
            ConsoleLogger.ShowSuccess($"Deleting records from Group Of Group Table for {columnName}={value} is completed.");
        }

        /// <summary>
        /// Works like DeleteUserGroups, but clears the persona index.
        /// </summary>
        public void DeleteUserPersonas(string tenantId, string columnName, string value, long timeStamp,
            dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);
            ConsoleLogger.ShowInfo($"Deleting records from Persona Table for {columnName}={value}{(timeStamp > 0 ? $" and _ts < {timeStamp}" : "")}");
            List<string> deletedData = DeleteData(tenantId, columnName, value, timeStamp, tenantShardSize);
            ClearSearchIndex("persona", deletedData);
            ConsoleLogger.ShowSuccess($"Deleting records from Persona Table for {columnName}={value} is completed.");
        }

        public void DeleteMatchingEntities(string tenantId, string columnName, string value, string type, // users/groups/persona
            dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            ConsoleLogger.ShowInfo($"Deleting records from {_targetEntity} Table for {columnName}={value}");
            // When the column is the partition key, value is ignored and every document of the
            // tenant, across all its shards, is deleted. Otherwise only documents whose column
            // equals value are removed.
            if (string.Equals(columnName, _keyFields.PartitionKey, StringComparison.CurrentCultureIgnoreCase))
            {
                // Passing type makes the delete helper clear the index every 1000 documents. The
                // list it returns then holds only the ids left after the last such clear, and they
                // are cleared here.
                List<string> deletedData = DeleteAllData(tenantId, tenantShardSize, type);
                ClearSearchIndex(type, deletedData);
            }
            else
            {
                List<string> deletedData = DeleteData(tenantId, columnName, value, 0, tenantShardSize, type);
                ClearSearchIndex(type, deletedData);
            }
            ConsoleLogger.ShowSuccess($"Deleting records from {_targetEntity} Table for {columnName}={value} is completed.");
        }

        public string GetBookmark(string tenantId, Dictionary<string, dynamic> content)
        {
            // The row key and BookmarkType are escaped and placed in single quotes. The partition
            // key goes through UpdateDefinedPartitionKey, the same transform SetBookmark applies
            // when it writes, so the stored key matches.
            string sqlQueryText = "SELECT * FROM c "+
                              $" WHERE c.{_keyFields.RowKey} = '{EscapeQueryValue(content[_keyFields.RowKey])}'" +
                              $" AND c.{_keyFields.PartitionKey} = '{_dbClient.UpdateDefinedPartitionKey(content[_keyFields.PartitionKey].ToString())}'" +
                              $" AND c.BookmarkType = '{EscapeQueryValue(content["BookmarkType"])}'";

            // Returns the BookmarkLink value of the first matching document, with a shard size of
            // 1.
            return _dbClient.GetValueAsync(tenantId, sqlQueryText, "BookmarkLink", 1).Result;
        }

        public dynamic GetData(string partitionKey, string rowKey, dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            // The row-key literal is escaped, and the partition condition covers every shard key
            // that GeneratePartitionKeyWhereClause produces for partitionKey.
            string sqlQueryText = "SELECT * FROM c " +
                              $" WHERE c.{_keyFields.RowKey} = '{EscapeQueryValue(rowKey)}'" +
                              " AND " + _dbClient.GeneratePartitionKeyWhereClause(_keyFields.PartitionKey, partitionKey, tenantShardSize);

            return _dbClient.GetSingleDataAsync(partitionKey, sqlQueryText, tenantShardSize).Result;
        }

        public dynamic GetFields(dynamic tenantConfig, string tenantId = null)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            // A null tenant id becomes empty before it is used as the StartsWith prefix and as the
            // tenant passed to the client.
            if (tenantId == null) { tenantId = string.Empty; }
            // Case-insensitive keys, so two fields whose names differ only by case count as one
            // column. Every column found is recorded as string.
            Dictionary<string, Type> indexedDefinations = new Dictionary<string, Type>(StringComparer.InvariantCultureIgnoreCase);
            Stopwatch sw = new Stopwatch();
            sw.Start();

            int batchRetrievalRecords = 0;
            List<Dictionary<string, dynamic>> results;
            int pageSize = _syncRequest.SyncConfiguration.SamplingPageCount;
            do
            {
                // In single-container mode, only documents whose partition key starts with the
                // tenant's transformed key are sampled.
                string sqlQuery = "SELECT * FROM c " +
                                  (_syncRequest.StorageConfiguration.StoreInSingleContainer ? $" WHERE StartsWith(c.{_keyFields.PartitionKey}, '{_dbClient.UpdateDefinedPartitionKey(tenantId)}') " : string.Empty) +
                                  $" OFFSET {batchRetrievalRecords} LIMIT {pageSize}";

                results = _dbClient.GetDataAsync(tenantId, sqlQuery, tenantShardSize).Result;

                // Populate columns
                foreach (Dictionary<string, dynamic> result in results) { foreach (string? resultkey in result.Keys) { if (!indexedDefinations.ContainsKey(resultkey)) { indexedDefinations.Add(resultkey, "string".GetType()); } } }

                // Paging stops on a short page or once the offset reaches SamplingCount. For
                // example, with a page size of 100 and SamplingCount 250, pages at offsets 0, 100
                // and 200 are read, 300 ≥ 250 ends the loop, and up to 300 rows are sampled.
                batchRetrievalRecords += pageSize;

                ConsoleLogger.ShowInfo($"Processing {batchRetrievalRecords} rows for field extraction. Elapsed:{sw.Elapsed.TotalSeconds} seconds.");
            } while (results.Count == pageSize && batchRetrievalRecords < _syncRequest.SyncConfiguration.SamplingCount);

            return indexedDefinations;
        }

        public void InsertOrReplace(string tenantId, string processingUnit, dynamic item, dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);
            JToken parsedItems = (JToken)item;
            // The item must carry the object id column; it is read before the map is built, for
            // the final log line.
            string itemId = parsedItems[_keyFields.ObjectId].ToString();

            Dictionary<string, dynamic> map = new Dictionary<string, dynamic>(StringComparer.InvariantCultureIgnoreCase);
            // Dots are removed from property names, so "a.b" is stored as "ab". Dictionary.Add
            // throws if two names become equal after dot removal, ignoring case.
            foreach (string property in parsedItems.Value<JObject>().Properties().Select(p => p.Name).ToList()) { map.Add(property.Replace(".", ""), parsedItems[property]); }
            // Missing partition key defaults to the tenant id. Missing row key defaults to the
            // object id, so a plain item gets AkKey tenantId + objectId.
            if (!map.ContainsKey(_keyFields.PartitionKey)) { map.Add(_keyFields.PartitionKey, tenantId); }
            if (!map.ContainsKey(_keyFields.RowKey)) { map.Add(_keyFields.RowKey, map[_keyFields.ObjectId].ToString()); }

            AddKeyField(map, _keyFields);
            // Dates are normalised by ReplaceData before the upsert, which is spread over the
            // tenant's shards.
            _dbClient.UpsertDataAsync(tenantId, ReplaceData(tenantId, map), tenantShardSize).Wait();
            ConsoleLogger.ShowSuccess($"Processed: {tenantId}-{processingUnit}-{itemId}");
        }

        public bool IsAzureTableStorage()
        {
            return false;
        }

        /// <summary>
        /// When table is given, its _dbClient is used, so the batch goes to that object's container
        /// instead of this one. Each content dictionary is changed in place: its partition and row
        /// keys are removed.
        /// </summary>
        public async Task MergeBatchDataAsync(string tenantId, List<Dictionary<string, dynamic>> contents, dynamic tenantConfig, dynamic table = null, string procesingUnit = "groups")
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            if (table == null) { table = this._dbClient; }
            else { table = table._dbClient; }

            var batches = new List<Dictionary<string, dynamic>>();
            int batchCounter = 0;
            string partitionKey = string.Empty;
            foreach (var content in contents)
            {
                Dictionary<string, dynamic> partitionContent = new Dictionary<string, dynamic>(StringComparer.InvariantCultureIgnoreCase);
                // The partition key and row key are copied into the new dictionary first, then the
                // remaining fields are added. AkKey and Id can then be derived from them.
                partitionKey = content[_keyFields.PartitionKey].ToString();
                partitionContent[_keyFields.PartitionKey] = partitionKey;
                partitionContent[_keyFields.RowKey] = content[_keyFields.RowKey].ToString();

                content.Remove(_keyFields.PartitionKey);
                content.Remove(_keyFields.RowKey);

                foreach (var kvp in content) { partitionContent.Add(kvp.Key, kvp.Value); }
                AddKeyField(partitionContent, _keyFields);

                batches.Add(ReplaceData(tenantId, partitionContent));

                // Writes are flushed in groups of 25. For example, 60 contents give batches 1 and
                // 2 of 25 each, then a last batch of 10 logged as batch 3. The logged partition
                // key is the one of the last content added.
                if (batches.Count == 25)
                {
                    batchCounter++;
                    await table.BulkMergeDataAsync(batches, tenantShardSize);
                    ConsoleLogger.ShowSuccess($"Processed: {procesingUnit} batch {batchCounter} for partitionKey:{partitionKey}...");
                    batches = new List<Dictionary<string, dynamic>>();
                }
            }
            if (batches.Count > 0)
            {
                await table.BulkMergeDataAsync(batches, tenantShardSize);
                ConsoleLogger.ShowSuccess($"Processed: {procesingUnit} last batch {(batchCounter + 1)} ({batches.Count}) for partitionKey:{partitionKey}...");
            }
        }

        public void MergeData(string tenantId, Dictionary<string, dynamic> mergeData, dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            // The same defaults as InsertOrReplace apply. With no row key, the object id must be
            // present, or the indexer throws.
            if (!mergeData.ContainsKey(_keyFields.PartitionKey)) { mergeData.Add(_keyFields.PartitionKey, tenantId); }
            if (!mergeData.ContainsKey(_keyFields.RowKey)) { mergeData.Add(_keyFields.RowKey, mergeData[_keyFields.ObjectId].ToString()); }

            AddKeyField(mergeData, _keyFields);
            // Unlike InsertOrReplace, this merges the fields into the stored document through
            // MergeDataAsync instead of upserting the whole item.
            _dbClient.MergeDataAsync(tenantId, ReplaceData(tenantId, mergeData), tenantShardSize).Wait();
            ConsoleLogger.ShowSuccess($"Processed: {mergeData[_keyFields.PartitionKey]}-{mergeData[_keyFields.RowKey]}");
        }

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, dynamic>>>> GetMatchedObjects(
            string tenantId,
            string personaName,
            GenericPropertyQueryCriteria queryCriteria, 
            dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            // The site id is the second segment of a '/'-separated persona name. "x/site1/Sales"
            // gives "site1", while ProcessQueryUsingQuery takes the last segment, "Sales", as the
            // persona. A name with no '/' makes the index throw.
            string siteId = personaName.Split('/')[1];
            return await ProcessQueryUsingQuery(tenantId, personaName, siteId, queryCriteria, tenantShardSize);
        }
        public void RemoveObjects(string startswith)
        {
            // Every collection returned for the name prefix is deleted in turn, each one awaited
            // before the next.
            var databases = _dbClient.GetCollections(startswith).Result;
            foreach (var db in databases)
            {
                _dbClient.DeleteCollection(db).Wait();
            }
        }
        public void SetBookmark(string tenantId, Dictionary<string, dynamic> content)
        {
            // Any caller-supplied partition key is replaced by the transformed tenant id, the same
            // value GetBookmark queries with.
            if (content.ContainsKey(_keyFields.PartitionKey)) { content.Remove(_keyFields.PartitionKey); }
            content.Add(_keyFields.PartitionKey, _dbClient.UpdateDefinedPartitionKey(tenantId));

            // The document id is taken from the row key when no Id is set. That keeps each
            // bookmark a single upserted document.
            if (!content.ContainsKey(_keyFields.Id) && content.ContainsKey(_keyFields.RowKey)) { content.Add(_keyFields.Id, content[_keyFields.RowKey]); }
            _dbClient.UpsertDataAsync(tenantId, content, 1).Wait();//bookmarks storage should store in 1 shard only.
        }

        public string GetDataSourceType()
        {
            return KeyDataSourceType;
            
        }

        public async Task<List<Dictionary<string, dynamic>>> GetMatchedObjects(string tenantId, string columnName, string value, long timeStamp, dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            // columnName goes into the text as given, while value is escaped. In single-container
            // mode, a StartsWith condition on the transformed tenant key limits the match to that
            // tenant's partition keys.
            var sqlQuery = $"SELECT * FROM c WHERE c.{columnName} = '{EscapeQueryValue(value)}'{(timeStamp > 0 ? $" and c._ts < {timeStamp}" : "")}" +
                           (_syncRequest.StorageConfiguration.StoreInSingleContainer ? $" AND StartsWith(c.{_keyFields.PartitionKey}, '{_dbClient.UpdateDefinedPartitionKey(tenantId)}')" : string.Empty);
            return await _dbClient.GetDataAsync(tenantId,sqlQuery,tenantShardSize);
        }

        /// <summary>
        /// The tenant's documents of one persona and site, over all of the tenant's shards.
        /// </summary>
        public async Task<List<Dictionary<string, dynamic>>> GetAllPersonaObjects(string tenantId, string personaName, string siteId, dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);
            // Persona name and site id are bound as query parameters, so they need no escaping.
            string query = $"SELECT * FROM c WHERE {_dbClient.GeneratePartitionKeyWhereClause(_keyFields.PartitionKey, tenantId, tenantShardSize)}" +
                           $" AND c.{_keyFields.PersonaName} = @personaName AND c.{_keyFields.SiteId} = @siteId";
            return await _dbClient.GetDataAsync(tenantId, query, tenantShardSize, new Dictionary<string, object> { { "@personaName", personaName }, { "@siteId", siteId } });
        }

        /// <summary>
        /// The container's documents whose column equals value, as groups; a partition key value is
        /// matched in all of its shards, with the container's key prefix.
        /// </summary>
        public IEnumerable<GroupEntity> Read(string columnName, string value)
        {
            // Unlike the other members, the shard count comes from this instance's own request,
            // not from a passed config.
            int tenantShardSize = GetTenantShardSize(_syncRequest);
            string where = string.Equals(columnName, _keyFields.PartitionKey, StringComparison.CurrentCultureIgnoreCase)
                ? _dbClient.GeneratePartitionKeyWhereClause(_keyFields.PartitionKey, value, tenantShardSize)
                : $"c.{columnName} = @value";
            // The @value parameter is sent even when the partition-key clause does not reference
            // it.
            return _dbClient.GetDataAsync(_syncRequest.TenantConfiguration.TenantId, $"SELECT * FROM c WHERE {where}", tenantShardSize, new Dictionary<string, object> { { "@value", value } })
                            .Result.Select(document => new GroupEntity(document));
        }

        /// <summary>
        /// query is a Cosmos SQL text, run as given; its cost is counted under tenant "0".
        /// </summary>
        public async Task<List<Dictionary<string, dynamic>>> GetMatchedObjects(string query)
        {
            return await _dbClient.GetDataAsync("0", query, 1);
        }

        /// <summary>
        /// Every merge is written when it is made, so nothing is held back here.
        /// </summary>
        public void RunMergeStorageTask()
        {
        }

        public AkMetrics CompleteProcess(string tenantId)
        {
            // Reading and then zeroing the tenant's request units makes each call report only the
            // units spent since the previous call for that tenant.
            AkMetrics metrics = new AkMetrics();
            metrics.RequestCharge = _dbClient.GetRequestUnits(tenantId);
            _dbClient.SetRequestUnits(tenantId, 0);
            return metrics;
        }

        #endregion Public Methods

        #region Private Methods

        private void ClearSearchIndex(string type, List<string> entities)
        {
            string source = string.Empty;
            // Unknown types leave source empty, and "nestedgroups" is set to empty on purpose; in
            // both cases nothing is deleted from any index.
            switch (type)
            {
                case "groups": source = _searchIndex.Groups; break;
                case "users": source = _searchIndex.Users; break;
                case "persona": source = _searchIndex.Persona; break;
                case "usergroups": source = _searchIndex.UserGroups; break;
                case "nestedgroups": source = string.Empty; break;
            }
            if (!string.IsNullOrEmpty(source)) { DeleteFromSearchIndex(source, entities); }
        }

        private async Task<GenericPropertyQueryResponse<List<Dictionary<string, dynamic>>>> ProcessQueryUsingQuery(string tenantId, string personaName, string siteId, GenericPropertyQueryCriteria criteria, int tenantShardSize)
        {
            var persona = personaName.Split('/').Last();

            Stopwatch sw = new Stopwatch();
            sw.Start();

            string[] columnsToFetch;
            // In single-container mode, the caller's filter is joined by AND to an OR of every
            // shard partition key of the tenant. This keeps results inside the tenant and changes
            // criteria.Filter on the caller's object.
            if (_syncRequest.StorageConfiguration.StoreInSingleContainer)
            {
                List<string> partitionKeys = _dbClient.GeneratePartitionKeys(tenantId, tenantShardSize);
                criteria.Filter = ExpressionUtility.BuildAndExpression(criteria.Filter,
                    LogicalUtility.BuildOr(_keyFields.PartitionKey, partitionKeys, FilterOperator.Equals)
                );
            }

            // Columns come from the configured persona user properties, mapped to stored names.
            // Object id and partition key are appended if missing, because the reshaping below
            // reads the object id and replaces the partition key.
            columnsToFetch = _syncRequest.TenantConfiguration.FetchPropertyList.PersonaUserProperties.Select(s => _keyFields.Get(s)).ToArray();
            if (!columnsToFetch.Contains(_keyFields.ObjectId)) { Array.Resize(ref columnsToFetch, columnsToFetch.Length + 1); columnsToFetch[^1] = _keyFields.ObjectId; }
            if (!columnsToFetch.Contains(_keyFields.PartitionKey)) { Array.Resize(ref columnsToFetch, columnsToFetch.Length + 1); columnsToFetch[^1] = _keyFields.PartitionKey; }

            var builder = new DocumentDbQueryRequestBuilder(criteria);

            HashSet<PropertyExpression?> properties = new();
            foreach (var column in columnsToFetch) { properties.Add(new StringPropertyExpression(column)); }

            builder.AddReturnProperties(properties);

            // Only the built query text is used; the expression output is discarded.
            var request = builder.Build(out Expression _);

            var result = await _dbClient.GetDataAsync(tenantId, request.QueryText.Trim(), tenantShardSize);
            var items = new List<Dictionary<string, dynamic>>();
            foreach (var item in result)
            {
                // The object id moves to the user id column. Dictionary.Add throws if the returned
                // columns already include a user id.
                item.Add(_keyFields.UserId, item[_keyFields.ObjectId]);
                item.Remove(_keyFields.ObjectId);
                item.Remove(_keyFields.PartitionKey);

                item.Remove("TenantId");
                item.Remove(_keyFields.RowKey);
                item.Remove(_keyFields.PersonaName);
                item.Remove(_keyFields.SiteId);

                // Stored key fields are replaced with persona values. For site "s1", persona
                // "Sales Team" and user "u7", the row key becomes "s1-salesteam-u7", the partition
                // key and TenantId become the tenant id, and SoftDeleted is "false".
                item.Add(_keyFields.PartitionKey, tenantId);
                item.Add("TenantId", tenantId);
                item.Add(_keyFields.RowKey, $"{siteId}-{persona.ToLower().Replace(" ", "")}-{item[_keyFields.UserId]}");
                item.Add(_keyFields.SiteId, siteId);
                item.Add(_keyFields.PersonaName, persona);
                item.Add(_keyFields.SoftDeleted, "false");

                items.Add(item);
            }

            ConsoleLogger.ShowInfo($"Tenant : {tenantId}; SiteId : {siteId}; PersonaName: {personaName}; QueryText: {request.QueryText.Trim()}; Result: {result.Count}; Relevant: {items.Count}");
            sw.Stop();
            // The reported count is the number of reshaped items, and the time covers the query
            // and the reshaping.
            return new GenericPropertyQueryResponse<List<Dictionary<string, dynamic>>>(items, items.Count, sw.ElapsedMilliseconds);
        }

        private async Task<GenericPropertyQueryResponse<List<Dictionary<string, dynamic>>>> ProcessQueryUsingSearch(string tenantId, string personaName, string siteId, GenericPropertyQueryCriteria criteria)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Searches the index through Utility using the transformed tenant key. The count and
            // elapsed time are reported like those of ProcessQueryUsingQuery.
            List<Dictionary<string, dynamic>> items = await Utility.GetSearchResultsAsync(personaName, criteria, _syncRequest, siteId, _dbClient.UpdateDefinedPartitionKey(tenantId));
            sw.Stop();
            return new GenericPropertyQueryResponse<List<Dictionary<string, dynamic>>>(items, items.Count, sw.ElapsedMilliseconds);
        }

        private List<string> DeleteAllData(string tenantId,int tenantShardSize, string? type = null)
        {
            var deletedIds = new List<string>();
            // Only AkKey, partition key and Id are selected. Deletion needs the id and the
            // partition key, and the AkKey is the search-index key.
            string query = $"SELECT c.{_keyFields.AkKey}, c.{_keyFields.PartitionKey}, c.{_keyFields.Id} FROM c WHERE {_dbClient.GeneratePartitionKeyWhereClause(_keyFields.PartitionKey, tenantId, tenantShardSize)}";
            var result = _dbClient.GetDataAsync(tenantId,query, tenantShardSize).Result;
            var totalRecords = result.Count;
            int iteratorCount = 0;
            foreach (var element in result)
            {
                iteratorCount++;
                // Documents without an AkKey are still deleted, but nothing is queued for the
                // search index.
                if (element.ContainsKey(_keyFields.AkKey)) { deletedIds.Add($"{element[_keyFields.AkKey]}"); }
                // Each delete is awaited before the next, so deletes run one at a time in result
                // order.
                _dbClient.DeleteById(tenantId, element[_keyFields.Id].ToString(),element[_keyFields.PartitionKey].ToString()).Wait();
                // Every 1000 deletions, progress is logged. When a type is given, the ids so far
                // are also cleared from the index and the list is reset, so the returned list
                // holds only the ids after the last multiple of 1000.
                if (iteratorCount % 1000 == 0)
                {
                    ConsoleLogger.ShowInfo($"Deleted records {iteratorCount} / {totalRecords}");
                    if (!string.IsNullOrEmpty(type))
                    {
                        ClearSearchIndex(type, deletedIds);
                        deletedIds.Clear();
                    }
                }
            }
            ConsoleLogger.ShowInfo($"{query} - Total records processed - {totalRecords}");
            return deletedIds;
        }

        private List<string> DeleteData(string tenantId,string key, object value, long timeStamp,int tenantShardSize, string? type = null)
        {
            var deletedIds = new List<string>();
            // The same flow as DeleteAllData, with an added equality on key and an optional _ts
            // upper bound. key is inserted unescaped as a column name, and value is escaped inside
            // quotes.
            string query = $"SELECT c.{_keyFields.AkKey}, c.{_keyFields.PartitionKey}, c.{_keyFields.Id} FROM c WHERE {_dbClient.GeneratePartitionKeyWhereClause(_keyFields.PartitionKey, tenantId, tenantShardSize)} " +
                $"and c.{key} = '{EscapeQueryValue(value)}' " +
                $"{(timeStamp > 0 ? $" and c._ts < {timeStamp}" : "")}";
            var result = _dbClient.GetDataAsync(tenantId, query, tenantShardSize).Result;
            var totalRecords = result.Count;
            int iteratorCount = 0;
            foreach (var element in result)
            {
                iteratorCount++;
                if (element.ContainsKey(_keyFields.AkKey)) { deletedIds.Add($"{element[_keyFields.AkKey]}"); }

                _dbClient.DeleteById(tenantId, element[_keyFields.Id].ToString(), element[_keyFields.PartitionKey].ToString()).Wait();
                if (iteratorCount % 1000 == 0)
                {
                    ConsoleLogger.ShowInfo($"Deleted records {iteratorCount} / {totalRecords}");
                    if (!string.IsNullOrEmpty(type))
                    {
                        ClearSearchIndex(type, deletedIds);
                        deletedIds.Clear();
                    }
                }
            }
            ConsoleLogger.ShowInfo($"{query} - Total records processed - {totalRecords}");
            return deletedIds;
        }

        private static string EscapeQueryValue(object value)
        {
            // Backslashes are doubled before quotes are escaped. Reversing the order would double
            // the backslash added in front of each quote. For example, O'Brien becomes O\'Brien. A
            // null value becomes an empty string.
            return $"{value}".Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private void DeleteFromSearchIndex(string source, List<string> entries)
        {
            // Any failure is logged and swallowed, so an index problem never stops or undoes the
            // storage deletes that were already made.
            try
            {
                if (entries.Count <= 0) { return; }
                // Without a configured search service name, no index is touched.
                if (string.IsNullOrEmpty(_syncRequest.StorageConfiguration.AzureSearchServiceName)) { return; }

                IndexHelper indexHelper = GetIndexHelper(source);
                if (!indexHelper.Exists) { return; }

                ConsoleLogger.ShowInfo($"Clearing Search Index: {source}...");

                if (entries.Count > 0) { indexHelper.DeleteBatch(entries); }
            }
            catch (Exception ex) { ConsoleLogger.ShowError(ex.ToString()); }
        }

        private IndexHelper GetIndexHelper(string source)
        {
            // Reuses the helper for this index name, so its existence check and setup happen once
            // per instance.
            if (_indexHelper.ContainsKey(source)) { return _indexHelper[source]; }

            IndexHelper indexHelper = new IndexHelper(_syncRequest, source);
            _indexHelper.Add(source, indexHelper);
            return indexHelper;
        }

        private static void AddKeyField(IDictionary<string, dynamic> map, PeopleDataKeyFields keyFields)
        {
            // AkKey is the partition key joined directly to the row key, so "t1" and "u9" give
            // "t1u9". Id defaults to AkKey. Both keys must already be in the map, or the indexer
            // throws, which is why callers fill them in first.
            if (!map.ContainsKey(keyFields.AkKey)) { map.Add(keyFields.AkKey, $"{map[keyFields.PartitionKey]}{map[keyFields.RowKey]}"); }
            if (!map.ContainsKey(keyFields.Id)) { map.Add(keyFields.Id, $"{map[keyFields.AkKey]}"); }
        }

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, dynamic>>>> GetMatchedObjects(
            string tenantId,
            string personaName, 
            string siteId, 
            GenericPropertyQueryCriteria queryCriteria,
            dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            return await ProcessQueryUsingQuery(tenantId, personaName, siteId, queryCriteria, tenantShardSize);
        }

        /// <summary>
        /// This method checks to see if Zenlatro.PeopleSync.Core.Entities.SyncRequest has tenant config object
        /// which has optional property ShardSize. If SyncRequest has TenantConfig and TenantConfig has ShardSize defined
        /// the ShardSize value is returned when method is invoked else returns 1.
        /// used for Storing PartitionKey when StorageConfig.StoreInSingleContainer is enabled.
        /// </summary>
        /// <param name="syncRequest">Zenlatro.PeopleSync.Core.Entities.SyncRequest</param>
        private static int GetTenantShardSize(dynamic syncRequest)
        {
            int tenantShardSize = 1;
            try
            {
                // Any value that is not a SyncRequest, or has no tenant configuration, throws
                // inside the try block, is logged, and falls back to 1. A null ShardSize also
                // gives 1.
                tenantShardSize = ((SyncRequest)syncRequest).TenantConfiguration.ShardSize ?? 1;
            }
            catch (Exception ex)
            {
                ConsoleLogger.ShowError($"Getting Tenant Config Error from Dynamic SyncRequest - {ex.StackTrace}");
            }

            return tenantShardSize;
        }

        private Dictionary<string, dynamic> ReplaceData(string tenantId, Dictionary<string, dynamic> data)
        {
            // Only properties listed as date-time are touched; the same dictionary is changed and
            // returned.
            foreach (string property in _fetchPropertyList.DateTimeOffsetPropertiesList)
            {
                if (data.ContainsKey(property) && data[property] != null)
                {
                    DateTime? dateTimeValue = ExtractDateTime(data[property]);
                    // A value that cannot be parsed is removed from the document instead of being
                    // stored as the raw text.
                    if (dateTimeValue.HasValue) { data[property] = dateTimeValue; }
                    else
                    {
                        ConsoleLogger.ShowInfo($"Date Time Replace failed for the format {data[property]} (Tenant - {tenantId} / Property - {property})");
                        data.Remove(property);
                    }
                }
            }
            return data;
        }
        private DateTime? ExtractDateTime(dynamic value)
        {
            // Null or blank text gives null, so ReplaceData drops that property.
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
            {
                return null;
            }

            // The day-first dash format is tried first, then an invariant-culture parse, and the
            // fixed formats are tried only if both fail.
            if (DateTime.TryParseExact(value.ToString(), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dayFirstDate))
            {
                return dayFirstDate;
            }
            if (DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
            {
                return parsedDate;
            }

            string[] dateFormats = new[]
            {
                "M/d/yyyy h:mm:ss tt",
                "yyyy-MM-ddTHH:mm:ssZ",
                "MM/dd/yyyy",
                "dd-MM-yyyy"
            };
            var result = DateTime.TryParseExact(value.ToString(), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTime);
            return result ? dateTime : null;
        }

        public List<string> GetUniqueIds(string tenantId, dynamic tenantConfig)
        {
            int tenantShardSize = GetTenantShardSize(tenantConfig);

            // Each document's user id is used, or its object id when there is none, and the result
            // is returned under the Id column name.
            string query = $"SELECT DISTINCT(c.{_keyFields.UserId} ?? c.{_keyFields.ObjectId}) as {_keyFields.Id} FROM c " +
                           $" WHERE {_dbClient.GeneratePartitionKeyWhereClause(_keyFields.PartitionKey, tenantId, tenantShardSize)}";
            var result = _dbClient.GetDataAsync(tenantId, query, tenantShardSize).Result;
            List<string> uniqueIds = new();
            foreach (var element in result)
            {
                var id = element[_keyFields.Id].ToString();
                // Empty ids are skipped, and repeats are dropped again on the client side while
                // first-seen order is kept.
                if (!string.IsNullOrEmpty(id) && !uniqueIds.Contains(id))
                {
                    uniqueIds.Add(id);
                }
            }
            ConsoleLogger.ShowInfo($"{query} - Total records processed - {result.Count}");

            return uniqueIds;
        }

        public void RemoveStaleData(string tenantId, List<string> uniqueIds, string property, string indexName)
        {
            // Blocks until Utility finishes removing stale entries for the given ids, property and
            // index.
            Utility.RemoveStaleData(tenantId, _syncRequest, uniqueIds, property, indexName).Wait();
        }

        #endregion Private Methods

    }
}
