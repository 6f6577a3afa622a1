/*
 * Implements ISearchAdmin for the Cassandra storage project, where each index, data source and
 * search service operation only writes an error message to the console through ConsoleLogger and
 * does nothing with its arguments. The constructor stores a sync request and an optional indexer
 * name. RunIndexer is the only method that reads the indexer name, and it uses the name to decide
 * whether to log anything. No state changes after construction, so the methods can be called in
 * any order.
 */
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;

namespace Zenlatro.PeopleSync.Storage.Cassandra
{
    public class SearchAdmin : ISearchAdmin
    {
        #region Private Fields
    
     
        private readonly SyncRequest _syncRequest;   
   
        #endregion Private Fields
        /// <summary>
        /// Defaults to empty, and RunIndexer returns at once when it is null or empty.
        /// </summary>
        private readonly string _indexerName;
        public SearchAdmin(SyncRequest syncRequest, string indexerName = "")
        {
            _indexerName = indexerName;
            _syncRequest = syncRequest;
        }



        #region Public Methods

        public bool DeleteIndexingResources(string dataSourceName, string indexerName, string indexName)
        {
          ConsoleLogger.ShowError("Need to implement Elastic Search");
            // Reports success to callers for any input.
            return true;
        }

        public void CreateIndex(string indexName, object properties, string dataSourceType)
        {
            ConsoleLogger.ShowError("Need to implement Elastic Search");        
        }

        public void SyncDataFromSource(string dataSourceName, string indexerName, string indexName, string dataSourceType, string keyPrefix, object properties, string tableName)
        {
            ConsoleLogger.ShowError("Need to implement Elastic Search");
        }

        public void UpdateDocuments(object documents)
        {
            ConsoleLogger.ShowError("Need to implement Elastic Search");
        }

        /// <summary>
        /// There is no index to describe, so the details are null.
        /// </summary>
        public dynamic GetSearchIndexDetails(string indexName)
        {
            ConsoleLogger.ShowError("Need to implement Elastic Search");
            return null;
        }

        public void AddIndexField(string indexName, string keyPrefix, object searchIndexFields, object newFields, string dataSourceType, object analyzers)
        {
            ConsoleLogger.ShowError("Need to implement Elastic Search");
        }

        public void CreateSearchService()
        {

            ConsoleLogger.ShowError("Need to implement Elastic Search");
        }

        public void RunIndexer()
        {
            // With no indexer name, neither the info line nor the error line is written.
            if (string.IsNullOrEmpty(_indexerName))
            {
                return;
            }
            ConsoleLogger.ShowInfo("Indexer " + _indexerName + " running...");

            ConsoleLogger.ShowError("Need to implement Elastic Search");
        }

        #endregion Public Methods
    }
}
