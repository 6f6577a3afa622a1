/*
 * Stores and reads people-sync records as JSON dictionaries in one Cosmos DB SQL API container.
 * Every record is keyed by a tenant partition key. On write, UpdatePartitionKey adds the
 * configured prefix to the partition key value and, when the shard count is above one, a
 * hash-derived "-n" suffix. Merges then run the server-side stored procedures spSyncData and
 * spSyncBulkData, and upserts write items directly. On read, ExecuteAsync strips system properties
 * and the prefix. Writes, queries and item deletes add their request charge to a per-key running
 * total that GetRequestUnits exposes. Only the three-argument constructor with a target entity
 * sets the container, and the item methods depend on it.
 */
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Zenlatro.Common.Entities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Azure.Identity;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Storage.CosmosDb.SqlApi;
public class DbClient
{
    private readonly CosmosClient _client;
    private readonly Container _container;
    private readonly Database _database;
    private readonly StorageConfiguration _syncRequest;
    private readonly PeopleDataKeyFields _keyFields;
    private readonly string[] _ignoreColumns = "_rid,_self,_etag,_attachments,_ts,@odata.id,EntityType".Split(",");
    /// <summary>
    /// Prepended to partition key values on write and stripped on read. It stays empty unless the
    /// three-argument constructor supplies it, and every string starts with an empty prefix.
    /// </summary>
    private readonly string _prefix = string.Empty;
    /// <summary>
    /// Lower bound on the shard count: each method uses the larger of this and the tenant's own
    /// shard size.
    /// </summary>
    private readonly int _globalShardSize = 1;

    /// <summary>
    /// Running request-charge totals. Keys are the tenant id, or for bulk merges the partition key
    /// value with its prefix removed.
    /// </summary>
    private Dictionary<string, double> RequestUnits = new Dictionary<string, double>();

    /// <summary>
    /// Validates the endpoint and database settings before building any client, and throws a plain
    /// Exception when either is missing.
    /// </summary>
    public DbClient(StorageConfiguration syncRequest)
    {
        this._syncRequest = syncRequest;
        if (this._syncRequest.ExternalConnection is null || string.IsNullOrEmpty(this._syncRequest.ExternalConnection.EndpointUrl))
        {
            ConsoleLogger.ShowInfo("Check Configuration of Cosmos Endpoint");
            throw new Exception("Missing Configurations for Cosmos Endpoint");
        }

        if (string.IsNullOrEmpty(this._syncRequest.ExternalConnection.Database))
        {
            ConsoleLogger.ShowInfo("Check Configuration of Cosmos Database");
            throw new Exception("Missing Configurations for Cosmos Database");
        }

        try
        {
            // The configured mode name is parsed case-insensitively and defaults to Direct. An
            // unknown name throws, which the catch below turns into the generic message.
            var clientOptions = new CosmosClientOptions { ConnectionMode = Enum.Parse<ConnectionMode>(this._syncRequest.ExternalConnection.ConnectionMode ?? nameof(ConnectionMode.Direct), true) };
            // When local auth is disabled the client authenticates with DefaultAzureCredential.
            // Otherwise EndpointUrl goes to the connection-string overload, so it must then carry
            // the account key.
            this._client = this._syncRequest.ExternalConnection.IsLocalAuthDisabled ? new CosmosClient(this._syncRequest.ExternalConnection.EndpointUrl, new DefaultAzureCredential(), clientOptions) : new CosmosClient(this._syncRequest.ExternalConnection.EndpointUrl, clientOptions);
            this._database = this._client.GetDatabase(this._syncRequest.ExternalConnection.Database);
            this._globalShardSize = this._syncRequest.ExternalConnection.ShardSize;
        }
        catch (Exception e)
        {
            ConsoleLogger.ShowError($"Exception:Type-{e.GetType()} - {e}");
            // The original exception is only logged above; the thrown replacement carries no inner
            // exception.
            throw new Exception("Please provide Valid Cosmos DB Connection Endpoint and Keyspace to continue");
        }


        this._keyFields = this._syncRequest.Fields;
    }

