using System;
using System.Collections.Generic;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    /// <summary>
    /// Class Provides the Request Unit values if an azure table storage and metrics option is enabled.
    /// </summary>
    public class SyncMetrics
    {
        #region Private Members

        private readonly IPeopleSyncMetrics _metricsTable;

        private readonly SyncRequest _syncRequest;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for sync metrics class
        /// </summary>
        /// <param name="syncRequest">Sync Request instance.</param>
        public SyncMetrics(SyncRequest syncRequest)
        {
            _syncRequest = syncRequest;
            // The metrics source is chosen from the sync configuration, and the same request is
            // passed on so the store can read its storage settings.
            _metricsTable =
                Utility.GetMetricsSource(_syncRequest.SyncConfiguration, syncRequest, "metrics");
        }

        /// <summary>
        /// Saves the Azure search service index request unit value into the table storage.
        /// </summary>
        /// <param name="tenantId">Tenant Id.</param>
        /// <param name="requestUnit">Request unit value.</param>
        /// <param name="type">Request type. if this is updating the people then type should be <c>Index</c>, if query then type should be <c>Query</c></param>
        public void SaveRequestUnits(string tenantId, double requestUnit, string type)
        {
            // The row key is the current tick count, so each call adds a new row rather than
            // overwriting; two calls within the same tick on one tenant would produce the same
            // key.
            var valuesDictionary = new Dictionary<string, object>
                                   {
                                       { _syncRequest.StorageConfiguration.Fields.PartitionKey, tenantId },
                                       { _syncRequest.StorageConfiguration.Fields.RowKey, $"{DateTimeOffset.Now.Ticks}" },
                                       { "MachineName", Environment.MachineName },
                                       { "ApplicationName", "PeopleSync" },
                                       { "MetricsType", "RU" }, { "Type", type }, { "RequestUnit", requestUnit }, { "DateTime", DateTimeOffset.Now }
                                   };

            // Rows are partitioned by tenant id, so one tenant's request-unit history can be read
            // from a single partition.
            _metricsTable.SaveRequestUnit(tenantId, valuesDictionary);

            ConsoleLogger.ShowSuccess(
                                      $"{type} - Request Unit saved, with value of {requestUnit} for Tenant Id {tenantId}");
        }

        #endregion
    }
}
