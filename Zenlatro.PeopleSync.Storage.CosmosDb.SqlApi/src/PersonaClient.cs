/*
 * Stores persona files as documents through a client bound to the root blob container, keyed by
 * the file name in the row key field and written to the fixed "PersonaFiles" partition. Lookups,
 * listings and deletes build query text with values escaped by EscapeLiteral. GetPersona reads the
 * content field as Base64 and deserializes it into query criteria. GetPersonaEntity creates a
 * second client for the users container on first use and matches one user's document against a
 * persona.
 */
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Storage.CosmosDb.SqlApi
{
    public class PersonaClient : IPeopleSyncPersona
    {
        private readonly DbClient _dbClient;
        private readonly StorageConfiguration _syncRequest;
        private DbClient _usersClient;

        public PersonaClient(StorageConfiguration syncRequest)
        {
            _syncRequest = syncRequest;
            _dbClient = new DbClient(_syncRequest, _syncRequest.RootBlobContainer, string.Empty);

        }
        public async Task DeleteFile(string tenantId, string fileName)
        {
            var queryString = $"SELECT * FROM c WHERE c.{_syncRequest.Fields.RowKey} = '{EscapeLiteral(fileName)}'";
            var items = await _dbClient.GetDataAsync(tenantId, queryString, 1);
            foreach (var item in items)
            {
                // Each matching document is deleted using its own id and partition key, one at a
                // time, with Wait blocking inside the async method.
                _dbClient.DeleteById(tenantId, item[_syncRequest.Fields.Id].ToString(), item[_syncRequest.Fields.PartitionKey].ToString()).Wait();
            }
        }

        public async Task<GenericPropertyQueryCriteria> GetPersona(string tenantId, string personaName)
        {

            string data = await ReadText(tenantId, personaName);
            // The stored content must be Base64 text, or FromBase64String throws a
            // FormatException; a null result throws an ArgumentNullException.
            return Serializer.Deserialize<GenericPropertyQueryCriteria>(Convert.FromBase64String(data));
        }

        public async Task<Dictionary<string, DateTime>> ListPersonas(string tenantId, string prefix)
        {
            string queryString = $"SELECT * FROM c WHERE StartsWith(c.{_syncRequest.Fields.RowKey}, '{EscapeLiteral(prefix)}')";
            var items = await _dbClient.GetDataAsync(tenantId, queryString, 1);
            var jsonFilesWithLastModified = new Dictionary<string, DateTime>();
            foreach (var item in items)
            {
                // This check repeats the prefix match ignoring case, and a null prefix throws
                // here.
                if (item[_syncRequest.Fields.RowKey].ToString().ToLower().StartsWith(prefix.ToLower()))
                {
                    // Add throws on a duplicate row key, and the time recorded is the listing time
                    // rather than a stored one.
                    jsonFilesWithLastModified.Add(item[_syncRequest.Fields.RowKey].ToString(), DateTime.Now);
                }
            }
            return jsonFilesWithLastModified;
        }

        public Task<string> ReadText(string tenantId, string fileName)
        {
            string queryString = $"SELECT * FROM c WHERE c.{_syncRequest.Fields.RowKey} = '{EscapeLiteral(fileName)}'";
            return _dbClient.GetValueAsync(tenantId, queryString, _syncRequest.Fields.Content, 1);
        }

        public async Task WriteText(string tenantId, string fileName, string content)
        {
            string queryString = $"SELECT * FROM c WHERE c.{_syncRequest.Fields.RowKey} = '{EscapeLiteral(fileName)}'";
            // An existing document's id is reused when found; when none is found, the id field is
            // left out of the upserted item.
            var id = await _dbClient.GetValueAsync(tenantId, queryString, _syncRequest.Fields.Id, 1);
            Dictionary<string, object> items = new();
            if (!string.IsNullOrEmpty(id))
            {
                items.Add(_syncRequest.Fields.Id, id);
            }
            items.Add(_syncRequest.Fields.RowKey, fileName);
            items.Add(_syncRequest.Fields.PartitionKey, "PersonaFiles");
            items.Add(_syncRequest.Fields.Content, content);
            await _dbClient.UpsertDataAsync(tenantId, items, 1);
        }

        /// <summary>
        /// The user's document (RowKey: the normalized user id) in the users container is matched
        /// against the persona's expression; a match gives one persona row: the keys, the persona
        /// and site, and the persona's selected columns the user has.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetPersonaEntity(string tenantId, object persona, string userId)
        {
            var info = (PersonaInfo)persona;
            var fields = _syncRequest.Fields;
            _usersClient ??= new DbClient(_syncRequest, Utility.GetTableName(_syncRequest.TableName.Users, _syncRequest), _syncRequest.TableIdentity.Users);
            var query = $"SELECT * FROM c WHERE c.{fields.RowKey} = @rowKey";
            var result = new List<Dictionary<string, object>>();
            // The row key is passed as the @rowKey parameter rather than escaped inline, with
            // userId normalized first.
            foreach (var data in await _usersClient.GetDataAsync(tenantId, query, 1, new Dictionary<string, object> { { "@rowKey", Utility.GetNormalizedAliasKey(userId) } }))
                if (Utility.GetPersonaRow(_syncRequest, tenantId, info, userId, JObject.FromObject(data), data.TryGetValue) is { } row)
                    result.Add(row);
            return result;
        }

        private static string EscapeLiteral(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the added escapes are not
            // doubled again; for example, O'Neil becomes O\'Neil, and null stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
