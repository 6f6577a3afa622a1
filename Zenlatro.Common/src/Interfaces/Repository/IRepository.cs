using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces.Repository
{
    /// <summary>
    /// This interface is the base for all Repositories. It implements all CRUD activities.
    /// </summary>
    /// <typeparam name="T">The Generic class the repository is for</typeparam>
    public interface IRepository<T> : IReadOnlyRepository<T> where T : new()
    {
        /// <summary>
        /// Add a new record
        /// </summary>
        /// <param name="item">Item to be added</param>
        /// <returns>True: If Insert / Add is successful, False: Operation failed</returns>
        Task<bool> AddAsync(T item);

        /// <summary>
        /// Update a record
        /// </summary>
        /// <param name="item">Item to be updated</param>
        /// <returns>True: If update is successful, False: Operation failed</returns>
        Task<bool> UpdateAsync(T item);

        /// <summary>
        /// Delete an existing record
        /// </summary>
        /// <param name="item">Item to be deleted</param>
        /// <returns>True: If delete or archive is successful, False: Operation failed</returns>
        Task<bool> DeleteAsync(T item);

        /// <summary>
        /// Delete all objects matching the criteria
        /// </summary>
        /// <param name="item">Matching criteria</param>
        /// <returns>True: If delete is successful, False: Operation failed</returns>
        Task<bool> DeleteAllAsync(T item);
    }
}