    /// <summary>
    /// Runs the validating constructor first. Without a target entity _container stays null, and
    /// only the database-level methods are usable.
    /// </summary>
    public DbClient(StorageConfiguration configuration, string targetEntity, string keyPrefix) : this(configuration)
    {

        if (!string.IsNullOrEmpty(targetEntity))
        {
            this._container = this._database.GetContainer(targetEntity);
            // Stored procedures are created automatically only under key auth; with credential
            // auth they must already exist, hence the warning.
            if (!_syncRequest.ExternalConnection.IsLocalAuthDisabled)
            {
                this.CreateStoredProcedure("spSyncData");
                this.CreateStoredProcedure("spSyncBulkData");
            }
            else
            {
                ConsoleLogger.ShowWarning("Confirm whether spSyncData and spSyncBulkData stored procedures are created on Cosmos DB. If these procedures are not created then peoplesync process will fail.");
            }
        }
        // A null prefix becomes empty, so the StartsWith and Length calls elsewhere never see
        // null.
        this._prefix = keyPrefix ?? string.Empty;

    }

    /// <summary>
    /// Reads an embedded resource whose name is the assembly namespace followed by the file name,
    /// for example "spSyncData.js". A missing resource throws InvalidOperationException.
    /// </summary>
    private static string GetResourceContent(string filename)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = "Zenlatro.PeopleSync.Storage.CosmosDb.SqlApi." + filename;

        using Stream stream = assembly.GetManifestResourceStream(resourceName);
        using var reader = new StreamReader(stream ?? throw new InvalidOperationException());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The partition key path defaults to the configured field. The call blocks until the database
    /// and the container exist.
    /// </summary>
    public void CreateContainerIfNotExists(string name, string? partitionKey = null)
    {
        partitionKey ??= this._keyFields.PartitionKey;
        // .Result blocks, so failures arrive wrapped in AggregateException.
        _ = _client.CreateDatabaseIfNotExistsAsync(_database.Id).Result;
        // The partition key path is a slash plus the field name, for example "Tenant" becomes
        // "/Tenant".
        var containerProperties = new ContainerProperties(name, "/" + partitionKey);
        _ = _database.CreateContainerIfNotExistsAsync(containerProperties).Result;
    }

    /// <summary>
    /// Reads the stored procedure and creates it from its embedded .js resource only when the read
    /// fails with a Cosmos client exception, wrapped by .Result. A failed create is logged instead
    /// of thrown.
    /// </summary>
    private void CreateStoredProcedure(string spName)
    {
        try
        {
            _ = this._container.Scripts.ReadStoredProcedureAsync(spName).Result;

        }
        catch (Exception e) when (e.InnerException?.Source == "Microsoft.Azure.Cosmos.Client")
        {

            try
            {
                this._container.Scripts.CreateStoredProcedureAsync(new Microsoft.Azure.Cosmos.Scripts.StoredProcedureProperties { Id = spName, Body = GetResourceContent(spName + ".js") }).Wait();

            }
            catch (Exception e1) when (e.InnerException.Source == "Microsoft.Azure.Cosmos.Client")
            {
                ConsoleLogger.ShowInfo($"{e1.InnerException}");
            }
        }
    }

    /// <summary>
    /// Prefixes or shards the partition key, then runs spSyncData in that logical partition with
    /// the whole record as its only argument. The cost is charged to tenantId.
    /// </summary>
    public async Task MergeDataAsync(string tenantId, Dictionary<string, object> content, int tenantShardSize)
    {
        content = this.UpdatePartitionKey(content, tenantShardSize);
        // Read after UpdatePartitionKey so that it matches the value stored in the item. It throws
        // KeyNotFoundException when the record lacks the field.
        var partitionKey = new PartitionKey($"{content[this._keyFields.PartitionKey]}");
        var parameters = new object[]
        {
            content,
        };

        var storedProcedureResponse = await this._container.Scripts.ExecuteStoredProcedureAsync<Dictionary<string, object>>("spSyncData", partitionKey, parameters);
        this.AddRequestUnits(tenantId, storedProcedureResponse.RequestCharge);

    }

