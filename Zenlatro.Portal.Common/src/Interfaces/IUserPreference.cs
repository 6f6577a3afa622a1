namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// Reads a user's stored preferences.
/// </summary>
public interface IUserPreference
{
    Dictionary<string, object> GetUserPreference(string partitionKey, string rowKey, bool deltaSync = true, string siteId = "all");
}
