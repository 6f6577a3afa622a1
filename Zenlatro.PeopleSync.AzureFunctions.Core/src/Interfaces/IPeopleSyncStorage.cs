namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// One people data set (users, groups, links, bookmarks) of a tenant (012's Cosmos.Storage).
/// </summary>
public interface IPeopleSyncStorage
{
    Task<dynamic> GetData(string partitionKey, string rowKey);

    bool IsAzureTableStorage();

    Task<string> GetBookmark(Dictionary<string, object> content);

    Task SetBookmark(Dictionary<string, object> content);

    void DeleteBookmark(string key);

    Task DeleteMatchingEntities(string columnName, string value, string type);

    Task<List<Dictionary<string, object>>> GetMatchedObjects(string columnName, string value);
}
