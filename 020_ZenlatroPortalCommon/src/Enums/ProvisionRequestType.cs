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
    GAISR = 6
}
