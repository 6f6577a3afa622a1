/*
 * Holds a raw SharePoint JSON reply: the "odata.nextLink" paging link, plus a value or d payload.
 */
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Services.OAuth2
{
    class SharePointRawResponse
    {
        [JsonProperty(PropertyName = "odata.nextLink")]
        public string nextlink { get; set; }

        public object value { get; set; }

        public dynamic d { get; set; }
    }
}
