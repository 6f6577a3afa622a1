using Zenlatro.Portal.Common.Entities.PeopleSync;

namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// A source that pages users only (012's AzureActiveDirectory.SyncExternalSource).
/// </summary>
public interface IExternalSyncSource
{
    Task Initialize();

    Task<QueryResult> QueryUsers(string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList);
}
