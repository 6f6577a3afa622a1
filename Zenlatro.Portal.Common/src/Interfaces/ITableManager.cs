/*
 * Gives generic row access to a single table. The retrieve methods take a filter or an id. In
 * table-service semantics, a merge keeps stored properties that the entity lacks, while a replace
 * drops them.
 */
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// Row access to one storage table.
/// </summary>
public interface ITableManager
{
    T RetrieveEntity<T>(string filter) where T : class, ITableEntity, new();

    List<T> RetrieveEntities<T>(string filter) where T : class, ITableEntity, new();

    T RetrieveEntityById<T>(string id) where T : class, ITableEntity, new();

    Response InsertOrMergeEntity<T>(T entity) where T : class, ITableEntity, new();

    Response InsertOrReplaceEntity<T>(T entity) where T : class, ITableEntity, new();
}
