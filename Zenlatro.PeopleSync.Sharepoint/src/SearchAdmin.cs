/*
 * Stands in for the ISearchAdmin search-indexing operations in the SharePoint sync: the
 * constructor only stores the indexer name and the configuration it is given, and every interface
 * member throws NotImplementedException. Code that picks this implementation must therefore avoid
 * calling any of its index, indexer, data-source or document operations.
 */
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using System;

namespace Zenlatro.PeopleSync.Sharepoint
{
    public class SearchAdmin : ISearchAdmin
    {
        /// <summary>
        /// The indexer name defaults to an empty string; neither stored value is read by any member
        /// shown here.
        /// </summary>
        public SearchAdmin(Configuration syncRequest, string indexerName = "")
        {
            _indexerName = indexerName;
            _syncRequest = syncRequest;
        }
       
        public bool DeleteIndexingResources(string dataSourceName, string indexerName, string indexName)
        {
            throw new NotImplementedException();
        }

        public void CreateIndex(string indexName, object properties, string dataSourceType)
        {
            throw new NotImplementedException();
        }

        public void RunIndexer()
        {
            throw new NotImplementedException();
        }

        public void SyncDataFromSource(string dataSourceName, string indexerName, string indexName, string dataSourceType, string keyPrefix, object properties, string tableName)
        {
            throw new NotImplementedException();
        }

        public void UpdateDocuments(object documents)
        {
            throw new NotImplementedException();
        }

        public object GetSearchIndexDetails(string indexName)
        {
            throw new NotImplementedException();
        }

        public void AddIndexField(string indexName, string keyPrefix, object searchIndexFields, object newFields, string dataSourceType, object analyzers)
        {
            throw new NotImplementedException();
        }

        public void CreateSearchService()
        {
            throw new NotImplementedException();
        }

        #region Private Members
        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        private readonly string _indexerName;
        private readonly Configuration _syncRequest;
        #endregion Private Members


    }
}
