/*
 * Stores and retrieves documents in a Cosmos-style store by passing queries and write batches to a
 * DbClient. Field names for the partition key, row key, Id and generated key come from the
 * configuration held in _syncRequest, and every method reads them there. Reads either return a
 * whole result set or a page plus a continuation token. Merges rewrite each row so its key fields
 * come first, add derived key fields, and send rows in groups of ten. Deletes first query the
 * matching documents, then remove them one by one.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using StringComparer = System.StringComparer;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.Cosmos
{
    public class AssetsStorage : IAssetsStorage
    {
        #region Constants
        private const string KeyDataSourceType = "CosmosDocumentDB";
        private const int SamplingPageCount = 1000;
        #endregion

        #region Local Fields
        private readonly int _samplingCount = SamplingPageCount;
        private readonly DbClient _dbClient;
        private readonly FetchPropertyList _fetchPropertyList;
        private readonly ILogger _log;
        /// <summary>
        /// Supplies the configured field names that every method uses to read and write key fields.
        /// </summary>
        private readonly EnvironmentConfiguration _syncRequest;
        private readonly string _targetEntity;
        private readonly TenantConfig _tenant;
        #endregion

        #region Constructor
        /// <summary>
        /// Forwards keyPrefix to DbClient. Throws ArgumentNullException for a null configuration or
        /// a null or empty targetEntity; the logger and entity name are assigned before these
        /// checks.
        /// </summary>
        public AssetsStorage(EnvironmentConfiguration configuration, string targetEntity, string keyPrefix,
            ILogger log)
        {
            _log = log;
            _targetEntity = targetEntity;

            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));

            if (string.IsNullOrEmpty(targetEntity))
            {
                throw new ArgumentNullException(nameof(targetEntity));
            }

            _dbClient = new DbClient(configuration.StorageConfiguration, targetEntity, keyPrefix, log);
        }

        /// <summary>
        /// Same validation as the other constructor, but builds the DbClient without a key prefix.
        /// </summary>
        public AssetsStorage(EnvironmentConfiguration configuration, string targetEntity, ILogger log)
        {
            _log = log;
            _targetEntity = targetEntity;

            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));

            if (string.IsNullOrEmpty(targetEntity))
            {
                throw new ArgumentNullException(nameof(targetEntity));
            }

            _dbClient = new DbClient(configuration.StorageConfiguration, targetEntity, log);
        }
        #endregion

        #region Interface Implementation


        /// <summary>
        /// Each row must contain the partition and row key fields, or the indexer throws
        /// KeyNotFoundException. Example: 25 rows are sent as batches of 10, 10 and 5, logged as
        /// batch 1, batch 2 and last batch 3. An empty list sends nothing.
        /// </summary>
        public async Task MergeDocumentBatchDataAsync(List<Dictionary<string, object>> contents, dynamic table = null, string procesingUnit = "aiassets")
        {
            _log.LogInformation($"MergeBatchDataAsync: process started for procesingUnit {procesingUnit} ");
            int count = 0;
            var batchedContent = new List<Dictionary<string, object>>();
            // With a table argument, its _dbClient member is resolved at runtime through dynamic
            // binding, so that object must expose such a member or the call fails when it runs.
            table = table == null ? _dbClient : table._dbClient;

            string partitionKey = string.Empty;
            foreach (var content in contents)
            {
                // The copy is case-insensitive, so Add below throws if the caller's row holds two
                // keys that differ only by case.
                var tmp = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                // Holds the last row's value, so each batch log shows the partition key of the
                // final row added.
                partitionKey = content[_syncRequest.StorageConfiguration.Fields.PartitionKey].ToString();
                tmp[_syncRequest.StorageConfiguration.Fields.PartitionKey] = partitionKey;
                tmp[_syncRequest.StorageConfiguration.Fields.RowKey] = content[_syncRequest.StorageConfiguration.Fields.RowKey].ToString();
                // Both keys are removed from the caller's dictionary, which changes the input, so
                // the copy loop does not Add them a second time and throw.
                content.Remove(_syncRequest.StorageConfiguration.Fields.PartitionKey);
                content.Remove(_syncRequest.StorageConfiguration.Fields.RowKey);
                foreach (var item in content)
                {
                    tmp.Add(item.Key, item.Value);
                }

                // Runs after the row key is copied, because the generated key is derived from it.
                AddDocumentKeyField(tmp, _syncRequest.StorageConfiguration.Fields);
                batchedContent.Add(tmp);
                if (batchedContent.Count == 10)
                {
                    count++;
                    await table.BulkMergeDataAsync(batchedContent, 1);
                    _log.LogInformation($"Processed: {procesingUnit} batch {count} for partitionKey:{partitionKey}...");
                    batchedContent = new List<Dictionary<string, object>>();
                }
            }

            // Sends the remainder of fewer than ten rows.
            if (batchedContent.Count > 0)
            {
                await table.BulkMergeDataAsync(batchedContent, 1);
                _log.LogInformation($"Processed: {procesingUnit} last batch {count + 1} for partitionKey:{partitionKey}...");
            }
        }

        /// <summary>
        /// Matches documents on one field, then deletes each by its Id and partition key values.
        /// Progress is logged every SamplingPageCount deletions.
        /// </summary>
        public async Task<List<string>> DeleteDocumentData(string key, object value, string type = null)
        {
            _log.LogInformation($"DeleteData: process started for key = {key}; value = {value}; type = {type}");
            var deletedEntities = new List<string>();

            // The field name goes into the query as given; only the value is formatted. Example:
            // key status with value 42 gives c.status = 42, and the value O'Neil gives 'O\'Neil'.
            var query = $@"SELECT * FROM c WHERE c.{key} = {FormatQueryLiteral(value)}";

            var results = await _dbClient.GetDataAsync(query, 1);

            var totalEvents = results.Count;
            var eventIterator = 0;

            foreach (var eventItem in results)
            {
                eventIterator++;
                // Blocks on each delete in turn, so deletes run one at a time; a failure surfaces
                // wrapped in an AggregateException and stops the loop.
                _dbClient.DeleteById(eventItem[_syncRequest.StorageConfiguration.Fields.Id].ToString(), eventItem[_syncRequest.StorageConfiguration.Fields.PartitionKey].ToString()).Wait();
                // Example: 2500 matches log at 1000 and 2000, followed by the total line.
                if (eventIterator % SamplingPageCount == 0)
                {
                    _log.LogInformation($"Deleted records {eventIterator} / {totalEvents}");

                    if (!string.IsNullOrEmpty(type))
                    {
                        deletedEntities.Clear();
                    }
                }
            }
            _log.LogInformation($"Total records processed - {totalEvents}");
            return deletedEntities;
        }

        public async Task<List<Dictionary<string, object>>> GetMatchedDocuments(string columnName, string value)
        {
            _log.LogInformation("GetMatchedObjects: process started");
            // The value is escaped and quoted, so it is always compared as a string; the column
            // name is inserted unescaped.
            var query = $@"SELECT * FROM c WHERE c.{columnName} = '{EscapeQueryValue(value)}'";
            _log.LogInformation("GetMatchedObjects: " + query);
            return await _dbClient.GetDataAsync(query, 1);
        }

        /// <summary>
        /// Runs the caller's query text exactly as given.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> GetMatchedDocuments(string query)
        {
            _log.LogInformation("GetMatchedObjects: process started for query " + query);
            return await _dbClient.GetDataAsync(query, 1);
        }

        public async Task<Dictionary<string, object>> GetMatchedDocument(string query, bool includeEntityType = false)
        {
            return await _dbClient.GetSingleDataAsync(query, 1, includeEntityType);
        }

        /// <summary>
        /// Pass an empty or null token for the first page, then pass back the returned token to get
        /// the next page. Logs only record whether a token is present.
        /// </summary>
        public async Task<(List<Dictionary<string, object>>, string)> GetMatchedDocumentsWithContinuationToken(string continuationToken, string columnName, string value)
        {
            _log.LogInformation($"GetMatchedDocumentsWithContinuationToken: process started for continuationToken has value = {!string.IsNullOrEmpty(continuationToken)}; columnName = {columnName}; value = {value}");
            var query = $@"SELECT * FROM c WHERE c.{columnName} = '{EscapeQueryValue(value)}'";
            _log.LogInformation("GetMatchedDocumentsWithContinuationToken: " + query);
            var results = await _dbClient.GetDataByContinuationToken(query, continuationToken, 1);
            _log.LogInformation($"GetMatchedDocumentsWithContinuationToken: process completed and continuationToken has value = {!string.IsNullOrEmpty(results.Item2)}; columnName = {columnName}; value = {value}");
            return results;
        }

        public async Task<(List<Dictionary<string, object>>, string)> GetMatchedDocumentsWithContinuationToken(string query, string continuationToken)
        {
            _log.LogInformation($"GetMatchedDocumentsWithContinuationToken: process started for continuationToken has value = {!string.IsNullOrEmpty(continuationToken)}; query = {query}");
            _log.LogInformation("GetMatchedDocumentsWithContinuationToken: " + query);
            var results = await _dbClient.GetDataByContinuationToken(query, continuationToken, 1);
            _log.LogInformation($"GetMatchedDocumentsWithContinuationToken: process completed and continuationToken has value = {!string.IsNullOrEmpty(results.Item2)}");
            return results;
        }

        /// <summary>
        /// Reads the partition key from content only after the upsert, so a missing field throws
        /// KeyNotFoundException once the write has already happened.
        /// </summary>
        public async Task UpsertDataAsync(Dictionary<string, object> content)
        {
            _log.LogInformation("UpsertDataAsync: process started");
            await _dbClient.UpsertDocumentStatusAsync(content);
            _log.LogInformation($"UpsertDataAsync: Id {_syncRequest.StorageConfiguration.Fields.Id} and PartitionKey {content[_syncRequest.StorageConfiguration.Fields.PartitionKey]} - Process Completed");
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Fills the generated key from the row key when it is absent, then sets Id to that key
        /// when Id is absent. Existing values are kept, and the order matters because Id reads the
        /// generated key.
        /// </summary>
        private static void AddDocumentKeyField(IDictionary<string, object> map, PeopleDataKeyFields keyFields)
        {
            if (!map.ContainsKey(keyFields.AkKey))
            {
                map.Add(keyFields.AkKey, Utility.GeneratePropertyKey(map[keyFields.RowKey].ToString()));
            }

            if (!map.ContainsKey(keyFields.Id))
            {
                map.Add(keyFields.Id, $"{map[keyFields.AkKey]}");
            }
        }

        private static string EscapeQueryValue(string value)
        {
            // Backslashes are doubled first so the backslash added before each quote is not
            // doubled. Example: a\'b becomes a\\\'b. A null value stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Turns a value into a query literal: null and booleans as keywords, numbers unquoted,
        /// everything else escaped and quoted.
        /// </summary>
        private static string FormatQueryLiteral(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case bool b:
                    return b ? "true" : "false";
                case string s:
                    return $"'{EscapeQueryValue(s)}'";
                case int or long or short or byte or sbyte or uint or ulong or ushort or float or double or decimal:
                    // Invariant culture keeps the decimal point, so 1.5 is written as 1.5 whatever
                    // the server's culture.
                    return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
                default:
                    // Other types, such as a Guid or DateTime, are converted to invariant text and
                    // compared as strings.
                    return $"'{EscapeQueryValue(Convert.ToString(value, CultureInfo.InvariantCulture))}'";
            }
        }
        #endregion

    }
}