    /// <summary>
    /// A stored procedure runs inside a single logical partition, so records are grouped by their
    /// final partition key and each group goes to spSyncBulkData in its own call.
    /// </summary>
    public async Task BulkMergeDataAsync(List<Dictionary<string, object>> contents, int tenantShardSize)
    {
        if (contents != null && contents.Count > 0)
        {
            for (var i = 0; i < contents.Count; i++)
            {
                // Rewrites the caller's dictionaries in place, so the caller sees the prefixed and
                // sharded keys afterwards.
                contents[i] = UpdatePartitionKey(contents[i], tenantShardSize);
            }

            var groupedContent = contents
                      .GroupBy(c => c[this._keyFields.PartitionKey]?.ToString())
                      .ToDictionary(
                          g => g.Key,
                          g => g.ToList()
                      );

            foreach (var group in groupedContent)
            {
                var partitionKeyValue = group.Key;
                var records = group.Value;

                // Groups with an empty partition key are skipped, and their records are not
                // written.
                if (!string.IsNullOrEmpty(partitionKeyValue))
                {
                    var partitionKey = new PartitionKey(partitionKeyValue);
                    var parameters = new object[]
                    {
                            records
                    };

                    var storedProcedureResponse = await this._container.Scripts.ExecuteStoredProcedureAsync<string>("spSyncBulkData", partitionKey, parameters);
                    // Charged to the key without its prefix but with any "-n" suffix. For example
                    // "P_t1-2" is recorded under "t1-2", so one tenant's cost can spread over
                    // several entries.
                    this.AddRequestUnits(RemovePartitionKeyPrefix(partitionKeyValue), storedProcedureResponse.RequestCharge);
                }
            }
        }

    }

    /// <summary>
    /// Adds a new GUID id when the record has none. This changes the caller's dictionary before the
    /// upsert.
    /// </summary>
    public async Task UpsertDataAsync(string tenantId, Dictionary<string, object> content, int tenantShardSize)
    {
        if (!content.ContainsKey(this._keyFields.Id))
        {
            content.Add(this._keyFields.Id, Guid.NewGuid().ToString());
        }

        content = this.UpdatePartitionKey(content, tenantShardSize);
        var response = await this._container.UpsertItemAsync(content);
        this.AddRequestUnits(tenantId, response.RequestCharge);

    }

    /// <summary>
    /// Returns the named column of the first row as text, or an empty string when there are no rows
    /// or the query gives 404.
    /// </summary>
    public async Task<string> GetValueAsync(string tenantId, string stmt, string columnName, int tenantShardSize)
    {
        try
        {
            var data = await this.ExecuteAsync(tenantId, stmt, tenantShardSize);

            if (data.Count > 0)
            {
                return data[0][columnName].ToString() ?? string.Empty;
            }
        }
        catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            ConsoleLogger.ShowInfo("No Results Found.");
        }

