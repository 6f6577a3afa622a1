#if OTHER_DESIGN // namespaces of the design GetTenantConfig below comes from
using Zenlatro.Ai.Common.Plugins.PeopleSync.BaseSyncDestinationProviders;
using Zenlatro.Ai.Common.Plugins.PeopleSync.BaseSyncSources;
using Zenlatro.Ai.Common.Plugins.PeopleSync.ConfigModels.NamedAttributeMap;
using Zenlatro.Ai.Common.Requests.Ai.PeopleSync.TransformRules;
using Zenlatro.Ai.Embedding.AzureSearch;
#endif
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
#if OTHER_DESIGN // namespaces of that design
using _AiEntityResult = Zenlatro.Portal.Common.Entities.PeopleSync.AiEntityResult;
using _CosmosDbConfiguration = Zenlatro.Portal.Common.CosmosDB.CosmosDbConfiguration;
#endif

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public partial class PeopleSyncManager : IPeopleSyncManager
    {


        public async Task<QueryResult> GetGroupSyncData(string nextLink, bool resetProcessedIds, int cosmosDbTTLInSecs)
        {
            _log.LogInformation($"GetGroupSyncData: Getting group sync data is started. resetProcessedIds = {resetProcessedIds}");

            // Clearing the processed ids starts a fresh count. Otherwise ids keep adding up across
            // pages, so ProcessedCount is a running total.
            if (resetProcessedIds)
            {
                // reset processed ids
                _processedIds.Clear();
            }

            // The caller passes back the returned nextLink to fetch the next page.
            QueryResult result = await _syncSource.QueryGroups("groups", nextLink, _fetchPropertyList.AcceptGroupsList, _fetchPropertyList.GroupProperties);

            // Changes are queued before the count is read, so ProcessedCount reflects this page's
            // inserts.
            await GroupSyncTaskInsert(result.Changes, cosmosDbTTLInSecs);

            result.ProcessedCount = _processedIds.Count();

            return result;
        }

#if OTHER_DESIGN // reads tenant schemas through members of another design (_akConfiguration, _infoCollector) that stand nowhere
        public async Task<List<TenantSchema>> GetTenantConfig (QueueData request)
        {
            try
            {
                // Backslashes are doubled before quotes are escaped, so a backslash already in the
                // id cannot cancel the added quote escape. A null TenantId gives a null string
                // here, which becomes an empty literal in the query.
                var tenantId = Convert.ToString(request.TenantId)?.Replace("\\", "\\\\").Replace("'", "\\'");
                var runTimeQuery = $"select * from t where t.tenantId ='{tenantId}'";
                return await _akConfiguration.GetConfigValues<List<TenantSchema>>(runTimeQuery);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, $"Fetching tenant schema for a tenant {request.TenantName}", System.Array.Empty<object>());
                await _infoCollector.TrackMessage($"Else | Fetching tenant schema for a tenant {request.TenantName}", new
                {
                    request = request,
                    operation = "Fetching tenant schema",
                    error = ex,
                    tenantId = request.TenantId
                }, Array.Empty<string>());
            }
            ;
            // Every failure is logged and tracked and then turned into a null list, so callers
            // must check for null rather than catch.
            return default;
        }
#endif

    }
}
