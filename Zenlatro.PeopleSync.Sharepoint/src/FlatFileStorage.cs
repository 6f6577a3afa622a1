/*
 * Keeps the people rows of one target entity as a JSON array of string-to-string maps in a file
 * under the upload folder, with the parsed rows cached in _tempStorage. The three-argument
 * constructor builds the file path, has _oFile create the file and loads the rows. InsertOrReplace
 * and MergeBatchDataAsync then replace or append rows in memory by their AkKey value.
 * RunMergeStorageTask or CompleteProcess writes the list back, and CompleteProcess also drops the
 * cache. Persona deletes rewrite the file at once, while the query methods read the file rather
 * than the cache, so they miss merges that are not yet written.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query.Json;
using Zenlatro.Common.Interfaces;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
namespace Zenlatro.PeopleSync.Sharepoint
{
    public class FlatFileStorage : IPeopleSyncStorage
    {
        #region Private Members
        /// <summary>
        /// Returned by GetDataSourceType as this storage's type name.
        /// </summary>
        private const string KeyDataSourceType = "FileStorage";
        private readonly string _filePath;
        private readonly string _folderPath;
        private readonly FlatFile _oFile;
        private readonly SyncRequest _syncRequest;
        /// <summary>
        /// Column names for PartitionKey, RowKey, ObjectId, AkKey and the persona fields, read from
        /// the storage configuration.
        /// </summary>
        private readonly PeopleDataKeyFields _keyFields;
        /// <summary>
        /// Null means not loaded yet. GetData fills it, it is cleared again by CompleteProcess,
        /// and a persona delete replaces it with the rows that survived.
        /// </summary>
        private List<Dictionary<string, string>> _tempStorage;

        #endregion Private Members


        #region Constructors
        /// <summary>
        /// Leaves _filePath and _tempStorage unset, so only members that do not touch them, such as
        /// CreateIfNotExists, can be used after this constructor alone.
        /// </summary>
        public FlatFileStorage(SyncRequest configuration)
        {
            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _keyFields = _syncRequest.StorageConfiguration.Fields;
            _folderPath = _syncRequest.StorageConfiguration.ExternalConnection.UploadPath;
            _oFile = new FlatFile();

        }

        /// <summary>
        /// With an empty targetEntity the folder is still created, but no file path is set and no
        /// rows are loaded.
        /// </summary>
        public FlatFileStorage(SyncRequest configuration, string targetEntity, string keyPrefix) : this(configuration)
        {
            if (string.IsNullOrEmpty(_folderPath))
            {
                throw new Exception("Please provide Valid Sharepoint Endpoint and Credentials to continue.");
            }
            // Create Folder Path
            if (!System.IO.Directory.Exists(_folderPath))
            {
                System.IO.Directory.CreateDirectory(_folderPath);
            }

            if (!string.IsNullOrEmpty(targetEntity))
            {
                _filePath = Path.Combine(_folderPath, targetEntity);

                _oFile.CreateFile(_filePath);

                // _tempStorage is still null here, so GetData reads and parses the file and fills
                // the cache.
                _tempStorage = GetData(_filePath);

            }
        }
        #endregion Constructors

        #region Methods
        public void CreateIfNotExists()
        {
            // Uses the configured Users table name, not the target entity given to the
            // constructor.
            _oFile.CreateFile(Path.Combine(_folderPath, _syncRequest.StorageConfiguration.TableName.Users));
        }
        public void DeleteBookmark(string tenantId, string appId, string key)
        {

        }
        /// <summary>
        /// Only the "persona" type changes data; the "groups" and "users" branches only log.
        /// </summary>
        public void DeleteEntity(string tenantId, string objectId, string type, object tenantConfig)
        {
            ConsoleLogger.ShowNormal("Deleting:" + type + "-" + objectId);
            if (type == "groups")
            {

            }
            else if (type == "users")
            {
            }
            else if (type == "persona")
            {

                // The cache is serialized when loaded, so deletes see merges that are not yet
                // written; otherwise the file text is used.
                var buffer = _tempStorage != null ? JsonConvert.SerializeObject(_tempStorage) : _oFile.ReadText(_filePath);
                buffer = string.IsNullOrEmpty(buffer.Trim()) ? "[]" : buffer;

                // The JSONPath filter keeps rows whose RowKey field differs from objectId; with
                // RowKey "RowKey" and objectId "42" it reads $.[?(@..RowKey != '42')].
                var objects = JArray.Parse(buffer).SelectTokens($"$.[?(@..{_keyFields.RowKey} != '{objectId}')]");
                var updatedPeople = new List<Dictionary<string, string>>();

                foreach (var item in objects)
                {
                    updatedPeople.Add(item.ToObject<Dictionary<string, string>>());
                }
                // The file is rewritten straight away with the rows that survived, including
                // merges still held in memory.
                _oFile.WriteText(_filePath, JsonConvert.SerializeObject(updatedPeople, Newtonsoft.Json.Formatting.Indented));

                // The cache keeps the surviving rows so later merges and CompleteProcess build on
                // them.
                _tempStorage = updatedPeople;
            }
            ConsoleLogger.ShowSuccess("Deleting:" + type + "-" + objectId);
        }

        public void DeleteUserGroups(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {


        }
        public void DeleteNestedGroups(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {


        }
        public void DeleteUserPersonas(string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {


        }



        public void DeleteMatchingEntities(string tenantId, string columnName, string value, string type, object tenantConfig)
        {

        }
        public string GetBookmark(string tenantId, Dictionary<string, object> content)
        {
            return string.Empty;
        }
        public object GetData(string partitionKey, string rowKey, object tenantConfig)
        {

            return string.Empty;

        }
        public object GetFields(object tenantConfig, string tenantId = null)
        {

            // Collects the union of column names across the cached rows; rows {a,b} and {b,c} give
            // a, b and c.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // Throws if the list is null, for example after CompleteProcess.
            // Every field is reported as type "string".
            foreach (var row in _tempStorage)
            {
                foreach (var key in row.Keys)
                {
                    if (!dictionary.ContainsKey(key))
                    {
                        dictionary.Add(key, "string");
                    }
                }
            }
            return dictionary;

        }
        public void InsertOrReplace(string tenantId, string processingUnit, dynamic item, object tenantConfig)
        {

            // The item must be a JToken whose values convert to strings, and it must carry the
            // ObjectId field, or the indexer throws.
            var t = ((JToken)item).ToObject<Dictionary<string, string>>();

            var rowKey = t[_keyFields.ObjectId];

            // PartitionKey is forced to tenantId and RowKey to the object id, so for tenant "t1"
            // and id "u9" AddKeyField sets AkKey to "t1u9" unless the item already had one.
            t[_keyFields.PartitionKey] = tenantId;
            t[_keyFields.RowKey] = rowKey;

            AddKeyField(t, _keyFields);

            var akKey = t[_keyFields.AkKey];
            // SingleOrDefault throws if two cached rows share the AkKey. Removing the match and
            // then adding puts the replaced row at the end of the list.
            var itemToDelete = _tempStorage.SingleOrDefault(t => t.ContainsKey(_keyFields.AkKey) && t[_keyFields.AkKey] == akKey);

            if (itemToDelete != null)
            {
                _tempStorage.Remove(itemToDelete);
            }
            _tempStorage.Add(t);
            ConsoleLogger.ShowSuccess("Processed: " + processingUnit + "-" + rowKey);



        }
        public bool IsAzureTableStorage()
        {
            return false;
        }
        public async Task MergeBatchDataAsync(string tenantId, List<Dictionary<string, object>> contents, object tenantConfig, object table = null, string procesingUnit = "groups")
        {
            // Round-trips the batch through JSON to get string-valued maps. Unlike
            // InsertOrReplace, PartitionKey and RowKey are not set here, so items without an AkKey
            // must already carry both for AddKeyField to build one.
            foreach (var item in JArray.Parse(JsonConvert.SerializeObject(contents, Newtonsoft.Json.Formatting.Indented)).ToObject<List<Dictionary<string, string>>>())
            {
                AddKeyField(item, _keyFields);
                var akKey = item[_keyFields.AkKey];
                var itemToDelete = _tempStorage.SingleOrDefault(t => t.ContainsKey(_keyFields.AkKey) && t[_keyFields.AkKey] == akKey);

                if (itemToDelete != null)
                {
                    _tempStorage.Remove(itemToDelete);
                }
                _tempStorage.Add(item);


            }
            // Nothing is written here; the rows reach the file only through RunMergeStorageTask or
            // CompleteProcess.
            await Task.Run(() =>
              {
                  return new Dictionary<string, string>();
              });
        }
        public void MergeData(string tenantId, Dictionary<string, object> mergeData, object tenantConfig)
        {
        }



        public void RemoveObjects(string startswith)
        {
        }

        public async Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string tenantId, string personaName, GenericPropertyQueryCriteria queryCriteria, object tenantConfig)
        {
            var sw = new Stopwatch();
            var relevantResults = new List<Dictionary<string, object>>();

            await Task.Run(() =>
            {
                // Takes the last '/' segment and splits it on '\': "a/site1\Sales Team" gives
                // siteId "site1" and persona "Sales Team". A segment without '\' makes the index 1
                // lookup throw.
                var names = personaName.Split('/');
                var n = names.Length;
                string siteId = names[n - 1].Split('\\')[0];
                string persona = names[n - 1].Split('\\')[1];
                sw.Start();
                // Reads the Users table file, not _tempStorage; a null table name becomes ""
                // before being joined to the folder.
                string tablePath = ConvertFullPath(_syncRequest.StorageConfiguration.TableName.Users??"");
                var buffer = _oFile.ReadText(tablePath);
                buffer = string.IsNullOrEmpty(buffer.Trim()) ? "[]" : buffer;
                var objects = JArray.Parse(buffer);

                // The query criteria are turned into a JSONPath filter built from the "@..",
                // "$.[?(" and ")]" pieces passed here.
                IQueryRequestBuilder<JsonQueryPathRequest> jsonQueryAdapter = new JsonQueryPathRequestBuilder(queryCriteria, "@..", "$.[?(", ")]");
                var jsonQueryPath = jsonQueryAdapter.Build(out Expression _);

                foreach (var item in objects.SelectTokens(jsonQueryPath.QueryText))
                {
                    var preProcessedUsers = new Dictionary<string, object>
                    {
                        { _keyFields.PartitionKey , tenantId??"" } ,

                        { $"TenantId" , tenantId??"" } ,

                        { _keyFields.RowKey, $"{siteId}-{persona.ToLower().Replace(" ","")}-{item[_keyFields.ObjectId]}" },
                        { _keyFields.UserId, $"{item[_keyFields.ObjectId]}" },
                        { _keyFields.SiteId, siteId},
                        {  _keyFields.PersonaName,persona },
                         { _keyFields.SoftDeleted,"false"}
                    };

                    // Copies only the configured persona properties that the row has and that do
                    // not clash with the key fields already added, as strings.
                    foreach (var property in _syncRequest.TenantConfiguration.FetchPropertyList.PersonaUserProperties)
                    {
                        if (item[property] != null && !preProcessedUsers.ContainsKey(property))
                            preProcessedUsers.Add(property, item[property].ToString());
                    }
                    relevantResults.Add(preProcessedUsers);
                }
            });
            sw.Stop();
            // The elapsed time covers reading, querying and mapping, not the splitting of
            // personaName.
            return new GenericPropertyQueryResponse<List<Dictionary<string, object>>>(relevantResults, relevantResults.Count, sw.ElapsedMilliseconds);
        }


        public void SetBookmark(string tenantId, Dictionary<string, object> content)
        {

        }

        public string GetDataSourceType()
        {
            return KeyDataSourceType;
        }

        public async Task<List<Dictionary<string, object>>> GetMatchedObjects(
                  string tenantId, string columnName, string value, long timeStamp, object tenantConfig)
        {
            var result = new List<Dictionary<string, object>>();
            await Task.Run(() =>
            {
                // Reads the file, not the cache, and an empty file yields an empty list.
                var buffer = _oFile.ReadText(_filePath);
                if (!string.IsNullOrEmpty(buffer.Trim()))
                {
                    // For column "Email" and value "x" the filter reads $.[?(@..Email == 'x')],
                    // matching the field at any depth.
                    foreach (var item in JArray.Parse(buffer).SelectTokens($"$.[?(@..{columnName} == '{value}')]"))
                    {
                        result.Add(item.ToObject<Dictionary<string, object>>());
                    }
                }
            });

            return result;
        }
        public AkMetrics CompleteProcess(string tenantId)
        {

            // An empty list is not written, so the file keeps what it held before.
            if (_tempStorage != null && _tempStorage.Count > 0)
            {
                _oFile.WriteText(_filePath, JsonConvert.SerializeObject(_tempStorage, Newtonsoft.Json.Formatting.Indented));
            }
            // Clearing the cache makes the next GetData read the file again, while merges and
            // GetFields, which do not reload, fail on the null list until then.
            _tempStorage = null;
            return new AkMetrics
            {
                RequestCharge = 0
            };

        }
        public Task<List<Dictionary<string, object>>> GetMatchedObjects(string query)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The tenant's rows of this entity for the persona and site, as held in memory or, when
        /// not loaded, as read from the file.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetAllPersonaObjects(string tenantId, string personaName, string siteId, object tenantConfig)
        {
            // GetData reloads the file if CompleteProcess cleared the cache. GetValueOrDefault
            // yields null for a missing column, so such rows match only a null argument.
            return await Task.Run(() => GetData(_filePath)
                .Where(row => row.GetValueOrDefault(_keyFields.PartitionKey) == tenantId
                              && row.GetValueOrDefault(_keyFields.PersonaName) == personaName
                              && row.GetValueOrDefault(_keyFields.SiteId) == siteId)
                .Select(row => row.ToDictionary(k => k.Key, k => (object)k.Value))
                .ToList());
        }

        /// <summary>
        /// Writes the rows held in memory to the file, keeping them for later merges.
        /// </summary>
        public void RunMergeStorageTask()
        {
            if (_tempStorage != null && _tempStorage.Count > 0)
            {
                _oFile.WriteText(_filePath, JsonConvert.SerializeObject(_tempStorage, Newtonsoft.Json.Formatting.Indented));
            }
        }
        #endregion Methods

        #region Private Methods
        /// <summary>
        /// The filePath argument is used only when nothing is cached; otherwise the cached list is
        /// returned as is.
        /// </summary>
        private List<Dictionary<string, string>> GetData(string filePath)
        {
            if (_tempStorage != null)
                return _tempStorage;
            var buffer = _oFile.ReadText(filePath);
            buffer = string.IsNullOrEmpty(buffer.Trim()) ? "[]" : buffer;
            _tempStorage = JArray.Parse(buffer).ToObject<List<Dictionary<string, string>>>();
            return _tempStorage;
        }
        /// <summary>
        /// dynamic lets this work on Dictionary&lt;string,string&gt;. An existing AkKey is kept;
        /// otherwise PartitionKey and RowKey must both be present, or the indexer throws.
        /// </summary>
        private static void AddKeyField(dynamic map, PeopleDataKeyFields keyFields)
        {
            if (!map.ContainsKey(keyFields.AkKey))
            {
                map.Add(keyFields.AkKey, $"{map[keyFields.PartitionKey]}{map[keyFields.RowKey]}");
            }
        }

        private string ConvertFullPath(string filePath)
        {
            if (!filePath.ToUpper().StartsWith(_folderPath.ToUpper()))
            {
                filePath = Path.Combine(_folderPath, filePath);
            }
            return filePath;
        }


        #endregion Private Methods

        #region Old Methods
        public Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string tenantId, string personaName, string siteId, GenericPropertyQueryCriteria queryCriteria, object tenantConfig)
        {
            throw new NotImplementedException();
        }

        public List<string> GetUniqueIds(string tenantId, object tenantConfig)
        {
            throw new NotImplementedException();
        }

        public void RemoveStaleData(string tenantId, List<string> uniqueIds, string property, string indexName)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
