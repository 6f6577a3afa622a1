/*
 * Declares a keyed state store with typed get and put, sync and async removal, a bulk read of all
 * entries and an identifier for the store.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    public interface IState
    {
        T Get<T>(string key);

        Task<T> GetAsync<T>(string key);

        void Put<T>(string key, T t);

        void Remove(string key);

        Task RemoveAsync(string key);

        void RemoveAll(string[] keys = null);

        Task RemoveAllAsync(string[] keys = null);

        Dictionary<string, object> GetAll();

        string GetId();
    }
}
