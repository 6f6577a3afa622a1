/*
 * Wraps CosmosDbRepository for the container explorer: it runs read queries, applies updates,
 * keeps saved queries, and runs deletes as background tasks. A delete is validated, stored as a
 * CosmosTaskState named "DeleteData" and queued on the "tasks" queue, so the caller gets back only
 * a task id. That id is later looked up through FindTaskStateByIdAsync or
 * FindDeleteTaskStatesAsync to follow progress.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.CosmosDb;
using Zenlatro.Interchange.Services.Storage;
using Zenlatro.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Services
{
	public class CosmosDbService : BaseService, ICosmosDbService	
	{
		public async Task<ApiResponse<Page<Dictionary<string,object>>>> QueryAsync(ContainerExplorerQuery query)
		{
			var response = new ApiResponse<Page<Dictionary<string, object>>>();
			Log.Debug($"CosmosDbService.QueryAsync: query = {query}");
			Validator.AssertNotNull(nameof(query), query);
			// Set before validation so that a query flagged for delete can never be run through
			// the read path.
			query.IsForDelete = false;
			Validator.AssertValid(nameof(query), query);			
			return response.SetReturn(await CosmosDbRepository.QueryAsync(query));
		}

		/// <summary>
		/// The user principal name only goes to the log; the update request reaches the repository
		/// with no validation here.
		/// </summary>
		public async Task<ApiResponse<string>> UpdateAsync(string userPrincipalName, UpdateRequest updateRequest)
		{
			var response = new ApiResponse<string>();
			Log.Debug($"CosmosDbService.UpdateAsync submitted by {userPrincipalName}: updateRequest = {updateRequest}");
			return response.SetReturn(await CosmosDbRepository.UpdateAsync(updateRequest));
		}

		public async Task<ApiResponse<string>> DeleteAsync(string userPrincipalName, ContainerExplorerQuery query)
		{
			var response = new ApiResponse<string>();
			Log.Debug($"CosmosDbService.DeleteAsync submitted by {userPrincipalName}: query = {query}");
			Validator.AssertNotNull(nameof(query), query);
			// Set before validation, as in QueryAsync, so the query is always checked and
			// queued as a delete, whatever the caller set.
			query.IsForDelete = true;
			Validator.AssertValid(nameof(query), query);
			var data = new QueryRequest(query);

            // A new GUID becomes the task id, and the name "DeleteData" has to match the name
            // FindDeleteTaskStatesAsync searches for. The query is stored as serialized JSON in
            // Data, and the record expires after CosmosTaskState.OneDaySecs.
            var task = new CosmosTaskState(Guid.NewGuid().ToString(), "DeleteData", userPrincipalName)
            {
                TenantId = query.TenantId,
                SiteId = query.SiteId,
                Data = JsonConvert.SerializeObject(data),
                ttl = CosmosTaskState.OneDaySecs
            };

			// The state is stored before it is queued, and the record the repository returns is
			// what gets serialized into the message. If queueing then fails, the stored record
			// remains until its ttl runs out.
			task = await CosmosDbRepository.CreateTaskStateAsync(task);

			await QueueService.AddMessageAsync("tasks", JsonConvert.SerializeObject(task), null, null, AzureQueueService.TwoMinExponentialRetry);

			// Accepted signals that the delete has only been queued; the returned id is the handle
			// for checking on it later.
			return response.SetReturn(task.Id, new ValidationResponse { Status = ValidationStatus.Accepted });
		}

		public async Task<ApiResponse<CosmosTaskState>> FindTaskStateByIdAsync(string siteId, string id)
		{
			var response = new ApiResponse<CosmosTaskState>();
			Log.Debug("CosmosDbService.FindImportTaskStateByIdAsync: siteId = " + siteId + ", id = " + id);
			return response.SetReturn(await CosmosDbRepository.FindTaskStateByIdAsync(siteId, id));
		}

		public async Task<ApiResponse<List<CosmosTaskState>>> FindDeleteTaskStatesAsync(string siteId, bool? isCompleted)
		{
			// Fixed to the "DeleteData" name that DeleteAsync gives its tasks; isCompleted is
			// passed through unchanged, including null.
			return await FindTaskStatesByNameAsync(siteId, "DeleteData", isCompleted);
		}

		public async Task<ApiResponse<List<CosmosTaskState>>> FindTaskStatesByNameAsync(string siteId, string name, bool? isCompleted)
		{
			var response = new ApiResponse<List<CosmosTaskState>>();
			Log.Debug($"CosmosDbService.FindTaskStatesByNameAsync: siteId = {siteId}, name = {name}, isCompleted = {isCompleted}");
			return response.SetReturn(await CosmosDbRepository.FindTaskStatesByNameAsync(siteId, name, isCompleted));
		}

		public async Task<ApiResponse<List<ContainerExplorerQuery>>> ListQueriesAsync(string siteId)
		{
			var response = new ApiResponse<List<ContainerExplorerQuery>>();
			Log.Debug("CosmosDbService.ListQueriesAsync: siteId = " + siteId);			
			return response.SetReturn(await CosmosDbRepository.ListQueriesAsync(siteId));
		}
		public async Task<ApiResponse<ContainerExplorerQuery>> UpsertQueryAsync(ContainerExplorerQuery query)
		{
			var response = new ApiResponse<ContainerExplorerQuery>();
			Log.Debug($"CosmosDbService.UpsertQueryAsync: query = {query}");
			return response.SetReturn(await CosmosDbRepository.UpsertQueryAsync(query));
		}

		public async Task<ApiResponse<string>> DeleteQueryAsync(string siteId, string queryId)
		{
			var response = new ApiResponse<string>();
			Log.Debug($"CosmosDbService.DeleteQueryAsync: siteId = {siteId}, queryId = {queryId}");
			await CosmosDbRepository.DeleteQueryAsync(siteId, queryId);
			// Returned only after the awaited repository delete completes; a failure there
			// propagates to the caller.
			return response.SetReturn("Deleted");
		}
    }
}
