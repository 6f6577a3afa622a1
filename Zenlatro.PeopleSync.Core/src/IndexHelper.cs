/*
 * Wraps one Azure Search index for a sync request. The constructor builds clients from the
 * configured service name and API key and checks once whether the index exists. DeleteBatch
 * removes documents by key in batches and prints progress as it goes.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Azure;
using Azure.Search.Documents;
using Azure.Search.Documents.Indexes;
using Azure.Search.Documents.Indexes.Models;
using Azure.Search.Documents.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.PeopleSync.Core
{
    public class IndexHelper
    {
        private const string AzureSearchServiceUrl = "https://{0}.search.windows.net";

        public readonly bool Exists;

        /// <summary>
        /// These clients belong to each instance, like Exists, so every IndexHelper keeps
        /// its own index.
        /// </summary>
        private SearchClient _searchClient;
        private SearchIndexClient _searchIndexClient;

        /// <summary>
        /// Lists every index name on the service during construction, so creating an instance makes
        /// a network call. Exists is fixed at that moment and does not reflect indexes created
        /// later.
        /// </summary>
        public IndexHelper(SyncRequest syncRequest, string indexName)
        {
            // A full address (starting with "http") passes through; a service name is formatted into the service's address.
            var serviceName = syncRequest.StorageConfiguration.AzureSearchServiceName;
            var searchIndexUrl = new Uri(serviceName.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? serviceName : string.Format(AzureSearchServiceUrl, serviceName));
            var searchCred = new AzureKeyCredential(syncRequest.StorageConfiguration.AzureSearchServiceApiKey);
            _searchClient = new SearchClient(searchIndexUrl, indexName, searchCred);

            _searchIndexClient = new SearchIndexClient(searchIndexUrl, searchCred);
            var indexNames = _searchIndexClient.GetIndexNames();
            Exists = indexNames.Contains(indexName);
        }

        /// <summary>
        /// Does nothing when the index was absent at construction. Each id becomes a document whose
        /// only field is akkey. Full batches of 1000 are sent first, then any remainder. For
        /// example, 2500 ids give deletes of 1000, 1000 and 500, with progress 1000, 2000 and 2500
        /// of 2500. An empty list sends nothing.
        /// </summary>
        public void DeleteBatch(List<string> documents)
        {
            List<SearchDocument> list = new List<SearchDocument>();
            if (!Exists)
                return;
            var totalCount = documents.Count;
            var deletedCount = 0;
            foreach (var item in documents)
            {
                list.Add(new SearchDocument { { "akkey", item } });
                if (list.Count == 1000)
                {
                    deletedCount += list.Count;
                    _searchClient.DeleteDocuments(list);
                    list.Clear();
                    ConsoleLogger.ShowInfo($"Cleared {deletedCount} of {totalCount} documents...");
                }
            }

            if (list.Count > 0)
            {
                _searchClient.DeleteDocuments(list);
                ConsoleLogger.ShowInfo($"Cleared {deletedCount + list.Count} of {totalCount} documents...");
            }

        }
    }
}
