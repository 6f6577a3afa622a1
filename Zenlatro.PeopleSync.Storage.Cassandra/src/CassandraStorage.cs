/*
 * Stores directory users, groups, group memberships, personas, bookmarks and queue rows for the
 * sync process in Cassandra tables, and reads them back. The constructors check the configuration,
 * connect to the cluster, create the keyspace and bind a session to it; the three-argument form
 * also fixes the one table that most reads and writes use, and loads that table's column cache.
 * Every write goes through ExecuteStatement, which first adds any column the cache lacks as
 * VARCHAR, then issues an INSERT built from the map's keys; Cassandra treats an INSERT on an
 * existing key as an overwrite of the listed columns. Deletes look rows up by one column and then
 * delete each row by its full key, and reads use SELECT JSON and turn each row into a dictionary.
 * CreateIfNotExists builds the tables, and the column cache is only read at construction and after
 * column changes, so an instance built before its table exists starts with an empty cache.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.NoSql;
using Zenlatro.Common.Interfaces;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Cassandra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ISession = Cassandra.ISession;

namespace Zenlatro.PeopleSync.Storage.Cassandra
{
    /// <summary>
    /// Implements the sync storage contract and group reads on one Cassandra session. Members that
    /// use _table (writes through ExecuteStatement, GetData, Read, the JSON queries and
    /// DeleteMatchingEntities) need the three-argument constructor, since only it sets the table.
    /// </summary>
    public class CassandraStorage : IPeopleSyncStorage, IPeopleSyncStorageEntityRead<GroupEntity>
    {
        private readonly IPeopleSyncQueue _action;
        private readonly SyncRequest _syncRequest;
        private readonly ICluster _cluster;
        private readonly ISession _session;
        private readonly string _table;
        /// <summary>
        /// Cache of the target table's columns, name to CQL type, as read from
        /// system_schema.columns. ExecuteStatement compares lower-cased map keys against these
        /// names, and ExtractColumns replaces the whole dictionary each time it runs.
        /// </summary>
        private Dictionary<string, string> _columns = new Dictionary<string, string>();
        /// <summary>
        /// Fixed name returned by GetDataSourceType.
        /// </summary>
        private readonly string _dataSourcetype = "CassandraStorage";
        /// <summary>
        /// Both configuration checks throw the same message, so the console line written just
        /// before is what tells a missing endpoint list apart from a missing keyspace name.
        /// </summary>
        public CassandraStorage(SyncRequest configuration)
        {
            _syncRequest = configuration;
            if (_syncRequest.StorageConfiguration.ExternalConnection == null || _syncRequest.StorageConfiguration.ExternalConnection.EndPoints == null ||
                _syncRequest.StorageConfiguration.ExternalConnection.EndPoints.Count == 0)
            {
                ConsoleLogger.ShowInfo("Check Configuration of Cassandra Storage Endpoints");
                throw new Exception("Missing Configurations for Cassandra Storage Connection");
            }

            if (string.IsNullOrEmpty(_syncRequest.StorageConfiguration.ExternalConnection.Database))
            {
                ConsoleLogger.ShowInfo("Check Configuration of Cassandra Storage Keyspace");
                throw new Exception("Missing Configurations for Cassandra Storage Connection");
            }

            try
            {
                // The endpoints are handed to the driver as contact points; it finds the rest of
                // the cluster from them.
                _cluster = Cluster.Builder().AddContactPoints(_syncRequest.StorageConfiguration.ExternalConnection.EndPoints).Build();
                _session = _cluster.Connect();
                // The keyspace is created from a session with no keyspace, which is then disposed,
                // and a new session is opened bound to it so table names need no keyspace prefix.
                _session.CreateKeyspaceIfNotExists(_syncRequest.StorageConfiguration.ExternalConnection.Database);
                _session.Dispose();
                _session = _cluster.Connect(_syncRequest.StorageConfiguration.ExternalConnection.Database);
            }
            catch (Exception e)
            {
                // The exception thrown next does not wrap this one, so this console line is the
                // only record of the driver's original error.
                ConsoleLogger.ShowInfo($"Exception:Type-{e.GetType()} - {e}");
                throw new Exception("Please provide Valid Cassandra Storage Connection Endpoint and Keyspace to continue");
            }
        }
        /// <summary>
        /// The table is set after the base constructor has bound the session to the keyspace,
        /// because ExtractColumns reads the schema for _table through that session. A null or empty
        /// targetEntity leaves the column cache empty.
        /// </summary>
        public CassandraStorage(SyncRequest configuration, string targetEntity, string keyPrefix) : this(configuration)
        {
            _table = targetEntity;
            if (!string.IsNullOrEmpty(targetEntity))
            {
                ExtractColumns();
            }
            _action = new CassandraQueueAction(_syncRequest.StorageConfiguration);
        }

        /// <summary>
        /// The statements run in list order, and each CREATE INDEX comes after the CREATE TABLE it
        /// needs. The data tables use RowKey as the partition key and PartitionKey as a clustering
        /// column in descending order, so one RowKey holds one row per tenant. The queue table is
        /// keyed by Id and InsertionTime. Each index name is the table name followed by the column
        /// name and "_idx".
        /// </summary>
        public void CreateIfNotExists()
        {
            string[] statements =
            {
                $@"CREATE TABLE IF NOT EXISTS {_syncRequest.StorageConfiguration.TableName.Bookmark}(RowKey VARCHAR, 
                                                                              PartitionKey VARCHAR,
                                                                              BookmarkType VARCHAR,
                                                                              BookmarkLink VARCHAR,
                                                                              UpdatedOn TIMESTAMP,
                                                                              PRIMARY KEY (RowKey, PartitionKey)) WITH CLUSTERING ORDER BY (PartitionKey DESC)",
                $"CREATE INDEX IF NOT EXISTS {_syncRequest.StorageConfiguration.TableName.Bookmark}BookmarkType_idx ON {_syncRequest.StorageConfiguration.TableName.Bookmark} ( BookmarkType )",
                $@"CREATE TABLE IF NOT EXISTS {_syncRequest.StorageConfiguration.QueueName}(Id VARCHAR,
                                                              MessageText TEXT,
                                                              InsertionTime TIMESTAMP,
                                                              ExpirationTime TIMESTAMP,
                                                              PRIMARY KEY (Id,InsertionTime)) WITH CLUSTERING ORDER BY (InsertionTime DESC)",
                $"CREATE INDEX IF NOT EXISTS {_syncRequest.StorageConfiguration.QueueName}MessageText_idx ON {_syncRequest.StorageConfiguration.QueueName} ( MessageText )",
                $"CREATE INDEX IF NOT EXISTS {_syncRequest.StorageConfiguration.QueueName}ExpirationTime_idx ON {_syncRequest.StorageConfiguration.QueueName} ( ExpirationTime )",
                $@"CREATE TABLE IF NOT EXISTS {_syncRequest.StorageConfiguration.TableName.Users}(RowKey VARCHAR,
                                                         PartitionKey VARCHAR,
                                                         akkey VARCHAR,
                                                         IsExternalUser VARCHAR,
                                                         accountenabled VARCHAR,
                                                         objectId VARCHAR,
                                                         objectType VARCHAR,
                                                         userType VARCHAR,
                                                         UpdatedOn TIMESTAMP, PRIMARY KEY (RowKey, PartitionKey)) WITH CLUSTERING ORDER BY (PartitionKey DESC)",
                $@"CREATE TABLE IF NOT EXISTS {_syncRequest.StorageConfiguration.TableName.Groups}(RowKey VARCHAR,
                                                          PartitionKey VARCHAR,
                                                          akkey VARCHAR,
                                                          objectId VARCHAR,
                                                          objectType VARCHAR,
                                                          UpdatedOn TIMESTAMP,
                                                          CreationDate TIMESTAMP,
                                                              PRIMARY KEY (RowKey, PartitionKey)) WITH CLUSTERING ORDER BY (PartitionKey DESC)",
                $@"CREATE TABLE IF NOT EXISTS {_syncRequest.StorageConfiguration.TableName.UserGroups}(RowKey VARCHAR,
                                                              PartitionKey VARCHAR,
                                                              akkey VARCHAR,
                                                              groupId VARCHAR,
                                                              groupName VARCHAR,
                                                              UpdatedOn TIMESTAMP,
                                                              PRIMARY KEY (RowKey, PartitionKey)) WITH CLUSTERING ORDER BY (PartitionKey DESC)",
                $"CREATE INDEX IF NOT EXISTS {_syncRequest.StorageConfiguration.TableName.UserGroups}groupId_idx ON {_syncRequest.StorageConfiguration.TableName.UserGroups} ( groupId )",
                $@"CREATE TABLE IF NOT EXISTS {_syncRequest.StorageConfiguration.TableName.NestedGroups}(RowKey VARCHAR,
                                                              PartitionKey VARCHAR,
                                                              akkey VARCHAR,
                                                              groupId VARCHAR,
                                                              groupName VARCHAR,
                                                              UpdatedOn TIMESTAMP,
                                                              PRIMARY KEY (RowKey, PartitionKey)) WITH CLUSTERING ORDER BY (PartitionKey DESC)",
                $@"CREATE TABLE IF NOT EXISTS {_syncRequest.StorageConfiguration.TableName.Persona}(RowKey VARCHAR,
                                                           PartitionKey VARCHAR, PRIMARY KEY (RowKey, PartitionKey)) WITH CLUSTERING ORDER BY (PartitionKey DESC)",
                $@"CREATE TABLE IF NOT EXISTS {_syncRequest.StorageConfiguration.RootBlobContainer}(RowKey VARCHAR,
                                                              PartitionKey VARCHAR,
                                                              Content TEXT, PRIMARY KEY (RowKey, PartitionKey)) WITH CLUSTERING ORDER BY (PartitionKey DESC)"
            };

            // The statements run one after another. An exception stops the remaining ones, and
            // because of IF NOT EXISTS, running the whole list again skips whatever already
            // exists.
            foreach (var statement in statements)
            {
                _session.Execute(statement);
            }
        }
        /// <summary>
        /// key is the bookmark type. The rows are fetched through the BookmarkType index, and only
        /// those whose partitionkey equals tenantId and whose rowkey is "appId:key" are deleted.
        /// For example, tenant "t1", app "a", key "users" removes only the row ("a:users", "t1").
        /// </summary>
        public void DeleteBookmark(string tenantId, string appId, string key)
        {
            var query = $"SELECT * FROM {_syncRequest.StorageConfiguration.TableName.Bookmark} WHERE bookmarktype = ?";
            // Unquoted CQL names are folded to lower case, which is why the row columns are read
            // as "partitionkey" and "rowkey".
            var rows = _session.Execute(new SimpleStatement(query, key));
            // Only the tenant's bookmark of this app, row key "appId:key", goes.
            foreach (var row in rows.Where(r => $"{r["partitionkey"]}" == tenantId && $"{r["rowkey"]}" == $"{appId}:{key}"))
            {
                // Bookmarks are found by the BookmarkType index, then removed by their full key one
                // row at a time.
                query = $"DELETE FROM {_syncRequest.StorageConfiguration.TableName.Bookmark} WHERE rowkey = ? AND partitionkey = ?";
                _session.Execute(new SimpleStatement(query, $"{row["rowkey"]}", tenantId));
            }
            ConsoleLogger.ShowSuccess($"Deleted the Bookmark: {key}");
        }
        /// <summary>
        /// Deletes every row of table whose column equals the text form of value, and returns each
        /// deleted row's partitionkey followed by its rowkey. For example, rows ("t1", "u1") and
        /// ("t2", "u1") give "t1u1" and "t2u1". No ALLOW FILTERING is added, so the column has to
        /// be the table's partition key (RowKey) or carry an index, such as groupId on the
        /// membership table.
        /// </summary>
        private List<string> DeleteEntity(string table, string key, object value)
        {
            var actionQueue = new List<string>();

            var query = $"SELECT * FROM {table} WHERE {key} = ?";

            var rows = _session.Execute(new SimpleStatement(query, $"{value}"));

            foreach (var row in rows)
            {
                // Same concatenation as the akkey value that AddKeyField writes.
                actionQueue.Add($"{row["partitionkey"]}{row["rowkey"]}");
                // The row is removed by its full key, so rows with the same rowkey but another
                // PartitionKey stay.
                query = $"DELETE FROM {table} WHERE rowkey = ? AND partitionkey = ?";
                _session.Execute(new SimpleStatement(query, $"{row["rowkey"]}", $"{row["partitionkey"]}"));
            }
            return actionQueue;
        }

        /// <summary>
        /// RowKey and PartitionKey make up the full primary key, and BookmarkType is indexed, so
        /// the three conditions pick out at most one row. content must hold all three keys, and a
        /// missing one throws KeyNotFoundException. An empty string is returned when no row
        /// matches.
        /// </summary>
        public string GetBookmark(string tenantId, Dictionary<string, object> content)
        {
            var query = $"SELECT * FROM {_syncRequest.StorageConfiguration.TableName.Bookmark} " +
                        " WHERE RowKey = ?" +
                        " AND PartitionKey = ?" +
                        " AND BookmarkType = ?";

            // Each value is sent as text, matching the VARCHAR key columns.
            var rows = _session.Execute(new SimpleStatement(query,
                $"{content["RowKey"]}", $"{content["PartitionKey"]}", $"{content["BookmarkType"]}")).ToList();
            if (rows.Count > 0)
            {
                return rows[0]["bookmarklink"].ToString();
            }

            return "";
        }

        /// <summary>
        /// enumerableItems must be a JArray of item objects. Each item is either passed over,
        /// removed, or written to _table with PartitionKey set to the tenant and RowKey set to its
        /// object id. The returned list holds one JSON ActionData message per written item that
        /// needs an action. A removal only deletes rows and adds no message.
        /// </summary>
        public object InsertOrMerge(string tenantId, SyncRequest tenantConfig, object enumerableItems, object tagExtensions = null, object typeExtensions = null, string processingUnit = null, bool initialSync = false)
        {
            var actionQueue = new List<string>();
            foreach (var item in (JArray)enumerableItems)
            {
                var name = "";
                // Each flag counts only when the property is present and its text, lower-cased, is
                // "true". "True" counts, while "1" or a missing property does not.
                var isDeleted = item["aad.isDeleted"] != null && item["aad.isDeleted"].ToString().ToLower() == "true";
                var isSoftDeleted = item["aad.isSoftDeleted"] != null && item["aad.isSoftDeleted"].ToString().ToLower() == "true";
                // The object-id field name comes from the storage configuration. An item without
                // that field throws a NullReferenceException here.
                var objectId = item[_syncRequest.StorageConfiguration.Fields.ObjectId].ToString();
                // Both skip lists are matched ignoring case. Skipped items are neither written,
                // removed nor reported.
                if (!tenantConfig.TenantConfiguration.FetchPropertyList.SkipUsersList.Contains(objectId, StringComparer.InvariantCultureIgnoreCase)
                && !tenantConfig.TenantConfiguration.FetchPropertyList.SkipGroupsList.Contains(objectId, StringComparer.InvariantCultureIgnoreCase)
                && objectId != "00000000-0000-0000-0000-000000000000")
                {
                    // The current callers name the kind in processingUnit ("users", "groups"); the
                    // sources each fill odata.type in their own form.
                    var type = processingUnit == "users" ? "Microsoft.DirectoryServices.User"
                        : processingUnit == "groups" ? "Microsoft.DirectoryServices.Group"
                        : item["odata.type"].ToString();
                    // A user whose accountEnabled is present and not "true" is never stored;
                    // outside the initial sync it is also removed. A missing accountEnabled counts
                    // as enabled.
                    if (item["accountEnabled"] != null && item["accountEnabled"].ToString().ToLower() != "true" &&
                        type == "Microsoft.DirectoryServices.User")
                    {
                        if (!initialSync)
                        {
                            // Removes the user's row and its membership rows. The list this
                            // returns is not added to actionQueue.
                            DeleteEntity(tenantId, objectId, "users", tenantConfig);

                        }
                    }
                    else
                    {
                        // During the initial sync, deleted items are skipped without touching
                        // storage, since nothing stored yet needs removing.
                        if (isDeleted || isSoftDeleted)
                        {
                            if (initialSync)
                            {
                                continue;
                            }

                            switch (type)
                            {
                                // Contacts are removed from the users table just as users are.
                                case "Microsoft.DirectoryServices.User":
                                case "Microsoft.DirectoryServices.Contact":
                                   DeleteEntity(tenantId, objectId, "users", tenantConfig);
                                    continue;
                                case "Microsoft.DirectoryServices.Group":
                                    DeleteEntity(tenantId, objectId, "groups", tenantConfig);
                                    continue;
                                // Deleted items of any other kind are ignored.
                                default:
                                    continue;

                            }
                        }

                        // Keys compare ignoring case. A property named PartitionKey or RowKey, or
                        // two properties that differ only by case or dots, make the Add below
                        // throw ArgumentException.
                        var map = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
                        {
                            {"PartitionKey", tenantId},
                            {"RowKey", objectId}
                        };

                        // The property names are copied to a list before the loop, so the loop
                        // does not enumerate the JObject while map is being filled.
                        foreach (var field in item.Value<JObject>().Properties().Select(p=>p.Name).ToList())
                        {
                            // Dots are stripped because they cannot appear in an unquoted column
                            // name; "aad.isDeleted" becomes "aadisDeleted". Values are stored as
                            // text, the type of the columns added for new fields.
                            map.Add(field.Replace(".",""), item[field].ToString());
                        }

                        // Group items always produce a message. User items produce one only when
                        // the tenant asks for extended user properties. Other kinds leave the
                        // switch through its default branch and are not written at all.
                        var action = true;
                        switch (type)
                        {
                            case "Microsoft.DirectoryServices.User":
                            case "Microsoft.DirectoryServices.Contact":
                                if (map.ContainsKey("userPrincipalName"))
                                {
                                    name = item["userPrincipalName"].ToString();
                                }
                                action = tenantConfig.TenantConfiguration.FetchPropertyList.UserExtendedProperties.Length > 0;
                                // Fills IsExternalUser and any empty name fields from the user
                                // principal name before the write.
                                ValidateUserProperties(map);
                                break;
                            case "Microsoft.DirectoryServices.Group":
                                if (map.ContainsKey("displayName"))
                                {
                                    name = item["displayName"].ToString();
                                }

                                // If the camel-case displayName gave no name, the lower-case
                                // spelling of the JSON property is tried next.
                                if (string.IsNullOrEmpty(name) && map.ContainsKey("displayname"))
                                {
                                    name = item["displayname"].ToString();
                                }

                                // The tag list is used when it is given, and the type list
                                // otherwise. Both map an object id to a four-part value, read here
                                // as creation date, visibility, tags and types. Only the first
                                // entry that matches the object id is used, because every path
                                // through the loop ends with break.
                                var extensions = tagExtensions != null
                                    ? (List<KeyValuePair<string, (string, string, string, string)>>)tagExtensions
                                    : (List<KeyValuePair<string, (string, string, string, string)>>)typeExtensions;
                                if (extensions != null)
                                    foreach (var val in extensions.Where(kvp => kvp.Key == objectId))
                                    {
                                        map.Add("visibility", val.Value.Item2);
                                        // Convert.ToDateTime parses the date text. A null gives
                                        // DateTime.MinValue, and text it cannot parse throws
                                        // FormatException.
                                        map.Add("creationdate", Convert.ToDateTime(val.Value.Item1));
                                        if (tagExtensions != null)
                                        {
                                            map.Add("tags", val.Value.Item3);
                                            // With tag data present, the types come from the
                                            // separate type list, so typeExtensions must also be
                                            // given. A null list makes the Where call inside
                                            // GetTagOrTypeExtension throw.
                                            map.Add("types",
                                                GetTagOrTypeExtension(
                                                    ((List<KeyValuePair<string, (string, string, string, string)>>)
                                                        typeExtensions), objectId, "types"));
                                            break;
                                        }

                                        // Without tag data, the types come from the same entry and
                                        // tags are stored as empty text.
                                        map.Add("types", val.Value.Item4);
                                        map.Add("tags", "");
                                        break;
                                    }

                                break;
                            default:
                                continue;
                        }

                        // Runs after all item properties are in, so an item that already carries
                        // akkey or updatedon keeps its own value.
                        AddKeyField(map);

                        ExecuteStatement(map);

                        if (action)
                        {
                            // The mode is "initial" for the first full sync and "delta" otherwise.
                            actionQueue.Add(JsonConvert.SerializeObject(new ActionData(tenantId, objectId, type, name, initialSync ? "initial" : "delta")));
                        }
                        ConsoleLogger.ShowSuccess($"Processed: {type}-{objectId}");
                    }
                }
            }
            return actionQueue;
        }

        /// <summary>
        /// The current callers (SyncUserClient, SyncGroupClient) hand over one item at a time with
        /// its kind in processingUnit, after they have applied the skip, removal and initial-sync
        /// rules and the group extensions, and they queue the action messages themselves, so the
        /// messages InsertOrMerge lists are not queued again here.
        /// </summary>
        public void InsertOrReplace(string tenantId, string processingUnit, dynamic item, object tenantConfig)
        {
            // Wraps the single item in a one-element array. initialSync stays false, so deleted or
            // disabled items are removed, and no extension lists are passed, so groups are written
            // without visibility, tags or types. The returned message list is discarded.
            InsertOrMerge(tenantId, (SyncRequest)tenantConfig, new JArray((JToken)item), processingUnit: processingUnit);
        }

        /// <summary>
        /// Returns Item3 of the first entry for objectId when prop is "tags" and Item4 for any
        /// other prop. When no entry matches, it returns an empty string.
        /// </summary>
        private static string GetTagOrTypeExtension(IEnumerable<KeyValuePair<string,(string,string,string,string)>> extensions,string objectId, string prop)
        {
            string value = "";
            foreach (var val in extensions.Where(kvp => kvp.Key == objectId))
            {
                value = prop=="tags" ? val.Value.Item3 : val.Value.Item4;
                break;

            }

            return value;
        }
        /// <summary>
        /// Finds the first key that equals propertyName ignoring case, and replaces its value only
        /// when the value's text is empty. The loop breaks right after the assignment, so
        /// enumeration of Keys does not go on after the dictionary has changed.
        /// </summary>
        private static void SetPropertyValue(string propertyName, IDictionary<string,object> propertyBag,string value)
        {
            foreach (var key in propertyBag.Keys)
            {
                if (key.Equals(propertyName,StringComparison.CurrentCultureIgnoreCase))
                {
                    if (string.IsNullOrEmpty(propertyBag[key].ToString()))
                    {
                        propertyBag[key] = value;
                        break;
                    }

                    break;
                }
            }
        }
        /// <summary>
        /// Does nothing without a userPrincipalName. Otherwise a user is marked external when the
        /// lower-cased principal name contains "#ext#", stored as "True" or "False". The principal
        /// name is then filled into givenName, surname and displayName wherever those are missing
        /// or empty.
        /// </summary>
        private static void ValidateUserProperties(IDictionary<string,object> properties)
        {
            if (properties.ContainsKey("userPrincipalName"))
            {
                var userUpn = properties["userPrincipalName"].ToString();
                var isExternalUser = userUpn.ToLower().Contains("#ext#");
                // The current callers may have set the flag already, to the same value.
                properties["IsExternalUser"] = isExternalUser.ToString();
                if (properties.ContainsKey("givenName"))
                {
                    SetPropertyValue("givenName", properties, userUpn);
                }
                else
                {
                    properties.Add("givenName", userUpn);
                }
                if(properties.ContainsKey("surname"))
                {
                    SetPropertyValue("surname", properties, userUpn);
                }
                else {
                    properties.Add("surname", userUpn);
                }
                if(properties.ContainsKey("displayName"))
                {
                    SetPropertyValue("displayName", properties, userUpn);
                }
                else
                {
                    properties.Add("displayName", userUpn);
                }
            }
        }
        /// <summary>
        /// akkey is PartitionKey followed by RowKey, so tenant "t1" and object "u1" give "t1u1". It
        /// is added only when missing. updatedon is set to the local clock when missing. Both
        /// checks ignore case when map was built case-insensitively, as all callers here build it.
        /// </summary>
        private static void AddKeyField(Dictionary<string, object> map)
        {

            if (!map.ContainsKey("akkey"))
            {
                map.Add("akkey", $"{map["PartitionKey"]}{map["RowKey"]}");
            }
            if (!map.ContainsKey("updatedon"))
            {
                map.Add("updatedon",DateTime.Now);
            }
        }
        /// <summary>
        /// Removes PartitionKey and RowKey from the caller's content dictionary, and turns every
        /// other value into text, so a null value throws NullReferenceException. Dots are stripped
        /// from field names as in InsertOrMerge, and the row is written to _table.
        /// </summary>
        public void MergeData(string tenantId, Dictionary<string, object> content, object tenantConfig)
        {
            var map = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
                {
                    {"PartitionKey",content["PartitionKey"].ToString()},
                    {"RowKey",content["RowKey"].ToString()}
                };

            content.Remove("PartitionKey");
            content.Remove("RowKey");

            foreach (var field in content)
            {
                map.Add(field.Key.Replace(".", ""), field.Value.ToString());
            }
            AddKeyField(map);

            ExecuteStatement(map);
            ConsoleLogger.ShowSuccess($"Processed: {map["PartitionKey"]}-{map["RowKey"]}");
        }

        /// <summary>
        /// Writes content to _table as given, with no akkey, so the instance must have been built
        /// for the bookmark table. The updatedon check is exact on the caller's dictionary, so an
        /// "UpdatedOn" key in another case gets a second updatedon entry.
        /// </summary>
        public void SetBookmark(string tenantId, Dictionary<string, object> content)
        {
            if (!content.ContainsKey("updatedon"))
            {
                content.Add("updatedon", DateTime.Now);
            }

            ExecuteStatement(content);
        }

        /// <summary>
        /// Builds and runs one INSERT into _table with every key of content as a column. Columns
        /// not listed keep their stored values, because Cassandra's INSERT overwrites only the
        /// columns it names.
        /// </summary>
        private void ExecuteStatement(Dictionary<string, object> content)
        {
            // Map keys are lower-cased to match the cache. If any key is not yet a column,
            // AddColumnIfNotExists adds it and reloads the cache before the INSERT.
            if (content.Keys.Select(s => s.ToLowerInvariant()).ToArray().Except(_columns.Keys).Count() > 0)
            {
                AddColumnIfNotExists(content);
            }

            var placeholders = content.Keys.Select(i => '?').ToList();

            // Identifiers are quoted in lower case, so the names always match the schema. A key
            // "UserPrincipalName" becomes the column "userprincipalname".
            var dml = $"INSERT INTO {_table}(" + string.Join(',', content.Keys.Select(QuoteIdentifier)) + ") VALUES(" +
                      string.Join(',', placeholders) + ")";
            // Keys and Values of the same unchanged Dictionary enumerate in the same order, so
            // each value binds to its column's placeholder. The statement is prepared on every
            // call, and a value whose .NET type does not fit the column's CQL type fails here.
            BoundStatement statement = _session.Prepare(dml).Bind(content.Values.ToArray());

            _session.Execute(statement);
        }

        /// <summary>
        /// Every missing column is added as VARCHAR whatever its value holds. At the end the cache
        /// is reloaded, so the next ExecuteStatement sees the new columns.
        /// </summary>
        private void AddColumnIfNotExists(Dictionary<string, object> content)
        {
            foreach (var field in content.Keys)
            {
                // Keys are compared with dots removed and in lower case, the same form
                // QuoteIdentifier gives the column.
                if (!_columns.Keys.Contains(field.Replace(".", "").ToLower()))
                {
                    var dml = $"ALTER TABLE {_table} ADD {QuoteIdentifier(field.Replace(".", ""))}  VARCHAR";
                    try
                    {
                        _session.Execute(dml);
                    }
                    catch (InvalidQueryException)
                    {
                        // Another writer (a job running beside this one) may have added the
                        // column since the cache was read; only a column still missing fails.
                        ExtractColumns();
                        if (!_columns.ContainsKey(field.Replace(".", "").ToLower()))
                            throw;
                    }
                }
            }

            ExtractColumns();
        }
        /// <summary>
        /// Lower-cases the name, doubles any embedded quote, and wraps it in double quotes. Because
        /// unquoted names in the CREATE TABLE statements are stored in lower case, "RowKey" quoted
        /// here matches the stored column rowkey.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Reads the column names and types of _table in the configured keyspace from
        /// system_schema.columns. A fresh dictionary replaces the old one, so a table that does not
        /// exist leaves the cache empty.
        /// </summary>
        private void ExtractColumns()
        {
            var query = "SELECT column_name, type FROM system_schema.columns " +
                        " WHERE keyspace_name = ? " +
                        " AND table_name = ?";

            _columns = new Dictionary<string, string>();

            var rows = _session.Execute(new SimpleStatement(query, _syncRequest.StorageConfiguration.ExternalConnection.Database, _table));

            foreach (var row in rows)
            {
                _columns.Add(row["column_name"].ToString(), row["type"].ToString());
            }

        }

        /// <summary>
        /// Returns the row with this key as a dictionary of lower-case column names to values, or
        /// an empty dictionary when there is none. Unlike ReadJsonRows, the keys here compare with
        /// case.
        /// </summary>
        public object GetData(string partitionKey, string rowKey, object tenantConfig)
        {
            var query = $"SELECT json * FROM {_table}" +
                        " WHERE RowKey = ?" +
                        " AND PartitionKey = ?" +
                        " LIMIT 1";

            var item = new Dictionary<string, object>();
            var rows = _session.Execute(new SimpleStatement(query, rowKey, partitionKey)).GetRows();
            foreach (var row in rows)
            {
                // With SELECT JSON, the single column of each row is the whole row as JSON text.
                item = JsonConvert.DeserializeObject<Dictionary<string,object>>(row[0].ToString());
                
            }

            return item;
        }
        /// <summary>
        /// "groups" also deletes membership rows whose groupId is the group, and "users" deletes
        /// membership rows whose RowKey is the user. "persona" deletes only persona rows. Any other
        /// type only writes the two console lines.
        /// </summary>
        public void DeleteEntity(string tenantId, string objectId, string type, object tenantConfig)
        {
            ConsoleLogger.ShowNormal($"Deleting:{type}-{objectId}");
            switch (type)
            {
                case "groups":
                    DeleteEntity(_syncRequest.StorageConfiguration.TableName.Groups, "RowKey", objectId);
                    DeleteUserGroups(tenantId, "groupId", objectId, 0, tenantConfig);
                    break;
                case "users":
                    DeleteEntity(_syncRequest.StorageConfiguration.TableName.Users, "RowKey", objectId);
                    DeleteUserGroups(tenantId, "RowKey", objectId, 0, tenantConfig);
                    break;
                case "persona":
                    DeleteEntity(_syncRequest.StorageConfiguration.TableName.Persona, "RowKey", objectId);
                    break;
            }

            ConsoleLogger.ShowSuccess($"Deleting:{type}-{objectId}");
        }

        /// <summary>
        /// Rows are matched on the column alone; the time stamp is not looked at.
        /// </summary>
        public void DeleteUserGroups(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            DeleteEntity(_syncRequest.StorageConfiguration.TableName.UserGroups, columnName, value);
        }

        public void DeleteNestedGroups(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            // Uses the same single-column delete as DeleteUserGroups, on the nested-group table,
            // with the same condition that the column be RowKey or indexed.
            DeleteEntity(_syncRequest.StorageConfiguration.TableName.NestedGroups, columnName, value);
        }

        public void DeleteUserPersonas(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            DeleteEntity(_syncRequest.StorageConfiguration.TableName.Persona, columnName, value);
        }

        /// <summary>
        /// Works on the table chosen at construction.
        /// </summary>
        public void DeleteMatchingEntities(string tenantId, string columnName, string value, string type, object tenantConfig)
        {
            DeleteEntity(_table, columnName, value);
        }

        /// <summary>
        /// Writes each content in turn with its own INSERT through the given CassandraStorage, or
        /// this one. Nothing is awaited, so all rows are written before the returned task
        /// completes. Each content loses its PartitionKey and RowKey keys. The other values keep
        /// their own types rather than being turned into text as in MergeData.
        /// </summary>
        public async Task MergeBatchDataAsync(string tenantId, List<Dictionary<string, object>> contents, object tenantConfig, object table = null, string procesingUnit = "group")
        {
            // A passed table is another CassandraStorage instance, whose table and column cache
            // the rows are written through.
            if (table == null)
            {
                table = this;
            }

            // Counts the rows written, for the progress line only.
            var counter = 0;
            foreach (var content in contents)
            {
                var map = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                var partitionKey = content["PartitionKey"].ToString();
                map.Add("PartitionKey", content["PartitionKey"].ToString());
                map.Add("RowKey", content["RowKey"].ToString());
                
                content.Remove("PartitionKey");
                content.Remove("RowKey");

                foreach (var field in content)
                {
                    map.Add(field.Key.Replace(".", ""), field.Value);
                }
                AddKeyField(map);

                ((CassandraStorage)table).ExecuteStatement(map);
                counter++;
                ConsoleLogger.ShowSuccess($"Processed: {procesingUnit} batch {counter} for partitionKey:{partitionKey}...");
                ConsoleLogger.ShowError("Need to work on Batch");
            }
        }

        public bool IsAzureTableStorage()
        {
            return false;
        }

        /// <summary>
        /// Returns the live cache of column name to CQL type, not a copy. ExtractColumns replaces
        /// the cache rather than clearing it, so a dictionary returned earlier keeps its old
        /// contents.
        /// </summary>
        public object GetFields(object tenantConfig, string tenantId = null)
        {
            return _columns;
        }

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string tenantId, string personaName,GenericPropertyQueryCriteria queryCriteria, object tenantConfig)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            IQueryRequestBuilder<DocumentDbQueryRequest> queryRequestBuilder = new DocumentDbQueryRequestBuilder(queryCriteria);
            queryRequestBuilder.Build(out Expression outputExpression);
            var result = new List<Dictionary<string, object>>();
            stopwatch.Stop();
            return new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(result, result.Count,(int)stopwatch.ElapsedMilliseconds);
        }

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string tenantId, string personaName, string siteId, GenericPropertyQueryCriteria queryCriteria, object tenantConfig)
        {
            return await GetMatchedObjects(tenantId, personaName, queryCriteria, tenantConfig);
        }

        /// <summary>
        /// The tenant's rows of the table whose column equals value; with a time stamp (Unix
        /// seconds) other than 0, only rows last written before it.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetMatchedObjects(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            // A field no row was written with is not a column yet, and matches nothing.
            ExtractColumns();
            // Reloads the cache first, so a column added by another instance or process since
            // construction is found. Column names in the cache are lower case, hence the
            // lower-cased lookup.
            if (!_columns.ContainsKey(columnName.ToLowerInvariant()))
                return new List<Dictionary<string, object>>();
            // The column name is not quoted, so CQL folds it to lower case. PartitionKey is a
            // clustering column, so filtering on it without the row key needs ALLOW FILTERING.
            var query = $"SELECT JSON * FROM {_table} WHERE {columnName} = ? AND PartitionKey = ?";
            // A timeStamp of 0 applies no time bound. Any other value is converted to a date-time
            // and compared against updatedon.
            return timeStamp == 0
                ? ReadJsonRows(new SimpleStatement(query + " ALLOW FILTERING", value, tenantId))
                : ReadJsonRows(new SimpleStatement(query + " AND updatedon < ? ALLOW FILTERING", value, tenantId, Utility.GetCurrentDateTimeOffset(timeStamp)));
        }

        /// <summary>
        /// Always reads the persona table, whatever _table is. The persona-name and site-id column
        /// names come from the configured field names, and rows must match the tenant, the persona
        /// and the site.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetAllPersonaObjects(string tenantId, string personaName, string siteId, object tenantConfig)
        {
            var fields = _syncRequest.StorageConfiguration.Fields;
            var query = $"SELECT JSON * FROM {_syncRequest.StorageConfiguration.TableName.Persona} WHERE PartitionKey = ? AND {fields.PersonaName} = ? AND {fields.SiteId} = ? ALLOW FILTERING";
            return ReadJsonRows(new SimpleStatement(query, tenantId, personaName, siteId));
        }

        /// <summary>
        /// The rows of the table chosen at construction whose column equals value, as groups.
        /// </summary>
        public IEnumerable<GroupEntity> Read(string columnName, string value)
        {
            // The query runs at once, because ReadJsonRows builds its list eagerly. Only the
            // GroupEntity objects are made lazily as the result is enumerated.
            return ReadJsonRows(new SimpleStatement($"SELECT JSON * FROM {_table} WHERE {columnName} = ? ALLOW FILTERING", value)).Select(row => new GroupEntity(row));
        }

        /// <summary>
        /// query is a CQL condition on the table chosen at construction.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetMatchedObjects(string query)
        {
            return ReadJsonRows(new SimpleStatement($"SELECT JSON * FROM {_table} WHERE {query} ALLOW FILTERING"));
        }

        /// <summary>
        /// SELECT JSON rows as dictionaries; the columns come back in lower case, so keys match
        /// without regard to case.
        /// </summary>
        private List<Dictionary<string, object>> ReadJsonRows(IStatement statement)
        {
            // Each row's JSON text is parsed with Json.NET. The result is copied into a
            // case-insensitive dictionary, so "RowKey" finds the stored rowkey. Nested values come
            // back as Json.NET tokens.
            return _session.Execute(statement)
                .Select(row => new Dictionary<string, object>(JsonConvert.DeserializeObject<Dictionary<string, object>>(row[0].ToString()), StringComparer.InvariantCultureIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Cassandra reports no request charge, so the metric is always 0.
        /// </summary>
        public AkMetrics CompleteProcess(string tenantId)
        {
            return new AkMetrics { RequestCharge = 0 };
        }

        /// <summary>
        /// Every merge is written when it is made, so nothing is held back here.
        /// </summary>
        public void RunMergeStorageTask()
        {
        }

        /// <summary>
        /// Raw indexing and stale-data removal are not offered by this storage.
        /// </summary>
        public List<string> GetUniqueIds(string tenantId, object tenantConfig)
        {
            throw new NotSupportedException();
        }

        public void RemoveStaleData(string tenantId, List<string> uniqueIds, string property, string indexName)
        {
            throw new NotSupportedException();
        }

        public void RemoveObjects(string startswith)
        {
        }

        /// <summary>
        /// Returns the fixed storage name held in _dataSourcetype.
        /// </summary>
        public string GetDataSourceType()
        {
            return _dataSourcetype;
        }
    }
}
