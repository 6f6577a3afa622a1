using Zenlatro.PeopleSync.Core.Entities;

namespace Zenlatro.PeopleSync.Core.Implementation;

/// <summary>
/// Builds entities from source properties: fields named in the mapping take their mapped names,
/// the others keep theirs, and the alias field of the attributes is copied to the entity's alias.
/// </summary>
public class MapperManager
{
    private readonly MappingMetaData _meta;

    public MapperManager(MappingMetaData meta)
    {
        _meta = meta;
    }

    public MappedObject GetObject(Dictionary<string, object> properties)
    {
        var fields = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var property in properties)
            fields[_meta.Fields.TryGetValue(property.Key, out string mapped) ? mapped : property.Key] = property.Value;

        var aliasField = _meta.Attributes?.Source?.AliasField;
        if (!string.IsNullOrEmpty(aliasField) && fields.TryGetValue(aliasField, out object alias))
            fields[Zenlatro.Common.Constants.EntityDirectoryAlias] = alias;

        return new MappedObject(fields);
    }
}

/// <summary>
/// Decides which memberships may be queued. Adding a membership needs the group's id, display
/// name and alias; removing one needs only the id. A group whose metadata is incomplete is kept
/// once, by id, in the not-found list.
/// </summary>
public class MembershipActionConstraint
{
    private readonly Dictionary<string, Dictionary<string, object>> _notFound = new Dictionary<string, Dictionary<string, object>>();

    public bool IsSatified(ref Dictionary<string, object> properties, bool isSet)
    {
        var groupId = properties.TryGetValue(Zenlatro.Common.Constants.EntityId, out object id) ? id?.ToString() : null;
        if (string.IsNullOrEmpty(groupId))
            return false;

        if (!isSet || properties.Values.All(v => v != null))
            return true;

        if (!_notFound.ContainsKey(groupId))
            _notFound.Add(groupId, properties);
        return false;
    }

    public IEnumerable<KeyValuePair<string, Dictionary<string, object>>> NotFoundMembersEntities()
    {
        return _notFound;
    }
}

/// <summary>
/// The checks an entity is put through before it is queued, by name.
/// </summary>
public class AttributeConstrain : Dictionary<FetchMetaData, Func<MappedObject, int, bool>>, Interfaces.IAttributeConstrain
{
}
