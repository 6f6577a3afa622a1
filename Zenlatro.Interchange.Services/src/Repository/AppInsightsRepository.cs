/*
 * Keeps each site's saved AITableQuery documents in the other container, one partition per site,
 * and lists, upserts and deletes them through the CosmosEntityRepository helpers on the shared
 * CosmosDbClient.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.AppInsights;
using Zenlatro.Common.Entities.CosmosDb;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Interfaces.AppInsights;
using static Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// The saved log queries, in the other container under "AITQ" + site.
    /// </summary>
    internal class AppInsightsRepository : CosmosEntityRepository, IAppInsightsRepository
    {
        private static readonly ContainerExplorer Other = ContainerExplorer.OtherContainer;

        public AppInsightsRepository(CosmosDbClient cosmos) : base(cosmos)
        {
        }

        public async Task<List<AITableQuery>> ListQueriesAsync(string siteId, ISet<string> tableIds)
        {
            Validator.AssertNotEmpty(nameof(siteId), siteId);
            var parameters = new Dictionary<string, object> { { "@et", AITableQuery.Entity_Type } };
            var sql = "SELECT * FROM c WHERE c.EntityType = @et";
            // A null or empty set drops the table condition, so every saved query of the site is
            // listed; otherwise the ids go in as one array parameter for ARRAY_CONTAINS.
            if (!Validator.IsNullOrEmpty(tableIds))
            {
                sql += " AND ARRAY_CONTAINS(@tables, c.TableId)";
                parameters["@tables"] = tableIds.ToArray();
            }
            // Results come ordered by id within the site's partition.
            return await QueryAsync<AITableQuery>(Other, sql + " ORDER BY c.id", parameters, AITableQuery.BuildPartitionKey(siteId));
        }

        public async Task<AITableQuery> UpsertQueryAsync(AITableQuery query)
        {
            Log.Debug($"AppInsightsRepository.UpsertQueryAsync: {query}");
            Validator.AssertNotNullAndValid(nameof(query), query);
            return await UpsertAsync(Other, query, query.PartitionKey);
        }

        public async Task DeleteQueryAsync(string siteId, string queryId)
        {
            Log.Debug($"AppInsightsRepository.DeleteQueryAsync: siteId = {siteId}, queryId = {queryId}");
            // An id that is not in the site's partition ends in a not-found ApiException naming
            // the query, not in a false result.
            await DeleteExistingAsync(Other, queryId, AITableQuery.BuildPartitionKey(siteId), "Query");
        }
    }
}
