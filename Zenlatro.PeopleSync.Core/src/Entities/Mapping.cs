using Newtonsoft.Json;

namespace Zenlatro.PeopleSync.Core.Entities;

/// <summary>
/// Which mapped fields hold an object's id, display name, name and alias.
/// </summary>
public class AttributeSource
{
    public string AssociateIdField { get; set; } = "objectId";
    public string DisplayNameField { get; set; } = "displayName";
    public string NameField { get; set; } = "mailNickname";
    /// <summary>
    /// The field whose value becomes the entity's alias, the key users are stored and queued under.
    /// </summary>
    public string AliasField { get; set; } = "objectId";
}

public abstract class ObjectAttributes
{
    public AttributeSource Source { get; set; } = new AttributeSource();

    [JsonIgnore]
    public abstract ObjectMappingNames MappingName { get; }
}

public class UserAttributes : ObjectAttributes
{
    public override ObjectMappingNames MappingName => ObjectMappingNames.User;
}

public class GroupAttributes : ObjectAttributes
{
    public override ObjectMappingNames MappingName => ObjectMappingNames.Group;

    /// <summary>
    /// Set to fetch nested group memberships (with FetchOptions.FetchNestedGroup).
    /// </summary>
    public GroupAttributes Nested { get; set; }
}

/// <summary>
/// What a MapperManager needs: the field renames of one object kind, its attributes and the
/// fetch type of the run.
/// </summary>
public class MappingMetaData
{
    public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();

    public ObjectAttributes Attributes { get; set; }

    public int FetchType { get; set; }
}

public class EntityProperty
{
    public string Name { get; set; }

    public object Value { get; set; }
}

public class StringProperty : EntityProperty
{
    public new string Value
    {
        get => (string)base.Value;
        set => base.Value = value;
    }
}

/// <summary>
/// An entity built by MapperManager: field names to values, matched without regard to case.
/// </summary>
public class MappedObject
{
    private readonly Dictionary<string, object> _properties;

    public MappedObject(IDictionary<string, object> properties)
    {
        _properties = new Dictionary<string, object>(properties, StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// A string or missing field gives a StringProperty (null Value when missing).
    /// </summary>
    public EntityProperty GetProperty(string name)
    {
        _properties.TryGetValue(name, out object value);
        return value == null || value is string
            ? new StringProperty { Name = name, Value = (string)value }
            : new EntityProperty { Name = name, Value = value };
    }

    public MappedObject DeepClone()
    {
        return new MappedObject(JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(_properties)));
    }

    /// <summary>
    /// The fields as one level: a nested map's fields are joined to its key with '_'.
    /// </summary>
    public Dictionary<string, object> ToFlattenDictionary()
    {
        var result = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        Flatten(string.Empty, _properties, result);
        return result;
    }

    private static void Flatten(string prefix, IDictionary<string, object> source, Dictionary<string, object> result)
    {
        foreach (var item in source)
        {
            if (item.Value is IDictionary<string, object> nested)
                Flatten(prefix + item.Key + "_", nested, result);
            else
                result[prefix + item.Key] = item.Value;
        }
    }
}
