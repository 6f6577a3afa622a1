/*
 * Static helpers for syncing user and group records. They cover a short-lived host token, JSON
 * secrets, renaming and flattening record attributes, skip and accept filters, bcrypt passcodes,
 * connection strings and date normalisation. Deserialize and ExtractData chain together, as
 * ExpandProperties shows: a JSON object becomes nested dictionaries, and those become one flat
 * string map. MergeData keeps the first value seen for each flat key. The class keeps no state of
 * its own, but ReplaceData, SliceUserGroup, ExpandProperties and ConvertToLowerCase change the
 * dictionary or object they are given and return that same instance.
 */
using Zenlatro.Ai.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Azure.Core;
using Azure.Identity;
using BCrypt.Net;
using Microsoft.Azure.Cosmos.Fluent;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zenlatro.Portal.Common.Utilities
{
    public static partial class Utility
    {
        /// <summary>
        /// Format templates for the search service: {0} is the service name, {1} the index or
        /// indexer name, and {2} the indexer action.
        /// </summary>
        private const string AzureSearchServiceUrl = "https://{0}.search.windows.net/indexes/{1}/docs/search?api-version=2020-06-30";
        private const string AzureSearchIndexUrl = "https://{0}.search.windows.net/indexes/{1}/?api-version=2020-06-30";
        private const string AzureIndexerUrl = "https://{0}.search.windows.net/indexers/{1}/{2}?api-version=2020-06-30";
        /// <summary>
        /// Builds an unsigned token from two parts: the 8-byte binary form of UtcNow plus min
        /// minutes, then the lowercased host as UTF-8. The result is Base64 text that ValidateToken
        /// can split again at byte 8.
        /// </summary>
        public static string GenerateToken(string host, int min = 6)
        {
            var time = DateTime.UtcNow;
            time = time.AddMinutes(min);

            // ToBinary packs the ticks and the DateTimeKind into one long, so the prefix is always
            // exactly 8 bytes and FromBinary can restore a UTC time.
            byte[] buffer = BitConverter.GetBytes(time.ToBinary());
            byte[] content = Encoding.UTF8.GetBytes(host.ToLower());
            byte[] input = new byte[buffer.Length + content.Length];
            Buffer.BlockCopy(buffer, 0, input, 0, buffer.Length);
            Buffer.BlockCopy(content, 0, input, buffer.Length, content.Length);
            return Convert.ToBase64String(input.ToArray());
        }

        public static bool ValidateToken(string token, string host)
        {
            // A string that is not valid Base64 throws FormatException here. A token that decodes
            // to fewer than 8 bytes makes ToInt64 throw.
            byte[] encodedMessage = Convert.FromBase64String(token);
            byte[] timeBytes = encodedMessage.Take(8).ToArray();
            byte[] content = encodedMessage.Skip(8).ToArray();

            DateTime time = DateTime.FromBinary(BitConverter.ToInt64(timeBytes, 0));

            // The token's host was lowercased when it was built, so host must be passed in
            // lowercase to match. Both checks must pass: with the default min of 6, a token is
            // accepted for six minutes after it is generated.
            return (time >= DateTime.UtcNow)  && (host == Encoding.UTF8.GetString(content));
        }

        /// <summary>
        /// Returns the secret parsed as JSON only when its trimmed text is wrapped in braces. Any
        /// other text, including a JSON array, gives null. Text inside braces that is not valid
        /// JSON makes JToken.Parse throw.
        /// </summary>
        public static JToken GetSecretFromKeyVault(string keyVault)
        {
            JToken token = default;
            string jsonData = KeyVault.GetSecret(keyVault);

            if (jsonData.Trim().StartsWith("{")
                       && jsonData.Trim().EndsWith("}"))
            {
                token = JToken.Parse(jsonData);
            }

            return token;
        }


        /// <summary>
        /// Returns an empty string when the secret is not a JSON object or lacks the property, so
        /// callers cannot tell a missing value from an empty one.
        /// </summary>
        public static string GetPropertyFromKeyVault(string keyVault, string property)
        {
            string value = string.Empty;
            JToken token = GetSecretFromKeyVault(keyVault);

            if (token != null)
            {
                value = GetValueFromJToken(token, property, string.Empty);
            }

            return value;
        }

        /// <summary>
        /// A property that exists but holds JSON null is a JValue, not a C# null. Its ToString
        /// gives an empty string, so defaultValue is used only when the key is absent.
        /// </summary>
        public static string GetValueFromJToken(JToken token, string key, string defaultValue)
        {
            string value = defaultValue;

            if (token[key] != null)
            {
                value = token[key].ToString();
            }

            return value;
        }

        /// <summary>
        /// Turns JSON array text into comma-joined items: ["a","b"] becomes a,b, because a string
        /// JValue prints without quotes. Input that does not parse as an array, including null,
        /// comes back unchanged because the exception is swallowed.
        /// </summary>
        private static string ConvertArrayToString(string input)
        {
            string value = input;
            try
            {
                JArray result = JArray.Parse(input);
                value = string.Join(',', result);
            }
            catch (Exception)
            {
            }

            return value;
        }

        /// <summary>
        /// Renames each record property and then applies the special mapping rules. The default
        /// name is prefix plus key, unless the key is in prefixExcludes. A direct mapping entry
        /// replaces that name. For example, prefix ad_ turns mail into ad_mail, but a mapping
        /// mail→email gives email. Every name goes through keyFields.Get before it is stored. The
        /// result dictionary ignores case, and Add throws if two properties end up with the same
        /// name.
        /// </summary>
        public static Dictionary<string, string> FieldMapping(dynamic properties, Dictionary<string, string> mapping, string prefix, List<string> prefixExcludes, PeopleDataKeyFields keyFields)
        {
            Dictionary<string, string> mappedProperties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var prop in properties)
            {
                object propValue = prefixExcludes.Contains(prop.Key) == false ?
                                                                $"{prefix}{prop.Key}" :
                                                                prop.Key;
                if (mapping.ContainsKey(prop.Key))
                {
                    propValue = mapping[prop.Key];
                }


                // The value is stored without conversion, so properties must enumerate as
                // key/value pairs whose values convert to string.
                mappedProperties.Add(keyFields.Get(string.Format("{0}", propValue)), prop.Value);
            }

            // Runs only after every record property has been added, so the prefix rules can see
            // each renamed field. Replace removes every marker character in a key, not only the
            // leading one.
            foreach (var item in mapping)
            {
                // Handle # properties to string if contains a valid JSON [ '' ]
                if (item.Key[0].ToString() == "#")
                {
                    //Fetch the result from Graph object
                    string key = keyFields.Get(item.Key.Replace("#", ""));
                    if (mappedProperties.ContainsKey(key))
                    {
                        // The converted value moves to the new name. For example,
                        // #skills→skillList turns ["x","y"] under skills into x,y under skillList.
                        string newValue = ConvertArrayToString(mappedProperties[key]);
                        mappedProperties.Remove(key);
                        mappedProperties.Add(keyFields.Get(item.Value), newValue);
                    }
                }

                // Handle ~ with a value, if it doesn't exist in the Graph object use the Value if the value doesn't exist
                if (item.Key[0].ToString() == "~")
                {
                    // The lookup uses the raw mapping value but the insert uses keyFields.Get of
                    // it. For example, ~Unknown→country adds country=Unknown only when the record
                    // gave no country.
                    if (!mappedProperties.ContainsKey(item.Value))
                    {
                        mappedProperties.Add(keyFields.Get(item.Value), item.Key.Replace("~", ""));
                    }
                }

                // Handle + with a value
                if (item.Key[0].ToString() == "+")
                {
                    // Copies an existing field under a second name. For example, +mail→upn stores
                    // mail's value again as upn, and the original stays in place.
                    if (mappedProperties.ContainsKey(item.Key.Replace("+", "")))
                    {
                        mappedProperties.Add(keyFields.Get(item.Value), mappedProperties[item.Key.Replace("+", "")]);
                    }
                }
            }

            return mappedProperties;
        }

        /// <summary>
        /// The cast to object keeps overload resolution from choosing this extension again, which
        /// would recurse forever. It sends the call to the dynamic overload instead.
        /// </summary>
        public static Dictionary<string, string> FieldMapping(this Dictionary<string, string> properties, Dictionary<string, string> mapping, string prefix, List<string> prefixExcludes, PeopleDataKeyFields keyFields)
        {
            return FieldMapping((object)properties, mapping, prefix, prefixExcludes, keyFields);
        }

        /// <summary>
        /// JSON object to nested dictionaries: objects become Dictionary&lt;string, object&gt;, arrays
        /// List&lt;object&gt;, JSON null an empty string. The properties are added to data (a new
        /// dictionary when null).
        /// </summary>
        public static Dictionary<string, object> Deserialize(this JToken token, Dictionary<string, object> data = null)
        {
            data ??= new Dictionary<string, object>();
            // The cast throws InvalidCastException when the token is an array or a scalar. Names
            // already in data are overwritten.
            foreach (JProperty property in ((JObject)token).Properties())
            {
                data[property.Name] = ToObject(property.Value);
            }
            return data;
        }

        /// <summary>
        /// Applies the mapping in the summary to a single value, recursing for objects and arrays.
        /// Nested arrays become lists of lists. Because JSON null becomes an empty string, results
        /// from this method never contain null values.
        /// </summary>
        private static object ToObject(JToken token)
        {
            return token switch
            {
                JObject jObject => jObject.Deserialize(),
                JArray jArray => jArray.Select(ToObject).ToList(),
                JValue jValue => jValue.Value ?? string.Empty,
                _ => token.ToString()
            };
        }

        /// <summary>
        /// Flattens nested dictionaries into one level by joining keys with no separator, so
        /// {"a":{"b":1}} gives ab=1. Child results are merged with MergeData, so the first value
        /// for a key wins and later duplicates are dropped.
        /// </summary>
        public static Dictionary<string, string> ExtractData(this Dictionary<string, object> dic, string supKey = "")
        {
            Dictionary<string, string> dataDic = new Dictionary<string, string>();

            foreach (KeyValuePair<string, object> kvp in dic)
            {
                if (kvp.Value is Dictionary<string, object> dictionary)
                {
                    var valueDataDic = ExtractData(dictionary, supKey + kvp.Key);
                    MergeData(dataDic, valueDataDic);
                } else if (kvp.Value is ICollection collection)
                {
                    if (collection.Count > 0)
                    {
                        // In an array of objects, each element is flattened under the same prefix.
                        // Only the first element's value survives for each key, because of
                        // MergeData.
                        foreach (var obj in collection)
                        {
                            if (obj != null)
                            {
                                if (obj is Dictionary<string, object> objectDictionary)
                                {
                                    var valueDataDic = ExtractData(objectDictionary, supKey + kvp.Key);
                                    MergeData(dataDic, valueDataDic);
                                } else
                                {
                                    if (!dataDic.ContainsKey(supKey + kvp.Key))
                                    {
                                        // A scalar element stores the whole collection, serialized
                                        // as JSON once, under the key. Later scalar elements find
                                        // the key already present and add nothing.
                                        dataDic.Add(supKey + kvp.Key, JsonConvert.SerializeObject(kvp.Value));
                                    }
                                }
                            }
                        }
                    } else
                    {
                        if (!dataDic.ContainsKey(supKey + kvp.Key))
                        {
                            // An empty collection is stored as its JSON text, such as [].
                            dataDic.Add(supKey + kvp.Key, JsonConvert.SerializeObject(kvp.Value));
                        }
                    }

                } else
                {
                    if (!dataDic.ContainsKey(supKey + kvp.Key))
                    {
                        // Strings are not ICollection, so they arrive here. A null value would
                        // throw, which Deserialize output never contains.
                        dataDic.Add(supKey + kvp.Key, kvp.Value.ToString());
                    }
                }
            }

            return dataDic;
        }

        /// <summary>
        /// Keeps the properties whose keys appear in includes, ignoring case. An empty includes
        /// array keeps every property. The new dictionary uses the default case-sensitive comparer,
        /// whatever comparer the input used.
        /// </summary>
        public static Dictionary<string, string> FilterData(this Dictionary<string, string> properties, string[] includes)
        {
            var dic = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> kvp in properties)
            {
                if (includes.Contains(kvp.Key, StringComparer.InvariantCultureIgnoreCase) ||
                    (!includes.Any()))
                {
                    dic.Add(kvp.Key, kvp.Value);
                }
            }

            return dic;
        }

        /// <summary>
        /// Turns a System.Text.Json element into plain CLR values: objects become
        /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, and JSON null becomes null.
        /// Unlike ToObject, this method keeps null as null.
        /// </summary>
        public static object ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Integers come back as long and everything else as double: 42 gives 42L and
                    // 4.5 gives 4.5d.
                    if (element.TryGetInt64(out long longValue))
                        return longValue;
                    return element.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        list.Add(Utility.ConvertJsonElement(item));
                    }
                    return list;
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (JsonProperty prop in element.EnumerateObject())
                    {
                        dict[prop.Name] = Utility.ConvertJsonElement(prop.Value);
                    }
                    return dict;
                case JsonValueKind.Null:
                    return null;
                default:
                    return element.ToString();
            }
        }

        /// <summary>
        /// Changes first in place and returns it. Keys already in first are kept, so the order of
        /// calls decides which value survives.
        /// </summary>
        private static Dictionary<string, string> MergeData(Dictionary<string, string> first, Dictionary<string, string> second)
        {
            // Add entries of second that are missing in first
            foreach (KeyValuePair<string, string> item in second)
            {
                if (!first.ContainsKey(item.Key))
                {
                    first.Add(item.Key, item.Value);
                }
            }

            return first;
        }

        //Checks whether the data property is present in the skipList
        public static bool Skip(List<string> skipList, dynamic data, string objectId)
        {
            // Returns true when the record matches any entry. An entry of the form key=value tests
            // a property of data, and any other entry is compared with objectId exactly and with
            // case sensitivity. An entry with more than one '=' splits into more than two parts,
            // so it is treated as an object id.
            if (skipList.Count == 0) return false;

            foreach (var skipProperty in skipList)
            {
                //Validating if this is a key value pair like DirectoryPartition="CUA" 
                var splits = skipProperty.Split('=');
                if (splits.Length == 2)
                {
                    var key = splits[0];
                    var value = splits[1];

                    //Validating if the Property is present within the JSON Data
                    JToken dataPropValue = ((JObject)data).GetValue(key, StringComparison.InvariantCultureIgnoreCase);
                    if (dataPropValue == null) continue; //Property doesn't exist

                    //Special case for Null Values
                    if ((value.ToLower() == "null") && string.IsNullOrEmpty(dataPropValue.ToString()))
                    {
                        return true;
                    }

                    // This is a prefix test that ignores case: dept=Sal skips a record whose dept
                    // is Sales.
                    if (dataPropValue.ToString().StartsWith(value, StringComparison.InvariantCultureIgnoreCase)) return true;
                }
                else
                {
                    if (skipProperty == objectId)
                    {
                        return true;
                    }
                }
            }

            //all failed
            return false;
        }

        /// <summary>
        /// An empty list accepts everything. Only the candidate id and name are lowercased and
        /// List.Contains is ordinal, so list entries must already be lowercase to match.
        /// </summary>
        public static bool AcceptGroup(List<string> acceptList, string groupId, string groupName)
        {
            return (acceptList.Count == 0) || (acceptList.Contains(groupId.ToLower())) || acceptList.Contains(groupName.ToLower());
        }

        public static bool AcceptUser(List<string> acceptList, string userId, string userName)
        {
            return (acceptList.Count == 0) || (acceptList.Contains(userId.ToLower())) || acceptList.Contains(userName.ToLower());
        }

        /// <summary>
        /// Returns defaultValue when property is null or prints as an empty string. Otherwise it
        /// returns the text of property.
        /// </summary>
        public static string AssignValue(dynamic property, string defaultValue)
        {
            if (property == null || string.IsNullOrEmpty(property.ToString())) return defaultValue;

            return property.ToString();
        }

        /// <summary>
        /// Lowercases the listed properties in place, choosing the overload by the runtime type of
        /// data. The JObject and dictionary overloads are bound statically, so they do not re-enter
        /// this method. Any other type reaches the final cast and throws InvalidCastException.
        /// </summary>
        public static dynamic ConvertToLowerCase(List<string> propertyList, dynamic data)
        {
            if (propertyList.Count == 0)
                return data;

            var obj = data as JObject;
            if (obj != null)
            {
                return ConvertToLowerCase(propertyList, obj);
            }
            else if (data is Dictionary<string, object>)
                return ConvertToLowerCase(propertyList, data as Dictionary<string, object>);
            else if (data is Dictionary<string, string>)
                return ConvertToLowerCase(propertyList, data as Dictionary<string, string>);

            return ConvertToLowerCase(propertyList, (JObject)data);
        }

        /// <summary>
        /// Adds a true flag to mergeData for each group whose lowercased name is in
        /// groupNameSlicerList, so the slicer list must hold lowercase names. Each group record
        /// must contain the GroupName key, or the indexer throws. For example, group Sales Team
        /// becomes Sales_Team. A mapping key sales_team→isSales, matched ignoring case, sets
        /// isSales=true; without that mapping, Sales_Team=true is set.
        /// </summary>
        public static Dictionary<string, object> SliceUserGroup(Dictionary<string, object> mergeData,
                                                                List<Dictionary<string, object>> userGroupBatchData,
                                                                List<string> groupNameSlicerList,
                                                                PeopleDataKeyFields keyFields,
                                                                Dictionary<string, string> mapping)
        {
            if (groupNameSlicerList.Count > 0)
            {
                if (userGroupBatchData.Count > 0)
                {
                    foreach (Dictionary<string, object> obj in userGroupBatchData)
                    {
                        if (groupNameSlicerList.Contains(obj[keyFields.GroupName].ToString().ToLower()))
                        {
                            string propertyName = GeneratePropertyKey(obj[keyFields.GroupName].ToString());
                            var mappingKey = mapping.Keys.FirstOrDefault(k => string.Equals(k, propertyName, StringComparison.InvariantCultureIgnoreCase));
                            // If mapping exists with the property name, use that we can have a mapping with a property name with spaces or any other character
                            if (mappingKey != null)
                            {
                                var mappedKey = mapping[mappingKey];
                                mergeData[mappedKey] = true;
                            }
                            else
                            {
                                mergeData[propertyName] = true;
                            }
                        }
                    }
                }
            }
            return mergeData;
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, shifted by addSeconds. A negative value gives a
        /// past time.
        /// </summary>
        public static long GetCurrentUnixTimeStamp(int addSeconds = 0)
        {
            DateTimeOffset date = DateTimeOffset.UtcNow;
            date = date.AddSeconds(addSeconds);
            return date.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Swaps each character outside ASCII letters and digits for an underscore, one for one:
        /// Sales Team-EU becomes Sales_Team_EU.
        /// </summary>
        public static string GeneratePropertyKey(string key)
        {
            // Replace invalid characters with underscores
            return System.Text.RegularExpressions.Regex.Replace(key, @"[^a-zA-Z0-9]", "_");
        }

        public static string GetProfilePictureFileName(string filename)
        {
            return filename.ToLower();
        }

        /// <summary>
        /// When StoreInSingleContainer is set, every table name resolves to the same
        /// SingleContainerName.
        /// </summary>
        public static string GetTableName(string table, StorageConfiguration config)
        {
            return !config.StoreInSingleContainer ? table : config.SingleContainerName;
        }

        public static async Task<List<Dictionary<string, dynamic>>> GetSearchResultsAsync(string personaName,
                                                                                   Zenlatro.Common.Entities.Query.GenericPropertyQueryCriteria criteria,
                                                                                   EnvironmentConfiguration syncRequest,
                                                                                   string siteId,
                                                                                   string partitionKey)
        {
            return new List<Dictionary<string, dynamic>>();
        }

        /// <summary>
        /// For each listed property in mergeData, parses its text as a JSON object, flattens it,
        /// and adds the entries as propName_key, with the key stripped of non-alphanumerics. For
        /// example, address {"city":"X","geo":{"lat":1}} adds address_city and address_geolat.
        /// Non-object or invalid text, or a name that already exists, throws inside the try. The
        /// exception is swallowed, and entries added before it stay.
        /// </summary>
        public static Dictionary<string, object> ExpandProperties(FetchPropertyList fetchPropertyList,
                                                            Dictionary<string, object> mergeData,
                                                            QueueData request)
        {
            if (fetchPropertyList.ExpandProperties.Length == 0)
            {
                return mergeData;
            }

            foreach (string propName in fetchPropertyList.ExpandProperties)
            {
                if (mergeData.ContainsKey(propName))
                {
                    try
                    {
                        Dictionary<string, string> dic = ExtractData(Utility.Deserialize(JObject.Parse(mergeData[propName].ToString()), null), "");

                        if (dic.Keys.Count > 0)
                            dic.ToList().ForEach(x => mergeData.Add($"{propName}_{System.Text.RegularExpressions.Regex.Replace(x.Key, @"[^a-zA-Z0-9]", "")}", x.Value));
                    }
                    catch { }
                }
            }
            return mergeData;
        }


        /// <summary>
        /// Each endpoint's properties is re-parsed from its text to read hostName, matched exactly.
        /// The loop does not stop on a match, so the last matching endpoint is returned, or null if
        /// none match.
        /// </summary>
        public static JObject GetEndPoint(JArray endPoints, string hostname)
        {
            JObject endPoint = null;
            foreach (JToken endpoint in endPoints)
            {
                if (JObject.Parse(endpoint["properties"].ToString())["hostName"].ToString() == hostname)
                    endPoint = (JObject)endpoint;
            }
            return endPoint;
        }

        /// <summary>
        /// Matches name exactly. As in GetEndPoint, the last match wins and the result is null when
        /// nothing matches.
        /// </summary>
        public static JObject GetRoutingRule(JArray routingRules, string name)
        {
            JObject routingRule = null;
            foreach (JToken rule in routingRules)
            {
                if (((dynamic)(rule))["name"].ToString() == name)
                    routingRule = (JObject)rule;
            }
            return routingRule;
        }

        /// <summary>
        /// Gets an app-only token through the MSAL client-credentials flow for the management
        /// resource, using its .default scope. It then returns a new HttpClient with that resource
        /// as base address and the token as a fixed Bearer header. The header is never refreshed,
        /// so a new client is needed once the token expires.
        /// </summary>
        public static async Task<HttpClient> GetHttpClient(string tenantId, string clientId, string clientSecret)
        {
            var app = ConfidentialClientApplicationBuilder.Create(clientId)
                        .WithClientSecret(clientSecret)
                        .WithAuthority(string.Format(MicrosoftManager.AUTHORITY_URI, tenantId))
                        .Build();
            string[] scopes = new string[] { $"{MicrosoftManager.AZURE_MANAGEMENT_RESOURCE_URI}/.default" };

            var authResult = await app.AcquireTokenForClient(scopes).ExecuteAsync().ConfigureAwait(false);

            HttpClient httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(MicrosoftManager.AZURE_MANAGEMENT_RESOURCE_URI);

            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);

            return httpClient;
        }

        /// <summary>
        /// The lookup ignores case, but the lowercased text is written under the spelling used in
        /// propertyList. Non-string tokens become their lowercased JSON text.
        /// </summary>
        private static dynamic ConvertToLowerCase(List<string> propertyList, JObject data)
        {
            foreach (var property in propertyList)
            {
                JToken propValue = data.GetValue(property, StringComparison.InvariantCultureIgnoreCase);
                if (propValue != null)
                    data[property] = propValue.ToString().ToLower();
            }
            return data;
        }

        /// <summary>
        /// Key matching follows the dictionary's own comparer. Non-string values are replaced by
        /// their lowercased ToString text.
        /// </summary>
        private static dynamic ConvertToLowerCase(List<string> propertyList, Dictionary<string, object> data)
        {
            foreach (string property in propertyList)
            {
                if (data.TryGetValue(property, out object propValue) && propValue != null)
                {
                    data[property] = propValue.ToString().ToLower();
                }
            }
            return data;
        }

        private static dynamic ConvertToLowerCase(List<string> propertyList, Dictionary<string, string> data)
        {
            foreach (string property in propertyList)
            {
                if (data.TryGetValue(property, out string propValue) && propValue != null)
                {
                    data[property] = propValue.ToLower();
                }
            }
            return data;
        }

        private static string GetRandomSalt()
        {
            // A work factor of 8 with revision 'a' produces a $2a$08$ salt. A new random salt is
            // generated on every call.
            return BCrypt.Net.BCrypt.GenerateSalt(8, 'a');
        }

        /// <summary>
        /// The same passcode hashes to a different string each time, so hashes cannot be compared
        /// directly. Use ValidatePasscode, which reads the salt and cost back out of correctHash.
        /// </summary>
        public static string HashPasscode(string password)
        {
            return BCrypt.Net.BCrypt.HashPassword(password, GetRandomSalt());
        }

        public static bool ValidatePasscode(string password, string correctHash)
        {
            return BCrypt.Net.BCrypt.Verify(password, correctHash);
        }

        /// <summary>
        /// Splits on ';' and drops empty parts. Each part splits only at its first '=', so a value
        /// ending in == keeps its padding. Parts without '=' are ignored, and for a repeated key
        /// the last value wins. Keys stay case-sensitive.
        /// </summary>
        public static Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            var partDictionary = new Dictionary<string, string>();
            foreach (var part in connectionString.Split(
                new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var splittedPart = part.Split(new[] { '=' }, 2);
                if (splittedPart.Length == 2)
                {
                    partDictionary[splittedPart[0]] = splittedPart[1];
                }
            }
            return partDictionary;
        }

        /// <summary>
        /// A null input comes back as null, and a string that already names an AccountName
        /// (ignoring case) comes back unchanged. Otherwise the input is treated as a bare account
        /// name: acct with suffix sfx becomes AccountName=acct;EndpointSuffix=sfx.
        /// </summary>
        public static string FormKeylessConnectionString(string connectionString, string endpointSuffix)
        {
            if (connectionString == null)
            {
                return connectionString;
            }
            if (connectionString.Contains("accountname=", StringComparison.OrdinalIgnoreCase))
            {
                return connectionString;
            }
            return "AccountName=" + connectionString + ";EndpointSuffix=" + endpointSuffix;
        }

        public static bool IsBase64String(string str)
        {
            // Decoded Base64 is never longer than its text, so a buffer of str.Length bytes always
            // fits. A false result therefore means bad characters or bad length, not a small
            // buffer.
            Span<byte> buffer = new Span<byte>(new byte[str.Length]);
            return Convert.TryFromBase64String(str, buffer, out _);
        }

        /// <summary>
        /// Throws FormatException for text that is not Base64. IsBase64String can be used to check
        /// first.
        /// </summary>
        public static string DecodeBase64QueueMessage(string msg)
        {
            var decoded = Convert.FromBase64String(msg);
            return Encoding.UTF8.GetString(decoded);
        }

        /// <summary>
        /// Blocks while fetching a credential from the tenant's API. The request carries a bcrypt
        /// hash of host:tenantId:date, where the date is the local date as MM-dd-yyyy. Because the
        /// salt is random, the header differs on every call.
        /// </summary>
        public static CredentialResponse GetCredential(TenantInfo tenant, string credentialId)
        {
            string endPoint = tenant.ZenlatroUrl + "/api/v2/credential/" + credentialId;
            String token = $"{new Uri(endPoint).Host}:{tenant.TenantId}:{DateTimeOffset.Now.ToString("MM-dd-yyyy")}";
            // Send Request
            HttpClient httpClient = new HttpClient
            {
                DefaultRequestHeaders = {
                                            { "x-zenlatro-authcode", Utility.HashPasscode(token)  }
                                        }
            };

            var memberResponse = httpClient.GetAsync(endPoint).Result;

            // Any status other than 200, or a body that deserializes to null, ends in the generic
            // exception below.
            if (memberResponse.StatusCode == HttpStatusCode.OK)
            {
                CredentialResponse result = JsonConvert.DeserializeObject<CredentialResponse>(memberResponse.Content.ReadAsStringAsync().Result);
                if (result != null)
                {
                    return result;
                }
            }

            throw new Exception($"Invalid Credential Id - {credentialId}. Please configure the Credential before accessing it.");
        }

        /// <summary>
        /// Only the first configured URL is used. An empty list throws before First could throw
        /// InvalidOperationException.
        /// </summary>
        public static TenantInfo GetTenantInfo(TenantConfig config)
        {
            if (config.ZenlatroUrls.Count == 0) throw new Exception("Missing Zenlatro Url from Tenant Configuration");

            ZenlatroUrl zenlatroUrl = config.ZenlatroUrls.First();
            return new TenantInfo
            {
                TenantId = config.TenantId,
                ZenlatroUrl = zenlatroUrl.AppManagerUrl
            };
        }

        /// <summary>
        /// For each listed property that is present and not null, replaces the value with a parsed
        /// DateTime. If parsing fails, the property is removed, so callers never see the unparsed
        /// text.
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

        /// <summary>
        /// Whitespace-only or null input returns null. The order of attempts matters: the day-first
        /// exact format runs before the general invariant parse, which would otherwise read a
        /// hyphenated date month first. The format list is the last fallback.
        /// </summary>
        private static DateTime? ExtractDateTime(object value)
        {
            if (value == null || string.IsNullOrWhiteSpace(value.ToString())) return null;

            if (DateTime.TryParseExact(value.ToString(), "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dayFirstDate))
                return dayFirstDate;

            if (DateTime.TryParse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime outputDate))
                return outputDate;

            string[] formats = {
                    "M/d/yyyy h:mm:ss tt",
                    "yyyy-MM-ddTHH:mm:ssZ",
                    "MM/dd/yyyy",
                    "dd-MM-yyyy"
                };

            // Attempt to parse the input date string
            if (DateTime.TryParseExact(value.ToString(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime tryParsedOutputDate))
                return tryParsedOutputDate;

            return null;
        }
    }
}
