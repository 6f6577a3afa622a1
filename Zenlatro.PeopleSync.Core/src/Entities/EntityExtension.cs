using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.Common.Entities;

/// <summary>
/// Flattening of mapped people-sync entities (SyncTask names it under Zenlatro.Common.Entities).
/// </summary>
public static class EntityExtension
{
    public static Dictionary<string, object> ToFlattenDictionary(MappedObject entity)
    {
        return entity.ToFlattenDictionary();
    }
}
