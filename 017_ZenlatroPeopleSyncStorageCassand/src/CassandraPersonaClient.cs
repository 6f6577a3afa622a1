using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Zenlatro.PeopleSync.Storage.Cassandra.Entities;

namespace Zenlatro.PeopleSync.Storage.Cassandra
{
    public class CassandraPersonaClient : IPeopleSyncPersona
    {
        private readonly SyncRequest _syncRequest;
        private readonly string _blobTable;
        private readonly CassandraConnection _blobContainer;

        public CassandraPersonaClient(SyncRequest syncRequest)
        {
            _syncRequest = syncRequest;
            _blobTable = syncRequest.RootBlobContainer;
            _blobContainer = new CassandraConnection(syncRequest, _blobTable);
        }

        /// <summary>
        ///     Retrieve List of Blob Files with the prefix provided
        /// </summary>
        public async Task<List<string>> ListPersonas(string blobPrefix)
        {
            var result = new List<string>();
            // The server-side ">" comparison only narrows the set; the StartsWith filter keeps
            // just keys that really begin with the prefix.
            result.AddRange(_blobContainer.Get<Results>("RowKey", blobPrefix, ">", "RowKey").Where(b => b.RowKey.StartsWith(blobPrefix)).Select(item => item.RowKey).ToList());
            return result;
        }

        /// <summary>
        ///     Retrieves GenericPropertyQueryCriteria based on provide the File Key
        /// </summary>
        public async Task<GenericPropertyQueryCriteria> GetPersona(string personaName)
        {
            // Personas are stored as base64 text in the content column and decoded before
            // deserializing.
            var query = $"SELECT content FROM {_blobTable} WHERE rowkey = '{CassandraConnection.EscapeValue(personaName)}' LIMIT 1";
            // A missing persona yields "", which decodes to an empty byte array before
            // deserializing.
            return Serializer.Deserialize<GenericPropertyQueryCriteria>(Convert.FromBase64String(_blobContainer.GetValue(query, "content")));
        }

        /// <summary>
        ///     Write Output to Storage
        /// </summary>
        public async Task WriteText(string fileName, string content)
        {
            // The file name serves as both row key and partition key, so each file is a single
            // row.
            var content1 = new Dictionary<string, object>
            {
                {"RowKey",fileName },
                {"PartitionKey",fileName },
                {"content",content }
            };

            // A content column the table lacks is added before the insert.
            _blobContainer.ExecuteStatement(content1);
        }

        /// <summary>
        ///     Read Output from Storage
        /// </summary>
        public async Task<string> ReadText(string fileName)
        {
            var query = $"SELECT content FROM {_blobTable} WHERE rowkey = '{CassandraConnection.EscapeValue(fileName)}' LIMIT 1";
            return _blobContainer.GetValue(query, "content");
        }

        /// <summary>
        ///     Delete File from Storage
        /// </summary>
        public async Task DeleteFile(string fileName)
        {
            // Deleting by row key alone must match the table's key layout or Cassandra rejects the
            // statement.
            var stmt = $"DELETE FROM {_blobTable} WHERE rowkey = '{CassandraConnection.EscapeValue(fileName)}'";
            _blobContainer.ExecuteScript(stmt);
        }
    }
}
