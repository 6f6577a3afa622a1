/*
 * Declares an asynchronous store contract: action history is listed by filter into a Page or
 * created, while CosmosFailure records are listed by filter, deleted by site and id, or retried
 * from the whole record.
 */
using System.Threading.Tasks;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Interchange.Core.Interfaces.ActivityStreams
{
    public interface IActionHistoryRepository
    {
        Task<Page<ActionHistory>> ListAsync(ActionHistoryFilter filter);
        Task<ActionHistory> CreateAsync(ActionHistory actionHistory);
        Task<Page<CosmosFailure>> ListCosmosFailuresAsync(CosmosFailureFilter filter);
        Task DeleteCosmosFailureAsync(string siteId, string id);
        Task RetryCosmosFailureAsync(CosmosFailure cf);
    }
}
