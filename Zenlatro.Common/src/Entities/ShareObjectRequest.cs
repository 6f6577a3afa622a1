/*
 * Request body for sharing a URL with people given as a people-picker string, with a role, a group
 * id and flags for ACL propagation and email. The int and bool members default to 0 and false when
 * absent from the JSON.
 */
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    public class ShareObjectRequest
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("peoplePickerInput")]
        public string PeoplePickerInput { get; set; }

        [JsonProperty("roleValue")]
        public string RoleValue { get; set; }

        [JsonProperty("groupId")]
        public int GroupId { get; set; }

        [JsonProperty("propagateAcl")]
        public bool PropagateAcl { get; set; }

        [JsonProperty("sendEmail")]
        public bool SendEmail { get; set; }

        [JsonProperty("includeAnonymousLinkInEmail")]
        public bool IncludeAnonymousLinkInEmail { get; set; }
    }
}
