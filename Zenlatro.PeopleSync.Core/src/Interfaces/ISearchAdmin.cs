/*
 * Manages the indexes, indexers and data sources of a search service: creating and deleting them,
 * adding fields, running an indexer, pushing documents and reading index details, with most
 * settings passed as untyped objects.
 */
namespace Zenlatro.PeopleSync.Core.Interfaces;

public interface ISearchAdmin
{
    bool DeleteIndexingResources(string dataSourceName, string indexerName, string indexName);
    void RunIndexer();
    void CreateIndex(string indexName, object properties, string dataSourceType);
    void SyncDataFromSource(string dataSourceName, string indexerName, string indexName, string dataSourceType, string keyPrefix, object properties, string tableName);
    void UpdateDocuments(object documents);
    dynamic GetSearchIndexDetails(string indexName);
    void AddIndexField(string indexName, string keyPrefix, object searchIndexFields, object newFields, string dataSourceType, object analyzers);
}
