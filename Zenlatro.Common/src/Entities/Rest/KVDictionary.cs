/*
 * A dictionary serialized by Json.NET as a JSON array, whose Add overwrites existing keys instead
 * of throwing.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Rest
{
    [JsonArray]
    public class KVDictionary<T, K> : Dictionary<T, K>
    {
        public new void Add(T key, K value)
        {
            this[key] = value;
        }
    }
}
