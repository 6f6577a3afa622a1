/*
 * Reads users and groups from Microsoft Graph and turns the JSON it gets back into flat string
 * dictionaries for a sync run. The synchronous entry points are QueryUsers, QueryGroups,
 * GetLatestDeltaLink, GetData and FetchGroupExtensions. Each blocks on an async ExecGraphQuery
 * call through Task.Run(...).Wait(), then reshapes the page it receives. The async per-object
 * lookups (licenses, devices, manager, group links and others) are meant to be handed to GetData
 * as callbacks. Most of them go through GetGraphResultsAsync and GetGraphResultAsync, which treat
 * a 404 as "no data" and rethrow other failures. Every method reads its settings from the
 * Configuration object set by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Implementation;
using Zenlatro.PeopleSync.Core.Interfaces;
using static Zenlatro.PeopleSync.Core.SyncTask;
using static Zenlatro.PeopleSync.Core.ConsoleLogger;

namespace Zenlatro.PeopleSync.AzureActiveDirectory
{
    /// <summary>
    /// Graph-backed source of user and group data for the sync engine. It holds no state of its own
    /// beyond the Configuration inherited through SyncBase.
    /// </summary>
    public class SyncSource : SyncBase, ISyncSource
    {
        /// <summary>
        ///     Constructor to initialize the '<see cref="SyncSource" />'.
        /// </summary>
        /// <param name="syncRequest"></param>
        public SyncSource(SyncRequest syncRequest)
        {
            // Every query below dereferences Configuration and its nested sections (SyncFields,
            // StorageConfiguration, TenantConfiguration), so a request with any of these missing
            // fails on the first call rather than here.
            Configuration = syncRequest;
        }

        /// <summary>
        ///     Method to Fetch the User Details from Source
        /// </summary>
        /// <param name="resourceSet">User Endpoint</param>
        /// <param name="nextLink"></param>
        /// <param name="objectClassList"></param>
        /// <param name="propertyList"></param>
        /// <returns></returns>
        public QueryResult QueryUsers(string resourceSet, string nextLink, ICollection<string> objectClassList,
            ICollection<string> propertyList)
        {
            // The first page is built from resourceSet, and a null resourceSet becomes an empty
            // path. Later pages reuse the full link Graph returned, so resourceSet is ignored once
            // a nextLink is supplied.
            nextLink = string.IsNullOrEmpty(nextLink) ? GetGraphUri($"{resourceSet ?? ""}") : nextLink;

            // Assigned inside the lambda; it stays null only if ExecGraphQuery itself returns
            // null.
            byte[] responseBytes = null;
            // Task.Run moves the await onto the thread pool so that Wait does not deadlock on a
            // captured synchronization context. Any exception from the query reaches the caller
            // wrapped in an AggregateException.
            Task.Run(async () => { responseBytes = await ExecGraphQuery(nextLink); }).Wait();

            // A null payload returns null instead of an empty result, so callers must check for
            // null before reading Changes or Count.
            if (responseBytes == null)
            {
                return null;
            }

            // QueryResult is built from the whole response object. Its Changes entries are then
            // cast to a JArray, so a response whose Changes is not an array throws
            // InvalidCastException here.
            QueryResult result = new(JObject.Parse(Encoding.UTF8.GetString(responseBytes)));
            List<Dictionary<string, string>> temp = new();

            // Each changed user passes through ExtractData, FilterData (limited to propertyList)
            // and FieldMapping in that order. Then delta-specific fields are appended, which the
            // mapping step does not handle.
            foreach (JToken jToken in (JArray)result.Changes)
            {
                // propertyList is enumerated with ToArray, so it must not be null. The user
                // sync-field settings are used here; QueryGroups passes the group ones instead.
                Dictionary<string, string> keyValues = Core.Utility.FieldMapping(
                    Core.Utility.FilterData(
                        Core.Utility.ExtractData(
                            (Dictionary<string, object>)Core.Utility.Deserialize(jToken)),
                        propertyList.ToArray()),
                    Configuration.SyncFields.UserSyncFields,
                    Configuration.SyncFields.SyncFieldPrefix,
                    Configuration.SyncFields.SyncFieldPrefixExcludes,
                    Configuration.StorageConfiguration.Fields);

                // The defaults are added only when the mapping produced no value under these
                // configured field names, so a mapped value always wins over "User" or
                // "#microsoft.graph.user".
                if (!keyValues.ContainsKey(Configuration.StorageConfiguration.Fields.ObjectType))
                    keyValues.Add(Configuration.StorageConfiguration.Fields.ObjectType, "User");

                if (!keyValues.ContainsKey(Configuration.StorageConfiguration.Fields.OdataType))
                    keyValues.Add(Configuration.StorageConfiguration.Fields.OdataType, "#microsoft.graph.user");

                // Graph delta responses mark deleted or out-of-scope entries with an "@removed"
                // object holding a reason. Only that reason string is kept, under
                // "@removedreason".
                if (jToken["@removed"] != null)
                {
                    // The token is serialised and re-parsed as a JObject, and its "reason" is read
                    // directly. An "@removed" object without "reason" therefore throws a
                    // NullReferenceException.
                    JObject removed = JObject.Parse(jToken["@removed"].ToString());
                    keyValues.Add("@removedreason", removed["reason"].ToString());
                }

                // Manager changes come as an array of link entries, each with an id and an
                // optional "@removed" marker. They are packed into one string because the result
                // dictionary holds only strings.
                if (jToken["manager@delta"] != null)
                {
                    // The token is re-parsed as an array, so a non-array "manager@delta" value
                    // throws here.
                    JArray managerArray = JArray.Parse(jToken["manager@delta"].ToString());
                    List<string> managerList = new();
                    foreach (JToken manager in managerArray)
                    {
                        // An empty reason means the link was added or changed rather than removed.
                        string removedReason = string.Empty;
                        if (manager["@removed"] != null)
                        {
                            removedReason = ((JObject)manager["@removed"])["reason"].ToString();
                        }

                        // Each entry becomes "id|reason". For example, {"id":"a1"} gives "a1|" and
                        // {"id":"a1","@removed":{"reason":"deleted"}} gives "a1|deleted".
                        managerList.Add($"{manager["id"]}|{removedReason}");
                    }

                    // Entries are joined with commas. For example, two managers give
                    // "a1|,b2|deleted", and an empty delta array gives an empty string.
                    keyValues.Add("manager@delta", string.Join(",", managerList.ToArray()));
                }

                temp.Add(keyValues);
            }

            // The raw Graph entries are replaced by the flattened dictionaries, and Count is reset
            // to the number of entries processed on this page.
            result.Changes = JArray.FromObject(temp);
            result.Count = temp.Count();

            return result;
        }

        /// <summary>
        ///     Method to Fetch the Group Details from Source
        /// </summary>
        /// <param name="resourceSet">Group Endpoint</param>
        /// <param name="nextLink"></param>
        /// <param name="objectClassList"></param>
        /// <param name="propertyList"></param>
        /// <returns></returns>
        public QueryResult QueryGroups(string resourceSet, string nextLink, ICollection<string> objectClassList,
            ICollection<string> propertyList)
        {
            // Same page-selection rule as QueryUsers: resourceSet is used only when no nextLink is
            // given.
            nextLink = string.IsNullOrEmpty(nextLink) ? GetGraphUri($"{resourceSet ?? ""}") : nextLink;

            byte[] responseBytes = null;
            Task.Run(async () => { responseBytes = await ExecGraphQuery(nextLink); }).Wait();

            if (responseBytes == null)
            {
                return null;
            }

            // From here the flow mirrors QueryUsers: parse, map each entry with the group sync
            // fields, then append delta markers.
            QueryResult result = new(JObject.Parse(Encoding.UTF8.GetString(responseBytes)));
            List<Dictionary<string, string>> temp = new();

            foreach (JToken jToken in (JArray)result.Changes)
            {
                Dictionary<string, string> keyValues = Core.Utility.FieldMapping(
                    Core.Utility.FilterData(
                        Core.Utility.ExtractData(
                            (Dictionary<string, object>)Core.Utility.Deserialize(jToken)),
                        propertyList.ToArray()),
                    Configuration.SyncFields.GroupSyncFields,
                    Configuration.SyncFields.SyncFieldPrefix,
                    Configuration.SyncFields.SyncFieldPrefixExcludes,
                    Configuration.StorageConfiguration.Fields);

                // Only fills in defaults the field mapping did not already supply, using "Group"
                // and "#microsoft.graph.group".
                if (!keyValues.ContainsKey(Configuration.StorageConfiguration.Fields.ObjectType))
                    keyValues.Add(Configuration.StorageConfiguration.Fields.ObjectType, "Group");

                if (!keyValues.ContainsKey(Configuration.StorageConfiguration.Fields.OdataType))
                    keyValues.Add(Configuration.StorageConfiguration.Fields.OdataType, "#microsoft.graph.group");

                // A removed group keeps only the reason from its "@removed" object, exactly as in
                // QueryUsers.
                if (jToken["@removed"] != null)
                {
                    JObject removed = JObject.Parse(jToken["@removed"].ToString());
                    keyValues.Add("@removedreason", removed["reason"].ToString());
                }

                // Membership changes carry a third field telling users from groups, so downstream
                // code can resolve each id against the right collection.
                if (jToken["members@delta"] != null)
                {
                    JArray memberArray = JArray.Parse(jToken["members@delta"].ToString());
                    List<string> membersList = new();
                    foreach (JToken manager in memberArray)
                    {
                        string removedReason = string.Empty;
                        if (manager["@removed"] != null)
                        {
                            removedReason = ((JObject)manager["@removed"])["reason"].ToString();
                        }

                        // The type counts as "users" only when "@odata.type" is present and
                        // contains "user" in any case. A missing type, or any other type such as a
                        // group or device, falls to "groups".
                        string type = manager["@odata.type"] != null && manager["@odata.type"].ToString()
                            .Contains("user", StringComparison.InvariantCultureIgnoreCase)
                            ? "users"
                            : "groups";
                        // Each entry becomes "id|reason|type". For example, an added user member
                        // gives "u1||users", and a removed nested group gives "g1|deleted|groups".
                        membersList.Add($"{manager["id"]}|{removedReason}|{type}");
                    }

                    // All member changes for the group are joined with commas into a single string
                    // value.
                    keyValues.Add("members@delta", string.Join(",", membersList.ToArray()));
                }

                temp.Add(keyValues);
            }

            // Changes now holds the flattened group dictionaries, and Count reflects this page
            // only.
            result.Changes = JArray.FromObject(temp);
            result.Count = temp.Count();

            return result;
        }

        /// <summary>
        ///     Method to Fetch the latest DeltaLink
        /// </summary>
        /// <param name="resourceSet">User/Group Endpoint</param>
        /// <returns></returns>
        public QueryResult GetLatestDeltaLink(string resourceSet)
        {
            // The "$deltaToken=latest" query asks Graph for a delta link that starts at the
            // current state without returning existing objects. The resource set is used as given,
            // and a null value is not replaced here.
            string link = GetGraphUri($"{resourceSet}/delta?$deltaToken=latest");

            byte[] responseBytes = null;
            Task.Run(async () => { responseBytes = await ExecGraphQuery(link); }).Wait();

            if (responseBytes == null)
            {
                return null;
            }

            // Returned unreshaped, because the caller needs the link fields of the response rather
            // than any object data.
            return new QueryResult(JObject.Parse(Encoding.UTF8.GetString(responseBytes)));
        }

        /// <summary>
        ///     Method to Fetch the Details from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetData(string objectId, ProcessTask callback)
        {
            // Starts empty so that a callback returning nothing still leaves a non-null default
            // when the wait ends normally.
            Dictionary<string, string> values = new();
            // Blocks until the async callback finishes. Any of the async Get* methods here that
            // take an object id and yield a string dictionary can be passed as the callback.
            Task.Run(async () => { values = await callback(objectId); }).Wait();
            return values;
        }

        /// <summary>
        /// Collects id, creation date, visibility, tags and type for every Unified group, one page
        /// at a time, adding them to groupExtension. It returns the link of the last page fetched
        /// successfully, or the link it was given, so a later call can resume from there.
        /// </summary>
        public string FetchGroupExtensions(string lastExtensionLink, GroupExtensionTarget targets, List<KeyValuePair<string, (string, string, string, string)>> groupExtension)
        {
            // Short-circuiting keeps CheckIfGroupTagsOn, and its log messages, from running when
            // targets excludes tags. Both a matching target and the tenant option with a named
            // extension are required.
            bool isTagEnable = (targets == GroupExtensionTarget.All || targets == GroupExtensionTarget.Tags) && CheckIfGroupTagsOn(Configuration.TenantConfiguration.FetchProperties.TagExtension);
            bool isTypeEnable = (targets == GroupExtensionTarget.All || targets == GroupExtensionTarget.Types) && CheckIfGroupTypesOn(Configuration.TenantConfiguration.FetchProperties.TypeExtension);
            bool withErrors = false;

            // With neither extension enabled, no request is made and the incoming link is handed
            // back unchanged.
            if (!isTagEnable && !isTypeEnable)
                return lastExtensionLink;

            byte[] restresponse = null;

            // A non-empty incoming link resumes paging from that page instead of building a new
            // query.
            string url = lastExtensionLink;

            // Builds the first-page query only when there is no link to resume from.
            if (string.IsNullOrEmpty(url))
            {
                // Each enabled extension name is appended with a leading comma so it can follow
                // the fixed $select list. For example, tags "extA" and types "extB" give
                // ",extA,extB", and tags alone give ",extA".
                string extList = isTagEnable ? "," + Configuration.TenantConfiguration.FetchProperties.TagExtension : string.Empty;
                extList += isTypeEnable ? "," + Configuration.TenantConfiguration.FetchProperties.TypeExtension : string.Empty;
                // The filter keeps only groups whose groupTypes contains "Unified". The '+'
                // characters stand for the spaces of the OData expression "c eq 'Unified'".
                url =
                    $"{Configuration.SyncSourceConfiguration.MicrosoftGraphResourceUri}/{Configuration.SyncSourceConfiguration.ApiVersion}/groups?$filter=groupTypes/any(c:c+eq+'Unified')&$select=id,displayName,groupTypes,visibility,createdDateTime{extList}";
            }

            ShowNormal($"Group {targets} Extenions Url => {url}");
            // The first page is fetched outside the retry loop below, so a failure here propagates
            // to the caller instead of being retried.
            Task.Run(async () => { restresponse = await ExecGraphQuery(url); }).Wait();

            // result always holds the most recently parsed page. The loop below reads its "value"
            // array and "@odata.nextLink".
            JObject result = JObject.Parse(Encoding.UTF8.GetString(restresponse));
            // retry marks that the last page fetch failed. retryAttempt counts consecutive
            // failures of the fetch at the end of the loop body.
            bool retry = false;
            int retryAttempt = 0;
            // Each pass first records the entries of the current page and then tries to move to
            // the next one. It exits when there is no next link, or once the retry limit is
            // reached.
            while (true)
            {
                foreach (JToken p in (JArray)result["value"])
                {
                    string createdDate = "";
                    string visibility = "";
                    string tags = "";
                    string types = "";
                    // Every property is flattened to its string form. Extension values that are
                    // JSON objects therefore arrive as JSON text and are re-parsed below.
                    Dictionary<string, string> values = ((IEnumerable<KeyValuePair<string, JToken>>)p).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());
                    string id = values["id"];

                    if (isTagEnable)
                    {
                        // The extension property is matched by a name ending in "_grouptags", in
                        // any case, so the prefix in front of it does not matter. If several keys
                        // match, the first one is used.
                        if (values.Keys.Any(k => k.ToLower().EndsWith("_grouptags")))
                        {
                            // The extension object is parsed dynamically, and its "tags" member is
                            // taken as text. An extension object without "tags" throws here.
                            tags = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(values[
                                values.Keys.First(k => k.ToLower().EndsWith("_grouptags"))])["tags"].ToString();
                        }
                    }

                    if (isTypeEnable)
                    {
                        if (values.Keys.Any(k => k.ToLower().EndsWith("_grouptype")))
                        {
                            types = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(values[
                                values.Keys.First(k => k.ToLower().EndsWith("_grouptype"))])["grouptype"].ToString();
                        }
                    }

                    // visibility and createdDateTime are read with their exact Graph names once a
                    // matching key is found. Groups that lack them keep an empty string.
                    if (values.Keys.Any(k => k.ToLower().EndsWith("visibility")))
                    {
                        visibility = values["visibility"];
                    }

                    if (values.Keys.Any(k => k.ToLower().EndsWith("createddatetime")))
                    {
                        createdDate = values["createdDateTime"];
                    }

                    // An entry is skipped only when the same id with identical values is already
                    // present. The same id with different values is added again. This also stops a
                    // retried pass over an unchanged page from doubling its entries.
                    if (!groupExtension.Contains(new KeyValuePair<string, (string, string, string, string)>(id, (createdDate, visibility, tags, types))))
                        groupExtension.Add(new KeyValuePair<string, (string, string, string, string)>(id, (createdDate, visibility, tags, types)));
                }

                // The loop stops only when the page has no next link and the last fetch did not
                // fail. After a failure, it loops again even though result is unchanged.
                if (result["@odata.nextLink"] == null && !retry)
                    break;
                // Cleared before the attempt, so a success leaves it false and a failure sets it
                // again below.
                retry = false;
                ShowNormal("Fetching More Group Extensions ... ");
                // After a failed fetch, result is still the earlier page, so this yields the same
                // next link and the request is repeated.
                url = result["@odata.nextLink"]?.ToString();

                ShowNormal($"Group {targets} Extenions Url => {url}");

                // Only the follow-up page fetches are guarded. Their failures are logged and
                // retried, up to the configured limit.
                try
                {
                    Task.Run(async () =>
                    {
                        restresponse = await ExecGraphQuery(url);
                    }).Wait();

                    result = JObject.Parse(Encoding.UTF8.GetString(restresponse));
                    // Recorded only after the page has been fetched and parsed, so the returned
                    // link always points at a page that was read.
                    lastExtensionLink = url;
                }
                catch (Exception ex)
                {
                    // retryAttempt is printed before it is incremented, so the first failure shows
                    // 0.
                    ShowError($"\nWill Retry due to error in fetching Group Extensions. {ex.Message} {ex.InnerException?.Message ?? string.Empty};RetryAttempt:{retryAttempt}");
                    retry = true;
                    retryAttempt += 1;
                    // Assuming MaxRetryAttempt is 3, the loop gives up on the third consecutive
                    // failure and keeps whatever was collected so far. A value of 0 or 1 stops
                    // after the first failure. The counter is not reset after a success.
                    if (retryAttempt >= Configuration.SyncConfiguration.MaxRetryAttempt)
                    {
                        withErrors = true;
                        break;
                    }
                }
            }

            // Either way, the collected entries stay in groupExtension; the message only reports
            // whether paging stopped early.
            if (withErrors)
                ShowError(
                    "Fetching Group Extensions Completed with errors. Group Data may not be synced correctly.");
            else
                ShowInfo("Fetching Group Extensions Completed.");

            // The caller can pass this back in as lastExtensionLink to resume from that page.
            return lastExtensionLink;
        }

        /// <summary>
        ///     Method to Fetch the assigned licenses details from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetAssignedLicenses(string objectId)
        {
            // licenses is null when Graph returns 404. Otherwise it is the text of the response's
            // "value" array, or of the whole object when there is no "value".
            string? licenses = await GetGraphResultsAsync(GetGraphUri($"users/{objectId}/assignedLicenses"));
            // A null response is parsed as "[]", so NumberOfLicenses becomes "0" while
            // AssignedLicenses is stored as null. For example, two licenses give "2".
            JArray jArray = JArray.Parse(licenses ?? "[]");
            return new Dictionary<string, string>
            {
                { "AssignedLicenses", licenses },
                { "NumberOfLicenses", jArray.Count.ToString() }
            };
        }

        /// <summary>
        ///     Method to Fetch the App Role assignments details from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetAppRoleAssignments(string objectId)
        {
            // This is the only lookup here that passes "beta" to GetGraphUri.
            string? roles =
                await GetGraphResultsAsync(GetGraphUri($"users/{objectId}/appRoleAssignments", "beta"));
            // A 404 becomes an empty string instead of null.
            return new Dictionary<string, string> { { "AppRoleAssignments", roles ?? "" } };
        }

        /// <summary>
        ///     Method to Fetch the Direct Reports from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetDirectReports(string objectId)
        {
            // Each kept report is stored as a JObject, so the list serialises to a JSON array of
            // objects.
            List<object> reports = new();
            try
            {
                string? url = GetGraphUri(
                    $"users/{objectId}/directReports?$select=id,businessPhones,displayName,givenName,jobTitle,mail,mobilePhone,officeLocation,preferredLanguage,surname,userPrincipalName,accountEnabled");
                // Follows "@odata.nextLink" until Graph stops returning one, so every page of
                // reports is collected.
                do
                {
                    byte[] byresponse = await ExecGraphQuery(url);
                    JObject response = JObject.Parse(Encoding.UTF8.GetString(byresponse));
                    foreach (JToken r in (JArray)response["value"])
                    {
                        JObject oReport = JObject.Parse(r.ToString());
                        // A report stays unless accountEnabled is present and not "true". The
                        // lower-casing matters because a JSON boolean prints as "True". A missing
                        // flag counts as enabled.
                        if (oReport["accountEnabled"] == null ||
                            oReport["accountEnabled"].ToString().ToLower() == "true")
                        {
                            // The type marker is removed so that only the selected user fields are
                            // serialised.
                            oReport.Remove("@odata.type");
                            reports.Add(oReport);
                        }
                    }

                    // An empty string ends the do-while loop.
                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));
            }
            catch (Exception)
            {
                // Any failure on any page discards the reports already gathered, so the result is
                // "[]" rather than a partial list.
                reports = new List<object>();
            }

            // With no reports, the value is the JSON text "[]".
            return new Dictionary<string, string> { { "DirectReports", JsonConvert.SerializeObject(reports) } };
        }

        /// <summary>
        ///     Method to Fetch the Owned Devices by User from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetOwnedDevices(string objectId)
        {
            // Same paging and error rule as GetDirectReports, but without filtering by
            // accountEnabled.
            List<object> devices = new();
            try
            {
                string? url = GetGraphUri($"users/{objectId}/ownedDevices");
                do
                {
                    byte[] byresponse = await ExecGraphQuery(url);
                    JObject response = JObject.Parse(Encoding.UTF8.GetString(byresponse));
                    foreach (JToken r in (JArray)response["value"])
                    {
                        // Each device is re-parsed as a separate JObject so the type marker can be
                        // removed without touching the response.
                        JObject dev = JObject.Parse(r.ToString());
                        dev.Remove("@odata.type");
                        devices.Add(dev);
                    }

                    // Paging continues while Graph supplies a next link.
                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));
            }
            catch (Exception)
            {
                // Any failure yields an empty device list, which serialises as "[]".
                devices = new List<object>();
            }

            return new Dictionary<string, string> { { "OwnedDevices", JsonConvert.SerializeObject(devices) } };
        }

        /// <summary>
        ///     Method to Fetch the Registered Devices by User from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetRegisteredDevices(string objectId)
        {
            // Mirrors GetOwnedDevices for the registeredDevices relationship.
            List<object> devices = new();
            try
            {
                string? url = GetGraphUri($"users/{objectId}/registeredDevices");
                do
                {
                    // Pages are fetched one after another; each one is awaited before the next
                    // link is read.
                    byte[] byresponse = await ExecGraphQuery(url);
                    JObject response = JObject.Parse(Encoding.UTF8.GetString(byresponse));
                    foreach (JToken r in (JArray)response["value"])
                    {
                        JObject dev = JObject.Parse(r.ToString());
                        dev.Remove("@odata.type");
                        devices.Add(dev);
                    }

                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));
            }
            catch (Exception)
            {
                // Errors on any page reset the collection, so the value becomes "[]".
                devices = new List<object>();
            }

            return new Dictionary<string, string> { { "RegisteredDevices", JsonConvert.SerializeObject(devices) } };
        }

        /// <summary>
        ///     Method to Fetch the Extended properties from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetExtendedProperties(string objectId)
        {
            // The fixed property names are followed by any configured UserProperties. The comma is
            // added only when that list is non-empty, so no trailing comma appears when nothing is
            // configured.
            string ags = "ageGroup," +
                         "consentProvidedForMinor," +
                         "identities," +
                         "employeeId," +
                         "legalAgeGroupClassification," +
                         "onPremisesDistinguishedName," +
                         "showInAddressList," +
                         "createdDateTime," +
                         "assignedLicenses," +
                         "assignedPlans," +
                         "CreationType," +
                         "onPremisesImmutableId," +
                         "mobilePhone," +
                         "OnPremisesSecurityIdentifier," +
                         "PasswordPolicies," +
                         "PasswordProfile," +
                         "officeLocation," +
                         "onPremisesProvisioningErrors," +
                         "UsageLocation," +
                         "AppRoleAssignments," +
                         "LicenseDetails," +
                         "Oauth2PermissionGrants," +
                         "OwnedDevices," +
                         "RegisteredDevices," +
                         "ObjectId," +
                         "CreatedObjects," +
                         "Manager," +
                         "DirectReports," +
                         "MemberOf," +
                         "OwnedObjects" +
                         (Configuration.TenantConfiguration.FetchProperties.UserProperties.Any()
                             ? "," + string.Join(",", Configuration.TenantConfiguration.FetchProperties.UserProperties)
                             : "");

            // The $select goes straight to the user resource. A 404 makes GetGraphResultsAsync
            // return null.
            string? result = await GetGraphResultsAsync(GetGraphUri($"users/{objectId}/?$select={ags}"));

            // A missing user yields an empty dictionary instead of an error.
            if (result == null)
            {
                return new Dictionary<string, string>();
            }

            JObject properties = JObject.Parse(result);
            // The filter list comes from FetchPropertyList.UserProperties, but only when
            // FetchProperties.UserProperties is non-empty. Otherwise an empty array is passed to
            // FilterData.
            Dictionary<string, string> data = Core.Utility.FieldMapping(
                Core.Utility.FilterData(
                    Core.Utility.ExtractData(
                        (Dictionary<string, object>)Core.Utility.Deserialize(properties)),
                    Configuration.TenantConfiguration.FetchProperties.UserProperties.Length > 0
                        ? Configuration.TenantConfiguration.FetchPropertyList.UserProperties
                        : Array.Empty<string>()),
                Configuration.SyncFields.UserSyncFields,
                Configuration.SyncFields.SyncFieldPrefix,
                Configuration.SyncFields.SyncFieldPrefixExcludes,
                Configuration.StorageConfiguration.Fields);

            // The raw extra fields are added only when "OtherProperties" appears in
            // UserExtendedProperties, in any case.
            if (Configuration.TenantConfiguration.FetchPropertyList.UserExtendedProperties.Contains("OtherProperties",
                    StringComparer.InvariantCultureIgnoreCase))
            {
                // Each value is read case-insensitively and becomes "" when absent. Add throws an
                // ArgumentException if the mapping already produced the same key.
                data.Add("ageGroup", GetValue(properties, "ageGroup"));
                data.Add("consentProvidedForMinor", GetValue(properties, "consentProvidedForMinor"));
                data.Add("userIdentities", GetValue(properties, "identities"));
                data.Add("employeeId", GetValue(properties, "employeeId"));
                data.Add("legalAgeGroupClassification", GetValue(properties, "legalAgeGroupClassification"));
                data.Add("OnPremisesDistinguishedName", GetValue(properties, "onPremisesDistinguishedName"));
                data.Add("showInAddressList", GetValue(properties, "showInAddressList"));
                data.Add("createdDateTime", GetValue(properties, "createdDateTime"));
                // "AllProperties" is checked only inside the OtherProperties block, so listing it
                // without "OtherProperties" adds nothing.
                if (Configuration.TenantConfiguration.FetchPropertyList.UserExtendedProperties.Contains(
                        "AllProperties", StringComparer.InvariantCultureIgnoreCase))
                {
                    data.Add("AllProperties", JsonConvert.SerializeObject(properties));
                }
            }

            return data;
        }

        /// <summary>
        ///     Method to Fetch the Delve properties from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> DelveProperties(string objectId)
        {
            // With no Delve properties configured, no request is made at all.
            if (Configuration.TenantConfiguration.FetchProperties.DelveProperties.Any())
            {
                string ags = string.Join(",", Configuration.TenantConfiguration.FetchProperties.DelveProperties);
                // Only the configured Delve properties are selected, joined with commas.
                string? result = await GetGraphResultsAsync(GetGraphUri($"users/{objectId}/?$select={ags}"));

                if (result == null)
                {
                    return new Dictionary<string, string>();
                }

                JObject properties = JObject.Parse(result);

                return Core.Utility.FieldMapping(
                    Core.Utility.FilterData(
                        Core.Utility.ExtractData(
                            (Dictionary<string, object>)Core.Utility.Deserialize(properties)),
                        Configuration.TenantConfiguration.FetchPropertyList.DelveProperties),
                    Configuration.SyncFields.UserSyncFields,
                    Configuration.SyncFields.SyncFieldPrefix,
                    Configuration.SyncFields.SyncFieldPrefixExcludes,
                    Configuration.StorageConfiguration.Fields);
            }

            // Returned when no Delve properties are configured.
            return new Dictionary<string, string>();
        }

        /// <summary>
        ///     Method to Fetch the Manager of User from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetManager(string objectId)
        {
            // A user without a manager produces a 404 from Graph, which GetGraphResultsAsync turns
            // into null.
            string? manager =
                await GetGraphResultsAsync(
                    GetGraphUri(
                        $"users/{objectId}/manager?$select=businessPhones,displayName,givenName,jobTitle,mobilePhone,officeLocation,surname,userPrincipalName,id,mail,mailNickname,country,department"));

            // Without a manager, both keys are still returned, with empty strings, so consumers
            // always see "manager" and "managerUpn".
            if (manager != null)
            {
                JObject jManager = JObject.Parse(manager);
                jManager.Remove("@odata.type");
                // The manager's id is copied under the configured ObjectId field name. JObject.Add
                // throws if that name is already present in the manager object.
                jManager.Add(Configuration.StorageConfiguration.Fields.ObjectId, jManager["id"]);
                // The UPN falls back to an empty string when the property is missing. A JSON null
                // prints as an empty string and is also treated as empty below.
                string userpricipalname = jManager.ContainsKey("userPrincipalName")
                    ? jManager["userPrincipalName"]?.ToString()
                    : string.Empty;

                return new Dictionary<string, string>
                {
                    { "manager", JsonConvert.SerializeObject(jManager) },
                    { "managerUpn", !string.IsNullOrEmpty(userpricipalname) ? userpricipalname.Trim() : "" }
                };
            }

            // This is the no-manager shape, matching the keys of the found case.
            return new Dictionary<string, string> { { "manager", "" }, { "managerUpn", "" } };
        }

        /// <summary>
        ///     Method to Fetch the MemberOf Users by User from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetUserGroups(string objectId)
        {
            // Collects "id|displayName" pairs for every page of memberOf.
            List<string> tempUsers = new();
            try
            {
                string? url = GetGraphUri($"users/{objectId}/memberOf");
                do
                {
                    byte[] byresponse = await ExecGraphQuery(url);
                    JObject response = JObject.Parse(Encoding.UTF8.GetString(byresponse));
                    foreach (JToken user in (JArray)response["value"])
                    {
                        // The type check is case-sensitive and keeps entries such as
                        // "#microsoft.graph.group", dropping other directory objects like roles.
                        // An entry without "@odata.type" throws here.
                        if (user["@odata.type"].ToString().Contains("group"))
                        {
                            tempUsers.Add($"{user["id"]}|{user["displayName"]}");
                        }
                    }
                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));
            }
            catch (Exception)
            {
                // Errors are rethrown unchanged, so, unlike the device and report lookups, a
                // failure reaches the caller instead of producing an empty value.
                throw;
            }

            // Pairs are joined with "~#~". For example, two groups give "g1|Sales~#~g2|Ops", and
            // no groups give an empty string.
            return new Dictionary<string, string> { { "MemberOf", string.Join("~#~", tempUsers.ToArray()) } };
        }

        /// <summary>
        ///     Method to Fetch the Members of Group from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="nextLink"></param>
        /// <returns></returns>
        public async Task<QueryResult> GetGroupMembers(string objectId, string nextLink)
        {
            // Reads a single page per call. The caller pages by passing the returned next link
            // back in.
            List<string> tempUsers = new();
            try
            {
                // An empty nextLink starts at the group's first members page; otherwise the given
                // link is fetched as is.
                string? url = string.IsNullOrEmpty(nextLink) ? GetGraphUri($"groups/{objectId}/members") : nextLink;
                byte[] byresponse = await ExecGraphQuery(url);
                JObject response = JObject.Parse(Encoding.UTF8.GetString(byresponse));
                // Every member type is kept, with no filtering by user or device.
                foreach (JToken user in (JArray)response["value"])
                {
                    // Mail is used, with userPrincipalName as the fallback, and lower-cased. A
                    // member with neither field, such as a device, gets an empty email.
                    string email = string.IsNullOrEmpty(user["mail"]?.ToString())
                        ? user["userPrincipalName"]?.ToString() ?? string.Empty
                        : user["mail"].ToString();
                    // Each entry is "id|email", with the address lower-cased.
                    tempUsers.Add($"{user["id"]}|{email.ToLower()}");
                }

                // An empty string marks the last page.
                nextLink = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
            }
            catch (Exception)
            {
                throw;
            }
            // Members are joined with ", " (comma and space), unlike the "~#~" used for group
            // lists. The flag reports whether another page exists, and the count covers this page
            // only.
            return new QueryResult(
                new Dictionary<string, string> { { "Members", string.Join(", ", tempUsers.ToArray()) } },
                !string.IsNullOrEmpty(nextLink), nextLink, tempUsers.Count);
        }

        /// <summary>
        ///     Method to Fetch the ParentGroup of Group from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetGroupParentGroups(string objectId)
        {
            // Builds "id|displayName" pairs for every group that contains this group directly or
            // through nesting.
            List<string> tempGroups = new();
            try
            {
                // Casting transitiveMemberOf to microsoft.graph.group limits the results to groups
                // and includes ancestors at every nesting level.
                string? url = GetGraphUri($"groups/{objectId}/transitiveMemberOf/microsoft.graph.group?$select=id,displayName");
                do
                {
                    byte[] byresponse = await ExecGraphQuery(url);
                    JObject response = JObject.Parse(Encoding.UTF8.GetString(byresponse));
                    foreach (JToken group in (JArray)response["value"])
                    {
                        tempGroups.Add($"{group["id"]}|{group["displayName"]}");
                    }
                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));

            }
            catch (Exception)
            {
                throw;
            }

            // The pairs are joined with "~#~", and an empty list gives an empty string.
            return new Dictionary<string, string> { { "ParentGroups", string.Join("~#~", tempGroups.ToArray()) } };
        }

        /// <summary>
        ///     Method to Fetch the ChildGroup of Group from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetGroupChildGroups(string objectId)
        {
            // The counterpart of GetGroupParentGroups, walking down to groups nested inside this
            // one.
            List<string> tempGroups = new();
            try
            {
                // transitiveMembers cast to groups returns nested groups at any depth and leaves
                // out users and devices.
                string? url = GetGraphUri($"groups/{objectId}/transitiveMembers/microsoft.graph.group?$select=id,displayName");
                do
                {
                    byte[] byresponse = await ExecGraphQuery(url);
                    JObject response = JObject.Parse(Encoding.UTF8.GetString(byresponse));
                    foreach (JToken group in (JArray)response["value"])
                    {
                        tempGroups.Add($"{group["id"]}|{group["displayName"]}");
                    }
                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));
            }
            catch (Exception)
            {
                throw;
            }

            // Same "~#~" joining as the parent list.
            return new Dictionary<string, string> { { "ChildGroups", string.Join("~#~", tempGroups.ToArray()) } };
        }

        /// <summary>
        ///     Method to Fetch the Extended Properties of Group from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> GetExtendedPropertiesForGroup(string objectId)
        {
            // The three on-premises names are always selected. The configured group properties are
            // appended after a comma only when the list is non-empty.
            string fields = "onPremisesDomainName," +
                            "onPremisesNetBiosName," +
                            "onPremisesSamAccountName" +
                            (Configuration.TenantConfiguration.FetchPropertyList.GroupProperties.Any()
                                ? "," + string.Join(",", Configuration.TenantConfiguration.FetchPropertyList.GroupProperties)
                                : "");
            // A missing group gives null, which becomes an empty dictionary below.
            string? result = await GetGraphResultsAsync(GetGraphUri($"groups/{objectId}/?$select={fields}"));

            if (result == null)
            {
                return new Dictionary<string, string>();
            }
            JObject properties = JObject.Parse(result);
            // Unlike the user path, FilterData is not applied here, so every selected property
            // reaches FieldMapping.
            return Core.Utility.FieldMapping(
                Core.Utility.ExtractData(
                    (Dictionary<string, object>)Core.Utility.Deserialize(properties)),
                Configuration.SyncFields.GroupSyncFields,
                Configuration.SyncFields.SyncFieldPrefix,
                Configuration.SyncFields.SyncFieldPrefixExcludes,
                Configuration.StorageConfiguration.Fields);
        }

        /// <summary>
        ///     Method to Fetch the onPremisesExtensionAttributes Properties of User from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, string>> OnPremisesExtensionAttributes(string objectId)
        {
            // The response is kept as raw JSON text. A 404 leaves it null, which is stored as an
            // empty string.
            string? result =
                await GetGraphResultsAsync(GetGraphUri($"users/{objectId}/onPremisesExtensionAttributes"));
            return new Dictionary<string, string> { { "onPremisesExtensionAttributes", result ?? "" } };
        }

        /// <summary>
        /// Returns the JSON text of the payload for callers that store strings. It returns null
        /// only when GetGraphResultAsync reports a 404.
        /// </summary>
        private async Task<string?> GetGraphResultsAsync(string uri)
        {
            // Any non-404 failure has already been rethrown by GetGraphResultAsync, so it does not
            // reach this point.
            byte[]? result = await GetGraphResultAsync(uri);
            if (result != null)
            {
                JObject results = JObject.Parse(Encoding.UTF8.GetString(result));
                // The OData metadata properties are removed so that single-entity responses hold
                // only the entity fields.
                results.Remove("@odata.context");
                results.Remove("@odata.id");
                // Collection responses return just their "value" array text, and single-entity
                // responses return the whole object. That is why callers may see either a JSON
                // array or a JSON object.
                return results["value"] != null ? results["value"].ToString() : results.ToString();
            }

            return null;
        }

        /// <summary>
        /// Wraps ExecGraphQuery so that a 404 becomes null while every other failure is logged and
        /// rethrown.
        /// </summary>
        private async Task<byte[]?> GetGraphResultAsync(string uri)
        {
            try
            {
                return await ExecGraphQuery(uri);
            }
            catch (HttpRequestException exception)
            {
                // Throttling (429) is logged with the exception message and rethrown, leaving any
                // retry to the caller.
                if (exception.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    ShowError("Too Many Requests. Please process after " + exception.Message + " min");
                    throw;
                }

                // A missing resource is logged as information and returns null; every
                // null-handling branch in the lookups above depends on this.
                if (exception.StatusCode == HttpStatusCode.NotFound)
                {
                    ShowInfo("Resource Not Found - " + uri);
                    return null;
                }

                // Other HTTP failures are logged with their stack trace and then rethrown with the
                // original stack.
                ShowError("Http Exception while processing " + uri + "...");
                ShowError(exception.Message + " - " + exception.StackTrace);
                throw;
            }
            catch (Exception exception)
            {
                ShowError("Error while processing " + uri + "...");
                ShowError(exception.Message + " - " + exception.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when SyncTags is on and a tag extension name is given, logging why
        /// tags are skipped otherwise.
        /// </summary>
        private bool CheckIfGroupTagsOn(string tagExtensionName)
        {
            bool isTagEnable = true;

            // With SyncTags on but no extension name, this reports an error and still returns
            // false instead of throwing.
            if (Configuration.TenantConfiguration.FetchOptions.SyncTags)
            {
                if (string.IsNullOrEmpty(tagExtensionName))
                {
                    isTagEnable = false;
                    ShowError("'syncTags' is ON. 'tagExtension' not specified.");
                    ShowInfo("Fetching Tags Skipped.");
                }
                else
                {
                    ShowInfo("Fetching Group Tags ...");
                }
            }
            else
            {
                isTagEnable = false;
                ShowInfo("Fetching Tags Skipped.");
            }

            return isTagEnable;
        }

        /// <summary>
        /// Same rule as CheckIfGroupTagsOn, using SyncTypes and the type extension name.
        /// </summary>
        private bool CheckIfGroupTypesOn(string typeExtensionName)
        {
            bool isTypeEnable = true;

            // When SyncTypes is off, no error is reported, only a skip message.
            if (Configuration.TenantConfiguration.FetchOptions.SyncTypes)
            {
                if (string.IsNullOrEmpty(typeExtensionName))
                {
                    isTypeEnable = false;
                    ShowError("'syncTypes' is ON. 'typeExtension' not specified.");
                    ShowInfo("Fetching Group Types Skipped.");
                }
                else
                {
                    ShowInfo("Fetching Group Types ...");
                }
            }
            else
            {
                isTypeEnable = false;
                ShowInfo("Fetching Group Types Skipped.");
            }

            return isTypeEnable;
        }

        /// <summary>
        /// Method to Get the values from query_results
        /// </summary>
        /// <param name="prop">JObject</param>
        /// <param name="key">Element</param>
        /// <returns></returns>
        private static string GetValue(JObject prop, string key)
        {
            // The lookup ignores case, so "AgeGroup" and "ageGroup" find the same property. A JSON
            // null value prints as an empty string.
            JToken value = prop.GetValue(key, StringComparison.InvariantCultureIgnoreCase);
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        ///     Method to Fetch the Profile Picture of User from Source
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public async Task<byte[]> GetUserProfilePicture(string objectId)
        {
            // "$value" asks Graph for the raw photo bytes rather than photo metadata, so the bytes
            // are returned without JSON parsing.
            string url = GetGraphUri($"users/{objectId}/photo/$value");
            // A user without a photo (404) yields an empty array rather than null; other failures
            // are rethrown.
            return await GetGraphResultAsync(url) ?? Array.Empty<byte>();
        }
    }
}
