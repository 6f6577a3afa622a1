namespace Zenlatro.Portal.Common.Enums;

/// <summary>
/// Explicit values keep stored request types stable.
/// </summary>
public enum ProvisionRequestType
{
    SR = 0,
    HSR = 1,
    CustomFilter = 2,
    SRS = 3,
    HSRS = 4,
    GHSR = 5,
    GAISR = 6,

    // Stored and queried by name, so each name has its own value.
    AppManager = 7,
    Headless = 8,
    Intranet = 9,
    Containers = 10,
    Byoc = 11,
    SPA = 12,
    Subscription = 13,
    HeadlessOnly = 14,
    site = 15,
    headless = 16,
    external = 17
}
