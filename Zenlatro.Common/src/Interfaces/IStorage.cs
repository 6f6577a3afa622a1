using Zenlatro.Common.Entities.Query;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Collection-based store for documents of type T.
    /// </summary>
    public interface IStorage<T>
    {
        /// <summary>
        /// Returns one document from the collection.
        /// </summary>
        Task<T> Get(string collectionName);

        /// <summary>
        /// Returns every document in the collection.
        /// </summary>
        Task<List<T>> GetAll(string collectionName);

        /// <summary>
        /// Returns documents that are distinct on the given fields.
        /// </summary>
        Task<List<T>> GetDistinct(string collectionName, string[] fields);

        /// <summary>
        /// Writes a single document to mongo
        /// Special Columns
        ///  __docId will be used to update an existing document(s)
        /// </summary>
        /// <param name="collectionName"></param>
        /// <param name="row"></param>
        /// <returns></returns>
        Task<bool> AddOne(string collectionName, Dictionary<string, object> row);

        /// <summary>
        /// Writes many rows in one call. The bool reports whether the write succeeded.
        /// </summary>
        Task<bool> AddMany(string collectionName, List<Dictionary<string, object>> rows);
    }
}
