/*
 * Checks that storage connection strings are configured, then uses a search admin client to report
 * when AI-assets indexers last finished. GetIndexerLastRun walks index details grouped by language
 * and returns the earliest indexer end time, or the current time if none is earlier.
 */
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public class DocumentVectorManager
    {
        private readonly string _dnsName;
        private readonly string _environment;
        private readonly ISearchAdmin _searchAdmin;

        public ConfigurationSettings Config { get; set; }

        public DocumentVectorManager(ConfigurationSettings config, string dnsName, string environment, ILogger log)
        {
            _dnsName = dnsName;
            _environment = environment;
            Config = config;
            // Both connection strings must be non-empty; otherwise construction throws before the
            // search admin is created.
            if (string.IsNullOrEmpty(Config.EnvironmentConfiguration.StorageConfiguration.AiAssetsStorageConnectionString) ||
                string.IsNullOrEmpty(Config.EnvironmentConfiguration.StorageConfiguration.AzureStorageConnectionString))
            {
                throw new Exception($"Key Vault Setup is not completed or Access denied for {_dnsName} - {_environment}.");
            }
            _searchAdmin = new AzureStorage.SearchAdmin(Config.EnvironmentConfiguration, log);
        }

        public DateTimeOffset GetIndexerLastRun(string indexName)
        {
            var indexDetails = _searchAdmin.GetAiAssetsSearchIndexDetails(indexName);
            // Seeded with the current time, so a result close to now means no indexer reported an
            // earlier end time.
            var startTime = DateTimeOffset.Now;
            foreach (var lang in indexDetails)
            {
                foreach (var indexdetail in lang.Value)
                {
                    // Keeps the minimum: with end times 10:00 and 09:30 and now 11:00, startTime
                    // ends at 09:30; entries without an end time are skipped.
                    startTime = indexdetail.Value.IndexerLastRunEndTime.HasValue && startTime > indexdetail.Value.IndexerLastRunEndTime.Value ? indexdetail.Value.IndexerLastRunEndTime.Value : startTime;
                }
            }
            return startTime;
        }
    }
}
