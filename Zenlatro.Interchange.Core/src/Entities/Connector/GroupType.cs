/*
 * Internal type; Newtonsoft.Json maps its type field to the key "@data.type".
 */
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    internal class GroupType
    {
        [JsonProperty("@data.type")]
        public string type;
        public string grouptype;
    }
}
