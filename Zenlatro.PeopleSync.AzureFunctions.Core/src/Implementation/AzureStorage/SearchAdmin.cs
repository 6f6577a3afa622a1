/*
 * Fans search index administration out to one AzureSearchService for each search configuration in
 * the environment. It shares the storage configuration and logger with each service. Index
 * creation, document deletion and index deletion run on each service in turn, with the tenant's
 * SearchIndexSuffix passed as the index suffix. The two detail queries merge each service's index
 * descriptions into one map keyed by service name, then by index.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureStorage
{
    public class SearchAdmin : ISearchAdmin
    {
        private readonly EnvironmentConfiguration _config;
        private ILogger _log = null;
        /// <summary>
        /// The list is filled once in the constructor and fixes the set of services that every
        /// later call iterates.
        /// </summary>
        private readonly List<AzureSearchService> _searchServices = new List<AzureSearchService>();

        public SearchAdmin(EnvironmentConfiguration configuration, ILogger log)
        {
            _log = log;
            _config = configuration ?? throw new ArgumentNullException(nameof(configuration));
            foreach (var searchConfig in _config.SearchConfigurations)
            {
                _searchServices.Add(new AzureSearchService(searchConfig, _config.StorageConfiguration, log));
            }
        }

        public void CreateUpdateIndex(List<TenantSchema> properties, TenantConfig tenant)
        {
            // The tenant's fetch properties are wrapped once and shared by every service, so all
            // indexes are built from the same property list.
            FetchPropertyList fetchPropertyList = new FetchPropertyList(tenant.FetchProperties);
            foreach (var searchService in _searchServices)
            {
                searchService.CreateUpdateIndex(properties, fetchPropertyList, tenant.SearchIndexSuffix);
            }
        }

        public void DeleteDocuments(TenantConfig tenant, string indexName, List<string> entries)
        {
            foreach (var searchService in _searchServices)
            {
                searchService.DeleteDocumentFromSearchIndex(tenant.SearchIndexSuffix, indexName, entries);
            }
        }

        public void DeleteIndexingResources(TenantConfig tenant)
        {
            foreach (var searchService in _searchServices)
            {
                searchService.DeleteIndex(tenant.SearchIndexSuffix);
            }
        }

        public Dictionary<string, Dictionary<string, SearchIndexOptions>> GetSearchIndexDetails(TenantConfig tenant, string indexName = null)
        {
            _log.LogInformation($"GetSearchIndexDetails: tenantid = {tenant.TenantId}; indexName = {indexName}");
            var results = new Dictionary<string, Dictionary<string, SearchIndexOptions>>();
            foreach (var searchService in _searchServices)
            {
                // Services can share a name. When a name repeats, only index keys not yet recorded
                // are added, so the first service's entry wins for a duplicate index. For example,
                // if services A and A' both report index "people", A's options are kept.
                if (results.ContainsKey(searchService.AzureSearchSericeName))
                {
                    foreach (var item in searchService.GetSearchIndexDetails(tenant.SearchIndexSuffix, indexName))
                    {
                        if (!results[searchService.AzureSearchSericeName].ContainsKey(item.Key))
                        {
                            results[searchService.AzureSearchSericeName].Add(item.Key, item.Value);
                        }
                    }
                }
                else
                {
                    results.Add(searchService.AzureSearchSericeName, searchService.GetSearchIndexDetails(tenant.SearchIndexSuffix, indexName));
                }

            }
            return results;
        }

        public Dictionary<string, Dictionary<string, SearchIndexOptions>> GetAiAssetsSearchIndexDetails(string indexName = null)
        {
            _log.LogInformation($"GetAiAssetsSearchIndexDetails: indexName = {indexName}");
            var results = new Dictionary<string, Dictionary<string, SearchIndexOptions>>();
            foreach (var searchService in _searchServices)
            {
                if (results.ContainsKey(searchService.AzureSearchSericeName))
                {
                    // string.Empty is passed where the tenant methods pass SearchIndexSuffix, so
                    // these lookups take no tenant suffix; the merge rules match
                    // GetSearchIndexDetails.
                    foreach (var item in searchService.GetSearchIndexDetails(string.Empty, indexName))
                    {
                        if (!results[searchService.AzureSearchSericeName].ContainsKey(item.Key))
                        {
                            results[searchService.AzureSearchSericeName].Add(item.Key, item.Value);
                        }
                    }
                }
                else
                {
                    results.Add(searchService.AzureSearchSericeName, searchService.GetSearchIndexDetails(string.Empty, indexName));
                }

            }
            return results;
        }
    }
}
