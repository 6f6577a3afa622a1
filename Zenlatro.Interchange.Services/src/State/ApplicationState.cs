using System.Collections.Concurrent;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Interchange.Services.State
{
    /// <summary>
    /// Store shared by the whole application; a key that is not set reads as the type's default.
    /// </summary>
    public class ApplicationState : IApplicationState
    {
        private static readonly ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>();

        public T Get<T>(string key) => Values.TryGetValue(key, out var value) && value is T t ? t : default(T);

        public void Put<T>(string key, T t) => Values[key] = t;

        public void Remove(string key) => Values.TryRemove(key, out _);
    }
}
