/*
 * Fetches one page of users from the sync source, hands their changes and the TTL to
 * UserSyncTaskInsert, and returns the page with a processed count, keeping the processed-id set
 * and visibility interval on the manager between calls.
 */
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Extensions.Logging;
namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {
        /// <summary>
        /// Gets the user sync data.
        /// </summary>
        /// <param name="resetProcessedIds">if set to <c>true</c> [reset processed ids].</param>
        /// <returns></returns>
        public async Task<QueryResult> GetUserSyncData(string nextLink, bool resetProcessedIds, int cosmosDbTTLInSecs)
        {
            _log.LogInformation($"GetUserSyncData: Getting user sync data is started. UserMessageVisibilityInterval = {_userMessageVisibilityInterval}; resetProcessedIds = {resetProcessedIds}");
            if (resetProcessedIds)
            {
                _processedIds.Clear();
            }
            // An empty set, whether new or just reset, restarts the visibility interval at zero.
            if (_processedIds.Count == 0)
            {
                _userMessageVisibilityInterval = 0;
            }
            var result = await _syncSource.QueryUsers("users",
            nextLink, _fetchPropertyList.AcceptUsersList, _fetchPropertyList.UserProperties);
            await UserSyncTaskInsert(result.Changes, cosmosDbTTLInSecs);
            // This is read after the insert, so any ids it records are counted.
            result.ProcessedCount = _processedIds.Count();
            return result;
        }
    }
}
