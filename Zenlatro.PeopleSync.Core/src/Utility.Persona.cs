using Zenlatro.Common.Entities.Query.Json;
using Zenlatro.PeopleSync.Core.Entities;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.Core;

/// <summary>Reads one column of the user's row; false when the user has no such column.</summary>
public delegate bool PersonaColumnReader(string column, out object value);

public static partial class Utility
{
    /// <summary>
    /// The user's row is matched against the persona's expression; a match gives one persona row:
    /// the keys, the persona and site, and the persona's selected columns the user has (read
    /// through <paramref name="readColumn"/>). No match gives null.
    /// </summary>
    public static Dictionary<string, object> GetPersonaRow(StorageConfiguration config, string tenantId, PersonaInfo info, string userId, JObject user, PersonaColumnReader readColumn)
    {
        if (!new JsonExpressionEvaluator().Evaluate(info.Expression, user))
            return null;

        var fields = config.Fields;
        var row = new Dictionary<string, object>
        {
            { fields.PartitionKey, tenantId },
            { "TenantId", tenantId },
            { fields.RowKey, $"{info.SiteId}-{info.Name.ToLower().Replace(" ", "")}-{userId}" },
            { fields.UserId, userId },
            { fields.SiteId, info.SiteId },
            { fields.PersonaName, info.Name },
            { fields.SoftDeleted, "false" }
        };
        foreach (var column in info.SelectedColumns)
        {
            if (!row.ContainsKey(column) && readColumn(column, out var value))
                row.Add(column, value);
        }
        return row;
    }
}
