/*
 * Declares storage for saved AITableQuery records within a site: listing those for a given set of
 * table ids, upserting one, and deleting one by site and query id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.AppInsights;

namespace Zenlatro.Interchange.Core.Interfaces.AppInsights
{
    public interface IAppInsightsRepository
    {
        Task<List<AITableQuery>> ListQueriesAsync(string siteId, ISet<string> tableIds);

        Task<AITableQuery> UpsertQueryAsync(AITableQuery query);

        Task DeleteQueryAsync(string siteId, string queryId);
    }
}
