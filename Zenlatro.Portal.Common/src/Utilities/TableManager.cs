using Zenlatro.Common.Utilities;
using Zenlatro.Portal.Common.Interfaces;
using Azure;
using Azure.Data.Tables;
using Azure.Identity;

namespace Zenlatro.Portal.Common.Utilities
{
    /// <summary>
    /// Class to manage the rows of one storage table
    /// </summary>
    public class TableManager : ITableManager
    {
        private readonly TableClient _table;

        /// <summary>
        /// Manager class constructor; the table is created when missing
        /// </summary>
        /// <param name="ConnectionString">Storage Connection String</param>
        /// <param name="TableName">Table name</param>
        public TableManager(string ConnectionString, string TableName)
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new ArgumentNullException(nameof(ConnectionString), "Connection can't be empty");
            }

            if (string.IsNullOrEmpty(TableName))
            {
                throw new ArgumentNullException(nameof(TableName), "Table Name can't be empty");
            }
            // As in QueueManager: without an AccountKey the table URI is built from AccountName
            // and EndpointSuffix, and DefaultAzureCredential is used.
            if (CommonUtility.TryGetValueByKey(ConnectionString, ';', "AccountKey", out _))
            {
                _table = new TableClient(ConnectionString, TableName);
            }
            else
            {
                var connectionStringParts = Utility.ParseConnectionString(ConnectionString);
                Uri tableUri = new($"https://{connectionStringParts["AccountName"]}.table.{connectionStringParts["EndpointSuffix"]}");
                _table = new TableClient(tableUri, TableName, new DefaultAzureCredential());
            }
            _table.CreateIfNotExists();
        }

        /// <summary>
        /// First row matching the OData filter, or null
        /// </summary>
        public T RetrieveEntity<T>(string filter) where T : class, ITableEntity, new()
        {
            return _table.Query<T>(filter).FirstOrDefault();
        }

        /// <summary>
        /// The row with these keys, or null
        /// </summary>
        public T RetrieveEntity<T>(string partitionKey, string rowKey) where T : class, ITableEntity, new()
        {
            var response = _table.GetEntityIfExists<T>(partitionKey, rowKey);
            return response.HasValue ? response.Value : null;
        }

        /// <summary>
        /// Every row matching the OData filter
        /// </summary>
        public List<T> RetrieveEntities<T>(string filter) where T : class, ITableEntity, new()
        {
            return _table.Query<T>(filter).ToList();
        }

        /// <summary>
        /// The row whose RequestId is id, or null
        /// </summary>
        public T RetrieveEntityById<T>(string id) where T : class, ITableEntity, new()
        {
            return RetrieveEntity<T>($"RequestId eq '{id?.Replace("'", "''")}'");
        }

        public Response InsertOrMergeEntity<T>(T entity) where T : class, ITableEntity, new()
        {
            return _table.UpsertEntity(entity, TableUpdateMode.Merge);
        }

        public Response InsertOrReplaceEntity<T>(T entity) where T : class, ITableEntity, new()
        {
            return _table.UpsertEntity(entity, TableUpdateMode.Replace);
        }

        public Response DeleteEntity<T>(T entity) where T : class, ITableEntity, new()
        {
            return _table.DeleteEntity(entity.PartitionKey, entity.RowKey);
        }
    }
}
