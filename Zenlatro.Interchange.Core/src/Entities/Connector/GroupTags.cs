/*
 * Newtonsoft.Json writes and reads the type field under the key "@data.type".
 */
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class GroupTags
    {
        [JsonProperty("@data.type")]
        public string type;
        public string tags;
    }
}
