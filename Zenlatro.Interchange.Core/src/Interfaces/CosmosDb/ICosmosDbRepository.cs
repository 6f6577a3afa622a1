/*
 * Declares the storage contract behind a container explorer. It runs a ContainerExplorerQuery to
 * get a page of records as dictionaries from string to object, applies an UpdateRequest, keeps
 * task-state records, and lists, upserts and deletes saved queries per site. Results are plain
 * values with no ApiResponse wrapper.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.CosmosDb
{
    public interface ICosmosDbRepository
    {
        Task<Page<Dictionary<string, object>>> QueryAsync(ContainerExplorerQuery query);

        Task<string> UpdateAsync(UpdateRequest updateRequest);

        Task<CosmosTaskState> FindTaskStateByIdAsync(string siteId, string id);

        Task<List<CosmosTaskState>> FindTaskStatesByNameAsync(string siteId, string name, bool? isCompleted);

        Task<CosmosTaskState> CreateTaskStateAsync(CosmosTaskState taskState);

        Task<List<ContainerExplorerQuery>> ListQueriesAsync(string siteId);

        Task<ContainerExplorerQuery> UpsertQueryAsync(ContainerExplorerQuery query);

        Task DeleteQueryAsync(string siteId, string queryId);
    }
}
