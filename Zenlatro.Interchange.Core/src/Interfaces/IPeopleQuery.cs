/*
 * Declares the query contract for a people directory: user properties, paged user and workspace
 * searches driven by a JObject filter, groups, facets, departments, license checks, personas,
 * distinct field values and custom index searches. Most calls are asynchronous, but ResetData and
 * ValidateSearchSettings run synchronously. The deleted workspace bookmark pair matches the
 * storage handler's, returned here as Tasks.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Common.Entities;
using Newtonsoft.Json.Linq;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPeopleQuery
    {
        Task<Dictionary<string, object>> GetUserPropertiesAsync(string objectId, string properties);
        /// <summary>
        /// Paging is by plain int pageSize and pageNumber, and sortAsc defaults to true.
        /// </summary>
        Task<PeopleDirectoryUserQueryResult> GetUsersAsync(JObject filters, int pageSize, int pageNumber, string orderBy,
            bool sortAsc = true);
        Task<List<string>> GetGroupsAsync(string emailFieldName, string emailFieldValue, string groupsFieldName);
        Task<Dictionary<string, List<string>>> GetFacetsAsync(string facetNames);
        Task<List<string>> GetDepartmentsAsync();
        Task<List<PeopleDirectoryUser>> CheckAssignedLicensesAsync(string userIds);
        /// <summary>
        /// Unlike the workspace query below, this one has no sortAsc and is narrowed by a UPN field
        /// name and value; both take includePrivate with no default.
        /// </summary>
        Task<PeopleDirectoryGroupQueryResult> GetMyWorkspacesAsync(JObject filters, string upnFieldName, string upnValue,
            int pageSize, int pageNumber, string orderBy, bool includePrivate);
        Task<PeopleDirectoryGroupQueryResult> GetWorkspacesAsync(JObject filters, int pageSize, int pageNumber,
            string orderBy, bool sortAsc, bool includePrivate);
        void ResetData();
        Task<List<string>> GetUserPersonas(string userId, string siteId = null);
        Task<List<string>> SelectUserFieldDistinct(string returnField);
        Task<List<string>> CustomSearch(string indexName, string searchValue, string selectField, Paging paging);
        void ValidateSearchSettings();
        Task<List<string>> GetDeletedWorkspaceBookmarks();
        Task<bool> SetDeleteWorkspaceBookmark(string workspaceId);
    }
}
