/*
 * User identity pair; Newtonsoft maps JSON "userPrincipalName" to UserPrincipalName and TenantId
 * by its own name.
 */
using Newtonsoft.Json;

namespace Zenlatro.Portal.Common.Entities.MobileApp;

public class UserInfo
{
    [JsonProperty("userPrincipalName")]
    public required string UserPrincipalName
    {
        get; set;
    }
    public required string TenantId
    {
        get; set;
    }
}
