/*
 * Abstracts the people-sync data store so callers can insert, merge, query and delete tenant
 * entities without binding to one backend; IsAzureTableStorage and GetDataSourceType report which
 * backend is in use. Most calls pair a tenant id with a dynamic tenantConfig whose contents depend
 * on that backend. Bookmarks are read and set through a content dictionary and deleted by app id
 * and key.
 */
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core.Interfaces
{
    public interface IPeopleSyncStorage
    {
        /// <summary>
        /// Tells a caller which tenantConfig shape, as described on DeleteEntity, it needs to
        /// build.
        /// </summary>
        bool IsAzureTableStorage();

        void RemoveObjects(string startsWith);

        void CreateIfNotExists();

        void InsertOrReplace(string tenantId, string processingUnit, dynamic item, dynamic tenantConfig);

        void MergeData(string tenantId, Dictionary<string, dynamic> mergeData, dynamic tenantConfig);

        string GetBookmark(string tenantId, Dictionary<string, dynamic> content);

        void SetBookmark(string tenantId, Dictionary<string, dynamic> content);

        void DeleteBookmark(string tenantId, string appId, string key);

        void DeleteMatchingEntities(string tenantId, string columnName, string value, string type, dynamic tenantConfig);

        /// <summary>
        /// Takes the same column, value and timestamp arguments as the list-returning
        /// GetMatchedObjects overload.
        /// </summary>
        void DeleteUserPersonas(string tenantId, string columnName, string value, long timestamp, dynamic tenantConfig);

        void DeleteUserGroups(string tenantId, string columnName, string value, long timestamp, dynamic tenantConfig);

        void DeleteNestedGroups(string tenantId, string columnName, string value, long timestamp, dynamic tenantConfig);

        /// <summary>
        /// AzureTableStorage - Ensure to Add TableClient in tenant config dictionary and pass it to this method.
        /// Azure cosmosDB - Pass connect props in tenant config dictionary and pass it to this method.
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="objectId"></param>
        /// <param name="type"></param>
        /// <param name="tenantConfig"></param>
        void DeleteEntity(string tenantId, string objectId, string type, dynamic tenantConfig);

        /// <summary>
        /// Looks up one entity by partition and row key; unlike most members, no tenant id is
        /// passed here.
        /// </summary>
        dynamic GetData(string partitionKey, string rowKey, dynamic tenantConfig);

        dynamic GetFields(dynamic tenantConfig, string tenantId = null);

        /// <summary>
        /// processingUnit defaults to "group" here, while InsertOrReplace requires it; table may be
        /// omitted.
        /// </summary>
        Task MergeBatchDataAsync(string tenantId, List<Dictionary<string, object>> contents, dynamic tenantConfig, dynamic table = null, string processingUnit = "group");

        /// <summary>
        /// Get Matched Objects
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="personaName"></param>
        /// <param name="queryCriteria"></param>
        /// <param name="tenantConfig"></param>
        /// <returns></returns>
        Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string tenantId, string personaName, GenericPropertyQueryCriteria queryCriteria, dynamic tenantConfig);

        Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> GetMatchedObjects(string tenantId, string personaName, string siteId, GenericPropertyQueryCriteria queryCriteria, dynamic tenantConfig);

        /// <summary>
        /// This overload and the raw-query one return bare rows rather than a
        /// GenericPropertyQueryResponse.
        /// </summary>
        Task<List<Dictionary<string, object>>> GetMatchedObjects(string tenantId, string columnName, string value, long timestamp, dynamic tenantConfig);

        Task<List<Dictionary<string, object>>> GetAllPersonaObjects(string tenantId, string personaName, string siteId, dynamic tenantConfig);

        List<string> GetUniqueIds(string tenantId, dynamic tenantConfig);

        /// <summary>
        /// Takes neither tenant id nor tenantConfig; the query string is the only input.
        /// </summary>
        Task<List<Dictionary<string, object>>> GetMatchedObjects(string query);

        string GetDataSourceType();

        AkMetrics CompleteProcess(string tenantId);

        /// <summary>
        /// uniqueIds is a list of the kind GetUniqueIds returns for a tenant.
        /// </summary>
        void RemoveStaleData(string tenantId, List<string> uniqueIds, string property, string indexName);

        /// <summary>
        /// Writes the merges the store has gathered so far.
        /// </summary>
        void RunMergeStorageTask();
    }
}
