/*
 * Fetches one page of user changes from a Graph endpoint and turns each into a flat string
 * dictionary for the sync pipeline. QueryUsers starts from a users URI when no continuation link
 * is given and otherwise follows the supplied link. Each change is filtered to the requested
 * properties and field-mapped using the stored Configuration. Defaults and removal and
 * manager-delta markers are then added, and Changes and Count are replaced with the mapped list.
 */
using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Zenlatro.PeopleSync.AzureActiveDirectory
{
    public class SyncExternalSource : Core.Implementation.SyncBase, IExternalSyncSource
    {
        public SyncExternalSource(SyncRequest syncRequest)
        {
            // QueryUsers reads its field mapping and storage field names from this request, so it
            // must be set before any query.
            Configuration = syncRequest;

        }
        public QueryResult QueryUsers(string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
        {

            nextLink = string.IsNullOrEmpty(nextLink) ? GetGraphUri("users") : nextLink;

            byte[] responseBytes = null;
            // Blocks the caller until the asynchronous query completes; a failure surfaces from
            // Wait wrapped in an AggregateException.
            Task.Run(async () =>
            {
                responseBytes = await ExecGraphQuery(nextLink);
            }).Wait();

            if (responseBytes != null)
            {
                var returnValue = new Core.Entities.QueryResult(JObject.Parse(System.Text.Encoding.UTF8.GetString(responseBytes)));

                var changes = new List<Dictionary<string, string>>();

                foreach (JToken change in (JArray)returnValue.Changes)
                {
                    var dict = Utility.FilterData(Utility.ExtractData((Dictionary<string, object>)Utility.Deserialize(change), string.Empty), propertyList.ToArray());
                    var result = Utility.FieldMapping(dict,
                        Configuration.SyncFields.UserSyncFields,
                        Configuration.SyncFields.SyncFieldPrefix,
                        Configuration.SyncFields.SyncFieldPrefixExcludes,
                        Configuration.StorageConfiguration.Fields
                        );

                    // Defaults are added only when mapping did not already produce these keys, so
                    // mapped values take precedence.
                    if (!result.ContainsKey(Configuration.StorageConfiguration.Fields.ObjectType))
                    {
                        result.Add(Configuration.StorageConfiguration.Fields.ObjectType, "User");
                    }

                    if (!result.ContainsKey(Configuration.StorageConfiguration.Fields.OdataType))
                    {
                        result.Add(Configuration.StorageConfiguration.Fields.OdataType, "#microsoft.graph.user");
                    }

                    // A removed entry carries its reason under an extra key so later stages can
                    // tell deletions from updates.
                    if (change["@removed"] != null)
                    {
                        var removed = JObject.Parse(change["@removed"].ToString());

                        result.Add("@removedreason", removed["reason"].ToString());
                    }
                    if (change["manager@delta"] != null)
                    {
                        var managerChanges = JArray.Parse(change["manager@delta"].ToString());

                        var lst = new List<string>();
                        // Each manager entry becomes "id|reason", with an empty reason when not
                        // removed; ids a and b with b removed for reason r give "a|,b|r".
                        foreach (var item in managerChanges)
                        {
                            var removedReason = string.Empty;
                            if (item["@removed"] != null)
                            {
                                removedReason = ((JObject)item["@removed"])["reason"].ToString();
                            }
                            lst.Add($"{item["id"]}|{removedReason}");
                        }
                        result.Add("manager@delta", string.Join(",", lst.ToArray()));
                    }

                    changes.Add(result);
                }
                // Changes now holds the mapped dictionaries, not the raw response items.
                returnValue.Changes = JArray.FromObject(changes);

                returnValue.Count = changes.Count();

                return returnValue;
            }

            // Null means the query returned no bytes, which differs from a page with zero changes.
            return null;

        }

    }
}
