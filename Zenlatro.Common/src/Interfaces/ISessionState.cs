/*
 * Declares a per-user session store with typed get and put by key, removal, a snapshot of all
 * entries and the session's id.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Per-user session store.
    /// </summary>
    public interface ISessionState
    {
        T Get<T>(string key);

        void Put<T>(string key, T t);

        void Remove(string key);

        void RemoveAll(string[] keys = null);

        Dictionary<string, object> GetAll();

        string GetId();
    }
}
