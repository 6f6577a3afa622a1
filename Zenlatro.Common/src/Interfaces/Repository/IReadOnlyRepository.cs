using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces.Repository
{
    /// <summary>
    /// This interface handles all Get / Read operations for a repository. 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IReadOnlyRepository<T> where T : new()
    {
        /// <summary>
        /// Gets the object matching the criteria. 
        /// </summary>
        /// <param name="criteria">Matching criteria</param>
        /// <returns>The first Item in the result set</returns>
        Task<T> GetAsync(object criteria);

        /// <summary>
        /// Gets all objects matching the criteria.
        /// </summary>
        /// <param name="criteria">Matching criteria</param>
        /// <returns>All Items matching criteria</returns>
        Task<List<T>> GetAllAsync(object criteria);

        /// <summary>
        /// Gets the total count of objects matching the criteria. 
        /// </summary>
        /// <param name="criteria">Matching criteria</param>
        /// <returns>Total count of Items matching criteria</returns>
        Task<int> GetCountAsync(object criteria);

        /// <summary>
        /// Gets by identifier. 
        /// </summary>
        /// <param name="Id">Id of the object</param>
        /// <returns>First item matching the id</returns>
        Task<T> GetByIdAsync(string Id);
    }
}
