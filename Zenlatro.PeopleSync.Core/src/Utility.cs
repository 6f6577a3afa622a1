using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Zenlatro.Common.Entities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Entities.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.Core;

/// <summary>
/// Helpers of the people sync: turning source records into flat field maps, field mapping, value
/// conversion, names and keys. The plug-in factory and the search helpers are the other parts of
/// this class.
/// </summary>
public static partial class Utility
{
    /// <summary>
    /// Turns a JSON token (or JSON text, or any object Json.NET can read) into plain values:
    /// objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;.
    /// </summary>
    public static dynamic Deserialize(object source)
    {
        JToken token = source switch
        {
            null => JValue.CreateNull(),
            JToken t => t,
            string s => JToken.Parse(s),
            _ => JToken.FromObject(source)
        };
        return ToPlain(token);
    }

    private static object ToPlain(JToken token)
    {
        switch (token.Type)
        {
            case JTokenType.Object:
                var dic = new Dictionary<string, object>();
                foreach (var p in (JObject)token)
                    dic[p.Key] = ToPlain(p.Value);
                return dic;
            case JTokenType.Array:
                return token.Select(ToPlain).ToList();
            case JTokenType.Null:
            case JTokenType.Undefined:
                return null;
            default:
                return ((JValue)token).Value;
        }
    }

    /// <summary>
    /// Flattens nested objects into one level: a nested key is the parent key joined with its
    /// own ("manager" + "id" gives "managerid"). Arrays of plain values and empty arrays are kept as
    /// JSON text under their key; null values are left out.
    /// </summary>
    public static Dictionary<string, string> ExtractData(Dictionary<string, object> dic, string supKey = "")
    {
        var dataDic = new Dictionary<string, string>();

        foreach (KeyValuePair<string, object> kvp in dic)
        {
            string key = supKey + kvp.Key;
            if (kvp.Value is Dictionary<string, object> dictionary)
            {
                MergeData(dataDic, ExtractData(dictionary, key));
            }
            else if (kvp.Value is ICollection collection)
            {
                var objects = collection.OfType<Dictionary<string, object>>().ToList();
                if (objects.Count > 0)
                    objects.ForEach(o => MergeData(dataDic, ExtractData(o, key)));
                else if (!dataDic.ContainsKey(key))
                    dataDic.Add(key, JsonConvert.SerializeObject(kvp.Value));
            }
            else if (kvp.Value != null && !dataDic.ContainsKey(key))
            {
                dataDic.Add(key, Convert.ToString(kvp.Value, CultureInfo.InvariantCulture));
            }
        }

        return dataDic;
    }

    private static void MergeData(Dictionary<string, string> first, Dictionary<string, string> second)
    {
        foreach (var item in second)
        {
            if (!first.ContainsKey(item.Key))
                first.Add(item.Key, item.Value);
        }
    }

    /// <summary>
    /// Keeps the properties named in includes (ignoring case); an empty list keeps them all.
    /// </summary>
    public static Dictionary<string, string> FilterData(Dictionary<string, string> properties, string[] includes)
    {
        var dic = new Dictionary<string, string>();

        foreach (KeyValuePair<string, string> kvp in properties)
        {
            if (!includes.Any() || includes.Contains(kvp.Key, StringComparer.InvariantCultureIgnoreCase))
                dic.Add(kvp.Key, kvp.Value);
        }

        return dic;
    }

    /// <summary>
    /// Renames properties to storage field names: a property named in mapping takes the mapped
    /// name, any other gets prefix unless listed in prefixExcludes. Mapping keys starting with '#'
    /// turn a JSON array value into comma-separated text under the mapped name, '~' adds the key's
    /// text as a default value when the mapped field is missing, '+' copies a field to another name.
    /// </summary>
    public static Dictionary<string, string> FieldMapping(dynamic properties, Dictionary<string, string> mapping, string prefix, List<string> prefixExcludes, PeopleDataKeyFields keyFields)
    {
        var mappedProperties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var prop in properties)
        {
            string propKey = prop.Key;
            string propValue = mapping.ContainsKey(propKey)
                                    ? mapping[propKey]
                                    : prefixExcludes.Contains(propKey) ? propKey : $"{prefix}{propKey}";

            mappedProperties[keyFields.Get(propValue)] = Convert.ToString((object)prop.Value, CultureInfo.InvariantCulture);
        }

        foreach (var item in mapping)
        {
            if (item.Key[0] == '#')
            {
                string key = keyFields.Get(item.Key.Substring(1));
                if (mappedProperties.ContainsKey(key))
                {
                    string newValue = ConvertArrayToString(mappedProperties[key]);
                    mappedProperties.Remove(key);
                    mappedProperties[keyFields.Get(item.Value)] = newValue;
                }
            }

            if (item.Key[0] == '~' && !mappedProperties.ContainsKey(item.Value))
                mappedProperties.Add(keyFields.Get(item.Value), item.Key.Substring(1));

            if (item.Key[0] == '+' && mappedProperties.ContainsKey(item.Key.Substring(1)))
                mappedProperties[keyFields.Get(item.Value)] = mappedProperties[item.Key.Substring(1)];
        }

