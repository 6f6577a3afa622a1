/*
 * Writes, reads and deletes people-sync rows in Azure Table Storage, and removes the matching
 * documents from a search index when rows are deleted. The three-argument constructor binds one
 * table client from the sync request's connection string, signing with the account key when the
 * string carries one and with DefaultAzureCredential otherwise. Most row methods use that bound
 * client, while the delete and persona methods open named tables from the configured table names
 * on the same service client. Deletes collect partition key plus row key for each page of rows and
 * pass them to ClearSearchIndex, which picks an index by type and reuses one cached IndexHelper
 * per index. CreateIfNotExists builds its own clients to provision the tables, the queue and an
 * optional blob container.
 */
using Azure;
using Azure.Data.Tables;
using Azure.Storage.Queues;
using Azure.Storage.Blobs;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Azure.Storage.Queues.Models;
using Azure.Storage.Blobs.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Storage.AzureStorage
{
    /// <summary>
    /// Serves both the general storage contract and the group read contract from the same bound
    /// table client.
    /// </summary>
    public class CloudTableStorage : IPeopleSyncStorage, IPeopleSyncStorageEntityRead<GroupEntity>
    {
        /// <summary>
        /// Returned by GetDataSourceType so callers can tell which storage backend they hold.
        /// </summary>
        private const string KeyDataSourceType = "AzureTableStorage";

        /// <summary>
        /// Source of the connection string, sampling count, search service name, queue name and
        /// blob container name read throughout the class.
        /// </summary>
        private readonly SyncRequest _syncRequest;
        /// <summary>
        /// Column names used for the key fields in incoming content and in returned items, such as
        /// the object id, partition key, row key and combined key column.
        /// </summary>
        private readonly PeopleDataKeyFields _keyFields;
        /// <summary>
        /// Table names for each entity kind; DeleteEntity, the Delete* methods,
        /// GetAllPersonaObjects and CreateIfNotExists open tables by these names.
        /// </summary>
        private readonly PeopleDataEntity _tableName;
        /// <summary>
        /// Search index names for each entity kind, chosen by ClearSearchIndex from a type string.
        /// </summary>
        private readonly PeopleDataEntity _searchIndex;

        /// <summary>
        /// Set only by the three-argument constructor when targetEntity is non-empty; the methods
        /// that open tables other than the bound one go through it.
        /// </summary>
        private readonly TableServiceClient _tableServiceClient;

        /// <summary>
        /// Client for the targetEntity table; InsertOrReplace, the merge, bookmark, read and query
        /// methods all work against this one table.
        /// </summary>
        private readonly TableClient _tableClient;

        /// <summary>
        /// Leaves both table clients null, so on its own it supports only methods that build their
        /// own clients (CreateIfNotExists, RemoveObjects) or need none.
        /// </summary>
        public CloudTableStorage(SyncRequest configuration)
        {
            _syncRequest = configuration;
            _keyFields = _syncRequest.StorageConfiguration.Fields;
            _searchIndex = _syncRequest.StorageConfiguration.SearchIndex;
            _tableName = _syncRequest.StorageConfiguration.TableName;
        }

        /// <summary>
        /// With a null or empty targetEntity the chained constructor's state is all that is set and
        /// both table clients stay null.
        /// </summary>
        public CloudTableStorage(SyncRequest configuration, string targetEntity, string keyPrefix)
            : this(configuration)
        {
            if (!string.IsNullOrEmpty(targetEntity))
            {
                // True when a ';'-separated segment named AccountKey is present; for example
                // "AccountName=acct;AccountKey=..." takes the shared key path, while
                // "AccountName=acct;EndpointSuffix=core.windows.net" takes the identity path.
                bool usingAccessKey = CommonUtility.TryGetValueByKey(_syncRequest.StorageConfiguration.AzureStorageConnectionString, ';', "AccountKey", out string _);

                // The parsed pairs are read with the dictionary indexer, so a missing name throws
                // KeyNotFoundException: AccountName and EndpointSuffix are needed in both
                // branches, and DefaultEndpointsProtocol and AccountKey as well on the key path.
                Dictionary<string, string> parsedConnection = Utility.ParseConnectionString(_syncRequest.StorageConfiguration.AzureStorageConnectionString);

                if (usingAccessKey)
                {
                    string defaultEndpointsProtocol = parsedConnection["DefaultEndpointsProtocol"];
                    string accountName = parsedConnection["AccountName"];
                    string accountKey = parsedConnection["AccountKey"];
                    string endpointSuffix = parsedConnection["EndpointSuffix"];

                    // Create a shared key credential.
                    var sharedKeyCredential = new TableSharedKeyCredential(accountName, accountKey);

                    // Create the table service client at the connection string's table endpoint
                    // (its TableEndpoint, else AccountName and EndpointSuffix).
                    _tableServiceClient = new TableServiceClient(
                        _syncRequest.StorageConfiguration.AzureStorageConnectionString);
                }
                else
                {
                    string accountName = parsedConnection["AccountName"];
                    string endpointSuffix = parsedConnection["EndpointSuffix"];
                    // Create a token credential for identity.
                    var chainedCredential = new Azure.Identity.DefaultAzureCredential();

                    var uri = $"https://{accountName}.table.{endpointSuffix}";

                    // Create the table service client with token credential.
                    _tableServiceClient = new TableServiceClient(new Uri(uri), chainedCredential);

                }



                // Every later call through _tableClient targets this one table, whatever entity
                // kind the caller passes elsewhere.
                _tableClient = _tableServiceClient.GetTableClient(targetEntity);

                // Makes a service call during construction so that the first upsert or query does
                // not fail on a missing table.
                _tableClient.CreateIfNotExists();
            }
        }

        /// <summary>
        /// item must be a JObject, since it is cast to JToken and then to JObject; the row key is
        /// its ObjectId field and the partition key is tenantId. A missing ObjectId field gives
        /// null and the ToString call throws. For example {"id":"u7","name":"Ann"} with tenant "t1"
        /// becomes row t1/u7 with columns id and name, and nested objects are stored as their JSON
        /// text.
        /// </summary>
        public void InsertOrReplace(string tenantId, string processingUnit, dynamic item, object tenantConfig)
        {
            JToken message = (JToken)item;
            string id = message[_keyFields.ObjectId].ToString();
            TableEntity tableEntity = new()
            {
                PartitionKey = tenantId,
                RowKey = id,

            };

            // TableEntity.Add throws on a key that is already present, so a message property named
            // PartitionKey or RowKey makes the write fail before anything is sent.
            foreach (var key in ((JObject)message).Properties().Select(p => p.Name).ToList())
            {
                tableEntity.Add(key, message[key].ToString());
            }

            // Runs after the copy, so a message property that already has the combined key's name
            // is kept as sent.
            AddKeyField(tableEntity, _keyFields);

            // Replace mode drops any stored column that this message does not carry, unlike the
            // merge methods below.
            _tableClient.UpsertEntity(tableEntity, TableUpdateMode.Replace);

            ConsoleLogger.ShowSuccess($"Processed: {processingUnit + "-" + id}");

        }

        /// <summary>
        /// Keys come from the content's configured key fields, and every other entry becomes a
        /// string column. Merge mode keeps stored columns that are not in content. The Wait call
        /// blocks until the service answers and surfaces failures wrapped in an AggregateException.
        /// </summary>
        public void MergeData(string tenantId, Dictionary<string, object> content, object tenantConfig)
        {
            TableEntity tableEntity = new()
            {
                PartitionKey = content[_keyFields.PartitionKey].ToString(),
                RowKey = content[_keyFields.RowKey].ToString(),

            };
            // Removes the key fields so they are not also stored as ordinary columns; this changes
            // the caller's dictionary, so the same content cannot be passed again with its keys
            // still in it.
            content.Remove(_keyFields.PartitionKey);
            content.Remove(_keyFields.RowKey);

            foreach (var key in content.Keys)
            {
                // A null value in content makes ToString throw, and nothing is written for that
                // call.
                tableEntity.Add(key, content[key].ToString());
            }
            AddKeyField(tableEntity, _keyFields);
            _tableClient.UpsertEntityAsync(tableEntity, TableUpdateMode.Merge).Wait();
            ConsoleLogger.ShowSuccess($"Processed: {tableEntity.PartitionKey + "-" + tableEntity.RowKey}");
        }

        /// <summary>
        /// Reads from the bound table, not from the Bookmark table by name, so the instance must be
        /// bound to the table that holds bookmarks. The key values are read with "as string", so a
        /// non-string key becomes null in the filter.
        /// </summary>
        public string GetBookmark(string tenantId, Dictionary<string, object> content)
        {
            string partitionKey = content[_keyFields.PartitionKey] as string;
            string rowKey = content[_keyFields.RowKey] as string;
            try
            {
                // Check if the entity exists in the table
                if (_tableClient.Query<TableEntity>(e => e.PartitionKey == partitionKey && e.RowKey == rowKey).Any())
                {
                    // Entity exists, retrieve it
                    TableEntity bookmark = _tableClient.GetEntity<TableEntity>(partitionKey, rowKey).Value;

                    // Check if "BookmarkLink" property exists
                    if (bookmark != null && bookmark.ContainsKey("BookmarkLink"))
                    {
                        // Gives null when the stored BookmarkLink value is null, and its text
                        // otherwise.
                        return bookmark["BookmarkLink"]?.ToString();
                    }
                }
            }
            catch (RequestFailedException)
            {
                // A service failure gives the same empty string as a missing row or a missing
                // BookmarkLink column, so callers cannot tell these cases apart.
                return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds a map from column name to the CLR type of the first value seen for it, from a
        /// sample of rows rather than the whole table. The result is a Dictionary&lt;string,
        /// Type&gt; returned as object, and the partition and row key types are also recorded under
        /// the configured key field names.
        /// </summary>
        public object GetFields(object tenantConfig, string tenantId = null)
        {
            // Very important
            // There is no other way to figure out all possible columns so our indexing can work without processing all since we are using schemaless approach.
            // Because SDK is slow, its not practical to process all rows.
            // We must limit to certain number and based on the data during the processing, we may need to rethink.
            Stopwatch sw = new();
            sw.Start();
            Dictionary<string, Type> tables = new();
            int count = 0;
            string funcToken = null;
            // Pages hold up to 1000 rows, so the sample is read in whole pages.
            Pageable<TableEntity> queryTableResults = _tableClient.Query<TableEntity>(maxPerPage: 1000);
            foreach (Page<TableEntity> page in queryTableResults.AsPages(funcToken))
            {
                foreach (TableEntity entity in page.Values)
                {
                    if (!tables.ContainsKey(_keyFields.PartitionKey))
                    {
                        tables.Add(_keyFields.PartitionKey, entity.PartitionKey.GetType());
                    }

                    if (!tables.ContainsKey(_keyFields.RowKey))
                    {
                        tables.Add(_keyFields.RowKey, entity.RowKey.GetType());
                    }

                    // Timestamp and the stored PartitionKey and RowKey also enter the map under
                    // their own names, while the ETag entry is left out because it is metadata
                    // rather than data.
                    foreach (KeyValuePair<string, object> item in entity)
                    {
                        if (!tables.ContainsKey(item.Key)
                               && !string.Equals(item.Key, "odata.etag", StringComparison.OrdinalIgnoreCase))
                        {
                            tables.Add(item.Key, item.Value.GetType());
                        }
                    }
                }

                // The sampling check runs after a whole page has been read, so the count can
                // overshoot: with SamplingCount 2500 three pages are read (up to 3000 rows), and
                // with a count of 0 or less the loop stops after the first page.
                count += page.Values.Count;
                ConsoleLogger.ShowInfo(
                        $"Processing {count} rows for field extraction. Elapsed:{sw.Elapsed.TotalSeconds} seconds.");
                //just sample for a specific number

                if (count >= _syncRequest.SyncConfiguration.SamplingCount)
                {
                    break;
                }
                funcToken = page.ContinuationToken;

            }

            sw.Stop();
            return tables;

        }

        /// <summary>
        /// Writes to the bound table in Replace mode and adds no combined key column. The indexer
        /// overwrites, so repeated names in content cannot fail the way Add does, and the caller's
        /// dictionary loses its key fields.
        /// </summary>
        public void SetBookmark(string tenantId, Dictionary<string, object> content)
        {
            TableEntity tableEntity = new()
            {
                PartitionKey = content[_keyFields.PartitionKey].ToString(),
                RowKey = content[_keyFields.RowKey].ToString(),
            };
            content.Remove(_keyFields.PartitionKey);
            content.Remove(_keyFields.RowKey);
            foreach (var key in content.Keys)
            {
                tableEntity[key] = content[key].ToString();
            }

            _tableClient.UpsertEntity(tableEntity, TableUpdateMode.Replace);
        }

        /// <summary>
        /// Deletes from the Bookmark table by name; for tenant "t1", appId "a1" and key "k" the row
        /// is t1/"a1:k". ETag.All makes the delete unconditional, whatever version is stored.
        /// </summary>
        public void DeleteBookmark(string tenantId, string appId, string key)
        {
            TableClient client = _tableServiceClient.GetTableClient(_tableName.Bookmark);
            TableEntity bookmark = new()
            {
                //App id is coming from query to allow message to be identified, but we need to get rid of that in bookmarks
                PartitionKey = tenantId,
                RowKey = appId + ":" + key,
                ETag = ETag.All
            };

            client.DeleteEntity(bookmark);
        }

        /// <summary>
        /// Single quotes in the keys are doubled for the OData literal, so "O'Neil" becomes
        /// 'O''Neil', and a null key becomes an empty literal. The column names in the filter are
        /// the configured key field names, and the rows come back as TableEntity objects in a List
        /// returned as object.
        /// </summary>
        public object GetData(string partitionKey, string rowKey, object tenantConfig)
        {
            List<TableEntity> tableEntities = new();

            string query = $"({_keyFields.PartitionKey} eq '{partitionKey?.Replace("'", "''")}') and({_keyFields.RowKey} eq '{rowKey?.Replace("'", "''")}')";

            Pageable<TableEntity> queryTableResults = _tableClient.Query<TableEntity>(filter: query);

            string funcToken = null;
            // Reads every page of matches into the list before returning.
            foreach (Page<TableEntity> page in queryTableResults.AsPages(funcToken))
            {
                tableEntities.AddRange(page.Values);
                funcToken = page.ContinuationToken;
            }
            return tableEntities;
        }

        /// <summary>
        /// type chooses both the table and the index: "groups", "users" and "persona" each delete
        /// row tenantId/objectId unconditionally and then clear one index document. Any other type
        /// deletes nothing, yet both log lines are still written.
        /// </summary>
        public void DeleteEntity(string tenantId,
                                  string objectId,
                                  string type,
                                  object tenantConfig)
        {
            ConsoleLogger.ShowNormal("Deleting:" + type + "-" + objectId);
            TableEntity entity;

            switch (type)
            {
                case "groups":

                    TableClient groupsTableClient = _tableServiceClient.GetTableClient(_tableName.Groups);
                    entity = new TableEntity(tenantId, objectId)
                    {
                        ETag = ETag.All
                    };
                    groupsTableClient.DeleteEntity(entity);
                    List<string> groupEntries = new()
                    {
                        //These are processed with partitionkey+rowkey composite because both fields are used as index doc id
                        //Delimiter is missing for the case where rowkey is empty
                       tenantId + objectId
                    };

                    // The index document id is the two keys joined, so tenant "t1" and object
                    // "g42" clear document "t1g42".
                    ClearSearchIndex(type, groupEntries);

                    break;

                case "users":
                    TableClient userTableClient = _tableServiceClient.GetTableClient(_tableName.Users);

                    entity = new TableEntity(tenantId, objectId)
                    {
                        ETag = ETag.All
                    };

                    userTableClient.DeleteEntity(entity);
                    List<string> userEntries = new()
                    {
                        //These are processed with partitionkey+rowkey composite because both fields are used as index doc id
                        //Delimiter is missing for the case where rowkey is empty
                       tenantId+objectId
                    };

                    ClearSearchIndex(type, userEntries);
                    break;

                case "persona":

                    TableClient peopleTableClient = _tableServiceClient.GetTableClient(_tableName.Persona);

                    entity = new TableEntity(tenantId, objectId)
                    {
                        ETag = ETag.All
                    };

                    peopleTableClient.DeleteEntity(entity);

                    List<string> peopleEntries = new()
                    {
                        //These are processed with partitionkey+rowkey composite because both fields are used as index doc id
                        //Delimiter is missing for the case where rowkey is empty
                      tenantId+objectId
                    };

                    ClearSearchIndex(type, peopleEntries);
                    break;
            }


            ConsoleLogger.ShowSuccess("Deleting:" + type + "-" + objectId);

        }

        /// <summary>
        /// Deletes rows of the UserGroups table whose column equals value, in any partition, since
        /// tenantId is not part of the filter. A timeStamp of 0 matches on the column alone; any
        /// other value also limits the delete to rows whose Timestamp is older than the converted
        /// time.
        /// </summary>
        public void DeleteUserGroups(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            ConsoleLogger.ShowInfo("Deleting records from User Group Table for " + columnName + "=" + value);

            TableClient client = _tableServiceClient.GetTableClient(_tableName.UserGroups);

            string query;
            if (timeStamp == 0)
            {
                // CreateQueryFilter formats and escapes the captured value, so quotes in value
                // cannot break the filter.
                query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value);
            }
            else
            {
                DateTimeOffset timestamp = Utility.GetCurrentDateTimeOffset(timeStamp);
                query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value && e.Timestamp < timestamp);
            }

            Pageable<TableEntity> queryResults = client.Query<TableEntity>(query);

            string funcToken = null;
            long totalRecords = 0;
            // Each page is deleted and then its documents are cleared from the index before the
            // next page is read, so a failure partway through leaves earlier pages done on both
            // sides.
            foreach (var page in queryResults.AsPages(funcToken))
            {
                // Collected per page, so a document id that repeats across pages is sent to the
                // index once for each page it appears in.
                var userGroups = new List<string>();
                totalRecords += page.Values.Count;
                //We need to process these within page since delete doesnt give us the modified element
                foreach (var entity in page.Values)
                {
                    // ETag.All turns the delete into an unconditional one, even if the row changed
                    // since the query read it.
                    entity.ETag = ETag.All;

                    client.DeleteEntity(entity);
                    //These are batched based on rowkey+partitionKey because of index doc id
                    var docId = entity.PartitionKey + entity.RowKey;
                    if (!userGroups.Contains(docId))
                    {
                        userGroups.Add((entity.PartitionKey + entity.RowKey));
                    }

                }

                ClearSearchIndex("usergroups", userGroups);
                ConsoleLogger.ShowInfo($"Processed Records {totalRecords}");

                // Update the continuation token value.
                funcToken = page.ContinuationToken;
            }
            ConsoleLogger.ShowSuccess($"Deleting records from User Group Table for {columnName}={value} is completed.");

        }

        /// <summary>
        /// Same page-by-page flow as DeleteUserGroups against the NestedGroups table, with the same
        /// timeStamp rule. The document ids from each page go to the index chosen for the
        /// "usergroups" type.
        /// </summary>
        public void DeleteNestedGroups(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            ConsoleLogger.ShowInfo("Deleting records from Group Of Group Table for " + columnName + "=" + value);

            TableClient client = _tableServiceClient.GetTableClient(_tableName.NestedGroups);
            string query;
            if (timeStamp == 0)
            {
                query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value);
            }
            else
            {
                DateTimeOffset timestamp = Utility.GetCurrentDateTimeOffset(timeStamp);
                query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value && e.Timestamp < timestamp);
            }
            Pageable<TableEntity> queryResults = client.Query<TableEntity>(query);

            string funcToken = null;
            long totalRecords = 0;
            foreach (var page in queryResults.AsPages(funcToken))
            {
                var userGroups = new List<string>();
                totalRecords += page.Values.Count;
                //We need to process these within page since delete doesnt give us the modified element
                foreach (var entity in page.Values)
                {
                    entity.ETag = ETag.All;

                    // DeleteEntityAsync is started for each row without waiting for it, so the
                    // index clear for the page can be sent while those deletes are still in
                    // flight.
                    client.DeleteEntityAsync(entity);
                    //These are batched based on rowkey+partitionKey because of index doc id
                    var docId = entity.PartitionKey + entity.RowKey;
                    if (!userGroups.Contains(docId))
                    {
                        userGroups.Add((entity.PartitionKey + entity.RowKey));
                    }

                }

                ClearSearchIndex("usergroups", userGroups);
                ConsoleLogger.ShowInfo($"Processed Records {totalRecords}");

                // Update the continuation token value.
                funcToken = page.ContinuationToken;
            }
            ConsoleLogger.ShowSuccess($"Deleting records from Group Of Group Table for {columnName}={value} is completed.");


        }

        /// <summary>
        /// Same page-by-page flow against the Persona table, clearing the "persona" index, with
        /// timeStamp 0 meaning no age limit.
        /// </summary>
        public void DeleteUserPersonas(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            ConsoleLogger.ShowInfo("Deleting records from Persona Table for " + columnName + "=" + value);

            TableClient client = _tableServiceClient.GetTableClient(_tableName.Persona);
            string query;
            if (timeStamp == 0)
            {
                query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value);
            }
            else
            {
                DateTimeOffset timestamp = Utility.GetCurrentDateTimeOffset(timeStamp);
                query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value && e.Timestamp < timestamp);
            }
            Pageable<TableEntity> queryResults = client.Query<TableEntity>(query);


            string funcToken = null;
            long totalRecords = 0;
            foreach (var page in queryResults.AsPages(funcToken))
            {
                var personas = new List<string>();
                totalRecords += page.Values.Count;
                //We need to process these within page since delete doesnt give us the modified element
                foreach (var entity in page.Values)
                {
                    entity.ETag = ETag.All;

                    client.DeleteEntityAsync(entity);

                    //These are batched based on rowkey+partitionKey because of index doc id
                    var docId = entity.PartitionKey + entity.RowKey;
                    if (!personas.Contains(docId))
                    {
                        personas.Add((entity.PartitionKey + entity.RowKey));
                    }

                }

                ClearSearchIndex("persona", personas);

                ConsoleLogger.ShowInfo($"Processed Records {totalRecords}");

                // Update the continuation token value.
                funcToken = page.ContinuationToken;
            }
            ConsoleLogger.ShowSuccess($"Deleting records from Persona Table for {columnName}={value} is completed.");


        }

        /// <summary>
        /// Deletes matching rows from the bound table with no age limit and no tenant filter; type
        /// picks the index to clear, and "nestedgroups" or an unknown type clears none.
        /// </summary>
        public void DeleteMatchingEntities(string tenantId,
                                               string columnName,
                                               string value,
                                               string type,
                                               object tenantConfig)
        {
            ConsoleLogger.ShowInfo($"Deleting records from {_tableClient.Name} Table for {columnName}={value}");

            string query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value);
            Pageable<TableEntity> queryResults = _tableClient.Query<TableEntity>(query);

            string funcToken = null;
            long totalRecords = 0;
            foreach (var page in queryResults.AsPages(funcToken))
            {
                var nestedGroups = new List<string>();
                totalRecords += page.Values.Count;
                //We need to process these within page since delete doesnt give us the modified element
                foreach (var entity in page.Values)
                {
                    entity.ETag = ETag.All;

                    _tableClient.DeleteEntityAsync(entity);
                    //These are batched based on rowkey+partitionKey because of index doc id
                    var docId = entity.PartitionKey + entity.RowKey;
                    if (!nestedGroups.Contains(docId))
                    {
                        nestedGroups.Add((entity.PartitionKey + entity.RowKey));
                    }

                }

                ClearSearchIndex(type, nestedGroups);

                ConsoleLogger.ShowInfo($"Processed Records {totalRecords}");

                // Update the continuation token value.
                funcToken = page.ContinuationToken;
            }
            ConsoleLogger.ShowSuccess($"Deleting records from {_tableClient.Name} Table for {columnName}={value} is completed.");


        }

        /// <summary>
        /// table is null or an object with a _tableClient member, in practice another instance of
        /// this class, whose bound client is used instead; the member is read through dynamic
        /// binding. Each content becomes an UpsertMerge action, and actions are sent as
        /// transactions of at most 100.
        /// </summary>
        public async Task MergeBatchDataAsync(string tenantId,
                                              List<Dictionary<string, object>> contents,
                                              object tenantConfig,
                                              dynamic table = null,
                                              string procesingUnit = "groups")
        {
            table = table == null ? _tableClient : table._tableClient;

            string tableIndentifier = string.Empty;
            var count = 0;

            // A table transaction accepts at most 100 actions, all on one partition key, so the
            // contents of a batch must share a partition key or SubmitTransactionAsync fails for
            // the whole batch.
            List<TableTransactionAction> actions = [];
            foreach (var content in contents)
            {
                var tableEntity = new TableEntity()
                {
                    PartitionKey = content[_keyFields.PartitionKey].ToString(),
                    RowKey = content[_keyFields.RowKey].ToString(),
                };

                // The key fields are removed from each caller's dictionary, as in MergeData.
                content.Remove(_keyFields.PartitionKey);
                content.Remove(_keyFields.RowKey);

                foreach (var key in content.Keys)
                {
                    tableEntity[key] = content[key].ToString();
                }
                AddKeyField(tableEntity, _keyFields);

                actions.Add(new TableTransactionAction(TableTransactionActionType.UpsertMerge, tableEntity));

                // With 250 contents, batches are sent after the 100th and 200th entries and are
                // logged as batches 1 and 2, and the remaining 50 go out below as last batch 3.
                if (actions.Count >= 100)
                {
                    await table.SubmitTransactionAsync(actions);
                    actions.Clear();
                    count++;
                    ConsoleLogger.ShowSuccess($"Processed: {procesingUnit} batch {count} for partitionKey:{tableIndentifier}...");

                }
            }

            // Sends the remainder so that fewer than 100 trailing actions are not lost; an exact
            // multiple of 100 leaves nothing here.
            if (actions.Count > 0)
            {
                await table.SubmitTransactionAsync(actions);
                ConsoleLogger.ShowSuccess($"Processed: {procesingUnit} last batch {count + 1} ({actions.Count}) for partitionKey:{tableIndentifier}...");
            }
        }




        /// <summary>
        /// Builds its own clients from the connection string, so it works even on an instance made
        /// with the one-argument constructor. It creates the six configured tables, the queue and,
        /// when one is named, a private blob container, and each create call leaves an existing
        /// resource as it is.
        /// </summary>
        public void CreateIfNotExists()
        {
            TableServiceClient tableServiceClient;

            // Chooses the same shared key or identity path as the constructor, and the queue and
            // blob clients below follow the same choice.
            bool usingAccessKey = CommonUtility.TryGetValueByKey(_syncRequest.StorageConfiguration.AzureStorageConnectionString, ';', "AccountKey", out string accessKey);

            Dictionary<string, string> parsedConnection = Utility.ParseConnectionString(_syncRequest.StorageConfiguration.AzureStorageConnectionString);
            string accountName = parsedConnection["AccountName"];
            string endpointSuffix = parsedConnection["EndpointSuffix"];
            if (usingAccessKey)
            {
                string defaultEndpointsProtocol = parsedConnection["DefaultEndpointsProtocol"];
                string accountKey = parsedConnection["AccountKey"];

                // Create a shared key credential.
                var sharedKeyCredential = new TableSharedKeyCredential(accountName, accountKey);

                // Create the table service client.
                tableServiceClient = new TableServiceClient(
                    _syncRequest.StorageConfiguration.AzureStorageConnectionString);
            }
            else
            {
                // Create a token credential for identity.
                var chainedCredential = new Azure.Identity.DefaultAzureCredential();

                var uri = $"https://{accountName}.table.{endpointSuffix}";

                // Create the table service client with token credential.
                tableServiceClient = new TableServiceClient(new Uri(uri), chainedCredential);

            }


            TableClient tableClient;

            tableClient = tableServiceClient.GetTableClient(_syncRequest.StorageConfiguration.TableName.Users);
            tableClient.CreateIfNotExists();

            tableClient = tableServiceClient.GetTableClient(_tableName.Groups);
            tableClient.CreateIfNotExists();


            tableClient = tableServiceClient.GetTableClient(_tableName.NestedGroups);
            tableClient.CreateIfNotExists();

            tableClient = tableServiceClient.GetTableClient(_tableName.UserGroups);
            tableClient.CreateIfNotExists();

            tableClient = tableServiceClient.GetTableClient(_tableName.Persona);
            tableClient.CreateIfNotExists();

            tableClient = tableServiceClient.GetTableClient(_tableName.Bookmark);
            tableClient.CreateIfNotExists();


            QueueServiceClient queueServiceClient;
            if (usingAccessKey)
            {
                queueServiceClient = new QueueServiceClient(_syncRequest.StorageConfiguration.AzureStorageConnectionString);
            }
            else
            {
                var uri = $"https://{accountName}.queue.{endpointSuffix}";

                // Create a token credential for identity.
                var chainedCredential = new Azure.Identity.DefaultAzureCredential();

                // Create the service client with token credential.
                queueServiceClient = new QueueServiceClient(new Uri(uri), chainedCredential);
            }


            QueueClient queue = queueServiceClient.GetQueueClient(_syncRequest.StorageConfiguration.QueueName);
            // Create the queue if it doesn't already exist
            queue.CreateIfNotExists();

            // An empty or missing RootBlobContainer skips blob setup entirely.
            if (!string.IsNullOrEmpty(_syncRequest.StorageConfiguration.RootBlobContainer))
            {

                BlobServiceClient blobServiceClient;
                if (usingAccessKey)
                {
                    blobServiceClient = new BlobServiceClient(_syncRequest.StorageConfiguration.AzureStorageConnectionString);
                }
                else
                {
                    var uri = $"https://{accountName}.blob.{endpointSuffix}";

                    // Create a token credential for identity.
                    var chainedCredential = new Azure.Identity.DefaultAzureCredential();

                    // Create the service client with token credential.
                    blobServiceClient = new BlobServiceClient(new Uri(uri), chainedCredential);
                }

                BlobContainerClient containerClient;
                containerClient = blobServiceClient.GetBlobContainerClient(_syncRequest.StorageConfiguration.RootBlobContainer);
                // PublicAccessType.None creates the container with no anonymous read access.
                containerClient.CreateIfNotExists(PublicAccessType.None);

            }
        }


        public bool IsAzureTableStorage()
        {
            // Always true for this class, since it is the table storage backend.
            return true;
        }

        /// <summary>
        /// siteId is the second '/'-separated segment of personaName, so "people/site1/x" gives
        /// "site1"; a name with no '/' makes the index throw IndexOutOfRangeException.
        /// </summary>
        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string tenantId, string personaName, GenericPropertyQueryCriteria queryCriteria, object tenantConfig)
        {
            string siteId = personaName.Split('/')[1];
            return await ProcessQueryUsingSearch(tenantId, personaName, siteId, queryCriteria);
        }

        /// <summary>
        /// Deletes every table in the account whose name starts with startswith, ignoring case; an
        /// empty prefix matches every table and a null prefix throws.
        /// </summary>
        public void RemoveObjects(string startswith)
        {
            bool usingAccessKey = CommonUtility.TryGetValueByKey(_syncRequest.StorageConfiguration.AzureStorageConnectionString, ';', "AccountKey", out string _);

            Dictionary<string, string> parsedConnection = Utility.ParseConnectionString(_syncRequest.StorageConfiguration.AzureStorageConnectionString);

            TableServiceClient serviceClient;
            if (usingAccessKey)
            {
                string defaultEndpointsProtocol = parsedConnection["DefaultEndpointsProtocol"];
                string accountName = parsedConnection["AccountName"];
                string accountKey = parsedConnection["AccountKey"];
                string endpointSuffix = parsedConnection["EndpointSuffix"];

                // Create a shared key credential.
                var sharedKeyCredential = new TableSharedKeyCredential(accountName, accountKey);

                // Create the table service client.
                serviceClient = new TableServiceClient(
                    _syncRequest.StorageConfiguration.AzureStorageConnectionString);
            }
            else
            {
                string accountName = parsedConnection["AccountName"];
                string endpointSuffix = parsedConnection["EndpointSuffix"];
                var uri = $"https://{accountName}.table.{endpointSuffix}";

                // Create a token credential for identity.
                var chainedCredential = new Azure.Identity.DefaultAzureCredential();

                // Create the table service client with token credential.
                serviceClient = new TableServiceClient(new Uri(uri), chainedCredential);


            }

            string funcToken = null;

            // Lists all tables in the account and checks each name on the client side.
            Pageable<Azure.Data.Tables.Models.TableItem> queryTableResults = serviceClient.Query();
            foreach (Page<Azure.Data.Tables.Models.TableItem> page in queryTableResults.AsPages(funcToken))
            {
                foreach (Azure.Data.Tables.Models.TableItem table in page.Values)
                {
                    if (table.Name.StartsWith(startswith, StringComparison.OrdinalIgnoreCase))
                    {
                        serviceClient.GetTableClient(table.Name).Delete();
                        Console.WriteLine("Deleted table: " + table.Name);
                    }
                }
            }
        }

        public string GetDataSourceType()
        {
            return KeyDataSourceType;
        }

        /// <summary>
        /// Matches column equals value in any partition on the service, then keeps only the rows
        /// whose partition key is tenantId on the client. The timeStamp rule is the same as in the
        /// Delete* methods: 0 means no age limit.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetMatchedObjects(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            List<Dictionary<string, object>> items = new();
            string query;
            if (timeStamp == 0)
            {
                query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value);
            }
            else
            {
                DateTimeOffset timestamp = Utility.GetCurrentDateTimeOffset(timeStamp);
                query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value && e.Timestamp < timestamp);
            }

            Pageable<TableEntity> entities = _tableClient.Query<TableEntity>(query);
            string funcToken = null;
            foreach (var page in entities.AsPages(funcToken))
            {
                foreach (var entity in page.Values)
                {
                    if (entity.PartitionKey == tenantId)
                    {
                        var item = new Dictionary<string, object>
                        {
                            { _keyFields.PartitionKey, entity.PartitionKey },
                            { _keyFields.RowKey, entity.RowKey }
                        };
                        // Removes the configured key names from the entity so the copy below
                        // cannot hit them again; Dictionary.Add would throw on a key already in
                        // item.
                        entity.Remove(_keyFields.PartitionKey);
                        entity.Remove(_keyFields.RowKey);

                        foreach (var key in entity)
                        {
                            // Every other value, Timestamp included, is stored as its ToString
                            // text.
                            item.Add(key.Key, key.Value.ToString());
                        }

                        items.Add(item);
                    }
                }
                funcToken = page.ContinuationToken;
            }

            return items;
        }

        /// <summary>
        /// The bound table's rows, in any partition, whose column equals value, as groups, with
        /// every value as a string.
        /// </summary>
        public IEnumerable<GroupEntity> Read(string columnName, string value)
        {
            // Enumeration is deferred, so the service is queried only when the caller iterates,
            // and again on each new iteration of the result.
            string query = TableClient.CreateQueryFilter<TableEntity>(e => e.GetString(columnName) == value);
            return _tableClient.Query<TableEntity>(query)
                               .Select(entity => new GroupEntity(entity.ToDictionary(field => field.Key, field => (object)field.Value.ToString())));
        }

        /// <summary>
        /// Reports a request charge of 0 because this backend does not measure one.
        /// </summary>
        public AkMetrics CompleteProcess(string tenantId)
        {
            return new AkMetrics
            {
                RequestCharge = 0
            };
        }

        /// <summary>
        /// query is a raw OData filter passed straight to the service, so the caller must escape
        /// any literals in it; no tenant filter is added, and each row is copied to strings as in
        /// the other GetMatchedObjects overloads.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetMatchedObjects(string query)
        {
            List<Dictionary<string, object>> items = new();

            Pageable<TableEntity> entities = _tableClient.Query<TableEntity>(query);
            string funcToken = null;

            foreach (var page in entities.AsPages(funcToken))
            {
                foreach (var entity in page.Values)
                {
                    var item = new Dictionary<string, object>
                    {
                        { _keyFields.PartitionKey, entity.PartitionKey },
                        { _keyFields.RowKey, entity.RowKey }
                    };
                    entity.Remove(_keyFields.PartitionKey);
                    entity.Remove(_keyFields.RowKey);
                    foreach (var key in entity)
                    {
                        item.Add(key.Key, key.Value.ToString());
                    }
                    items.Add(item);
                }
                funcToken = page.ContinuationToken;
            }

            return items;
        }

        /// <summary>
        /// Maps a type string to a search index name; "nestedgroups" and any unmatched type leave
        /// the name empty, and then nothing is sent to the index.
        /// </summary>
        private void ClearSearchIndex(string type, List<string> entities)
        {
            string indexName = string.Empty;
            switch (type)
            {
                case "groups":
                    indexName = _searchIndex.Groups;
                    break;

                case "users":
                    indexName = _searchIndex.Users;
                    break;

                case "persona":
                    indexName = _searchIndex.Persona;
                    break;

                case "usergroups":
                    indexName = _searchIndex.UserGroups;
                    break;
                case "nestedgroups":
                    break;
            }

            if (!string.IsNullOrEmpty(indexName))
            {
                DeleteFromSearchIndex(indexName, entities);
            }
        }

        /// <summary>
        /// This will clear search index. If we need to clear the indexing on multiple entities based on same type or different types,
        /// we need to change the source to the personas where task of clearing the old entities is handled by search engine index query service.
        /// </summary>
        /// <param name="source">search index</param>
        /// <param name="entries">entries for removal</param>
        private void DeleteFromSearchIndex(String source, List<string> entries)
        {
            try
            {
                // Nothing is sent when the list is empty or no search service name is configured.
                if (entries.Count > 0 && !string.IsNullOrEmpty(_syncRequest.StorageConfiguration.AzureSearchServiceName))
                {
                    IndexHelper helper = GetIndexHelper(source);
                    // A missing index is treated as nothing to clear rather than as an error.
                    if (!helper.Exists)
                    {
                        return;
                    }
                    ConsoleLogger.ShowInfo($"Clearing Search Index: {source}...");
                    if (entries.Count > 0)
                    {
                        helper.DeleteBatch(entries);

                    }
                }
            }

            catch (Exception ex)
            {
                ConsoleLogger.ShowError(ex.ToString());
            }
        }

        /// <summary>
        /// One helper per index name, built on first use and kept for the life of this instance;
        /// the plain dictionary has no locking, so calls are expected from one thread at a time.
        /// </summary>
        readonly Dictionary<string, IndexHelper> _indexHelper = new();
        private IndexHelper GetIndexHelper(string source)
        {
            if (_indexHelper.ContainsKey(source))
            {
                return _indexHelper[source];
            }
            else
            {
                IndexHelper helper = new(_syncRequest, source);
                _indexHelper.Add(source, helper);
                return helper;
            }
        }

        /// <summary>
        /// Adds the combined key column as partition key plus row key with no separator, for
        /// example "t1" and "u7" give "t1u7"; a value already present under that name is left
        /// alone.
        /// </summary>
        private static void AddKeyField(TableEntity map, PeopleDataKeyFields keyFields)
        {
            if (!map.ContainsKey(keyFields.AkKey))
            {
                map.Add(keyFields.AkKey, map.PartitionKey + map.RowKey);
            }
        }


        #region REST

        /// <summary>
        /// Times only the search call and returns the results together with their count and the
        /// elapsed milliseconds.
        /// </summary>
        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> ProcessQueryUsingSearch(string tenantId, string personaName, string siteId, GenericPropertyQueryCriteria criteria)
        {
            Stopwatch sw = new();
            sw.Start();
            var list = await Utility.GetSearchResultsAsync(personaName, criteria, _syncRequest, siteId, tenantId);
            sw.Stop();
            return new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(list, list.Count, (int)sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Same as the two-argument persona lookup, except that siteId is passed in instead of
        /// being split out of personaName.
        /// </summary>
        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string tenantId, string personaName, string siteId, GenericPropertyQueryCriteria queryCriteria, object tenantConfig)
        {
            return await ProcessQueryUsingSearch(tenantId, personaName, siteId, queryCriteria);

        }

        #endregion

        /// <summary>
        /// The tenant's rows of the persona table for this persona and site, values as strings.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetAllPersonaObjects(string tenantId, string personaName, string siteId, object tenantConfig)
        {
            List<Dictionary<string, object>> items = new();
            TableClient client = _tableServiceClient.GetTableClient(_tableName.Persona);
            string personaField = _keyFields.PersonaName, siteField = _keyFields.SiteId;
            // The filter limits the query to the tenant's partition and to rows whose persona name
            // and site id columns equal the arguments, using the configured column names.
            string query = TableClient.CreateQueryFilter<TableEntity>(e => e.PartitionKey == tenantId
                                && e.GetString(personaField) == personaName && e.GetString(siteField) == siteId);
            // Streams the pages asynchronously, so large result sets are read page by page without
            // blocking a thread.
            await foreach (var entity in client.QueryAsync<TableEntity>(query))
            {
                var item = new Dictionary<string, object>
                {
                    { _keyFields.PartitionKey, entity.PartitionKey },
                    { _keyFields.RowKey, entity.RowKey }
                };
                // Skips the stored key properties, since they are already copied under the
                // configured names; the indexer overwrites rather than throws when a column has
                // the same name as a configured key field.
                foreach (var key in entity.Where(k => k.Key != "PartitionKey" && k.Key != "RowKey"))
                {
                    item[key.Key] = key.Value.ToString();
                }
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Every merge is written to the table when it is made, so nothing is held back here.
        /// </summary>
        public void RunMergeStorageTask()
        {
        }

        #region Below this point for raw indexing and stale data
        public List<string> GetUniqueIds(string tenantId, object tenantConfig)
        {
            // Table storage gives no way to list unique ids here, so callers must not use the raw
            // indexing path with this backend.
            throw new NotSupportedException();
        }

        public void RemoveStaleData(string tenantId, List<string> uniqueIds, string property, string indexName)
        {
            // Stale-data removal is not available for this backend and fails at once when called.
            throw new NotSupportedException();
        }

        #endregion
    }


}
