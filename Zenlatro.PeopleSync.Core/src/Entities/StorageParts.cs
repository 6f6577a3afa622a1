using Zenlatro.Common.Entities;

namespace Zenlatro.PeopleSync.Core.Entities;

/// <summary>
/// Store names of the people data, with the user preference table.
/// </summary>
public class PeopleSyncDataEntity : PeopleDataEntity
{
    public PeopleSyncDataEntity(string prefix, string preference) : base(prefix, "")
    {
        Preference = preference;
    }

    public string Preference { get; }
}

/// <summary>
/// Names of the key fields of queued entities.
/// </summary>
public class StorageKeyFields
{
    /// <summary>
    /// The key an entity is addressed by, the id field of group metadata.
    /// </summary>
    public string Alias => Zenlatro.Common.Constants.EntityId;
}

[Serializable]
public class SQLConfiguration
{
    public string ConnectionString { get; set; }
    public int CommandTimeout { get; set; } = 30;
    public string SchemaName { get; set; } = "dbo";
    public SqlFetchFunctions FetchFunctionName { get; set; } = new SqlFetchFunctions();
}

/// <summary>
/// Table-valued functions of the SQL store.
/// </summary>
[Serializable]
public class SqlFetchFunctions
{
    public string UserPersonaAliasWithoutUserAccount { get; set; }
    public string AksPeoplePersonaWithoutUserAccount { get; set; }
}

/// <summary>
/// The user preference sync requests run beside the people sync.
/// </summary>
public class GraphPreferencesSettings
{
    public List<SyncRequest> SyncRequests { get; set; }
}

public static class PeopleSyncFieldExtensions
{
    extension(PeopleDataKeyFields fields)
    {
        /// <summary>
        /// Field holding an entity's alias.
        /// </summary>
        public string Alias => Zenlatro.Common.Constants.EntityDirectoryAlias;

        /// <summary>
        /// Field holding the group of a membership.
        /// </summary>
        public string Members => fields.Get("members");
    }

    public static bool HasValue(this string value)
    {
        return !string.IsNullOrEmpty(value);
    }
}
