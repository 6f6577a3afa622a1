namespace Zenlatro.Portal.Common.Enums;

/// <summary>
/// Row types of the subscriptions table: DC a domain (DNS) row, EC an environment row.
/// </summary>
public enum DomainType
{
    DC,
    EC
}
