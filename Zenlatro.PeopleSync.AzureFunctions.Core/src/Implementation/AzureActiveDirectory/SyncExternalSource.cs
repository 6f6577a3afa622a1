/*
 * Pages through users from the Microsoft Graph directory and turns each raw user object into a
 * flat string dictionary for the sync pipeline. Initialize builds the MicrosoftManager and gets
 * its access token, so it must run before QueryUsers, which dereferences that manager. QueryUsers
 * fetches one page, then passes each user through the Utility chain: deserialize, extract, filter
 * to the requested properties, and map to tenant field names. It then adds default type fields,
 * removal reasons and an encoded manager delta. The page's Changes array is replaced by these
 * flattened dictionaries, and Count is set to match.
 */
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.Utilities;
using Azure.Core;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation.AzureActiveDirectory
{
    public class SyncExternalSource : IExternalSyncSource
    {
        private readonly FetchPropertyList _fetchPropertyList;
        private readonly EnvironmentConfiguration Configuration;
        private readonly ILogger Log;
        private readonly TenantConfig Tenant;
        private MicrosoftManager manager;

        public SyncExternalSource(EnvironmentConfiguration environment, TenantConfig tenant, ILogger log)
        {
            Configuration = environment;
            Tenant = tenant;
            Log = log;
            _fetchPropertyList = new FetchPropertyList(tenant.FetchProperties);
        }

        public async Task Initialize()
        {
            // The Graph token type scopes the manager to Graph calls, and QueryUsers relies on it
            // for both the default users URI and the query itself.
            manager = new MicrosoftManager(Tenant.TenantId, Tenant.ApplicationId, Tenant.ApplicationSecret, TokenType.Graph);
            await manager.InitializeAccessToken();
        }
        public async Task<QueryResult> QueryUsers(string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
        {
            Log.LogInformation($"External Source QueryUsers is started.");
            // An empty or null link starts a fresh query at the users endpoint; any other value is
            // used unchanged, so the caller can resume paging with the link from a previous
            // result.
            nextLink = (string.IsNullOrEmpty(nextLink)) ? manager.GetGraphUri("users") : nextLink;
            var response = await manager.ExecGraphQuery(nextLink, string.Empty);

            // A null response yields a null result rather than an empty page, so callers must
            // check for null.
            if (response == null) return null;


            var result = new QueryResult(JObject.Parse(Encoding.UTF8.GetString(response)));
            List<Dictionary<string, string>> targetResult = new List<Dictionary<string, string>>();
            foreach (JToken user in (JArray)result.Changes)
            {
                // Fields are filtered to propertyList before tenant mapping, so a property left
                // out of propertyList never reaches the mapped output, whatever the mappings say.
                Dictionary<string, string> extractedData = Utility.FieldMapping(Utility.FilterData(Utility.ExtractData(Utility.Deserialize(user)), propertyList.ToArray()), Tenant.FieldMappings.UserSyncFields, Tenant.FieldMappings.SyncFieldPrefix, Tenant.FieldMappings.SyncFieldPrefixExcludes, Configuration.StorageConfiguration.Fields);

                // Type defaults are added only when mapping did not already supply these keys, so
                // mapped values take precedence.
                if (!extractedData.ContainsKey(Configuration.StorageConfiguration.Fields.ObjectType))
                { extractedData.Add(Configuration.StorageConfiguration.Fields.ObjectType, "User"); }

                if (!extractedData.ContainsKey(Configuration.StorageConfiguration.Fields.OdataType))
                { extractedData.Add(Configuration.StorageConfiguration.Fields.OdataType, "#microsoft.graph.user"); }

                if (user["@removed"] != null)
                {
                    // Dictionary.Add throws if the mapped data already holds an "@removedreason"
                    // key.
                    var removedObj = JObject.Parse(user["@removed"].ToString());
                    extractedData.Add("@removedreason", removedObj["reason"].ToString());
                }

                if (user["manager@delta"] != null)
                {
                    // Each manager entry is encoded as "id|reason", with an empty reason when the
                    // entry has no "@removed" object. For example, managers a (present) and b
                    // (removed with reason "changed") become "a|,b|changed".
                    var managers = JArray.Parse(user["manager@delta"].ToString());
                    List<string> managersEx = new List<string>();
                    foreach (JToken mangr in managers)
                    {
                        string removedReason = string.Empty;
                        if (mangr["@removed"] != null)
                        {
                            removedReason = ((JObject)mangr["@removed"])["reason"].ToString();
                        }
                        managersEx.Add($"{mangr["id"]}|{removedReason}");
                    }

                    extractedData.Add("manager@delta", string.Join(",", managersEx.ToArray()));
                }

                targetResult.Add(extractedData);
            }
            // The original Graph user tokens are discarded here; only the flattened dictionaries
            // are kept in the result.
            result.Changes = JArray.FromObject(targetResult);
            result.Count = targetResult.Count;

            Log.LogInformation($"External Source Query Users is completed.");
            return result;
        }
    }
}
