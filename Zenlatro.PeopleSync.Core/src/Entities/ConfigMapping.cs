/*
 * Maps an optional DNS name and environment to a configuration file name. When serialized, the
 * first two are left out if null.
 */
using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Entities
{
    [Serializable]
    public class ConfigMapping
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DnsName { get; set; }
        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Environment { get; set; }
        public string ConfigFileName { get; set; }
    }
}
