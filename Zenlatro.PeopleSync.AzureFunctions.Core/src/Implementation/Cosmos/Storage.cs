/*
 * Reads and writes people-sync records in a document database through a DbClient, building SQL
 * text against the alias c and passing the tenant's shard size on most calls. Writes fill in any
 * missing partition key, row key, composite key and id, then convert the configured date
 * properties through ReplaceData before upserting or merging. When the configuration stores
 * everything in one container, reads add a partition-key prefix or an OR of generated partition
 * keys so they return only the current tenant's documents. Persona queries project a fixed set of
 * columns and then reshape each document into a record keyed by site, persona and user. Deletes
 * first query for ids and partition keys, then remove the documents one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.NoSql;
using Zenlatro.Common.Interfaces;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos
{
    /// <summary>
    /// Storage backend that the sync code reaches through IPeopleSyncStorage; all state is set in
    /// the constructors and only read afterwards.
    /// </summary>
    public class Storage : IPeopleSyncStorage
    {
        /// <summary>
        /// Value returned by GetDataSourceType so callers can tell which storage backend they hold.
        /// </summary>
        private const string KeyDataSourceType = "CosmosDocumentDB";

        /// <summary>
        /// Page size for the OFFSET/LIMIT loop in GetFields and the interval between progress log
        /// lines in the delete loops.
        /// </summary>
        private const int SamplingPageCount = 1000;

        /// <summary>
        /// Every query, upsert, merge and delete goes through this client.
        /// </summary>
        private readonly DbClient _dbClient;

        private readonly FetchPropertyList _fetchPropertyList;

        private readonly ILogger _log;

        /// <summary>
        /// Holds StorageConfiguration, whose Fields map logical keys such as PartitionKey, RowKey
        /// and ObjectId to the column names used in every query and dictionary lookup.
        /// </summary>
        private readonly EnvironmentConfiguration _syncRequest;

        /// <summary>
        /// Assigned only by the second constructor and used only in the DeleteMatchingEntities log
        /// lines.
        /// </summary>
        private readonly string _targetEntity;
        private readonly TenantConfig _tenant;

        /// <summary>
        /// The initializer value of 1000 is always overwritten by tenant.SamplingCount in both
        /// constructors, and the result caps how many rows GetFields scans.
        /// </summary>
        private readonly int _samplingCount = SamplingPageCount;

        /// <summary>
        /// Creates a client from the storage configuration alone, with no table name or key prefix.
        /// The tenant is dereferenced before the configuration null check, so a null tenant throws
        /// NullReferenceException first.
        /// </summary>
        public Storage(EnvironmentConfiguration configuration, TenantConfig tenant, FetchPropertyList fetchPropertyList,
            ILogger log)
        {
            _log = log;
            _tenant = tenant;
            // Tenant-specific sampling limit used as the upper bound in GetFields.
            _samplingCount = tenant.SamplingCount;
            _fetchPropertyList = fetchPropertyList;
            // A null configuration is rejected here, before it is read on the next line.
            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _dbClient = new DbClient(configuration.StorageConfiguration, log);
        }

        /// <summary>
        /// Binds the client to the table name that Utility.GetTableName derives from targetEntity
        /// and the storage configuration. When targetEntity is null or empty, neither _dbClient nor
        /// _targetEntity is assigned, so this overload needs a non-empty targetEntity for any
        /// method that reaches the database.
        /// </summary>
        public Storage(EnvironmentConfiguration configuration, TenantConfig tenant, FetchPropertyList fetchPropertyList,
            string targetEntity, string keyPrefix, ILogger log)
        {
            _log = log;
            _tenant = tenant;
            _samplingCount = tenant.SamplingCount;
            _fetchPropertyList = fetchPropertyList;
            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));
            if (!string.IsNullOrEmpty(targetEntity))
            {
                // The key prefix is handed only to the client, and this class never reads it
                // again.
                _dbClient = new DbClient(configuration.StorageConfiguration, Utility.GetTableName(targetEntity, configuration.StorageConfiguration), keyPrefix, log);
                _targetEntity = Utility.GetTableName(targetEntity, configuration.StorageConfiguration);
            }
        }

        public void DeleteBookmark(string key)
        {
        }

        /// <summary>
        /// Chooses between wiping all of the tenant's documents and deleting only the documents
        /// whose column matches the value. The type argument is only logged by both delete paths.
        /// </summary>
        public async Task DeleteMatchingEntities(string columnName, string value, string type)
        {
            _log.LogInformation($"Deleting records from {_targetEntity} Table for {columnName}={value}");
            // The match is case-insensitive under the current culture. For example, "partitionkey"
            // against a configured "PartitionKey" takes the delete-all branch, and value is then
            // ignored.
            if (string.Equals(columnName, _syncRequest.StorageConfiguration.Fields.PartitionKey, StringComparison.CurrentCultureIgnoreCase))
                await DeleteAllData(type);
            else
                await DeleteData(columnName, value, 0, type);
            _log.LogInformation($"Deleting records from {_targetEntity} Table for {columnName}={value} is completed.");
        }

        /// <summary>
        /// Looks up a bookmark by row key, partition key and BookmarkType. All three keys must be
        /// present in content, or the indexer throws KeyNotFoundException.
        /// </summary>
        public async Task<string> GetBookmark(Dictionary<string, object> content)
        {
            // The row key and BookmarkType are escaped, while the partition key goes through
            // UpdateDefinedPartitionKey before it is quoted.
            string query = $"SELECT * FROM c " +
                           $" WHERE c.{_syncRequest.StorageConfiguration.Fields.RowKey} = '{EscapeQueryValue(content[_syncRequest.StorageConfiguration.Fields.RowKey])}'" +
                           $" AND c.{_syncRequest.StorageConfiguration.Fields.PartitionKey} = '{_dbClient.UpdateDefinedPartitionKey(content[_syncRequest.StorageConfiguration.Fields.PartitionKey].ToString())}'" +
                           $" AND c.BookmarkType = '{EscapeQueryValue(content["BookmarkType"])}'";

            _log.LogInformation("GetBookmark: " + query);
            // Returns the BookmarkLink property of the match and passes 1 where other reads pass
            // the tenant shard size, the same value SetBookmark writes with.
            string value = await _dbClient.GetValueAsync(query, "BookmarkLink", 1);
            _log.LogInformation("GetBookmark: method process is completed");
            return value;
        }

        /// <summary>
        /// Fetches one document by row key. The partition part of the filter is generated by the
        /// client from the partition key and shard size rather than written as a literal equality.
        /// </summary>
        public async Task<dynamic> GetData(string partitionKey, string rowKey)
        {
            string query = $"SELECT * FROM c " +
                           $" WHERE c.{_syncRequest.StorageConfiguration.Fields.RowKey} = '{EscapeQueryValue(rowKey)}'" + " AND " +
                           _dbClient.GeneratePartitionKeyWhereClause(_syncRequest.StorageConfiguration.Fields.PartitionKey, partitionKey,
                               _tenant.ShardSize);

            _log.LogInformation($"GetData: " + query);
            // The false argument matches the one GetMatchedObjectByQuery passes to the same call.
            return await _dbClient.GetSingleDataAsync(query, _tenant.ShardSize, false);
        }

        /// <summary>
        /// Collects the union of property names across sampled documents. Each name maps to
        /// typeof(string) whatever its stored value, and the dictionary is returned boxed as
        /// object. Because the loop is do-while, at least one page is read even when the sampling
        /// count is zero or negative.
        /// </summary>
        public async Task<object> GetFields(string tenantId = null)
        {
            _log.LogInformation($"GetFields: process started for tenantId {tenantId} ");
            // Turns a null tenant id into an empty one so it can be passed to
            // UpdateDefinedPartitionKey and interpolated into the query.
            tenantId ??= string.Empty;
            Dictionary<string, Type> properties = new Dictionary<string, Type>();
            Stopwatch sw = new Stopwatch();
            sw.Start();
            int totalRowsProcessed = 0;
            List<Dictionary<string, object>> contents;
            do
            {
                // The tenant prefix filter is added only for single-container storage; otherwise
                // the whole container is paged.
                string query = $"SELECT * FROM c " +
                               (this._syncRequest.StorageConfiguration.StoreInSingleContainer
                                   ? $" WHERE StartsWith(c.{_syncRequest.StorageConfiguration.Fields.PartitionKey}, '{_dbClient.UpdateDefinedPartitionKey(tenantId)}') "
                                   : string.Empty) +
                               $" OFFSET {totalRowsProcessed} LIMIT {SamplingPageCount}";
                _log.LogInformation("GetFields: " + query);

                contents = await _dbClient.GetDataAsync(query, _tenant.ShardSize);
                foreach (Dictionary<string, object> content in contents)
                {
                    foreach (string key in content.Keys)
                    {
                        // The first occurrence of a name wins, and later documents never change
                        // the recorded type.
                        if (!properties.ContainsKey(key))
                            properties.Add(key, $"string".GetType());
                    }
                }

                // Advances by the page size rather than by the rows actually returned, which is
                // harmless because a short page ends the loop anyway.
                totalRowsProcessed += SamplingPageCount;
                _log.LogInformation(
                    $"Processing {totalRowsProcessed} rows for field extraction. Elapsed:{sw.Elapsed.TotalSeconds} seconds.");
            } while (contents.Count == SamplingPageCount && totalRowsProcessed < _samplingCount);
            _log.LogInformation($"GetFields: process completed for tenantId {tenantId} ");
            return properties;
        }

        /// <summary>
        /// Upserts one JSON object. item must be a JToken holding an object with the ObjectId
        /// property, or the ToString on the missing value throws.
        /// </summary>
        public async Task InsertOrReplace(string processingUnit, dynamic item)
        {
            _log.LogInformation($"InsertOrReplace: process started for processingUnit {processingUnit} ");
            JToken contentItem = (JToken)item;
            string objectId = contentItem[_syncRequest.StorageConfiguration.Fields.ObjectId].ToString();
            // Case-insensitive so that the key checks below find PartitionKey or RowKey whatever
            // their casing in the source JSON.
            Dictionary<string, object> upsertData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var key in
                contentItem.Value<JObject>()
                .Properties()
                .Select(p => p.Name)
                .ToList())
            {
                // Dots are stripped from property names, so "address.city" is stored as
                // "addresscity". Two names that collapse to the same key, or differ only in case,
                // make Add throw ArgumentException.
                upsertData.Add(key.Replace(".", ""), contentItem[key]);
            }

            // A missing partition key defaults to the tenant id, and a missing row key defaults to
            // the ObjectId value. These must be set before AddKeyField, which reads both.
            if (!upsertData.ContainsKey(_syncRequest.StorageConfiguration.Fields.PartitionKey)) upsertData.Add(_syncRequest.StorageConfiguration.Fields.PartitionKey, _tenant.TenantId);
            if (!upsertData.ContainsKey(_syncRequest.StorageConfiguration.Fields.RowKey)) upsertData.Add(_syncRequest.StorageConfiguration.Fields.RowKey, upsertData[_syncRequest.StorageConfiguration.Fields.ObjectId].ToString());
            AddKeyField(upsertData, _syncRequest.StorageConfiguration.Fields);

            // Dates are normalized in place just before the upsert, so a property whose date
            // cannot be parsed is dropped from the written document.
            await _dbClient.UpsertDataAsync(ReplaceData(_tenant.TenantId, upsertData), _tenant.ShardSize);
            _log.LogInformation($"Processed: {_tenant.TenantId}-{processingUnit}-{objectId}");
        }

        /// <summary>
        /// This backend always reports that it is not table storage, so callers can branch on
        /// storage type.
        /// </summary>
        public bool IsAzureTableStorage()
        {
            return false;
        }

        /// <summary>
        /// Merges documents in batches of 100. Every content dictionary must hold a partition key
        /// and row key, and both entries are removed from the caller's dictionaries. When table is
        /// given, it must expose a _dbClient member, such as another Storage instance, because it
        /// is bound dynamically.
        /// </summary>
        public async Task MergeBatchDataAsync(List<Dictionary<string, object>> contents,
            dynamic table = null,
            string typeName = "groups")
        {
            _log.LogInformation($"MergeBatchDataAsync: process started for procesingUnit {typeName} ");
            int totalProcessed = 0;
            List<Dictionary<string, object>> batchContents = new List<Dictionary<string, object>>();
            // From here on, table refers to the client itself, not the Storage instance.
            table = table == null ? this._dbClient : table._dbClient;
            string partitionKey = string.Empty;
            foreach (Dictionary<string, object> content in contents)
            {
                Dictionary<string, object> mergeData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                // Kept outside the loop only so the batch log lines can show the partition key of
                // the last item added.
                partitionKey = content[_syncRequest.StorageConfiguration.Fields.PartitionKey].ToString();
                mergeData[_syncRequest.StorageConfiguration.Fields.PartitionKey] = partitionKey;
                mergeData[_syncRequest.StorageConfiguration.Fields.RowKey] = content[_syncRequest.StorageConfiguration.Fields.RowKey].ToString();
                // The two keys are removed so that the copy loop below does not Add them a second
                // time, which would throw because mergeData already holds them as strings.
                content.Remove(_syncRequest.StorageConfiguration.Fields.PartitionKey);
                content.Remove(_syncRequest.StorageConfiguration.Fields.RowKey);
                foreach (KeyValuePair<string, object> kvp in content)
                {
                    mergeData.Add(kvp.Key, kvp.Value);
                }
                // Key fields are derived after partition and row key are set, and each item goes
                // through ReplaceData before it joins the batch.
                AddKeyField(mergeData, _syncRequest.StorageConfiguration.Fields);
                batchContents.Add(ReplaceData(_tenant.TenantId, mergeData));

                // Flushes every 100 items. With 250 items, batches 1 and 2 go out here, and the
                // final 50 are logged as last batch 3.
                if (batchContents.Count == 100)
                {
                    totalProcessed++;
                    await table.BulkMergeDataAsync(batchContents, _tenant.ShardSize);
                    _log.LogInformation($"Processed: {typeName} batch {totalProcessed} for partitionKey:{partitionKey}...");
                    batchContents = new List<Dictionary<string, object>>();
                }
            }
            // Sends the remainder, which may be up to 99 items. An empty input list sends nothing.
            if (batchContents.Count > 0)
            {
                await table.BulkMergeDataAsync(batchContents, _tenant.ShardSize);
                _log.LogInformation($"Processed: {typeName} last batch {totalProcessed + 1} for partitionKey:{partitionKey}...");
            }
        }

        /// <summary>
        /// Fills in defaults the same way InsertOrReplace does, but it modifies the caller's
        /// dictionary, and ReplaceData returns that same instance. A missing row key requires the
        /// ObjectId entry to be present.
        /// </summary>
        public async Task MergeData(Dictionary<string, object> mergeData)
        {
            _log.LogInformation($"MergeData: process started");
            if (!mergeData.ContainsKey(_syncRequest.StorageConfiguration.Fields.PartitionKey)) mergeData.Add(_syncRequest.StorageConfiguration.Fields.PartitionKey, _tenant.TenantId);
            if (!mergeData.ContainsKey(_syncRequest.StorageConfiguration.Fields.RowKey)) mergeData.Add(_syncRequest.StorageConfiguration.Fields.RowKey, mergeData[_syncRequest.StorageConfiguration.Fields.ObjectId].ToString());
            AddKeyField(mergeData, _syncRequest.StorageConfiguration.Fields);
            await _dbClient.MergeDataAsync(ReplaceData(_tenant.TenantId, mergeData), _tenant.ShardSize);
            // Reads the keys from the same dictionary after the merge, so the logged values
            // include any defaults added above.
            _log.LogInformation($"Processed: {mergeData[_syncRequest.StorageConfiguration.Fields.PartitionKey]}-{mergeData[_syncRequest.StorageConfiguration.Fields.RowKey]}");
        }

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(
            string personaName, string siteId, GenericPropertyQueryCriteria queryCriteria)
        {
            return await ProcessQueryUsingQuery(personaName, siteId, queryCriteria);
        }

        /// <summary>
        /// Asks the client for collections matching the given prefix and deletes them one after
        /// another, waiting for each deletion to finish.
        /// </summary>
        public async Task RemoveObjects(string startswith)
        {
            var tables = await _dbClient.GetCollections(startswith);
            foreach (var table in tables)
            {
                await _dbClient.DeleteCollection(table);
            }
        }

        /// <summary>
        /// Copies the row key into the id field when id is absent. If neither is present, the
        /// content is upserted unchanged.
        /// </summary>
        public async Task SetBookmark(Dictionary<string, object> content)
        {
            if (!content.ContainsKey(_syncRequest.StorageConfiguration.Fields.Id) && content.ContainsKey(_syncRequest.StorageConfiguration.Fields.RowKey))
                content.Add(_syncRequest.StorageConfiguration.Fields.Id, content[_syncRequest.StorageConfiguration.Fields.RowKey]);
            // Writes with 1 in the shard-size position, the same value GetBookmark reads with.
            await _dbClient.UpsertDataAsync(content, 1);
        }

        public string GetDataSourceType()
        {
            return KeyDataSourceType;
        }

        /// <summary>
        /// The value is escaped, but columnName is placed into the query as given, so it must be a
        /// valid property name for the c alias.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetMatchedObjects(string columnName, string value)
        {
            _log.LogInformation($"GetMatchedObjects: process started");

            // In single-container mode, the results are narrowed to documents whose partition key
            // starts with the tenant's prefix.
            string query = $"SELECT * FROM c WHERE c.{columnName} = '{EscapeQueryValue(value)}'" +
                           (_syncRequest.StorageConfiguration.StoreInSingleContainer
                               ? $" AND StartsWith(c.{_syncRequest.StorageConfiguration.Fields.PartitionKey}, '{_dbClient.UpdateDefinedPartitionKey(_tenant.TenantId)}') "
                               : string.Empty);

            _log.LogInformation("GetMatchedObjects: " + query);

            return await _dbClient.GetDataAsync(query, _tenant.ShardSize);
        }

        public async Task<(GenericPropertyQueryResponse<List<Dictionary<string, object>>> response, string)> GetMatchedObjectsWithContinuationToken(string personaName, string siteId, string continuationToken, GenericPropertyQueryCriteria queryCriteria)
        {
            return await this.ProcessQueryUsingQueryWithContinuationToken(personaName, siteId, queryCriteria, continuationToken);
        }

        /// <summary>
        /// The caller's query must already contain a WHERE clause, because the tenant filter is
        /// appended with a leading AND. The returned Item2 is the token to pass back for the next
        /// page.
        /// </summary>
        public async Task<(List<Dictionary<string, object>> response, string)> GetMatchedObjectsWithContinuationToken(string query, string continuationToken)
        {
            _log.LogInformation($"GetMatchedObjectsWithContinuationToken: process started for continuationToken has value = {!string.IsNullOrEmpty(continuationToken)}; query = {query}");

            string queryData = query +
                           (_syncRequest.StorageConfiguration.StoreInSingleContainer
                               ? $" AND StartsWith(c.{_syncRequest.StorageConfiguration.Fields.PartitionKey}, '{_dbClient.UpdateDefinedPartitionKey(_tenant.TenantId)}') "
                               : string.Empty);

            _log.LogInformation("GetMatchedObjectsWithContinuationToken: " + queryData);

            (List<Dictionary<string, object>> response, string) result = await _dbClient.GetDataByContinuationToken(queryData, continuationToken, _tenant.ShardSize);
            _log.LogInformation($"GetMatchedObjectsWithContinuationToken: process completed and continuationToken has value = {!string.IsNullOrEmpty(result.Item2)}");
            return result;
        }

        /// <summary>
        /// Gets first matched result for a query, returns null if no result found
        /// </summary>
        public async Task<Dictionary<string, object>> GetMatchedObjectByQuery(string query)
        {
            // Like the continuation overload, this needs a query that already has a WHERE clause
            // for the appended AND to stay valid.
            _log.LogInformation($"GetMatchedObjectByQuery: process started for query = {query}");

            string queryData = query +
                           (_syncRequest.StorageConfiguration.StoreInSingleContainer
                               ? $" AND StartsWith(c.{_syncRequest.StorageConfiguration.Fields.PartitionKey}, '{_dbClient.UpdateDefinedPartitionKey(_tenant.TenantId)}') "
                               : string.Empty);

            _log.LogInformation("GetMatchedObjectByQuery: " + queryData);

            var result = await _dbClient.GetSingleDataAsync(queryData, _tenant.ShardSize, false);
            _log.LogInformation($"GetMatchedObjectByQuery: process completed for query = {query}");
            return result;
        }

        #region Private Methods

        /// <summary>
        /// Runs a persona query and reshapes every returned document into a sync record. When
        /// storage is single-container, criteria.Filter is replaced with itself ANDed with an OR of
        /// equalities on each generated partition key, so this changes the caller's criteria object
        /// and repeated calls with the same object add the clause again.
        /// </summary>
        private async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> ProcessQueryUsingQuery(
            string personaName, string siteId, GenericPropertyQueryCriteria criteria)
        {
            _log.LogInformation($"ProcessQueryUsingQuery: process started for personaName = {personaName}; siteId = {siteId}");
            Stopwatch sw = new Stopwatch();
            sw.Start();
            if (_syncRequest.StorageConfiguration.StoreInSingleContainer)
            {
                List<string> inPartitionKeys = _dbClient.GeneratePartitionKeys(_tenant.TenantId, _tenant.ShardSize);
                criteria.Filter = ExpressionUtility.BuildAndExpression(criteria.Filter,
                    LogicalUtility.BuildOr(_syncRequest.StorageConfiguration.Fields.PartitionKey, inPartitionKeys, FilterOperator.Equal));
            }
            // Persona property names are translated to storage column names through Fields.Get to
            // form the projection.
            string[] properties =
                _fetchPropertyList.PersonaUserProperties
                    .Select(s => _syncRequest.StorageConfiguration.Fields.Get(s))
                    .ToArray();
            // ObjectId must be projected because the reshape loop reads it to build UserId and the
            // row key.
            if (!properties.Contains(_syncRequest.StorageConfiguration.Fields.ObjectId))
            {
                Array.Resize(ref properties, properties.Length + 1);
                properties[^1] = _syncRequest.StorageConfiguration.Fields.ObjectId;
            }
            // The partition key is projected as well, so that documents arrive with the same key
            // set before the loop replaces it.
            if (!properties.Contains(_syncRequest.StorageConfiguration.Fields.PartitionKey))
            {
                Array.Resize(ref properties, properties.Length + 1);
                properties[^1] = _syncRequest.StorageConfiguration.Fields.PartitionKey;
            }
            IQueryRequestBuilder<DocumentDbQueryRequest> queryBuilder =
                new DocumentDbQueryRequestBuilder(criteria, "c");
            HashSet<PropertyExpression> returnProperties = new HashSet<PropertyExpression>();
            foreach (string property in properties)
            {
                returnProperties.Add(new StringPropertyExpression(property));
            }
            queryBuilder.AddReturnProperties(returnProperties);
            DocumentDbQueryRequest queryRequest = queryBuilder.Build(out Expression expressedExpression);

            // Builds the SQL from the criteria with alias c and projection, then fetches every
            // matching document in one call without paging.
            List<Dictionary<string, object>> documents = await _dbClient.GetDataAsync(queryRequest.QueryText.Trim(),
                _tenant.ShardSize);
            List<Dictionary<string, object>> contents = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> document in documents)
            {
                // ObjectId is renamed to UserId. Add throws if the projection already brought back
                // a UserId column.
                document.Add(_syncRequest.StorageConfiguration.Fields.UserId, document[_syncRequest.StorageConfiguration.Fields.ObjectId]);
                document.Remove(_syncRequest.StorageConfiguration.Fields.ObjectId);
                // Each key is removed and then re-added below. This way Add cannot throw on an
                // existing key, and the stored values are always replaced with the tenant, site
                // and persona of this call.
                document.Remove(_syncRequest.StorageConfiguration.Fields.PartitionKey);
                document.Remove("TenantId");
                document.Remove(_syncRequest.StorageConfiguration.Fields.RowKey);
                document.Remove(_syncRequest.StorageConfiguration.Fields.PersonaName);
                document.Remove(_syncRequest.StorageConfiguration.Fields.SiteId);

                document.Remove(_syncRequest.StorageConfiguration.Fields.IsDeleted);
                document.Add(_syncRequest.StorageConfiguration.Fields.SearchIndexSuffix, this._tenant.SearchIndexSuffix);
                document.Add(_syncRequest.StorageConfiguration.Fields.PartitionKey, _tenant.TenantId);
                document.Add("TenantId", _tenant.TenantId);
                // For example, siteId "s1", persona "Sales Team" and user "u42" give the row key
                // "s1-salesteam-u42", because the persona is lowercased and its spaces removed.
                document.Add(_syncRequest.StorageConfiguration.Fields.RowKey,
                    $"{siteId}-{personaName.ToLower().Replace(" ", "")}-{document[_syncRequest.StorageConfiguration.Fields.UserId]}");
                document.Add(_syncRequest.StorageConfiguration.Fields.SiteId, siteId);
                document.Add(_syncRequest.StorageConfiguration.Fields.PersonaName, personaName);
                // Both flags are written as the string "false", so every returned record reads as
                // active.
                document.Add(_syncRequest.StorageConfiguration.Fields.SoftDeleted, "false");
                document.Add(_syncRequest.StorageConfiguration.Fields.IsDeleted, "false");
                contents.Add(document);
            }
            sw.Stop();
            // The response carries the record count and the elapsed milliseconds, which cover both
            // query building and reshaping.
            GenericPropertyQueryResponse<List<Dictionary<string, object>>> response =
                new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(contents,
                    contents.Count,
                    (int)sw.ElapsedMilliseconds);
            _log.LogInformation($"ProcessQueryUsingQuery: process completed for personaName = {personaName}; siteId = {siteId}");
            return response;
        }

        /// <summary>
        /// Paged version of ProcessQueryUsingQuery, with the same filter mutation and reshaping. It
        /// reads one page from the given continuation token, skips documents flagged as deleted,
        /// and returns the client's next token alongside the response.
        /// </summary>
        private async Task<(GenericPropertyQueryResponse<List<Dictionary<string, object>>> response, string newToken)> ProcessQueryUsingQueryWithContinuationToken(
           string personaName, string siteId, GenericPropertyQueryCriteria criteria, string continuationToken)
        {
            _log.LogInformation($"ProcessQueryUsingQueryWithContinuationToken: process started for personaName = {personaName}; siteId = {siteId}; " +
                $"continuationToken has value = {!string.IsNullOrEmpty(continuationToken)}");
            Stopwatch sw = new Stopwatch();
            sw.Start();
            if (_syncRequest.StorageConfiguration.StoreInSingleContainer)
            {
                List<string> inPartitionKeys = _dbClient.GeneratePartitionKeys(_tenant.TenantId, _tenant.ShardSize);
                criteria.Filter = ExpressionUtility.BuildAndExpression(criteria.Filter,
                    LogicalUtility.BuildOr(_syncRequest.StorageConfiguration.Fields.PartitionKey, inPartitionKeys, FilterOperator.Equal));
            }
            string[] properties =
                _fetchPropertyList.PersonaUserProperties
                    .Select(s => _syncRequest.StorageConfiguration.Fields.Get(s))
                    .ToArray();
            if (!properties.Contains(_syncRequest.StorageConfiguration.Fields.ObjectId))
            {
                Array.Resize(ref properties, properties.Length + 1);
                properties[^1] = _syncRequest.StorageConfiguration.Fields.ObjectId;
            }
            if (!properties.Contains(_syncRequest.StorageConfiguration.Fields.PartitionKey))
            {
                Array.Resize(ref properties, properties.Length + 1);
                properties[^1] = _syncRequest.StorageConfiguration.Fields.PartitionKey;
            }
            // IsDeleted is projected only in this variant, because the loop below filters on it
            // before it is overwritten.
            if (!properties.Contains(_syncRequest.StorageConfiguration.Fields.IsDeleted))
            {
                Array.Resize(ref properties, properties.Length + 1);
                properties[^1] = _syncRequest.StorageConfiguration.Fields.IsDeleted;
            }
            IQueryRequestBuilder<DocumentDbQueryRequest> queryBuilder =
                new DocumentDbQueryRequestBuilder(criteria, "c");
            HashSet<PropertyExpression> returnProperties = new HashSet<PropertyExpression>();
            foreach (string property in properties)
            {
                returnProperties.Add(new StringPropertyExpression(property));
            }

            queryBuilder.AddReturnProperties(returnProperties);
            DocumentDbQueryRequest queryRequest = queryBuilder.Build(out Expression expressedExpression);

            var result = await _dbClient.GetDataByContinuationToken(queryRequest.QueryText.Trim(),
                continuationToken, _tenant.ShardSize);

            // The next-page token is taken from the client result before the loop, so it reflects
            // the raw page rather than the filtered count.
            continuationToken = result.Item2;
            _log.LogInformation($"ProcessQueryUsingQueryWithContinuationToken: continuationToken has value = {!string.IsNullOrEmpty(result.Item2)}; result count = {result.Item1.Count}");

            List<Dictionary<string, object>> contents = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> document in result.Item1)
            {
                // Skips a document when its IsDeleted value lowercases to "true", which covers
                // both the string "true" and a boolean true rendered as "True". Because of this, a
                // page can hold fewer records than the query returned.
                if (document.ContainsKey(_syncRequest.StorageConfiguration.Fields.IsDeleted) &&
                    document[_syncRequest.StorageConfiguration.Fields.IsDeleted].ToString().ToLower() == "true")
                    continue;
                document.Add(_syncRequest.StorageConfiguration.Fields.UserId, document[_syncRequest.StorageConfiguration.Fields.ObjectId]);
                document.Remove(_syncRequest.StorageConfiguration.Fields.ObjectId);
                document.Remove(_syncRequest.StorageConfiguration.Fields.PartitionKey);
                document.Remove("TenantId");
                document.Remove(_syncRequest.StorageConfiguration.Fields.RowKey);
                document.Remove(_syncRequest.StorageConfiguration.Fields.PersonaName);
                document.Remove(_syncRequest.StorageConfiguration.Fields.SiteId);
                document.Remove(_syncRequest.StorageConfiguration.Fields.IsDeleted);
                document.Add(_syncRequest.StorageConfiguration.Fields.SearchIndexSuffix, this._tenant.SearchIndexSuffix);
                document.Add(_syncRequest.StorageConfiguration.Fields.PartitionKey, _tenant.TenantId);
                document.Add("TenantId", _tenant.TenantId);
                document.Add(_syncRequest.StorageConfiguration.Fields.RowKey,
                    $"{siteId}-{personaName.ToLower().Replace(" ", "")}-{document[_syncRequest.StorageConfiguration.Fields.UserId]}");
                document.Add(_syncRequest.StorageConfiguration.Fields.SiteId, siteId);
                document.Add(_syncRequest.StorageConfiguration.Fields.PersonaName, personaName);
                document.Add(_syncRequest.StorageConfiguration.Fields.SoftDeleted, "false");
                document.Add(_syncRequest.StorageConfiguration.Fields.IsDeleted, "false");
                contents.Add(document);
            }
            sw.Stop();
            GenericPropertyQueryResponse<List<Dictionary<string, object>>> response =
                new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(contents,
                    contents.Count,
                    (int)sw.ElapsedMilliseconds);
            _log.LogInformation($"ProcessQueryUsingQueryWithContinuationToken: process completed for personaName = {personaName}; siteId = {siteId}; " +
                $"continuationToken has value = {!string.IsNullOrEmpty(result.Item2)}");
            // The response count is taken after skipping, and the token is returned as given even
            // when every document on the page was skipped.
            return (response, continuationToken);
        }

        /// <summary>
        /// Deletes every document that matches the tenant's generated partition-key clause. The
        /// query projects only the fields needed to address each document, and the type argument is
        /// only logged.
        /// </summary>
        private async Task DeleteAllData(string type = null)
        {
            _log.LogInformation($"DeleteAllData: process started for {_tenant.TenantId} type = {type}");
            string query =
                $"SELECT c.{_syncRequest.StorageConfiguration.Fields.AkKey}, c.{_syncRequest.StorageConfiguration.Fields.PartitionKey}, c.{_syncRequest.StorageConfiguration.Fields.Id} FROM c WHERE {_dbClient.GeneratePartitionKeyWhereClause(_syncRequest.StorageConfiguration.Fields.PartitionKey, _tenant.TenantId, _tenant.ShardSize)} ";

            List<Dictionary<string, object>> deleteDocs = await _dbClient.GetDataAsync(query, _tenant.ShardSize);
            int deletedCount = deleteDocs.Count;
            int totalRecordsDeleted = 0;
            foreach (Dictionary<string, object> d in deleteDocs)
            {
                totalRecordsDeleted++;
                // DeleteById needs both the id and the partition key from the projection. Each
                // delete is waited on before the next one starts, so documents are removed
                // strictly one at a time.
                _dbClient.DeleteById(d[_syncRequest.StorageConfiguration.Fields.Id].ToString(), d[_syncRequest.StorageConfiguration.Fields.PartitionKey].ToString()).Wait();
                // Progress is logged after every 1000 deletions, for example at 1000 and 2000 when
                // there are 2500 documents, followed by the total.
                if (totalRecordsDeleted % SamplingPageCount == 0)
                    _log.LogInformation($"Deleted records {totalRecordsDeleted} / {deletedCount}");
            }

            _log.LogInformation($"Total records processed - {deletedCount}");
        }

        /// <summary>
        /// Deletes the tenant's documents where the given column equals the escaped value. A
        /// positive timeStamp adds a filter on the system _ts field, so only documents last written
        /// before that epoch-seconds value are removed; zero, as DeleteMatchingEntities passes,
        /// means no time filter.
        /// </summary>
        private async Task DeleteData(string key, object value, long timeStamp, string type = null)
        {
            _log.LogInformation($"DeleteData: process started for key = {key}; value = {value}; type = {type}");
            string query =
                $"SELECT c.{_syncRequest.StorageConfiguration.Fields.AkKey}, c.{_syncRequest.StorageConfiguration.Fields.PartitionKey}, c.{_syncRequest.StorageConfiguration.Fields.Id} FROM c WHERE {_dbClient.GeneratePartitionKeyWhereClause(_syncRequest.StorageConfiguration.Fields.PartitionKey, _tenant.TenantId, _tenant.ShardSize)} and c.{key} = '{EscapeQueryValue(value)}' {(timeStamp > 0 ? $" and c._ts < {timeStamp}" : "")}";
            List<Dictionary<string, object>> deleteDocs = await _dbClient.GetDataAsync(query, _tenant.ShardSize);
            int deletedCount = deleteDocs.Count;
            int totalRecordsDeleted = 0;
            foreach (Dictionary<string, object> d in deleteDocs)
            {
                totalRecordsDeleted++;
                _dbClient.DeleteById(d[_syncRequest.StorageConfiguration.Fields.Id].ToString(), d[_syncRequest.StorageConfiguration.Fields.PartitionKey].ToString()).Wait();
                if (totalRecordsDeleted % SamplingPageCount == 0)
                    _log.LogInformation($"Deleted records {totalRecordsDeleted} / {deletedCount}");
            }

            _log.LogInformation($"Total records processed - {deletedCount}");
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped; reversing the order would double the
        /// backslash added in front of each quote. For example, O'Brien becomes O\'Brien and a\b
        /// becomes a\\b. A null value returns null, which interpolates as nothing between the
        /// quotes.
        /// </summary>
        private static string EscapeQueryValue(object value)
        {
            return value?.ToString().Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Adds a composite key that joins the partition and row key with no separator, so "t1" and
        /// "u42" give "t1u42", and then copies it into the id field when id is missing. Existing
        /// values are kept. The map must already hold PartitionKey and RowKey whenever AkKey is
        /// absent.
        /// </summary>
        private static void AddKeyField(IDictionary<string, object> map, PeopleDataKeyFields keyFields)
        {
            if (!map.ContainsKey(keyFields.AkKey))
                map.Add(keyFields.AkKey, $"{map[keyFields.PartitionKey]}{map[keyFields.RowKey]}");

            if (!map.ContainsKey(keyFields.Id))
                map.Add(keyFields.Id, $"{map[keyFields.AkKey]}");
        }

        /// <summary>
        /// For each configured date property that is present and not null, replaces the value with
        /// the parsed DateTime, or removes the property when parsing fails. It changes the given
        /// dictionary and returns the same instance, and property matching follows that
        /// dictionary's own comparer.
        /// </summary>
        private Dictionary<string, object> ReplaceData(string tenantId, Dictionary<string, object> data)
        {
            foreach (string propertyName in _fetchPropertyList.DateTimeOffsetPropertiesList)
            {
                if (data.ContainsKey(propertyName) && data[propertyName] != null)
                {
                    DateTime? convertedDate = ExtractDateTime(data[propertyName]);
                    if (convertedDate.HasValue)
                    {
                        data[propertyName] = convertedDate;
                    }
                    else
                    {
                        _log.LogInformation($"Date Time Replace failed for the format {data[propertyName]} (Tenant - {tenantId} / Property - {propertyName})");
                        // Removing the value rather than keeping the raw text means an unparsable
                        // date is never sent to the database for that property.
                        data.Remove(propertyName);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Returns null for null or blank input and for text that no attempt can parse; ReplaceData
        /// treats a null result as a failure.
        /// </summary>
        private DateTime? ExtractDateTime(object value)
        {
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                return null;

            // The day-first dash format ("31-12-2024") is tried first, then the invariant culture,
            // and the exact formats below catch shapes both miss.
            if (DateTime.TryParseExact(value.ToString(), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
                return result;

            // Under the invariant culture a slash date is read month-first, so "04/05/2024"
            // becomes April 5, while the dash form was already read day-first above.
            if (DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;

            // If the standard parsing failed, try alternative formats
            string[] formats = { "M/d/yyyy h:mm:ss tt", "yyyy-MM-ddTHH:mm:ssZ", "MM/dd/yyyy", "dd-MM-yyyy" };

            // Exact matching against several formats succeeds if any one of them matches the whole
            // string.
            if (DateTime.TryParseExact(value.ToString(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                return result;

            return null;
        }
        
        #endregion
    }
}