        return mappedProperties;
    }

    private static string ConvertArrayToString(string input)
    {
        try
        {
            return string.Join(',', JArray.Parse(input));
        }
        catch (JsonReaderException)
        {
            return input;
        }
    }

    /// <summary>
    /// Converts values as the fetch property list says: the ConvertValueToLowerCase properties are
    /// lowercased and, where the container holds objects, the BooleanProperties become booleans.
    /// The container (JObject or dictionary) is changed in place and returned.
    /// </summary>
    public static dynamic ConvertValue(FetchPropertyList fetchPropertyList, dynamic data)
    {
        switch ((object)data)
        {
            case JObject obj:
                foreach (var name in fetchPropertyList.ConvertValueToLowerCaseList)
                {
                    var value = obj.GetValue(name, StringComparison.InvariantCultureIgnoreCase);
                    if (value != null && value.Type == JTokenType.String)
                        ((JProperty)value.Parent).Value = value.ToString().ToLower();
                }
                foreach (var name in fetchPropertyList.BooleanPropertiesList)
                {
                    var value = obj.GetValue(name, StringComparison.InvariantCultureIgnoreCase);
                    if (value != null && bool.TryParse(value.ToString(), out bool b))
                        ((JProperty)value.Parent).Value = b;
                }
                return obj;
            case Dictionary<string, string> strings:
                foreach (var name in fetchPropertyList.ConvertValueToLowerCaseList)
                {
                    var key = strings.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.InvariantCultureIgnoreCase));
                    if (key != null && strings[key] != null)
                        strings[key] = strings[key].ToLower();
                }
                return strings;
            case Dictionary<string, object> objects:
                foreach (var name in fetchPropertyList.ConvertValueToLowerCaseList)
                {
                    var key = objects.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.InvariantCultureIgnoreCase));
                    if (key != null && objects[key] is string s)
                        objects[key] = s.ToLower();
                }
                foreach (var name in fetchPropertyList.BooleanPropertiesList)
                {
                    var key = objects.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.InvariantCultureIgnoreCase));
                    if (key != null && bool.TryParse(Convert.ToString(objects[key]), out bool b))
                        objects[key] = b;
                }
                return objects;
            default:
                return data;
        }
    }

    /// <summary>
    /// True when the record is on the skip list: an entry "Property=value" matches a record whose
    /// property starts with value ("null" matches an empty one), any other entry is an object id.
    /// </summary>
    public static bool Skip(List<string> skipList, dynamic data, string objectId)
    {
        foreach (string skipProperty in skipList)
        {
            var splits = skipProperty.Split('=');
            if (splits.Length == 2)
            {
                JToken dataPropValue = ((JObject)data).GetValue(splits[0], StringComparison.InvariantCultureIgnoreCase);
                if (dataPropValue == null)
                    continue;

                if (splits[1].ToLower() == "null" && string.IsNullOrEmpty(dataPropValue.ToString()))
                    return true;

                if (dataPropValue.ToString().StartsWith(splits[1], StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            else if (skipProperty == objectId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An empty accept list accepts every group; otherwise the group's id or name must be on it
    /// (the list holds lowercase names).
    /// </summary>
    public static bool AcceptGroup(List<string> acceptList, string groupId, string groupName)
    {
        return acceptList.Count == 0 || acceptList.Contains(groupId.ToLower()) || acceptList.Contains(groupName.ToLower());
    }

    public static string AssignValue(dynamic property, string defaultValue)
    {
        if (property == null || string.IsNullOrEmpty(property.ToString()))
            return defaultValue;

        return property.ToString();
    }

    public static long GetCurrentUnixTimeStamp(int addSeconds = 0)
    {
        return DateTimeOffset.UtcNow.AddSeconds(addSeconds).ToUnixTimeSeconds();
    }

    /// <summary>
    /// The time of a Unix timestamp in seconds.
    /// </summary>
    public static DateTimeOffset GetCurrentDateTimeOffset(long timeStamp)
    {
        return DateTimeOffset.FromUnixTimeSeconds(timeStamp);
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with an underscore.
    /// </summary>
    public static string GeneratePropertyKey(string key)
    {
        return Regex.Replace(key, @"[^a-zA-Z0-9]", "_");
    }

    public static string GetProfilePictureFileName(string filename)
    {
        return filename.ToLower();
    }

    /// <summary>
    /// With StoreInSingleContainer every entity shares the single container.
    /// </summary>
    public static string GetTableName(string table, StorageConfiguration config)
    {
        return !config.StoreInSingleContainer ? table : config.SingleContainerName;
    }

    public static string HashPasscode(string password)
    {
        return BCrypt.Net.BCrypt.HashPassword(password, BCrypt.Net.BCrypt.GenerateSalt(8, 'a'));
    }

    public static Dictionary<string, string> ParseConnectionString(string connectionString)
    {
        var partDictionary = new Dictionary<string, string>();
        foreach (var part in connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var splittedPart = part.Split(new[] { '=' }, 2);
            if (splittedPart.Length == 2)
                partDictionary[splittedPart[0]] = splittedPart[1];
        }
        return partDictionary;
    }

    /// <summary>
    /// Turns the date-time-offset properties into dates; a value that does not parse is removed.
    /// </summary>
    public static Dictionary<string, object> ReplaceData(string tenantId, Dictionary<string, object> data, List<string> dateTimeOffsetPropertiesList)
    {
        foreach (var prop in dateTimeOffsetPropertiesList)
        {
            if (data.ContainsKey(prop) && data[prop] != null)
            {
                var result = ExtractDateTime(data[prop]);
                if (result != null)
                    data[prop] = result;
                else
                    data.Remove(prop);
            }
        }
        return data;
    }

    private static DateTime? ExtractDateTime(object value)
    {
        if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
            return null;

        if (DateTime.TryParseExact(value.ToString(), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dayFirstDate))
            return dayFirstDate;

        if (DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime outputDate))
            return outputDate;

        string[] formats = { "M/d/yyyy h:mm:ss tt", "yyyy-MM-ddTHH:mm:ssZ", "MM/dd/yyyy", "dd-MM-yyyy" };
        if (DateTime.TryParseExact(value.ToString(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime exact))
            return exact;

        return null;
    }

    /// <summary>
    /// The key users are stored and queued under: the trimmed, lowercased id or alias; null when
    /// there is none.
    /// </summary>
    public static string GetNormalizedAliasKey(string alias)
    {
        return string.IsNullOrWhiteSpace(alias) ? null : alias.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Partition name of the source's entities ("AzureActiveDirectory" gives "azureactivedirectory").
    /// </summary>
    public static string GetProviderName(string sourceProvider)
    {
        return string.IsNullOrWhiteSpace(sourceProvider) ? "default" : sourceProvider.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Container of the provider's users in the tenant, the unit whose cached entries are cleared.
    /// </summary>
    public static string GetProviderUserContainer(SyncRequest request, string tenantId)
    {
        return $"{GetTableName(request.StorageConfiguration.TableName.Users, request.StorageConfiguration)}-{GetProviderName(request.SyncConfiguration.SourceProvider)}-{tenantId}";
    }

    /// <summary>
    /// A source user or group as one property map: its fields plus the partition (the provider)
    /// and the row key (the normalized id).
    /// </summary>
    public static Dictionary<string, object> GetUserProperties(SourceObject source, string providerName)
    {
        return new Dictionary<string, object>(source.Properties, StringComparer.InvariantCultureIgnoreCase)
        {
            ["PartitionKey"] = providerName,
            ["RowKey"] = GetNormalizedAliasKey(source.Id)
        };
    }

    /// <summary>
    /// Persona blobs stand at "persona/{tenant}/{site}/{name}", deleted ones under "personadeleted/".
    /// </summary>
    public static string GetPersonaBlobPrefix(string tenantId, bool deleted)
    {
        return (deleted ? "personadeleted/" : "persona/") + tenantId + "/";
    }

    public static string GetPersonaName(string personaPath)
    {
        return personaPath.Replace(@"\", "/").Split('/').Last();
    }

    /// <summary>
    /// The folder between the tenant and the persona name; empty for a persona at the tenant's root.
    /// </summary>
    public static string GetSiteId(string personaPath, string tenantId)
    {
        var path = personaPath.Replace(@"\", "/");
        var tenantFolder = "/" + tenantId + "/";
        var at = path.IndexOf(tenantFolder, StringComparison.OrdinalIgnoreCase);
        var parts = (at >= 0 ? path.Substring(at + tenantFolder.Length) : path).Split('/');
        return parts.Length > 1 ? parts[parts.Length - 2] : string.Empty;
    }

    /// <summary>
    /// Writes the current UTC time to "heartbeat.txt" beside the program, so a watcher can tell a
    /// long wait from a hung process.
    /// </summary>
    public static void WriteHeartBeat()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "heartbeat.txt"), DateTime.UtcNow.ToString("o"));
    }

    /// <summary>
    /// Ends the current batch of persona change lines: the writer is flushed and disposed, and,
    /// unless this is the last batch, replaced by a fresh writer over a new buffer.
    /// </summary>
    public static void ResetMemoryStream(ref StreamWriter stream, bool last = false)
    {
        stream.Flush();
        var encoding = stream.Encoding;
        stream.Dispose();
        stream = last ? null : new StreamWriter(new MemoryStream(), encoding);
    }
}
