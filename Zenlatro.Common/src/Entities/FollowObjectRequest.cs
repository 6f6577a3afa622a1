/*
 * Request body naming a site, a content URL and its ContentTypes kind, bound to camel-case JSON
 * names.
 */
using Zenlatro.Common.Enums;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    public class FollowObjectRequest
    {
        [JsonProperty("siteURL")]
        public string SiteURL { get; set; }

        [JsonProperty("contentUrl")]
        public string ContentUrl { get; set; }

        [JsonProperty("contentType")]
        public ContentTypes ContentType { get; set; }
    }
}
