namespace Zenlatro.Portal.Common.Enums;

/// <summary>
/// What a BYOC upload is for; Subdomain (a new container site) is 0 and is the default.
/// </summary>
public enum ByocRequestType
{
    Subdomain = 0,
    CustomFilter = 1,
    Update = 2,
    InstanceUpdate = 3
}
