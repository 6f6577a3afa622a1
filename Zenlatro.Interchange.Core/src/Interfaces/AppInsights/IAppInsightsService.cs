/*
 * Declares the service side of the AITableQuery features: running a query to get a list of
 * AILogEntry results, and managing saved queries. The saved-query members take the same parameters
 * as those of IAppInsightsRepository, but their results are wrapped in ApiResponse.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.AppInsights;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.AppInsights
{
    public interface IAppInsightsService : IBaseService
    {
        Task<ApiResponse<List<AILogEntry>>> QueryAsync(AITableQuery query);

        Task<ApiResponse<List<AITableQuery>>> ListQueriesAsync(string siteId, ISet<string> tableIds);

        Task<ApiResponse<AITableQuery>> UpsertQueryAsync(AITableQuery query);

        /// <summary>
        /// Returns ApiResponse&lt;string&gt;, whereas the repository's DeleteQueryAsync returns a
        /// bare Task with no value.
        /// </summary>
        Task<ApiResponse<string>> DeleteQueryAsync(string siteId, string queryId);

        Task<ApiResponse<string>> LoadDefaultQueriesAsync(string tenantId, string siteId, string dns, bool loadSocial, bool loadActivityStreams);
    }
}
