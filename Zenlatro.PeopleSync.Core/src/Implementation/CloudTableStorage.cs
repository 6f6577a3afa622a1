/*
 * Stores directory data in Azure Table storage. The constructor binds one table, named by
 * targetEntity, which the read and write methods use. InsertOrMerge turns a JSON array of
 * directory objects into DynamicTableEntity rows: it skips listed ids, deletes disabled or deleted
 * objects, upserts the rest, and may queue an action message per upserted object. User and group
 * deletion cascades to the configured user-group table and, when a search service is configured,
 * to search index documents in batches of 50. MergeData and MergeBatchDataAsync write key/value
 * dictionaries, with AddKeyField adding an akkey column on every merge path except SetBookmark.
 * Every storage call blocks on its task except in MergeBatchDataAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    public class CloudTableStorage : IPeopleStorage
    {
        /// <summary>
        /// Queue that receives one serialized ActionData message per upserted object when
        /// InsertOrMerge decides to notify.
        /// </summary>
        readonly IPeopleQueue _action;
        readonly SyncRequest _syncRequest;
        readonly CloudTable _table;
        readonly CloudTableClient _tableClient;

        public CloudTableStorage(SyncRequest configuration, string targetEntity)
        {
            _syncRequest = configuration;
            // CloudStorageAccount.Parse throws on a malformed connection string, so a bad
            // SyncRequest fails here rather than on the first write; delete paths later resolve
            // other tables from this same client by name.
            _tableClient = CloudStorageAccount.Parse(_syncRequest.AzureCosmosDbConnectionString).CreateCloudTableClient();
            _table = _tableClient.GetTableReference(targetEntity);
            _action = new CloudQueueAction(_syncRequest);
        }

        public void InsertOrMerge(object enumerableItems, object tagExtensions = null, object typeExtensions = null)
        {
            foreach (JToken item in (JArray)enumerableItems)
            {
                string pushOriginatorValue = "";
                // A flag counts only when present and its text is "true" in any letter case; a
                // missing flag is false.
                bool isDeleted = item["aad.isDeleted"] != null && item["aad.isDeleted"].ToString().ToLower() == "true";
                bool isSoftDeleted = item["aad.isSoftDeleted"] != null && item["aad.isSoftDeleted"].ToString().ToLower() == "true";
                var objectId = item["objectId"].ToString();
                // The id is matched case-insensitively against both skip lists, so a user id in
                // the group list is skipped too.
                if (_syncRequest.FetchOptions.SkipUsersList.Contains(objectId, StringComparer.InvariantCultureIgnoreCase) ||
                    _syncRequest.FetchOptions.SkipGroupsList.Contains(objectId, StringComparer.InvariantCultureIgnoreCase))
                {
                    continue;
                }
                if (objectId == "00000000-0000-0000-0000-000000000000")
                {
                    continue;
                }
                string objectType = item["odata.type"].ToString();
                // Only User objects are checked for a disabled account; contacts and groups pass
                // through. A disabled user is never written: during a delta sync its row and
                // memberships are deleted, during the initial sync it is simply ignored.
                if (item["accountEnabled"] != null && item["accountEnabled"].ToString().ToLower() != "true" && objectType == "Microsoft.DirectoryServices.User")
                {
                    if (!_syncRequest.InitialSync)
                        DeleteEntity(objectId, "user");
                    continue;
                }

                // Deleted or soft-deleted objects are only removed during a delta sync; unknown
                // object types fall out of the switch and are skipped without any write.
                if (isDeleted || isSoftDeleted)
                {
                    if (_syncRequest.InitialSync)
                        continue;

                    switch (objectType)
                    {
                        case "Microsoft.DirectoryServices.User":
                        case "Microsoft.DirectoryServices.Contact":
                            DeleteEntity(objectId, "user");
                            break;
                        case "Microsoft.DirectoryServices.Group":
                            DeleteEntity(objectId, "group");
                            break;
                    }

                    continue;
                }

                // PartitionKey is the tenant and RowKey the object id; every top-level JSON
                // property is stored as its string text, so a nested object or array becomes a
                // JSON string column.
                DynamicTableEntity map = new DynamicTableEntity();
                IDictionary<string, EntityProperty> properties = new ConcurrentDictionary<string, EntityProperty>();

                map.PartitionKey = _syncRequest.TenantId;
                map.RowKey = objectId;
                foreach (string prop in item.Value<JObject>().Properties().Select(p => p.Name).ToList())
                {
                    properties.Add(prop, new EntityProperty(item[prop].ToString()));
                }
                map.Properties = properties;

                // isUpsert only decides whether an action message is queued; the table write below
                // happens either way.
                bool isUpsert = true;
                switch (objectType)
                {
                    case "Microsoft.DirectoryServices.User":
                    case "Microsoft.DirectoryServices.Contact":
                        if (properties.ContainsKey("userPrincipalName"))
                        {
                            pushOriginatorValue = item["userPrincipalName"].ToString();
                        }

                        // Users and contacts are queued only when extended user properties are
                        // configured; groups are always queued.
                        if (_syncRequest.FetchOptions.UserExtendedProperties.Length == 0)
                        {
                            isUpsert = false;
                        }

                        ValidateUserProperties(properties);
                        break;
                    case "Microsoft.DirectoryServices.Group":
                        // The group's originator value is displayName, falling back to a lowercase
                        // displayname key when the first is missing or empty.
                        if (properties.ContainsKey("displayName"))
                        {
                            pushOriginatorValue = item["displayName"].ToString();
                        }
                        if (string.IsNullOrEmpty(pushOriginatorValue) && properties.ContainsKey("displayname"))
                        {
                            pushOriginatorValue = item["displayname"].ToString();
                        }
                        break;
                    // continue here skips to the next item in the foreach, so objects of any other
                    // type are neither stored nor queued.
                    default:
                        continue;
                }

                if (objectType == "Microsoft.DirectoryServices.Group")
                {
                    // tagExtensions is preferred when both lists are given, and both are cast to
                    // the same tuple list shape. Only the first entry whose key equals the object
                    // id is used, because of the break below. Example: with only typeExtensions
                    // the row gets visibility, creationdate, its types, and an empty tags column.
                    var kvpTags = (List<KeyValuePair<string, (string creationDate, string visibility, string tags, string types)>>)(tagExtensions ?? typeExtensions);
                    if (kvpTags != null)
                    {
                        foreach (var kvp in kvpTags.Where(kvp => kvp.Key == objectId))
                        {
                            properties.Add("visibility", new EntityProperty(kvp.Value.visibility));
                            // Convert.ToDateTime parses the text with the current culture, and
                            // this is the only column written as a DateTime rather than a string.
                            properties.Add("creationdate", new EntityProperty(Convert.ToDateTime(kvp.Value.creationDate)));
                            if (tagExtensions != null)
                            {
                                properties.Add("tags", new EntityProperty(kvp.Value.tags));
                                // When tags come from tagExtensions, the types value is looked up
                                // separately in typeExtensions for the same object id.
                                properties.Add("types", new EntityProperty(GetTagOrTypeExtension((List<KeyValuePair<string, (string creationDate, string visibility, string tags, string types)>>)typeExtensions, objectId, "types")));
                            }
                            else
                            {
                                if (typeExtensions != null)
                                {
                                    properties.Add("types", new EntityProperty(kvp.Value.types));
                                    properties.Add("tags", new EntityProperty(""));
                                }
                            }
                            break;
                        }
                    }
                }

                AddKeyField(map);
                // InsertOrMerge keeps any existing columns not present in this entity, so fields
                // dropped from the source stay in the row.
                _table.ExecuteAsync(TableOperation.InsertOrMerge(map)).Wait();
                if (isUpsert)
                    _action.AddMessage(JsonConvert.SerializeObject(new ActionData(_syncRequest.TenantId, objectId, objectType, pushOriginatorValue, (_syncRequest.InitialSync ? "initial" : "delta"))));
                ConsoleLogger.ShowSuccess("Processed: " + objectType + "-" + objectId);
            }
        }

        /// <summary>
        /// Returns the tags value when prop is "tags" and the types value for any other prop, taken
        /// from the first entry matching the object id; returns an empty string when none matches.
        /// </summary>
        static string GetTagOrTypeExtension(IEnumerable<KeyValuePair<string, (string creationDate, string visibility, string tags, string types)>> extensions, string objectId, string prop)
        {
            string value = "";
            foreach (var kvp in extensions.Where(kvp => kvp.Key == objectId))
            {
                value = prop == "tags" ? kvp.Value.tags : kvp.Value.types;
                break;
            }
            return value;
        }

        /// <summary>
        /// PartitionKey and RowKey must be present; they are removed from the caller's dictionary,
        /// so the same dictionary cannot be passed again. All remaining values are stored as
        /// strings.
        /// </summary>
        public void MergeData(Dictionary<string, object> content)
        {
            DynamicTableEntity map = new DynamicTableEntity();
            IDictionary<string, EntityProperty> properties = new ConcurrentDictionary<string, EntityProperty>();
            map.PartitionKey = content["PartitionKey"].ToString();
            map.RowKey = content["RowKey"].ToString();
            content.Remove("PartitionKey");
            content.Remove("RowKey");
            foreach (string key in content.Keys)
            {
                properties.Add(key, new EntityProperty(content[key].ToString()));
            }
            map.Properties = properties;
            AddKeyField(map);
            _table.ExecuteAsync(TableOperation.InsertOrMerge(map)).Wait();
            ConsoleLogger.ShowSuccess("Processed: " + map.PartitionKey + "-" + map.RowKey);
        }

        public string GetBookmark(Dictionary<string, object> content)
        {
            // Keys are read with as string, so a non-string key value becomes null instead of
            // being converted.
            TableOperation retrieveOperation = TableOperation.Retrieve<DynamicTableEntity>(content["PartitionKey"] as string, content["RowKey"] as string);
            // Task.Run wraps the async retrieve and .Result blocks. The outer Result is the
            // TableResult and the inner one the entity, which is absent when no row matches,
            // giving the empty-string return.
            if (Task.Run(async () =>
            {
                return await _table.ExecuteAsync(retrieveOperation);
            }).Result.Result is DynamicTableEntity entity)
            {
                return entity.Properties["BookmarkLink"].StringValue;
            }

            return "";
        }

        /// <summary>
        /// Only the first entity of the first segment is inspected, because of the break, so the
        /// map holds that single row's columns and CLR types. An empty table gives an empty
        /// dictionary, and a column whose value is null maps to a null type.
        /// </summary>
        public Dictionary<string, Type> GetFields()
        {
            Dictionary<string, Type> fields = new Dictionary<string, Type>();
            var querySegment = new TableQuery<DynamicTableEntity>();
            querySegment.Take(1000);
            foreach (var entity in _table.ExecuteQuerySegmentedAsync(querySegment, null).Result)
            {
                if (!fields.ContainsKey("PartitionKey"))
                {
                    fields.Add("PartitionKey", entity.PartitionKey.GetType());
                }
                if (!fields.ContainsKey("RowKey"))
                {
                    fields.Add("RowKey", entity.RowKey.GetType());
                }
                foreach (var property in entity.Properties)
                {
                    if (!fields.ContainsKey(property.Key))
                    {
                        fields.Add(property.Key, property.Value.PropertyAsObject?.GetType());
                    }
                }
                break;
            }
            return fields;
        }

        /// <summary>
        /// Unlike MergeData, InsertOrReplace drops any columns not in content, and no akkey column
        /// is added; the key entries are removed from the caller's dictionary.
        /// </summary>
        public void SetBookmark(Dictionary<string, object> content)
        {
            DynamicTableEntity map = new DynamicTableEntity();
            IDictionary<string, EntityProperty> properties = new ConcurrentDictionary<string, EntityProperty>();
            map.PartitionKey = content["PartitionKey"].ToString();
            map.RowKey = content["RowKey"].ToString();
            content.Remove("PartitionKey");
            content.Remove("RowKey");
            foreach (string key in content.Keys)
            {
                properties.Add(key, new EntityProperty(content[key].ToString()));
            }
            map.Properties = properties;
            _table.ExecuteAsync(TableOperation.InsertOrReplace(map)).Wait();
        }

        public void DeleteBookmark(string key)
        {
            // Bookmarks are deleted from the bookmark table, not from the table bound in the
            // constructor.
            CloudTable cloudTable = _tableClient.GetTableReference(_syncRequest.BookmarkTableName);
            // The row key joins ApplicationId and key with a colon, e.g. "app1" and "users" give
            // "app1:users"; ETag "*" makes the delete unconditional.
            DynamicTableEntity map = new DynamicTableEntity(_syncRequest.TenantId, _syncRequest.ApplicationId + ":" + key);
            map.ETag = "*";
            cloudTable.ExecuteAsync(TableOperation.Delete(map)).Wait();
        }

        /// <summary>
        /// Runs only when userPrincipalName exists. IsExternalUser is stored as "True" or "False"
        /// depending on whether the lowercased name contains "#ext#". A missing givenName, surname
        /// or displayName is added with the principal name, and one that is present but empty is
        /// filled by SetPropertyValue.
        /// </summary>
        static void ValidateUserProperties(IDictionary<string, EntityProperty> properties)
        {
            if (properties.ContainsKey("userPrincipalName"))
            {
                string principalName = properties["userPrincipalName"].StringValue;

                var isExternalUser = principalName.ToLower().Contains("#ext#");



                properties.Add("IsExternalUser", new EntityProperty(isExternalUser.ToString()));

                if (properties.ContainsKey("givenName"))
                {
                    SetPropertyValue("GivenName", properties, principalName);
                }
                else
                {
                    properties.Add("givenName", new EntityProperty(principalName));
                }

                if (properties.ContainsKey("surname"))
                {
                    SetPropertyValue("Surname", properties, principalName);
                }
                else
                {
                    properties.Add("surname", new EntityProperty(principalName));
                }

                if (properties.ContainsKey("displayName"))
                {
                    SetPropertyValue("DisplayName", properties, principalName);
                }
                else
                {
                    properties.Add("displayName", new EntityProperty(principalName));
                }
            }
        }

        /// <summary>
        /// Finds the first key equal to propertyName ignoring case and replaces its value only when
        /// the current string is null or empty; the loop stops at that key, so the collection is
        /// not enumerated after being changed.
        /// </summary>
        static void SetPropertyValue(string propertyName, IDictionary<string, EntityProperty> propertyBag, string value)
        {
            foreach (string key in propertyBag.Keys)
            {
                if (key.Equals(propertyName, StringComparison.CurrentCultureIgnoreCase))
                {
                    if (string.IsNullOrEmpty(propertyBag[key].StringValue))
                        propertyBag[key] = new EntityProperty(value);
                    break;
                }
            }
        }

        /// <summary>
        /// Both keys are matched exactly, so at most one entity comes back. The loop still follows
        /// continuation tokens until the service returns none, and the list is returned typed as
        /// object.
        /// </summary>
        public object GetData(string partitionKey, string rowKey)
        {
            var entities = new List<DynamicTableEntity>();

            TableQuery<DynamicTableEntity> rangeQuery = new TableQuery<DynamicTableEntity>()
            {
                FilterString = TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partitionKey),
                    TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowKey))
            };

            // Execute the query.
            TableContinuationToken continuationToken = null;
            do
            {
                var queryResult = _table.ExecuteQuerySegmentedAsync(rangeQuery, continuationToken).Result;
                foreach (var entity in queryResult)
                {
                    entities.Add(entity);
                }
                continuationToken = queryResult.ContinuationToken;
            }
            while (continuationToken != null);
            return entities;
        }

        /// <summary>
        /// Accepts "group", "user" or "persona"; any other type only logs. Each delete is
        /// unconditional through ETag "*", and a missing row makes the storage call throw before
        /// memberships or search entries are touched.
        /// </summary>
        public void DeleteEntity(string objectId, string type)
        {
            ConsoleLogger.ShowNormal("Deleting:" + type + "-" + objectId);
            CloudTable cloudTable;
            DynamicTableEntity map;
            switch (type)
            {
                case "group":
                    cloudTable = _tableClient.GetTableReference(_syncRequest.GroupTableName);
                    map = new DynamicTableEntity(_syncRequest.TenantId, objectId);
                    map.ETag = "*";
                    cloudTable.ExecuteAsync(TableOperation.Delete(map)).Wait();
                    //Remove Groups from UserGroup
                    DeleteUserGroups("groupId", objectId);
                    // Search document keys concatenate partition and row key with no separator,
                    // e.g. tenant "t1" and id "abc" give "t1abc".
                    List<string> groupSearchEntries = new List<string>() { _syncRequest.TenantId + objectId };
                    DeleteFromSearchIndex(_syncRequest.GroupTableName, groupSearchEntries);
                    break;
                case "user":
                    cloudTable = _tableClient.GetTableReference(_syncRequest.UserTableName);
                    map = new DynamicTableEntity(_syncRequest.TenantId, objectId);
                    map.ETag = "*";
                    cloudTable.ExecuteAsync(TableOperation.Delete(map)).Wait();

                    //Remove user groups
                    DeleteUserGroups("RowKey", objectId);

                    List<string> userSearchEntries = new List<string>() { _syncRequest.TenantId + objectId };
                    DeleteFromSearchIndex(_syncRequest.UserTableName, userSearchEntries);
                    break;
                case "persona":
                    cloudTable = _tableClient.GetTableReference(_syncRequest.PersonaTableName);
                    // Persona ids carry both keys separated by '~', e.g. "t1~p9" deletes partition
                    // "t1", row "p9", and search key "t1p9"; an id without '~' throws on
                    // objectValues[1].
                    var objectValues = objectId.Split('~');
                    string partitionKey = objectValues[0];
                    string rowKey = objectValues[1];
                    map = new DynamicTableEntity(partitionKey, rowKey);
                    map.ETag = "*";
                    cloudTable.ExecuteAsync(TableOperation.Delete(map)).Wait();
                    List<string> personaSearchEntries = new List<string>() { partitionKey + rowKey };
                    DeleteFromSearchIndex(_syncRequest.PersonaTableName, personaSearchEntries);
                    break;
                default:
                    break;
            }
            ConsoleLogger.ShowSuccess("Deleting:" + type + "-" + objectId);
        }

        /// <summary>
        /// Does nothing when there are no entries or no search service name. Entries go out in
        /// chunks of 50, e.g. 120 entries send 50, 50, then 20. Any exception is logged and
        /// swallowed, so the table deletes already done stand and the caller carries on.
        /// </summary>
        private void DeleteFromSearchIndex(string source, List<string> entries)
        {
            try
            {
                if (entries.Count > 0 && !string.IsNullOrEmpty(_syncRequest.AzureSearchServiceName))
                {
                    IndexHelper helper = new IndexHelper(_syncRequest, source);

                    List<string> chunkedCollection = new List<string>();
                    foreach (var entry in entries)
                    {
                        chunkedCollection.Add(entry);
                        if (chunkedCollection.Count == 50)
                        {
                            helper.DeleteBatch(chunkedCollection);
                            chunkedCollection.Clear();
                        }
                    }
                    if (chunkedCollection.Count > 0)
                    {
                        helper.DeleteBatch(chunkedCollection);
                    }
                }
            }
            catch (Exception e)
            {
                ConsoleLogger.ShowError(e.ToString());
            }
        }

        /// <summary>
        /// Every membership row whose column equals value is deleted unconditionally, page by page.
        /// Its PartitionKey plus RowKey is collected once, even if seen twice, and the collected
        /// keys are removed from the search index after all pages are done.
        /// </summary>
        public void DeleteUserGroups(string columnName, string value)
        {
            CloudTable cloudTable = _tableClient.GetTableReference(_syncRequest.UserGroupTableName);
            string filter =
                TableQuery.GenerateFilterCondition(columnName, QueryComparisons.Equal, value);

            TableQuery<DynamicTableEntity> query =
                new TableQuery<DynamicTableEntity>()
                .Where(filter);

            // Execute the query.
            TableContinuationToken continuationToken = null;
            List<string> searchEntries = new List<string>();
            do
            {
                var queryResult = cloudTable.ExecuteQuerySegmentedAsync(query, continuationToken).Result;
                foreach (var entity in queryResult)
                {
                    DynamicTableEntity map = new DynamicTableEntity(entity.PartitionKey, entity.RowKey);
                    map.ETag = "*";
                    cloudTable.ExecuteAsync(TableOperation.Delete(map)).Wait();
                    var id = entity.PartitionKey + entity.RowKey;
                    if (!searchEntries.Contains(id))
                    {
                        searchEntries.Add(entity.PartitionKey + entity.RowKey);
                    }
                }
                continuationToken = queryResult.ContinuationToken;
            }
            while (continuationToken != null);

            DeleteFromSearchIndex(_syncRequest.UserGroupTableName, searchEntries);
        }

        /// <summary>
        /// Items are sent in Azure Table batches of 100 operations, and a batch must share one
        /// PartitionKey, so callers are expected to pass items from a single partition. The logged
        /// partition key is that of the last item read. Example: 250 items send batches 1 and 2 of
        /// 100, then a "last batch 3" of 50, while exactly 200 items send no last batch. The key
        /// entries are removed from each caller dictionary.
        /// </summary>
        public async Task MergeBatchDataAsync(List<Dictionary<string, object>> contents, CloudTable table = null, string procesingUnit = "group")
        {
            TableBatchOperation batchOperation = new TableBatchOperation();
            string partitionKey = "";
            int batchCount = 0;
            if (table == null)
            {
                // With no table argument, writes go to the table bound in the constructor.
                table = _table;
            }
            foreach (var item in contents)
            {
                DynamicTableEntity map = new DynamicTableEntity();
                IDictionary<string, EntityProperty> properties = new ConcurrentDictionary<string, EntityProperty>();
                partitionKey = item["PartitionKey"].ToString();
                map.PartitionKey = partitionKey;
                map.RowKey = item["RowKey"].ToString();
                item.Remove("PartitionKey");
                item.Remove("RowKey");

                foreach (string key in item.Keys)
                {
                    properties.Add(key, new EntityProperty(item[key].ToString()));
                }
                map.Properties = properties;
                AddKeyField(map);
                batchOperation.InsertOrMerge(map);

                if (batchOperation.Count == 100)
                {
                    batchCount += 1;
                    await table.ExecuteBatchAsync(batchOperation);
                    ConsoleLogger.ShowSuccess($"Processed: {procesingUnit} batch {batchCount} for partitionKey:{partitionKey}...");
                    batchOperation = new TableBatchOperation();
                }
            }
            if (batchOperation.Count > 0)
            {
                await table.ExecuteBatchAsync(batchOperation);
                ConsoleLogger.ShowSuccess($"Processed: {procesingUnit} last batch {batchCount + 1} for partitionKey:{partitionKey}...");
            }
        }

        /// <summary>
        /// akkey is PartitionKey followed directly by RowKey, e.g. "t1" and "abc" give "t1abc"; an
        /// existing akkey value is left unchanged.
        /// </summary>
        static void AddKeyField(DynamicTableEntity map)
        {
            if (!map.Properties.ContainsKey("akkey"))
            {
                map.Properties.Add("akkey", new EntityProperty(map.PartitionKey + map.RowKey));
            }
        }
    }
}
