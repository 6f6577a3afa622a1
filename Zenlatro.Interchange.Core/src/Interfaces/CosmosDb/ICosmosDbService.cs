/*
 * Declares the service contract for the container explorer, with each result wrapped in
 * ApiResponse. Compared with ICosmosDbRepository, it adds DeleteAsync, which takes a
 * ContainerExplorerQuery, and FindDeleteTaskStatesAsync. It also requires a user principal name on
 * update and delete. CreateTaskStateAsync has no counterpart here.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.CosmosDb
{
    public interface ICosmosDbService : IBaseService
    {
        Task<ApiResponse<Page<Dictionary<string, object>>>> QueryAsync(ContainerExplorerQuery query);

        Task<ApiResponse<string>> UpdateAsync(string userPrincipalName, UpdateRequest updateRequest);

        Task<ApiResponse<string>> DeleteAsync(string userPrincipalName, ContainerExplorerQuery query);

       Task<ApiResponse<CosmosTaskState>> FindTaskStateByIdAsync(string siteId, string id);

        /// <summary>
        /// Unlike FindTaskStatesByNameAsync, this takes no name, only the site id and the nullable
        /// isCompleted.
        /// </summary>
        Task<ApiResponse<List<CosmosTaskState>>> FindDeleteTaskStatesAsync(string siteId, bool? isCompleted);

        Task<ApiResponse<List<CosmosTaskState>>> FindTaskStatesByNameAsync(string siteId, string name, bool? isCompleted);

        Task<ApiResponse<List<ContainerExplorerQuery>>> ListQueriesAsync(string siteId);

        Task<ApiResponse<ContainerExplorerQuery>> UpsertQueryAsync(ContainerExplorerQuery query);

        Task<ApiResponse<string>> DeleteQueryAsync(string siteId, string queryId);
    }
}
