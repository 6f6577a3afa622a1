using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Cloud Search Service
    /// </summary>
    public interface ICloudSearchService
    {
        /// <summary>
        /// Perform query search
        /// </summary>
        /// <param name="criteria"></param>
        /// <returns></returns>
        Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> SearchAsync(GenericPropertyQueryCriteria criteria);

        /// <summary>
        /// Get index facets
        /// </summary>
        /// <param name="indexName"></param>
        /// <param name="facets"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        Task<Dictionary<string, List<string>>> GetFacetsAsync(string indexName, string[] facets, int count = 10);

        /// <summary>
        /// Validate search settings for the index
        /// </summary>
        /// <param name="indexName"></param>
        void ValidateSearchSettings(string indexName);
    }
}
