/*
 * Writes sync metrics rows to an Azure table named by the caller. The two-argument constructor
 * picks credentials from the storage connection string: with an AccountKey segment it builds the
 * service client from the connection string itself, otherwise it builds the table endpoint from
 * AccountName and EndpointSuffix and signs in with DefaultAzureCredential. It then creates the
 * table if it is absent. SaveRequestUnit turns a field dictionary into a table entity keyed by the
 * configured partition and row key fields. The one-argument constructor, or an empty target
 * entity, leaves the table client null, so SaveRequestUnit needs the two-argument form with a
 * table name.
 */
using Zenlatro.Common.Exceptions;
using Zenlatro.Common.Utilities;
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Azure;
using Azure.Data.Tables;
using System;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Storage.AzureStorage
{
    public class Metrics : IPeopleSyncMetrics
    {
        private readonly SyncRequest _syncRequest;
        private readonly TableServiceClient _tableServiceClient;
        private readonly TableClient _tableClient;
        public Metrics(SyncRequest configuration)
        {
            _syncRequest = configuration;
        }
        public Metrics(SyncRequest configuration, string targetEntity) : this(configuration)
        {
            if (!string.IsNullOrEmpty(targetEntity))
            {
                // The AccountKey segment of the ';'-separated connection string decides between
                // shared-key and token authentication.
                if (CommonUtility.TryGetValueByKey(_syncRequest.StorageConfiguration.AzureStorageConnectionString, ';', "AccountKey", out var accessKey))
                {
                    var dictionaryQueueConnection = Utility.ParseConnectionString(_syncRequest.StorageConfiguration.AzureStorageConnectionString);
                    var protocol = dictionaryQueueConnection["DefaultEndpointsProtocol"];
                    var accountName = dictionaryQueueConnection["AccountName"];
                    var accountKey = dictionaryQueueConnection["AccountKey"];
                    var endPointSuffix = dictionaryQueueConnection["EndpointSuffix"];
                    TableSharedKeyCredential tableCredentials = new TableSharedKeyCredential(accountName, accountKey);
                    _tableServiceClient = new TableServiceClient(_syncRequest.StorageConfiguration.AzureStorageConnectionString);
                }
                else
                {
                    var dictionaryBlobConnection = Utility.ParseConnectionString(_syncRequest.StorageConfiguration.AzureStorageConnectionString);
                    var accountName = dictionaryBlobConnection["AccountName"];
                    var endPointSuffix = dictionaryBlobConnection["EndpointSuffix"];
                    Uri tableEndpoint = new Uri($"https://{accountName}.table.{endPointSuffix}");
                    var credential = new Azure.Identity.DefaultAzureCredential();
                    _tableServiceClient = new TableServiceClient(tableEndpoint, credential);
                }
                _tableClient = _tableServiceClient.GetTableClient(targetEntity);
                _tableClient.CreateIfNotExists();
            }
        }
        public void SaveRequestUnit(string tenantId, Dictionary<string, object> content)
        {
            var tableEntity = new TableEntity()
            {
                PartitionKey = content[_syncRequest.StorageConfiguration.Fields.PartitionKey].ToString(),
                RowKey = content[_syncRequest.StorageConfiguration.Fields.RowKey].ToString(),
            };
            // The key fields are removed so they are not written again as ordinary properties;
            // this changes the caller's dictionary.
            content.Remove(_syncRequest.StorageConfiguration.Fields.PartitionKey);
            content.Remove(_syncRequest.StorageConfiguration.Fields.RowKey);
            foreach (var key in content.Keys)
            {
                // Every remaining value is stored as its string form, so a null value throws here.
                tableEntity.Add(key, content[key].ToString());
            }
            // AddEntity inserts only, so a row whose partition and row key already exist makes the
            // call fail.
            _tableClient.AddEntity(tableEntity);
        }
    }
}
