/*
 * Writes metric records for a tenant through a DbClient built from the sync request's storage
 * configuration. SaveRequestUnit fills in a missing id from the row key and then blocks until the
 * upsert finishes.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Storage.CosmosDb.SqlApi
{
    public class Metrics : IPeopleSyncMetrics
    {
        private readonly DbClient _dbClient;
        private readonly SyncRequest _syncRequest;
        private readonly string _targetEntity;

        public Metrics(SyncRequest configuration)
        {
            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _dbClient = new DbClient(configuration.StorageConfiguration);
        }

        /// <summary>
        /// Unlike the one-argument constructor, this one passes targetEntity and an empty string on
        /// to DbClient; targetEntity is not checked for null.
        /// </summary>
        public Metrics(SyncRequest configuration, string targetEntity)
        {
            _syncRequest = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _targetEntity = targetEntity;
            _dbClient = new DbClient(configuration.StorageConfiguration, targetEntity, string.Empty);
        }

        public void SaveRequestUnit(string tenantId, Dictionary<string, object> content)
        {
            // The row key is copied into the id only when no id is present, so a caller-supplied
            // id wins; content is changed in place, and a null content throws here.
            if (!content.ContainsKey(_syncRequest.StorageConfiguration.Fields.Id) && content.ContainsKey(_syncRequest.StorageConfiguration.Fields.RowKey))
            {
                content.Add(_syncRequest.StorageConfiguration.Fields.Id, content[_syncRequest.StorageConfiguration.Fields.RowKey]);
            }
            // Wait blocks the caller until the upsert completes, and a failure surfaces wrapped in
            // an AggregateException.
            _dbClient.UpsertDataAsync(tenantId, content, 1).Wait();
        }
    }
}
