using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.PeopleSync.Core.Interfaces;

/// <summary>
/// Checks on a mapped entity: each takes the entity and a limit and returns true when the entity
/// fails it.
/// </summary>
public interface IAttributeConstrain : IDictionary<FetchMetaData, Func<MappedObject, int, bool>>
{
}

/// <summary>
/// A store that can return its entities of one kind by a column value.
/// </summary>
public interface IPeopleSyncStorageEntityRead<T>
{
    IEnumerable<T> Read(string columnName, string value);
}
