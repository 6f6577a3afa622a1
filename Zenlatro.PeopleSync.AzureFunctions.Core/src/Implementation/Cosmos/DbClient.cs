/*
 * Wraps an Azure Cosmos DB account for one configured database and, optionally, one container, and
 * spreads each tenant's documents over several logical partitions. Writes go through
 * UpdatePartitionKey, which adds the instance prefix and, when the shard count is above 1, a
 * hash-based "-n" suffix. Reads strip system fields and the prefix again. The
 * GeneratePartitionKey* helpers rebuild the full set of shard keys a tenant can occupy, so queries
 * can cover them all. Every operation that reports a request charge adds it to RequestUnits, a
 * running total shared by all calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Microsoft.Azure.Cosmos;
using Microsoft.Azure.Cosmos.Scripts;
using Microsoft.Extensions.Logging;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos
{
    /// <summary>
    /// A container is bound only when a constructor receives a non-empty target entity. The merge,
    /// upsert, query and delete-item methods all use that container.
    /// </summary>
    public class DbClient
    {
        /// <summary>
        /// Page size for continuation-token reads, so one GetDataByContinuationToken call returns
        /// at most this many rows.
        /// </summary>
        private const int queryResultMaxItemCount = 50;
        /// <summary>
        /// Sets the SDK's own limit on 429 retries and also the number of passes in the manual
        /// retry loops of both query executors.
        /// </summary>
        private const int maxRetryAttempts = 3;
        private readonly CosmosClient _client;
        private readonly Container _container;
        private readonly Database _database;
        private readonly ILogger _log;
        /// <summary>
        /// Cosmos system properties, plus EntityType, removed from every row a query returns.
        /// ExecuteAsync keeps EntityType when the caller asks for it.
        /// </summary>
        private readonly string[] _ignoreColumns = "_rid,_self,_etag,_attachments,_ts,@odata.id,EntityType".Split(",");
        private readonly StorageConfiguration _syncRequest;
        /// <summary>
        /// Stays empty unless the four-argument constructor supplies a key prefix. It is prepended
        /// to partition keys and used as the default EntityType value.
        /// </summary>
        private readonly string _prefix = string.Empty;
        /// <summary>
        /// Lower bound on the shard count: each method uses the larger of this and the tenant's own
        /// size.
        /// </summary>
        private readonly int _globalShardSize = 1;
        /// <summary>
        /// Running total of request charges from this instance. UpsertDocumentStatusAsync and the
        /// container-management methods do not add to it.
        /// </summary>
        public double RequestUnits;

        public DbClient(StorageConfiguration syncRequest, ILogger log)
        {
            _log = log;
            _syncRequest = syncRequest;
            // Endpoint and database are checked before any client is built, so a bad configuration
            // fails with a specific message rather than an SDK error.
            if (_syncRequest.ExternalConnection == null || string.IsNullOrEmpty(_syncRequest.ExternalConnection.EndpointUrl))
            {
                _log.LogError("Check Configuration of Cosmos Endpoint");
                throw new Exception("Missing Configurations for Cosmos Endpoint");
            }
            if (string.IsNullOrEmpty(_syncRequest.ExternalConnection.Database))
            {
                _log.LogError("Check Configuration of Cosmos Database");
                throw new Exception("Missing Configurations for Cosmos Database");
            }
            try
            {
                var clientOptions = new CosmosClientOptions()
                {
                    MaxRetryAttemptsOnRateLimitedRequests = maxRetryAttempts,
                    MaxRetryWaitTimeOnRateLimitedRequests = TimeSpan.FromSeconds(10),
                    ConnectionMode = Enum.Parse<ConnectionMode>(_syncRequest.ExternalConnection.ConnectionMode ?? nameof(ConnectionMode.Direct), true)
                };
                // With local auth disabled the client signs in through DefaultAzureCredential.
                // Otherwise the single-string overload treats EndpointUrl as a full connection
                // string, so the value must carry the account key.
                _client = _syncRequest.ExternalConnection.IsLocalAuthDisabled ? new CosmosClient(_syncRequest.ExternalConnection.EndpointUrl, new Azure.Identity.DefaultAzureCredential(), clientOptions) :
                    new CosmosClient(_syncRequest.ExternalConnection.EndpointUrl, clientOptions);
                _database = _client.GetDatabase(_syncRequest.ExternalConnection.Database);
                // Replaces the default of 1 with the configured shard size, which then acts as the
                // floor for every tenant.
                _globalShardSize = _syncRequest.ExternalConnection.ShardSize;
            }
            catch (Exception ex)
            {
                // The original exception is only logged. Callers receive a new exception without
                // it as the inner exception.
                _log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                throw new Exception("Please provide Valid Cosmos DB Connection Endpoint and Keyspace to continue");
            }
        }

        /// <summary>
        /// Stored procedures are only checked or created here. The three-argument constructor skips
        /// them, so MergeDataAsync and BulkMergeDataAsync rely on them already existing.
        /// </summary>
        public DbClient(StorageConfiguration configuration, string targetEntity, string keyPrefix, ILogger log) : this(configuration, log)
        {
            if (!string.IsNullOrEmpty(targetEntity))
            {
                _container = _database.GetContainer(targetEntity);
                if (!_syncRequest.ExternalConnection.IsLocalAuthDisabled)
                {
                    // These run to completion before the constructor returns, so a failure the
                    // filters do not handle surfaces here.
                    CreateStoredProcedure("spSyncData");
                    CreateStoredProcedure("spSyncBulkData");
                }
                else
                {
                    _log.LogWarning("Confirm whether spSyncData and spSyncBulkData stored procedures are created on Cosmos DB. If these procedures are not created then peoplesync process will fail.");
                }
            }
            // Assigned after the stored-procedure checks, which do not use the prefix. A null
            // prefix becomes empty.
            _prefix = keyPrefix ?? string.Empty;
        }

        public DbClient(StorageConfiguration configuration, string targetEntity, ILogger log) : this(configuration, log)
        {
            if (!string.IsNullOrEmpty(targetEntity))
            {
                _container = _database.GetContainer(targetEntity);
            }
        }

        /// <summary>
        /// Embedded resources are looked up by this namespace plus the file name. A missing
        /// resource yields a null stream and ends in InvalidOperationException.
        /// </summary>
        private static string GetResourceContent(string filename)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos." + filename;

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream ?? throw new InvalidOperationException()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Blocks until the SDK call finishes. Without an explicit key, the container is
        /// partitioned on the configured partition-key field, e.g. "tenantId" gives the path
        /// "/tenantId".
        /// </summary>
        public void CreateContainerIfNotExists(string name, string partitionKey = null)
        {
            _log.LogInformation($"CreateContainerIfNotExists: process started for name = {name}; partitionKey = {partitionKey}");
            partitionKey ??= _syncRequest.Fields.PartitionKey;
            var properties = new ContainerProperties(name, $"/{partitionKey}");
            _database.CreateContainerIfNotExistsAsync(properties).GetAwaiter().GetResult();
            _log.LogInformation($"CreateContainerIfNotExists: process completed for name = {name}; partitionKey = {partitionKey}");
        }

        /// <summary>
        /// Reads the procedure first and only creates it from the embedded "&lt;name&gt;.js" script
        /// when the read fails with a Cosmos error. A failed creation is logged and not rethrown.
        /// </summary>
        private void CreateStoredProcedure(string spName)
        {
            try
            {
                _log.LogInformation($"CreateContainerIfNotExists: process started for spName = {spName}");
                _container.Scripts.ReadStoredProcedureAsync(spName).GetAwaiter().GetResult();
                _log.LogInformation($"CreateContainerIfNotExists: process completed for spName = {spName}");
            }
            catch (Exception ex) when (ex is CosmosException || ex.InnerException?.Source == "Microsoft.Azure.Cosmos.Client")
            {
                try
                {
                    _container.Scripts.CreateStoredProcedureAsync(new StoredProcedureProperties
                    {
                        Id = spName,
                        Body = GetResourceContent($"{spName}.js")
                    }).GetAwaiter().GetResult();
                }
                catch (Exception ex2) when (ex2 is CosmosException || ex2.InnerException?.Source == "Microsoft.Azure.Cosmos.Client")
                {
                    _log.LogError($"{ex2.InnerException ?? ex2}");
                }
            }
        }

        /// <summary>
        /// The document is rewritten to its sharded key before the PartitionKey is built, because
        /// the stored procedure runs inside that single logical partition.
        /// </summary>
        public async Task MergeDataAsync(Dictionary<string, object> content, int tenantShardSize)
        {
            _log.LogInformation("MergeDataAsync: process started");
            content = UpdatePartitionKey(content, tenantShardSize);
            var partitionKey = new PartitionKey($"{content[_syncRequest.Fields.PartitionKey]}");
            // The whole document goes to the procedure as its single argument. The returned
            // dictionary is used only for its request charge.
            var parameters = new dynamic[]
            {
                content
            };

            var response = await _container.Scripts.ExecuteStoredProcedureAsync<Dictionary<string, dynamic>>("spSyncData", partitionKey, parameters);
            RequestUnits += response.RequestCharge;
            _log.LogInformation($"MergeDataAsync: Request Charge is {response.RequestCharge} for PartitionKey {partitionKey}");
            _log.LogInformation("MergeDataAsync: process completed");
        }

        /// <summary>
        /// The caller's list is changed in place: each entry is replaced by its rewritten document.
        /// </summary>
        public async Task BulkMergeDataAsync(List<Dictionary<string, object>> contents, int tenantShardSize)
        {
            _log.LogInformation("BulkMergeDataAsync: process started");
            if (contents != null && contents.Count > 0)
            {
                for (var rcrd = 0; rcrd < contents.Count; rcrd++)
                {
                    contents[rcrd] = UpdatePartitionKey(contents[rcrd], tenantShardSize);
                }
                // Documents are grouped by their final partition key because one stored-procedure
                // call can touch only one partition. Three documents that hash to "p_T" and
                // "p_T-1" give two calls.
                var groupedContents = contents.GroupBy(c => c[_syncRequest.Fields.PartitionKey]?.ToString())
                    .ToDictionary(g => g.Key, g => g.ToList());
                foreach (var keyValuePair in groupedContents)
                {
                    var partKey = keyValuePair.Key;
                    var partContents = keyValuePair.Value;
                    // A group whose key string is empty is not sent to the procedure.
                    if (!string.IsNullOrEmpty(partKey))
                    {
                        var partitionKey = new PartitionKey(partKey);
                        var parameters = new dynamic[]
                        {
                        partContents
                        };
                        var response = await _container.Scripts.ExecuteStoredProcedureAsync<string>("spSyncBulkData", partitionKey, parameters);
                        RequestUnits += response.RequestCharge;
                        _log.LogInformation($"BulkMergeDataAsync: Request Charge is {response.RequestCharge} for PartitionKey {partitionKey}");
                    }
                }
            }
            _log.LogInformation("BulkMergeDataAsync: process completed");
        }
        public async Task UpsertDataAsync(Dictionary<string, object> content, int tenantShardSize)
        {
            _log.LogInformation("UpsertDataAsync: process started");
            // A new GUID id is added before the key rewrite so that UpdatePartitionKey always has
            // at least the Id field to hash on.
            if (!content.ContainsKey(_syncRequest.Fields.Id))
            {
                content.Add(_syncRequest.Fields.Id, Guid.NewGuid().ToString());
            }
            content = UpdatePartitionKey(content, tenantShardSize);
            var response = await _container.UpsertItemAsync(content);
            RequestUnits += response.RequestCharge;
            _log.LogInformation($"UpsertDataAsync: Request Charge is {response.RequestCharge} for PartitionKey {content[_syncRequest.Fields.PartitionKey]} - Process Completed");
        }

        /// <summary>
        /// Writes the document exactly as given: no id is generated, no prefix or shard suffix is
        /// applied and no charge is counted.
        /// </summary>
        public async Task UpsertDocumentStatusAsync(Dictionary<string, object> content)
        {
            _log.LogInformation("UpsertDocumentStatusAsync: process started");
            await _container.UpsertItemAsync(content);
            _log.LogInformation($"UpsertDocumentStatusAsync: Id {_syncRequest.Fields.Id} and PartitionKey {content[_syncRequest.Fields.PartitionKey]} - Process Completed");
        }

        /// <summary>
        /// Returns the named column of the first row as text, or an empty string when the query
        /// returns no rows or the container is not found.
        /// </summary>
        public async Task<string> GetValueAsync(string stmt, string columnName, int tenantShardSize)
        {
            try
            {
                _log.LogInformation("GetValueAsync: process started");
                var results = await ExecuteAsync(stmt, tenantShardSize);
                if (results.Count > 0)
                {
                    return results[0][columnName].ToString();
                }
                _log.LogInformation("GetValueAsync: process completed");
            }
            catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                _log.LogInformation("No Results Found.");
            }
            return "";
        }
        /// <summary>
        /// A missing container gives an empty list instead of an exception.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetDataAsync(string stmt, int tenantShardSize)
        {
            try
            {
                _log.LogInformation("GetDataAsync: process started");
                return await ExecuteAsync(stmt, tenantShardSize);
            }
            catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                _log.LogInformation("No Results Found.");
            }
            return [];
        }
        /// <summary>
        /// Each call returns one page together with the token for the next call. An empty token
        /// back means not found, and may also mean the end of the query.
        /// </summary>
        public async Task<(List<Dictionary<string, object>> results, string continuationToken)> GetDataByContinuationToken(string stmt, string continuationToken, int tenantShardSize)
        {
            try
            {
                _log.LogInformation($"GetDataByContinuationToken: process started and continuationToken has value = {!string.IsNullOrEmpty(continuationToken)}");
                return await ExecuteWithcontinuationToken(stmt, tenantShardSize, continuationToken);
            }
            catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                _log.LogInformation("No Results Found.");
            }
            return ([], string.Empty);
        }
        /// <summary>
        /// Only the first row is returned, optionally with EntityType kept. Null means no row or
        /// not found.
        /// </summary>
        public async Task<Dictionary<string, object>> GetSingleDataAsync(string stmt, int tenantShardSize, bool includeEntityType = false)
        {
            try
            {
                _log.LogInformation("GetSingleDataAsync: process started");
                var data = await ExecuteAsync(stmt, tenantShardSize, false, includeEntityType);
                if (data.Count > 0)
                {
                    return data[0];
                }
            }
            catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                _log.LogInformation("No Results Found.");
            }
            return null;
        }
        /// <summary>
        /// Only the prefix is added to the key. No shard suffix is computed, so the given key must
        /// already name the exact shard. A missing item is logged and ignored.
        /// </summary>
        public async Task DeleteById(string id, string partitionKey)
        {
            try
            {
                _log.LogInformation($"DeleteById: process started for id = {id}; partitionKey = {partitionKey}");
                var response = await _container.DeleteItemAsync<Dictionary<string, object>>(id, new(UpdateDefinedPartitionKey(partitionKey)));
                RequestUnits += response.RequestCharge;
                _log.LogInformation($"DeleteById: Request Charge is {response.RequestCharge} for PartitionKey {partitionKey}");
                _log.LogInformation($"DeleteById: process completed for id = {id}; partitionKey = {partitionKey}");
            }
            catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                _log.LogInformation("No Results Found.");
            }
        }

        /// <summary>
        /// Reads every page of the query into one list. Rows have ignored columns removed and the
        /// partition-key prefix stripped; the shard suffix is also stripped when requested.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> ExecuteAsync(string stmt, int tenantShardSize, bool removePartitionKeySharedSuffix = false, bool includeEntityType = false)
        {
            _log.LogInformation("ExecuteAsync: process started");
            var results = new List<Dictionary<string, object>>();
            var retryCount = 0;
            var queryDefinition = new QueryDefinition(stmt);
            // Only throttling (429) is retried, up to 3 times with 10 s pauses on top of the SDK's
            // own retries. Other errors, and throttling that outlasts the retries, are passed on
            // to the caller.
            while (retryCount < maxRetryAttempts)
            {
                var retry = false;
                try
                {
                    // Each retry builds a new iterator, so pages read before a 429 are read again;
                    // results is emptied first so their rows are not added a second time.
                    results.Clear();
                    var iterator = _container.GetItemQueryIterator<Dictionary<string, object>>(queryDefinition);
                    while (iterator.HasMoreResults)
                    {
                        var feedResponse = await iterator.ReadNextAsync();
                        _log.LogInformation($"ExecuteAsync: Request Charge is {feedResponse.RequestCharge} for query {stmt}");
                        RequestUnits += feedResponse.RequestCharge;
                        foreach (var content in feedResponse)
                        {
                            // EntityType is dropped unless includeEntityType is set. The other
                            // ignored columns are always removed.
                            _ignoreColumns.ToList().ForEach(e => { if (content.ContainsKey(e) && !(e == "EntityType" && includeEntityType)) content.Remove(e); });
                            results.Add(removePartitionKeySharedSuffix ? RemovePartitionKeyPrefixSuffix(content, tenantShardSize) : RemovePartitionKeyPrefix(content));
                        }
                    }
                    break;
                }
                catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // Trace with maxRetryAttempts 3: the first and second 429 raise retryCount to
                    // 1 and 2 with a pause each, and the third 429 is rethrown, so the query runs
                    // at most three times.
                    if (retryCount + 1 >= maxRetryAttempts)
                    {
                        throw;
                    }
                    retry = true;
                }
                catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    // Ends the loop without rethrowing, so the caller gets whatever rows this
                    // attempt read before the 404, usually none.
                    _log.LogInformation("No Results Found.");
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                    throw;
                }
                if (retry)
                {
                    retryCount++;
                    await Task.Delay(TimeSpan.FromSeconds(10));
                }
            }
            _log.LogInformation("ExecuteAsync: process completed");
            return results;
        }

        /// <summary>
        /// Starts from the given token, or from the beginning when it is empty. It returns the rows
        /// of one non-empty page and the token to resume from.
        /// </summary>
        private async Task<(List<Dictionary<string, object>> results, string continuationToken)> ExecuteWithcontinuationToken(string stmt, int tenantShardSize, string continuationToken)
        {
            _log.LogInformation($"ExecuteWithcontinuationToken: process started and continuationToken has value = {!string.IsNullOrEmpty(continuationToken)}");
            var results = new List<Dictionary<string, object>>();
            var retryCount = 0;
            var queryDefinition = new QueryDefinition(stmt);
            while (retryCount < maxRetryAttempts)
            {
                var retry = false;
                try
                {
                    // Both branches request pages of up to queryResultMaxItemCount items. The
                    // empty-token case passes null so the query starts from its first page.
                    var iterator = string.IsNullOrEmpty(continuationToken) ? 
                        _container.GetItemQueryIterator<Dictionary<string, object>>(queryDefinition,null, new QueryRequestOptions { MaxItemCount = queryResultMaxItemCount }) :
                        _container.GetItemQueryIterator<Dictionary<string, object>>(queryDefinition, continuationToken, new QueryRequestOptions { MaxItemCount = queryResultMaxItemCount });
                    while (iterator.HasMoreResults)
                    {
                        var feedResponse = await iterator.ReadNextAsync();
                        _log.LogInformation($"ExecuteWithcontinuationToken: Request Charge is {feedResponse.RequestCharge} for query {stmt}");
                        RequestUnits += feedResponse.RequestCharge;
                        foreach (var content in feedResponse)
                        {
                            _ignoreColumns.ToList().ForEach(e => { if (content.ContainsKey(e)) content.Remove(e); });
                            results.Add(RemovePartitionKeyPrefix(content));
                        }
                        // Stops after the first page that has rows and hands back its token, so
                        // one call returns at most one page of up to 50 items. Empty pages are
                        // skipped by reading on, and the token follows every page read.
                        continuationToken = feedResponse.ContinuationToken;
                        if (feedResponse.Count > 0)
                        {
                            break;
                        }
                    }
                    // Also reached when the iterator runs out after only empty pages. The token
                    // from the last page read is then returned with no rows.
                    break;
                }
                catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    if (retryCount + 1 >= maxRetryAttempts)
                    {
                        throw;
                    }
                    // No rows can have been added before a 429, since the loop breaks on the first
                    // page that has rows. The retry also resumes from the token of the last empty
                    // page read.
                    retry = true;
                }
                catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    _log.LogInformation("No Results Found.");
                    // The token is cleared so the caller's paging loop sees no next page.
                    continuationToken = string.Empty;
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogError($"Exception:Type-{ex.GetType()} - {ex}");
                    throw;
                }
                if (retry)
                {
                    retryCount++;
                    await Task.Delay(TimeSpan.FromSeconds(10));
                }
            }
            _log.LogInformation($"ExecuteWithcontinuationToken: process completed with result count = {results.Count}; continuationToken has value = {!string.IsNullOrEmpty(continuationToken)}");
            return (results, continuationToken);
        }

        /// <summary>
        /// Sharding applies only when the key does not already start with the prefix. With an empty
        /// prefix every key starts with it, so the key is left as is. A key that already carries
        /// the prefix is never rewritten a second time.
        /// </summary>
        internal Dictionary<string, object> UpdatePartitionKey(Dictionary<string, object> content, int tenantShardSize)
        {
            // Example: tenant size 4 with global size 2 gives 4; tenant size 0 with global size 2
            // gives 2.
            var definedShardSize = tenantShardSize >= _globalShardSize ? tenantShardSize : _globalShardSize;
            if (content != null)
            {
                if (content.ContainsKey(_syncRequest.Fields.PartitionKey) && !content[_syncRequest.Fields.PartitionKey].ToString().StartsWith(_prefix))
                {
                    if (definedShardSize > 1)
                    {
                        // The value hashed is UserId when present, otherwise ObjectId, otherwise
                        // Id. The same user therefore always lands on the same shard, e.g. prefix
                        // "p_", key "T" and index 2 give "p_T-2".
                        content[_syncRequest.Fields.PartitionKey] = _prefix +
                            GeneratePartitionKey(content.ContainsKey(_syncRequest.Fields.UserId) ? content[_syncRequest.Fields.UserId].ToString() :
                            content.ContainsKey(_syncRequest.Fields.ObjectId) ? content[_syncRequest.Fields.ObjectId].ToString() : content[_syncRequest.Fields.Id].ToString(),
                            content[_syncRequest.Fields.PartitionKey].ToString(), definedShardSize);
                    }
                    else
                    {
                        content[_syncRequest.Fields.PartitionKey] = $"{_prefix}{content[_syncRequest.Fields.PartitionKey]}";
                    }
                }
                if (!content.ContainsKey(_syncRequest.Fields.EntityType))
                {
                    // Documents without an entity type are tagged with the prefix, so with an
                    // empty prefix the tag is empty.
                    content.Add(_syncRequest.Fields.EntityType, _prefix);
                }
            }
            // A null document comes back as a new empty dictionary rather than null.
            return content ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Index 0 keeps the bare key, so a tenant with shard size 3 uses "T", "T-1" and "T-2";
        /// GeneratePartitionKeys and GeneratePartitionKeyWhereClause list the same set.
        /// </summary>
        private static string GeneratePartitionKey(string hashId, string partitionKey, int partitionCount)
        {
            int partitionIndex = GetStableHash(hashId.ToString()) % partitionCount;
            return partitionIndex == 0 ? partitionKey : $"{partitionKey}-{partitionIndex}";
        }
        private static int GetStableHash(string input)
        {
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
            // Masking the sign bit keeps the result non-negative, so the modulo in
            // GeneratePartitionKey always gives an index from 0 to partitionCount - 1.
            return BitConverter.ToInt32(bytes, 0) & int.MaxValue;  // Ensures a positive integer
        }
        /// <summary>
        /// Builds a query filter covering every shard of a tenant. With prefix "p_", tenant "T" and
        /// size 3 it returns "c.pk IN ('p_T', 'p_T-1', 'p_T-2')" for key "pk", and a plain equality
        /// when the size is 1.
        /// </summary>
        internal string GeneratePartitionKeyWhereClause(string key, string tenantId, int tenantShardSize)
        {
            var definedShardSize = tenantShardSize >= _globalShardSize ? tenantShardSize : _globalShardSize;
            if (definedShardSize == 1)
            {
                return $"c.{key} = '{(tenantId.StartsWith(_prefix) ? tenantId : _prefix + tenantId)}'";
            }
            var partitionKeys = new List<string>() { (tenantId.StartsWith(_prefix) ? tenantId : _prefix + tenantId) };
            for (var i = 1; i < definedShardSize; i++)
            {
                partitionKeys.Add($"{(tenantId.StartsWith(_prefix) ? tenantId : _prefix + tenantId)}-{i}");
            }
            return $"c.{key} IN ({string.Join(", ", partitionKeys.Select(p => $"'{p}'"))})";
        }
        /// <summary>
        /// List form of the same shard keys, e.g. ["p_T", "p_T-1", "p_T-2"] for size 3. It has a
        /// single entry when the size is 1.
        /// </summary>
        internal List<string> GeneratePartitionKeys(string tenantId, int tenantShardSize)
        {
            var definedShardSize = tenantShardSize >= _globalShardSize ? tenantShardSize : _globalShardSize;
            var partitionKeys = new List<string>() { tenantId.StartsWith(_prefix) ? tenantId : _prefix + tenantId };
            for (var i = 1; i < definedShardSize; i++)
            {
                partitionKeys.Add($"{(tenantId.StartsWith(_prefix) ? tenantId : _prefix + tenantId)}-{i}");
            }
            return partitionKeys;
        }
        /// <summary>
        /// Reverses only the prefix part of UpdatePartitionKey. The shard suffix stays, e.g.
        /// "p_T-2" becomes "T-2". Non-string keys are returned untouched.
        /// </summary>
        internal Dictionary<string, object> RemovePartitionKeyPrefix(Dictionary<string, object> content)
        {
            if (content.ContainsKey(_syncRequest.Fields.PartitionKey))
            {
                if (content[_syncRequest.Fields.PartitionKey] is string pkey && pkey.StartsWith(_prefix))
                {
                    pkey = pkey[_prefix.Length..];
                    content[_syncRequest.Fields.PartitionKey] = pkey;
                }
            }
            return content;
        }

        /// <summary>
        /// Strips the prefix, then the first "-i" suffix found for i from 1 to size - 1. For
        /// example, "p_T-2" with size 3 checks "-1", then matches "-2" and becomes "T".
        /// </summary>
        internal Dictionary<string, object> RemovePartitionKeyPrefixSuffix(Dictionary<string, object> content, int tenantShardSize)
        {
            var definedShardSize = tenantShardSize >= _globalShardSize ? tenantShardSize : _globalShardSize;
            if (content.ContainsKey(_syncRequest.Fields.PartitionKey))
            {
                if (content[_syncRequest.Fields.PartitionKey] is string pkey && pkey.StartsWith(_prefix))
                {
                    pkey = pkey[_prefix.Length..];
                    for (var i = 1; i < definedShardSize; i++)
                    {
                        var suffix = $"-{i}";
                        if (pkey.EndsWith(suffix))
                        {
                            pkey = pkey[..^suffix.Length];
                            break;
                        }
                    }
                    content[_syncRequest.Fields.PartitionKey] = pkey;
                }
            }
            return content;
        }

        /// <summary>
        /// Adds the prefix only when it is not already there, so the call is harmless when applied
        /// twice.
        /// </summary>
        internal string UpdateDefinedPartitionKey(string key)
        {
            if (!key.StartsWith(_prefix))
            {
                return _prefix + key;
            }
            return key;
        }

        /// <summary>
        /// Walks every page of the database's container list and keeps the ids that start with the
        /// given text.
        /// </summary>
        public async Task<List<string>> GetCollections(string startsWith)
        {
            var containers = new List<string>();

            var resultSetIterator = _database.GetContainerQueryIterator<ContainerProperties>();

            while (resultSetIterator.HasMoreResults)
            {
                var response = await resultSetIterator.ReadNextAsync();

                foreach (var container in response)
                {
                    if (container.Id.StartsWith(startsWith))
                    {
                        containers.Add(container.Id);
                    }
                }
            }
            return containers;
        }

        /// <summary>
        /// No not-found handling here, unlike DeleteById, so any SDK error from the delete reaches
        /// the caller.
        /// </summary>
        public async Task DeleteCollection(string containerId)
        {
            var containerToDelete = _database.GetContainer(containerId);
            await containerToDelete.DeleteContainerAsync();
        }
    }
}
