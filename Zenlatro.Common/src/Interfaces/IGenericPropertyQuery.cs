using Zenlatro.Common.Entities.Query;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Generic Property Query
    /// </summary>
    public interface IGenericPropertyQuery
    {
        /// <summary>
        /// Generic Property Search
        /// </summary>
        /// <param name="genericPropertyQueryCriteria"></param>
        /// <returns></returns>
        System.Threading.Tasks.Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> SearchAsync(GenericPropertyQueryCriteria genericPropertyQueryCriteria, bool useCache = true);
    }
}
