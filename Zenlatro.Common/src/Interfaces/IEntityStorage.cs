using Zenlatro.Common.Entities.Query;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Extended tenant specific Entity Storage
    /// </summary>
    public interface IEntityStorage
    {
        /// <summary>
        /// Table Search
        /// </summary>
        /// <param name="genericPropertyQueryCriteria"></param>
        /// <returns></returns>
        Task<GenericPropertyQueryResponse<List<Dictionary<string, object>>>> SearchAsync(GenericPropertyQueryCriteria genericPropertyQueryCriteria, bool useCache = true);

        /// <summary>
        /// Insert or merge data
        /// </summary>
        /// <param name="tableName">Table Name without the tenant or enviornment as prefix</param>
        /// <param name="contents">List of Dictionary of key value pair (key = field name, value = field value)</param>
        /// <returns></returns>
        Task InsertOrMergeDataAsync(string tableName, List<Dictionary<string, object>> contents);
    }
}