        return string.Empty;
    }

    /// <summary>
    /// Each dictionary entry is bound as a query parameter under its key exactly as given.
    /// </summary>
    public async Task<List<Dictionary<string, object>>> GetDataAsync(string tenantId, string stmt, int tenantShardSize, Dictionary<string, object> parameters = null)
    {
        try
        {
            return await this.ExecuteAsync(tenantId, stmt, tenantShardSize, parameters: parameters);
        }
        catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            ConsoleLogger.ShowInfo("No Results Found.");
        }

        return new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// Returns the first row, or null when there are no rows or the query gives 404.
    /// </summary>
    public async Task<Dictionary<string, object>?> GetSingleDataAsync(string tenantId, string stmt, int tenantShardSize)
    {
        try
        {
            var data = await this.ExecuteAsync(tenantId, stmt, tenantShardSize);

            if (data.Count > 0)
            {
                return data[0];
            }
        }
        catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            ConsoleLogger.ShowInfo("No Results Found.");
        }

        return null;

    }

    public async Task DeleteById(string tenantId, string id, string partitionKey)
    {
        try
        {
            // Only the prefix is added to partitionKey. A sharded item therefore needs its "-n"
            // suffix supplied by the caller.
            var response = await this._container.DeleteItemAsync<Dictionary<string, object>>(id, new PartitionKey(this.UpdateDefinedPartitionKey(partitionKey)));
            this.AddRequestUnits(tenantId, response.RequestCharge);
        }
        catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            ConsoleLogger.ShowInfo("No Results Found.");
        }
    }

    /// <summary>
    /// System properties and EntityType are removed from each item before it is returned. Any
    /// other failure is logged and rethrown to the caller. Cost is added for each page read.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> ExecuteAsync(string tenantId, string stmt, int tenantShardSize, bool removePartitionKeySharedSuffix = false, Dictionary<string, object> parameters = null)
    {
        // A 404 partway through is logged, and the rows read so far are returned instead of an
        // exception.
        var results = new List<Dictionary<string, object>>();

        try
        {
            var queryDefinition = new QueryDefinition(stmt);
            foreach (var parameter in parameters ?? new Dictionary<string, object>())
            {
                queryDefinition = queryDefinition.WithParameter(parameter.Key, parameter.Value);
            }
            var queryResultSetIterator = this._container.GetItemQueryIterator<Dictionary<string, object>>(queryDefinition);

            while (queryResultSetIterator.HasMoreResults)
            {
                // Each page is a separate request with its own charge, so the cost is added page
                // by page.
                var currentResultSet = await queryResultSetIterator.ReadNextAsync();
                this.AddRequestUnits(tenantId, currentResultSet.RequestCharge);
                foreach (var item in currentResultSet)
                {
                    foreach (var key in this._ignoreColumns)
                    {
                        if (item.ContainsKey(key))
                        {
                            _ = item.Remove(key);
                        }
                    }

                    // By default only the prefix is stripped and any "-n" shard suffix stays; the
                    // other branch removes both.
                    results.Add(removePartitionKeySharedSuffix ? this.RemovePartitionKeyPrefixSuffix(item, tenantShardSize) : this.RemovePartitionKeyPrefix(item));
                }
            }
        }
        catch (CosmosException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            ConsoleLogger.ShowInfo("No Results Found.");
        }
        catch (Exception ex)
        {
            ConsoleLogger.ShowError($"Exception:Type-{ex.GetType()} - {ex}");
            throw;
        }

        return results;
    }

    /// <summary>
    /// With prefix "P_", key "t1" and shard size 4, a hash giving 2 yields "P_t1-2", while 0 yields
    /// "P_t1". Keys that already start with the prefix are left alone, so repeated calls change
    /// nothing. A null content becomes an empty dictionary.
    /// </summary>
    internal Dictionary<string, object> UpdatePartitionKey(Dictionary<string, object> content, int tenantShardSize)
    {
        var finalShardSize = tenantShardSize >= this._globalShardSize ? tenantShardSize : this._globalShardSize;
        if (content is not null)
        {
            if (content.TryGetValue(this._keyFields.PartitionKey, out var keyPartition) && !keyPartition.ToString().StartsWith(this._prefix))
            {
                if (finalShardSize > 1)
                {
                    // The hash input is UserId, else ObjectId, else Id. The same person therefore
                    // always lands in the same shard, and a record with none of the three throws
                    // KeyNotFoundException.
                    var hashId = content.ContainsKey(_keyFields.UserId) ? content[_keyFields.UserId].ToString() :
                                  content.ContainsKey(_keyFields.ObjectId) ? content[_keyFields.ObjectId].ToString() : content[_keyFields.Id].ToString();
                    content[this._keyFields.PartitionKey] = this._prefix + GeneratePartitionKey(hashId, content[this._keyFields.PartitionKey].ToString(), finalShardSize);
                }

                else
                {
                    content[this._keyFields.PartitionKey] = $"{this._prefix}{content[this._keyFields.PartitionKey]}";
                }
            }

            // EntityType defaults to the prefix and is stripped again from query results through
            // _ignoreColumns.
            if (!content.ContainsKey(this._keyFields.EntityType))
            {
                content.Add(this._keyFields.EntityType, this._prefix);
            }
        }
        return content ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Shard 0 keeps the bare key, so shard 0 shares a partition with unsharded data. For example a
    /// hash of 10 with count 3 gives 10 % 3 = 1, which yields "key-1".
    /// </summary>
    private static string GeneratePartitionKey(string hashId, string partitionKey, int partitionCount)
    {
        int partitionNumber = GetStableHash(hashId.ToString()) % partitionCount;

        if (partitionNumber == 0)
            return partitionKey;

        return $"{partitionKey}-{partitionNumber}";
    }

    /// <summary>
    /// SHA-256 gives the same value in every process, whereas string.GetHashCode is randomized per
    /// process in .NET. The first four bytes are read in platform byte order.
    /// </summary>
    private static int GetStableHash(string input)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(input);
        byte[] hash = SHA256.HashData(bytes);
        // Masking clears the sign bit, so the result lies in 0..int.MaxValue and the modulo in
        // GeneratePartitionKey is never negative.
        return BitConverter.ToInt32(hash, 0) & int.MaxValue; // Get positive 32-bit integer
    }

    private static string EscapeLiteral(string value)
    {
        // Backslashes are doubled before quotes are escaped. The other order would double the
        // backslash just added before each quote.
        return value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Shard size 1 yields c.Tenant = 'P_t1'. Shard size 3 yields c.Tenant IN ('P_t1', 'P_t1-1',
    /// 'P_t1-2'), covering every shard that GeneratePartitionKey can produce.
    /// </summary>
    internal string GeneratePartitionKeyWhereClause(string key, string tenantId, int tenantShardSize)
    {
        var finalShardSize = tenantShardSize >= this._globalShardSize ? tenantShardSize : this._globalShardSize;
        if (finalShardSize == 1)
        {
            return $"c.{key} = '{EscapeLiteral(tenantId.StartsWith(this._prefix) ? tenantId : this._prefix + tenantId)}'";
        }

        var values = new List<string> { tenantId.StartsWith(this._prefix) ? tenantId : this._prefix + tenantId };
        for (var i = 1; i < finalShardSize; i++)
        {
            values.Add($"{(tenantId.StartsWith(this._prefix) ? tenantId : this._prefix + tenantId)}-{i}");
        }

        return $"c.{key} IN ({string.Join(", ", values.Select(p => "'" + EscapeLiteral(p) + "'"))})";
    }

    /// <summary>
    /// Returns the same shard keys as GeneratePartitionKeyWhereClause as plain strings, with the
    /// bare key first.
    /// </summary>
    internal List<string> GeneratePartitionKeys(string tenantId, int tenantShardSize)
    {
        var finalShardSize = tenantShardSize >= this._globalShardSize ? tenantShardSize : this._globalShardSize;
        var values = new List<string> { tenantId.StartsWith(this._prefix) ? tenantId : this._prefix + tenantId };
        for (var i = 1; i < finalShardSize; i++)
        {
            values.Add($"{(tenantId.StartsWith(this._prefix) ? tenantId : this._prefix + tenantId)}-{i}");
        }

        return values;
    }

    /// <summary>
    /// Adds the prefix unless the key already starts with it, so it is safe to call on keys that
    /// are already prefixed.
    /// </summary>
    internal string UpdateDefinedPartitionKey(string key)
    {
        if (!key.StartsWith(this._prefix))
        {
            return this._prefix + key;
        }

        return key;
    }

    /// <summary>
    /// Only string values are trimmed; a missing key or a non-string value leaves the item
    /// unchanged.
    /// </summary>
    internal Dictionary<string, object> RemovePartitionKeyPrefix(Dictionary<string, object> content)
    {
        if (content.ContainsKey(this._syncRequest.Fields.PartitionKey) && content[this._keyFields.PartitionKey] is string k)
        {
            var key = content[this._keyFields.PartitionKey] as string;
            if (k.StartsWith(this._prefix))
            {
                key = k[this._prefix.Length..];
                content[this._keyFields.PartitionKey] = key;
            }
        }

        return content;
    }
    /// <summary>
    /// Strips the prefix and then the first matching "-1" to "-(n-1)" suffix. For example, prefix
    /// "P_" with shard size 3 turns "P_t1-2" into "t1".
    /// </summary>
    internal Dictionary<string, object> RemovePartitionKeyPrefixSuffix(Dictionary<string, object> content, int tenantShardSize)
    {
        var finalShardSize = tenantShardSize >= this._globalShardSize ? tenantShardSize : this._globalShardSize;
        if (content.ContainsKey(this._syncRequest.Fields.PartitionKey) && content[this._keyFields.PartitionKey] is string k)
        {
            var key = content[this._keyFields.PartitionKey] as string;
            if (k.StartsWith(this._prefix))
            {
                key = k[this._prefix.Length..];
                for (var i = 1; i < finalShardSize; i++)
                {
                    var shardKey = $"-{i}";
                    if (key.EndsWith(shardKey))
                    {
                        key = key[..(key.Length - shardKey.Length)];
                        break;
                    }
                }

                content[this._keyFields.PartitionKey] = key;
            }
        }

        return content;
    }

    internal string RemovePartitionKeyPrefix(string partitionKey)
    {
        // Replace removes every occurrence of the prefix in the value, not only the leading one.
        if (!string.IsNullOrEmpty(this._prefix) && partitionKey.StartsWith(this._prefix))
        {
            partitionKey = partitionKey.ToString().Replace(this._prefix, string.Empty);
        }
        return partitionKey;
    }

    /// <summary>
    /// Returns the ids of containers whose names pass a culture-sensitive StartsWith. An empty
    /// string matches every container.
    /// </summary>
    public async Task<List<string>> GetCollections(string startsWith)
    {
        var containers = new List<string>();
        var resultSetIterator = this._database.GetContainerQueryIterator<ContainerProperties>();

        while (resultSetIterator.HasMoreResults)
        {
            var response = await resultSetIterator.ReadNextAsync().ConfigureAwait(false);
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

    public async Task DeleteCollection(string containerId)
    {
        // A missing container is not caught here, so the Cosmos error reaches the caller.
        _ = await this._database.GetContainer(containerId).DeleteContainerAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns 0 for a tenant with no recorded charge instead of throwing.
    /// </summary>
    public double GetRequestUnits(string tenantId)
    {
        if (!this.RequestUnits.ContainsKey(tenantId))
        {
            return 0;
        }

        return this.RequestUnits[tenantId];
    }

    private void AddRequestUnits(string tenantId, double value)
    {
        if (!this.RequestUnits.ContainsKey(tenantId))
        {
            this.RequestUnits.Add(tenantId, 0);
        }

        this.RequestUnits[tenantId] += value;
    }

    /// <summary>
    /// Overwrites the total instead of adding to it, so it can reset or seed a tenant's count.
    /// </summary>
    public void SetRequestUnits(string tenantId, double value)
    {
        if (!this.RequestUnits.ContainsKey(tenantId))
        {
            this.RequestUnits.Add(tenantId, value);
        }

        this.RequestUnits[tenantId] = value;
    }
}
