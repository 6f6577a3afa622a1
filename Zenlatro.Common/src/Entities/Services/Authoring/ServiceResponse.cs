/*
 * Pairs a result with a flag telling whether it missed the cache; Json.NET fills the private
 * setters through the marked constructor.
 */
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    public class ServiceResponse<T>
    {
        public ServiceResponse() { }

        [JsonConstructor]
        public ServiceResponse(T data, bool cacheMiss)
        {
            this.Data = data;
            this.CacheMiss = cacheMiss;
        }

        public T Data { get; private set; }

        public bool CacheMiss { get; private set; }
    }
}
