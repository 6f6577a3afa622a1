namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// Tenant hook over each user and group record; a null result drops the record.
/// </summary>
public interface ICustomFilter
{
    dynamic UserFilter(dynamic item);

    dynamic GroupFilter(dynamic item);
}
