/*
 * Reads users, groups and their related data from Microsoft Graph for a people-sync run and turns
 * each response into flat string dictionaries or paged QueryResult objects. The Graph-calling
 * methods all go through the MicrosoftManager held in the manager field, which is only assigned by
 * Initialize, so Initialize must be awaited first. Each call builds a URI with
 * manager.GetGraphUri, runs ExecGraphQuery, decodes the bytes as UTF-8 JSON and, for collections,
 * follows "@odata.nextLink" until it is absent. The tenant's FetchProperties and FieldMappings and
 * the environment's storage field names decide which properties are selected and how they are
 * renamed. GetGraphResultsAsync is the shared single-request helper, and it turns a 404 into a
 * null result that callers map to empty output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Enums;
using Zenlatro.Portal.Common.Interfaces;
using Zenlatro.Portal.Common.SyncTask;
using Zenlatro.Portal.Common.Utilities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.AzureFunctions.Core
    .Implementation.AzureActiveDirectory
{
    /// <summary>
    /// ISyncSource for one tenant. Each instance owns its own MicrosoftManager and access token, so
    /// instances for different tenants share no state.
    /// </summary>
    public class SyncSource : ISyncSource
    {
        /// <summary>
        /// Built once from tenant.FetchProperties. Supplies the UserProperties, DelveProperties,
        /// GroupProperties and UserExtendedProperties lists used for $select clauses and for
        /// filtering.
        /// </summary>
        private readonly FetchPropertyList _fetchPropertyList;

        /// <summary>
        /// Supplies SyncConfiguration.MaxRetryAttempt for the extension retry loop, and the storage
        /// field names (ObjectId, ObjectType, OdataType) used as output keys.
        /// </summary>
        private readonly Portal.Common.Entities.PeopleSync.EnvironmentConfiguration Configuration;
        private readonly ILogger Log;
        private readonly TenantConfig Tenant;
        /// <summary>
        /// Null until Initialize runs. Every Graph-calling method below dereferences it.
        /// </summary>
        private MicrosoftManager manager;

        public SyncSource(Portal.Common.Entities.PeopleSync.EnvironmentConfiguration environment, TenantConfig tenant, ILogger log)
        {
            Configuration = environment;
            Tenant = tenant;
            Log = log;

            //Adding a fetchPropertyList

            _fetchPropertyList = new FetchPropertyList(tenant.FetchProperties);
        }

        /// <summary>
        /// Creates an application-token manager from the tenant id, application id and secret, then
        /// awaits its token. Calling it again replaces the manager and its token.
        /// </summary>
        public async Task Initialize()
        {
            manager = new MicrosoftManager(Tenant.TenantId, Tenant.ApplicationId, Tenant.ApplicationSecret,
                TokenType.Application);
            await manager.InitializeAccessToken();
        }

        /// <summary>
        /// Appends one entry per Unified group to the caller's list, keyed by group id. It returns
        /// the URL of the last page fetched successfully after the first page. If only the first
        /// page was read, or neither tags nor types are enabled, it returns lastExtensionLink as
        /// passed in, which may be null or empty.
        /// </summary>
        public async Task<string> FetchGroupExtensions(string lastExtensionLink,
            GroupExtensionTarget targets,
            List<KeyValuePair<string, (string createdDateTime, string permissionType, string extensionData, string groupType)>>
                groupExtension)
        {
            {
                Log.LogInformation("FetchGroupExtensions: Fetch Group Extensions is started");
                // True only when the target includes tags and CheckIfGroupTagsOn passes, which
                // needs SyncTags on and a non-empty TagExtension name. Because of the &&
                // short-circuit, the check and its log lines run only when the target asks for
                // tags.
                var fetchTags = (targets == GroupExtensionTarget.TagsAndTypes ||
                                 targets == GroupExtensionTarget.TagsOnly) &&
                                CheckIfGroupTagsOn(Tenant.FetchProperties.TagExtension);

                // Same rule for types: the target must include types, SyncTypes must be on and
                // TypeExtension must be non-empty.
                var fetchType = (targets == GroupExtensionTarget.TagsAndTypes ||
                                 targets == GroupExtensionTarget.TypesOnly) &&
                                CheckIfGroupTypesOn(Tenant.FetchProperties.TypeExtension);

                var extensionsFetchedWithErrors = false;

                // With nothing to fetch, no Graph call is made and the link is handed back
                // unchanged.
                if (!fetchTags && !fetchType) return lastExtensionLink;


                // Get the first group extensions or continue from last extensionLink

                var url = lastExtensionLink;

                // A stored link resumes where an earlier run stopped. Otherwise the first-page URL
                // selects Unified groups and appends each enabled extension name to $select. For
                // example, extension names "ext1_groupTags" and "ext2_groupType" make the select
                // end in ",ext1_groupTags,ext2_groupType".
                if (string.IsNullOrEmpty(url))
                {
                    // Fetch other extension
                    var extensionName = fetchTags ? "," + Tenant.FetchProperties.TagExtension : string.Empty;
                    extensionName += fetchType ? "," + Tenant.FetchProperties.TypeExtension : string.Empty;
                    url = manager.GetGraphUri(
                        "groups?$filter=groupTypes/any(c:c+eq+'Unified')&$select=id,displayName,groupTypes,visibility,createdDateTime" +
                         extensionName);
                }

                Log.LogInformation($"Group {targets} Extenions Url => {url}");
                // The first page is fetched outside the retry block, so a failure here propagates
                // to the caller with no retry.
                var result = await manager.ExecGraphQuery(url, string.Empty);
                var resultasstring = Encoding.UTF8.GetString(result);
                var response = JObject.Parse(resultasstring);
                var retryDueToFailure = false;
                var retryFailureCount = 0;

                while (true)
                {
                    foreach (var group in (JArray)response["value"])
                    {
                        var createdDateTime = "";
                        var visibility = "";
                        var groupTypes = "";
                        var extensionData = "";

                        // Every value is flattened with JToken.ToString. Extension values, which
                        // are JSON objects, therefore become JSON text and are parsed again below.
                        var properties = ((IEnumerable<KeyValuePair<string, JToken>>)group).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());

                        var objectId = properties["id"];

                        // The tag extension is found by a case-insensitive "_grouptags" key
                        // suffix. Its JSON value is parsed and its "tags" member becomes
                        // extensionData.
                        if (fetchTags && properties.Keys.Any(k => k.ToLower().EndsWith("_grouptags")))
                        {
                            var data = properties[properties.Keys.First(k => k.ToLower().EndsWith("_grouptags"))];
                            dynamic deserialize = JsonConvert.DeserializeObject(data);
                            extensionData = deserialize["tags"].ToString();
                        }

                        // The type extension is matched by a "_grouptype" suffix, and its
                        // "grouptype" member becomes the groupType slot.
                        if (fetchType && properties.Keys.Any(k => k.ToLower().EndsWith("_grouptype")))
                        {
                            var data = properties[properties.Keys.First(k => k.ToLower().EndsWith("_grouptype"))];
                            dynamic deserialize = JsonConvert.DeserializeObject(data);
                            groupTypes = deserialize["grouptype"].ToString();
                        }

                        // The group's visibility is stored in the tuple's permissionType slot.
                        if (properties.Keys.Any(k => k.ToLower().EndsWith("visibility")))
                            visibility = properties["visibility"];

                        if (properties.Keys.Any(k => k.ToLower().EndsWith("createddatetime")))
                            createdDateTime = properties["createdDateTime"];

                        // List.Contains compares the whole pair, so an entry is skipped only when
                        // the id and all four values match an existing entry. The same id with
                        // different values is added again. Each check scans the list linearly.
                        if (!groupExtension.Contains(new KeyValuePair<string,
                                (string createdDateTime, string permissionType, string extensionData, string
                                    groupType)>(objectId,
                                (createdDateTime, visibility, extensionData, groupTypes))))
                            groupExtension.Add(new KeyValuePair<string,
                                (string createdDateTime, string permissionType, string extensionData, string
                                    groupType)>(objectId,
                                    (createdDateTime, visibility, extensionData, groupTypes)));
                    }

                    // The loop ends when there is no next link and no pending retry. After a
                    // failed fetch, response still holds the previous page. Its groups are walked
                    // again, with exact duplicates skipped by the Contains check, and the same
                    // next link is requested again.
                    if (response["@odata.nextLink"] == null && !retryDueToFailure) break;

                    retryDueToFailure = false;

                    Log.LogInformation("Fetching More Group Extensions ... ");
                    url = response["@odata.nextLink"]?.ToString();
                    Log.LogInformation($"Group {targets} Extenions Url => {url}");

                    try
                    {
                        result = await manager.ExecGraphQuery(url, string.Empty);
                        resultasstring = Encoding.UTF8.GetString(result);
                        response = JObject.Parse(resultasstring);
                        // Advanced only after a page has been fetched and parsed, so the returned
                        // link never points past data that was actually read.
                        lastExtensionLink = url;
                    }
                    catch (Exception ex)
                    {
                        Log.LogError($"\nWill Retry due to error in fetching Group Extensions. {ex.Message} {ex.InnerException?.Message ?? ""};RetryAttempt:{retryFailureCount}");
                        retryDueToFailure = true;
                        // The counter is never reset on success, so it counts all failures in this
                        // call. With MaxRetryAttempt 3, the third failure anywhere in the run
                        // stops paging. With 0 or less, the first failure stops it.
                        retryFailureCount++;

                        if (retryFailureCount >= Configuration.SyncConfiguration.MaxRetryAttempt)
                        {
                            extensionsFetchedWithErrors = true;
                            break;
                        }
                    }
                }

                // A failed run only changes the log message. The caller still gets the last good
                // link and whatever groups were collected.
                if (extensionsFetchedWithErrors)
                    Log.LogError(
                        "Fetching Group Extensions Completed with errors. Group Data may not be synced correctly.");
                else
                    Log.LogInformation("Fetching Group Extensions Completed.");

                return lastExtensionLink;
            }
        }

        /// <summary>
        /// Passes "beta" as GetGraphUri's second argument. A 404 or null response gives an empty
        /// string under "AppRoleAssignments" instead of null.
        /// </summary>
        public async Task<Dictionary<string, string>> GetAppRoleAssignments(string objectId)
        {
            Log.LogInformation("GetAppRoleAssignments: Get App Role Assignments is started for objectId : " + objectId);

            var appRoleAssignments = await GetGraphResultsAsync(manager.GetGraphUri("users/" + objectId + "/appRoleAssignments", "beta"), objectId);
            Log.LogInformation("GetAppRoleAssignments: Get App Role Assignments is completed for objectId : " + objectId);

            return new Dictionary<string, string>
            {
                { "AppRoleAssignments", appRoleAssignments ?? "" }
            };
        }

        /// <summary>
        /// GetGraphResultsAsync returns the "value" array text. Its element count becomes
        /// "NumberOfLicenses", so two license objects give "2". When the lookup returns null, the
        /// count is "0" while "AssignedLicenses" itself holds null.
        /// </summary>
        public async Task<Dictionary<string, string>> GetAssignedLicenses(string objectId)
        {
            Log.LogInformation("GetAssignedLicenses: Get Assigned Licenses is started for objectId : " + objectId);

            var assignedLicenses = await GetGraphResultsAsync(manager.GetGraphUri("users/" + objectId + "/assignedLicenses", null), objectId);
            var array = JArray.Parse(assignedLicenses ?? "[]");
            Log.LogInformation("GetAssignedLicenses: Get Assigned Licenses is completed for objectId : " + objectId);

            return new Dictionary<string, string>
            {
                { "AssignedLicenses", assignedLicenses },
                { "NumberOfLicenses", array.Count.ToString() }
            };
        }

        /// <summary>
        /// Delegates the fetch for objectId to the supplied callback and returns its dictionary
        /// unchanged.
        /// </summary>
        public async Task<Dictionary<string, string>> GetData(string objectId, ProcessTask callback)
        {
            return await callback(objectId);
        }

        /// <summary>
        /// Collects the enabled direct reports across all pages into a JSON array under
        /// "DirectReports". Any exception, including one on a later page, discards the partial list
        /// without logging, so the result is "[]".
        /// </summary>
        public async Task<Dictionary<string, string>> GetDirectReports(string objectId)
        {
            Log.LogInformation("GetDirectReports: Get DirectReports is started for objectId : " + objectId);

            var directReports = new List<object>();
            try
            {
                // accountEnabled is part of $select so that the filter below can see it.
                var url = manager.GetGraphUri("users/" + objectId +
                                              "/directReports?$select=id,businessPhones,displayName,givenName,jobTitle,mail,mobilePhone,officeLocation,preferredLanguage,surname,userPrincipalName,accountEnabled");

                do
                {
                    var result = await manager.ExecGraphQuery(url, objectId);
                    var resultasstring = Encoding.UTF8.GetString(result);
                    var response = JObject.Parse(resultasstring);

                    foreach (var dr in (JArray)response["value"])
                    {
                        // Each report is re-parsed into its own JObject so "@odata.type" can be
                        // removed without touching the response.
                        var dirRes = JObject.Parse(dr.ToString() ?? string.Empty);

                        // Reports whose accountEnabled is present and is anything other than
                        // "true" are skipped, so "False" is dropped. A report without the field is
                        // kept.
                        if (dirRes["accountEnabled"] != null &&
                            dirRes["accountEnabled"].ToString().ToLower() != "true") continue;

                        _ = dirRes.Remove("@odata.type");
                        directReports.Add(dirRes);
                    }

                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));

                Log.LogInformation("GetDirectReports: Get DirectReports is completed for objectId : " + objectId);
            }
            catch (Exception)
            {
                directReports = new List<object>();
            }

            return new Dictionary<string, string>
            {
                { "DirectReports", JsonConvert.SerializeObject(directReports) }
            };
        }

        /// <summary>
        /// Fetches one user with a fixed list of default properties plus the tenant's configured
        /// user properties. The result goes through the Deserialize, ExtractData, FilterData and
        /// FieldMapping chain using the user sync field mappings. A 404 or null response gives an
        /// empty dictionary.
        /// </summary>
        public async Task<Dictionary<string, string>> GetExtendedProperties(string objectId)
        {
            Log.LogInformation("GetExtendedProperties: Get Extended Properties is started for objectId : " + objectId);
            var defaultProperties =
                "ageGroup,consentProvidedForMinor,identities,employeeId,legalAgeGroupClassification,onPremisesDistinguishedName,showInAddressList,createdDateTime,assignedLicenses,assignedPlans,CreationType,onPremisesImmutableId,mobilePhone,OnPremisesSecurityIdentifier,PasswordPolicies,PasswordProfile,officeLocation,onPremisesProvisioningErrors,UsageLocation,AppRoleAssignments,LicenseDetails,Oauth2PermissionGrants,OwnedDevices,RegisteredDevices,ObjectId,CreatedObjects,Manager,DirectReports,MemberOf,OwnedObjects";
            // Configured UserProperties ["department","costCenter"] add ",department,costCenter"
            // to the $select list.
            var extendedUserProperties = Tenant.FetchProperties.UserProperties.Any()
                ? "," + string.Join(",", Tenant.FetchProperties.UserProperties)
                : "";
            var select = defaultProperties + extendedUserProperties;

            var response = await GetGraphResultsAsync(manager.GetGraphUri("users/" + objectId + "/?$select=" + select), objectId);

            if (response == null) return new Dictionary<string, string>();

            // The raw JObject is kept because the OtherProperties block reads its values directly,
            // not through the mapped dictionary.
            var jObj = JObject.Parse(response);
            // config properties

            var properties = jObj.Deserialize().ExtractData().FilterData(Tenant.FetchProperties.UserProperties.Length > 0
                ? _fetchPropertyList.UserProperties
                : new string[] { }).FieldMapping(Tenant.FieldMappings.UserSyncFields,
                Tenant.FieldMappings.SyncFieldPrefix, Tenant.FieldMappings.SyncFieldPrefixExcludes,
                Configuration.StorageConfiguration.Fields);
            // Logic to check whether FetchOtherProperties is included in the list
            if (_fetchPropertyList.UserExtendedProperties.Contains("OtherProperties",
                    StringComparer.InvariantCultureIgnoreCase))
            {
                // These values are read case-insensitively from the raw response. A missing value
                // becomes "", and Graph's "identities" is stored as "userIdentities".
                // Dictionary.Add throws if the field mapping has already produced one of these
                // keys.
                properties.Add("ageGroup", GetValue(jObj, "ageGroup"));
                properties.Add("consentProvidedForMinor", GetValue(jObj, "consentProvidedForMinor"));
                properties.Add("userIdentities", GetValue(jObj, "identities"));
                properties.Add("employeeId", GetValue(jObj, "employeeId"));
                properties.Add("legalAgeGroupClassification", GetValue(jObj, "legalAgeGroupClassification"));
                properties.Add("OnPremisesDistinguishedName", GetValue(jObj, "onPremisesDistinguishedName"));
                properties.Add("showInAddressList", GetValue(jObj, "showInAddressList"));
                properties.Add("createdDateTime", GetValue(jObj, "createdDateTime"));

                // Checked only inside the OtherProperties branch, so "AllProperties" has no effect
                // unless "OtherProperties" is also listed. When both are listed, the whole raw
                // response is stored as JSON text.
                if (_fetchPropertyList.UserExtendedProperties.Contains("AllProperties",
                        StringComparer.InvariantCultureIgnoreCase))
                    properties.Add("AllProperties", JsonConvert.SerializeObject(jObj));
            }

            Log.LogInformation("GetExtendedProperties: Get Extended Properties is completed for objectId : " + objectId);
            return properties;
        }

        /// <summary>
        /// Selects only the configured Delve properties and maps them with the user sync fields.
        /// When none are configured, no Graph call is made and an empty dictionary is returned.
        /// </summary>
        public async Task<Dictionary<string, string>> DelveProperties(string objectId)
        {
            Log.LogInformation("DelveProperties: Get Delve Properties is started for objectId : " + objectId);
            var DelveProperties =
                Tenant.FetchProperties.DelveProperties.Any()
                    ? string.Join(",", Tenant.FetchProperties.DelveProperties)
                    : "";
            if (Tenant.FetchProperties.DelveProperties.Any())
            {
                var select = DelveProperties;
                var response = await GetGraphResultsAsync(manager.GetGraphUri("users/" + objectId + "/?$select=" + select), objectId);

                // A 404 or null response yields an empty dictionary, the same as the unconfigured
                // case.
                if (response == null) return new Dictionary<string, string>();

                var jObj = JObject.Parse(response);
                // config properties

                var properties = jObj.Deserialize().ExtractData().FilterData(Tenant.FetchProperties.DelveProperties.Length > 0
                    ? _fetchPropertyList.DelveProperties
                    : new string[] { }).FieldMapping(Tenant.FieldMappings.UserSyncFields,
                    Tenant.FieldMappings.SyncFieldPrefix, Tenant.FieldMappings.SyncFieldPrefixExcludes,
                    Configuration.StorageConfiguration.Fields);
                Log.LogInformation("DelveProperties: Get Delve Properties is completed for objectId : " + objectId);
                return properties;
            }

            Log.LogInformation("DelveProperties: Delve Properties is not configured for objectId : " + objectId);
            return new Dictionary<string, string> { };
        }

        /// <summary>
        /// Always selects the three on-premises name fields, plus any configured group properties.
        /// Unlike the user methods, there is no FilterData step: every returned field goes straight
        /// to the group field mapping.
        /// </summary>
        public async Task<Dictionary<string, string>> GetExtendedPropertiesForGroup(string objectId)
        {
            Log.LogInformation("GetExtendedPropertiesForGroup: Get Extended Properties For Group is started for objectId : " + objectId);

            // With GroupProperties ["classification"], the select becomes
            // "onPremisesDomainName,onPremisesNetBiosName,onPremisesSamAccountName,classification".
            var extendedGroupProperties = "onPremisesDomainName,onPremisesNetBiosName,onPremisesSamAccountName" + (_fetchPropertyList.GroupProperties.Any() ? "," + String.Join(",", _fetchPropertyList.GroupProperties) : "");
            var response = await GetGraphResultsAsync(manager.GetGraphUri("groups/" + objectId + "/?$select=" + extendedGroupProperties), objectId);
            if (response == null) return new Dictionary<string, string>();
            var properties = JObject.Parse(response).Deserialize().ExtractData().FieldMapping(Tenant.FieldMappings.GroupSyncFields, Tenant.FieldMappings.SyncFieldPrefix, Tenant.FieldMappings.SyncFieldPrefixExcludes, Configuration.StorageConfiguration.Fields);
            Log.LogInformation("GetExtendedPropertiesForGroup: Get Extended Properties For Group is completed for objectId : " + objectId);
            return properties;
        }

        /// <summary>
        /// Reads a single page of members per call. The caller passes the returned next link back
        /// in to continue. A failure is logged and thrown to the caller.
        /// </summary>
        public async Task<QueryResult> GetGroupMembers(string objectId, string nextLink)
        {
            var tempUsers = new List<string>();

            try
            {
                Log.LogInformation("GetGroupMembers: Get Group Members is started for objectId : " + objectId);
                // An empty nextLink starts at the first members page. Otherwise the caller's link
                // is followed as given.
                var url = string.IsNullOrEmpty(nextLink) ? manager.GetGraphUri("groups/" + objectId + "/members") : nextLink;
                var result = await manager.ExecGraphQuery(url, objectId);
                var resultasstring = Encoding.UTF8.GetString(result);
                var response = JObject.Parse(resultasstring);

                foreach (var group in (JArray)response["value"])
                {
                    // A member with no mail field falls back to its UPN, and to an empty name
                    // when that field is missing as well.
                    var userNameKey = string.IsNullOrEmpty(group["mail"]?.ToString())
                        ? group["userPrincipalName"]?.ToString() ?? string.Empty
                        : group["mail"].ToString();
                    tempUsers.Add($"{group["id"]}|{userNameKey.ToLower()}");
                }

                nextLink = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                Log.LogError($"GetGroupMembers: Exception:Type-{ex.GetType()} - {ex}");
                throw;
            }

            var final = new Dictionary<string, string>();
            #region added Multiple group chage in SyncConfig table
            final.Add("Members", string.Join(", ", tempUsers.ToArray()));
            #endregion
            Log.LogInformation("GetGroupMembers: Get Group Members is completed for objectId : " + objectId);
            // The second argument is true when Graph returned another page. The caller passes that
            // link back in on its next call.
            return new QueryResult(final, !string.IsNullOrEmpty(nextLink), nextLink);
        }

        /// <summary>
        /// Transitive parent groups become "id|displayName" items joined by "~#~". Any failure
        /// is thrown to the caller.
        /// </summary>
        public async Task<Dictionary<string, string>> GetGroupParentGroups(string objectId)
        {
            var tempGroups = new List<string>();
            try
            {
                Log.LogInformation("GetGroupParentGroups: Get Group Parent Groups is started for objectId : " + objectId);
                // The microsoft.graph.group cast limits transitive parents to groups. All pages
                // are read before the joined string is built.
                var url = manager.GetGraphUri("groups/" + objectId +
                                              "/transitiveMemberOf/microsoft.graph.group?$select=id,displayName");

                do
                {
                    var result = await manager.ExecGraphQuery(url, objectId);
                    var resultasstring = Encoding.UTF8.GetString(result);
                    var response = JObject.Parse(resultasstring);

                    foreach (var group in (JArray)response["value"]) tempGroups.Add($"{group["id"]}|{group["displayName"]}");

                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));
            }
            catch (Exception)
            {
                throw;
            }

            Log.LogInformation("GetGroupParentGroups: Get Group Parent Groups is completed for objectId : " + objectId);
            return new Dictionary<string, string> { { "ParentGroups", string.Join("~#~", tempGroups.ToArray()) } };
        }

        /// <summary>
        /// Transitive child groups use the same "id|displayName" and "~#~" format as the parent
        /// groups. Any failure is thrown to the caller.
        /// </summary>
        public async Task<Dictionary<string, string>> GetGroupChildGroups(string objectId)
        {
            var tempGroups = new List<string>();

            try
            {
                Log.LogInformation("GetGroupChildGroups: Get Group Child Groups is started for objectId : " + objectId);
                // The microsoft.graph.group cast limits transitive members to groups, so users in
                // nested groups are not included.
                var url = manager.GetGraphUri("groups/" + objectId +
                                              "/transitiveMembers/microsoft.graph.group?$select=id,displayName");

                do
                {
                    var result = await manager.ExecGraphQuery(url, objectId);
                    var resultasstring = Encoding.UTF8.GetString(result);
                    var response = JObject.Parse(resultasstring);

                    foreach (var group in (JArray)response["value"]) tempGroups.Add($"{group["id"]}|{group["displayName"]}");

                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));
            }
            catch (Exception)
            {
                throw;
            }

            Log.LogInformation("GetGroupChildGroups: Get Group Child Groups is completed for objectId : " + objectId);
            return new Dictionary<string, string> { { "ChildGroups", string.Join("~#~", tempGroups.ToArray()) } };
        }

        /// <summary>
        /// Returns the manager as JSON text plus its trimmed UPN. A 404, meaning no manager is set,
        /// or a null response gives two empty strings.
        /// </summary>
        public async Task<Dictionary<string, string>> GetManager(string objectId)
        {
            Log.LogInformation("GetManager: Get Manager is started for objectId : " + objectId);
            var response = await GetGraphResultsAsync(
                            manager.GetGraphUri(
                                "users/" + objectId + "/manager" +
                                "?$select=businessPhones,displayName,givenName,jobTitle,mobilePhone," +
                                "officeLocation,surname,userPrincipalName,id,mail,mailNickname,country,department"), objectId);
            if (response != null)
            {
                var obj = JObject.Parse(response);
                // Drops the type annotation and adds a copy of "id" under the storage ObjectId
                // field name. JObject.Add throws if that name is already a property of the
                // response.
                obj.Remove("@odata.type");

                obj.Add(Configuration.StorageConfiguration.Fields.ObjectId, obj["id"]);

                // The UPN is trimmed so trailing spaces do not reach the "managerUpn" value.
                var managerupn = obj.ContainsKey("userPrincipalName") ? obj["userPrincipalName"]?.ToString() : string.Empty;
                return new Dictionary<string, string>
                {
                    { "manager", JsonConvert.SerializeObject(obj) },
                    { "managerUpn", !string.IsNullOrEmpty(managerupn) ? managerupn.Trim() : "" }
                };
            }

            Log.LogInformation("GetManager: Get Manager is completed for objectId : " + objectId);
            return new Dictionary<string, string>
            {
                { "manager", "" },
                { "managerUpn", "" }
            };
        }

        public async Task<Dictionary<string, string>> GetOwnedDevices(string objectId)
        {
            var devices = new List<object>();

            try
            {
                Log.LogInformation("GetOwnedDevices: Get Owned Devices is started for objectId : " + objectId);

                var url = manager.GetGraphUri("users/" + objectId + "/ownedDevices");

                do
                {
                    var result = await manager.ExecGraphQuery(url, objectId);

                    var resultasstring = Encoding.UTF8.GetString(result);
                    var response = JObject.Parse(resultasstring);

                    foreach (var dr in (JArray)response["value"])
                    {
                        var dirRes = JObject.Parse(dr.ToString() ?? string.Empty);

                        _ = dirRes.Remove("@odata.type");
                        devices.Add(dirRes);
                    }

                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));

                Log.LogInformation("GetOwnedDevices: Get Owned Devices is completed for objectId : " + objectId);
            }
            catch (Exception ex)
            {
                Log.LogError($"GetOwnedDevices: Exception:Type-{ex.GetType()} - {ex}");
                devices = new List<object>();
            }

            return new Dictionary<string, string>
            {
                { "OwnedDevices", JsonConvert.SerializeObject(devices) }
            };
        }

        /// <summary>
        /// Same paging and error rule as GetOwnedDevices, for registered devices. A failure is
        /// logged and produces "[]" under "RegisteredDevices".
        /// </summary>
        public async Task<Dictionary<string, string>> GetRegisteredDevices(string objectId)
        {
            var devices = new List<object>();

            try
            {
                Log.LogInformation("GetRegisteredDevices: Get Registered Devices is started for objectId : " + objectId);
                var url = manager.GetGraphUri("users/" + objectId + "/registeredDevices");

                do
                {
                    var result = await manager.ExecGraphQuery(url, objectId);

                    var resultasstring = Encoding.UTF8.GetString(result);
                    var response = JObject.Parse(resultasstring);

                    foreach (var dr in (JArray)response["value"])
                    {
                        var dirRes = JObject.Parse(dr.ToString() ?? string.Empty);

                        _ = dirRes.Remove("@odata.type");
                        devices.Add(dirRes);
                    }

                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));

                Log.LogInformation("GetRegisteredDevices: Get Registered Devices is completed for objectId : " + objectId);
            }
            catch (Exception ex)
            {
                Log.LogError($"GetRegisteredDevices: Exception:Type-{ex.GetType()} - {ex}");
                devices = new List<object>();
            }

            return new Dictionary<string, string>
            {
                { "RegisteredDevices", JsonConvert.SerializeObject(devices) }
            };
        }

        /// <summary>
        /// Returns direct memberships as "id|displayName" joined by "~#~" under "MemberOf". Unlike
        /// the device methods, failures are logged and rethrown.
        /// </summary>
        public async Task<Dictionary<string, string>> GetUserGroups(string objectId)
        {
            var tempUsers = new List<string>();

            try
            {
                Log.LogInformation("GetUserGroups: Get UserGroups is started for objectId : " + objectId);
                var url = manager.GetGraphUri("users/" + objectId + "/memberOf");

                do
                {
                    var result = await manager.ExecGraphQuery(url, objectId);

                    var resultasstring = Encoding.UTF8.GetString(result);
                    var response = JObject.Parse(resultasstring);

                    // memberOf can return non-group objects. Only entries whose "@odata.type"
                    // contains "group" are kept. An entry without "@odata.type" throws, and that
                    // exception is rethrown below.
                    foreach (var group in (JArray)response["value"])
                        if (group["@odata.type"].ToString().Contains("group"))
                            tempUsers.Add($"{group["id"]}|{group["displayName"]}");
                    url = response["@odata.nextLink"] != null ? response["@odata.nextLink"].ToString() : string.Empty;
                } while (!string.IsNullOrEmpty(url));

                Log.LogInformation("GetUserGroups: Get UserGroups is completed for objectId : " + objectId);
            }
            catch (Exception ex)
            {
                Log.LogError($"GetUserGroups: Exception:Type-{ex.GetType()} - {ex}");
                throw;
            }


            return new Dictionary<string, string> { { "MemberOf", string.Join("~#~", tempUsers.ToArray()) } };
        }

        /// <summary>
        /// Returns the user's onPremisesExtensionAttributes as JSON text, or "" when the lookup
        /// yields null.
        /// </summary>
        public async Task<Dictionary<string, string>> OnPremisesExtensionAttributes(string objectId)
        {
            Log.LogInformation("OnPremisesExtensionAttributes: OnPremises Extension Attributes is started for objectId : " + objectId);
            var onPremisesExtensionAttributes = await GetGraphResultsAsync(manager.GetGraphUri("users/" + objectId + "/onPremisesExtensionAttributes"), objectId);
            Log.LogInformation("OnPremisesExtensionAttributes: OnPremises Extension Attributes is completed for objectId : " + objectId);

            return new Dictionary<string, string>
            {
                { "onPremisesExtensionAttributes", onPremisesExtensionAttributes ?? "" }
            };
        }

        /// <summary>
        /// Asks the delta endpoint with $deltaToken=latest, which returns a delta link without the
        /// existing data, so a later delta query sees only newer changes. Returns null when the
        /// query returns null.
        /// </summary>
        public async Task<QueryResult> GetLatestDeltaLink(string resourceSet, ICollection<string> filterIds)
        {
            Log.LogInformation("GetLatestDeltaLink: Get Latest Delta Link is started for resourceSet : " + resourceSet);
            // Ids "a" and "b" become "id eq 'a' or id eq 'b'". An empty collection adds no
            // $filter.
            var filter = filterIds.Any()
                ? string.Join(" or ", filterIds.Select(id => "id eq '" + id + "'"))
                : string.Empty;
            var url = manager.GetGraphUri(resourceSet + "/delta?$deltaToken=latest" +
                                          (filter != string.Empty ? "&$filter=" + filter : ""));

            var result = await manager.ExecGraphQuery(url, string.Empty);

            if (result == null) return null;
            var queryResult = new QueryResult(JObject.Parse(Encoding.UTF8.GetString(result)));

            Log.LogInformation("GetLatestDeltaLink: Get Latest Delta Link is started for resourceSet : " + resourceSet);
            return queryResult;
        }

        /// <summary>
        /// Reads one page of groups or group changes. An empty nextLink builds the first URL from
        /// resourceSet and the optional id filter, and later calls follow the link the caller kept.
        /// Each item is filtered to propertyList and mapped with the group sync fields before
        /// Changes is replaced.
        /// </summary>
        public async Task<QueryResult> QueryGroups(string resourceSet, string nextLink,
            ICollection<string> filterIds, ICollection<string> propertyList)
        {
            Log.LogInformation("QueryGroups: Query Group is started for resourceSet : " + resourceSet);
            if (string.IsNullOrEmpty(nextLink))
            {
                var filter = filterIds.Any()
                    ? string.Join(" or ", filterIds.Select(id => "id eq '" + id + "'"))
                    : string.Empty;
                nextLink = manager.GetGraphUri(resourceSet + (filter != string.Empty ? "?$filter=" + filter : ""));
            }

            var result = await manager.ExecGraphQuery(nextLink, string.Empty);

            if (result == null) return null;

            var vals = Encoding.UTF8.GetString(result);
            var queryResult = new QueryResult(JObject.Parse(vals));

            var tempGroups = new List<Dictionary<string, string>>();

            // Changes is read as the page's array of raw items. Each item is turned into a string
            // dictionary.
            foreach (var group in (JArray)queryResult.Changes)
            {
                var properties = group.Deserialize().ExtractData().FilterData(propertyList.ToArray())
                    .FieldMapping(Tenant.FieldMappings.GroupSyncFields, Tenant.FieldMappings.SyncFieldPrefix,
                        Tenant.FieldMappings.SyncFieldPrefixExcludes, Configuration.StorageConfiguration.Fields);
                // ObjectType and OdataType are filled with group defaults only when the mapping
                // did not already supply them.
                if (!properties.ContainsKey(Configuration.StorageConfiguration.Fields.ObjectType))
                    properties.Add(Configuration.StorageConfiguration.Fields.ObjectType, "Group");
                if (!properties.ContainsKey(Configuration.StorageConfiguration.Fields.OdataType))
                    properties.Add(Configuration.StorageConfiguration.Fields.OdataType, "#microsoft.graph.group");
                // A removed group carries an "@removed" object, and its "reason" is stored under
                // "@removedreason".
                if (group["@removed"] != null)
                {
                    var removedFrom = JObject.Parse(group["@removed"].ToString());
                     properties.Add("@removedreason", removedFrom["reason"].ToString());
                }

                // Member changes are encoded as "id|reason|kind" and joined with ",". An added
                // user "m1" gives "m1||users", and a member "m2" removed with reason "deleted" and
                // no user type gives "m2|deleted|groups".
                if (group["members@delta"] != null)
                {
                    var membersDelta = JArray.Parse(group["members@delta"].ToString());
                    var members = new List<string>();

                    foreach (var member in membersDelta)
                    {
                        var memberId = string.Empty;
                        if (member["@removed"] != null)
                        {
                            var removedMemberReason = (JObject)member["@removed"];
                            memberId = removedMemberReason["reason"].ToString();
                        }

                        // Any "@odata.type" containing "user", compared case-insensitively, maps
                        // to "users". Everything else, including a missing type, maps to "groups".
                        var odataMemberType =
                            member["@odata.type"] != null &&
                            member["@odata.type"].ToString()
                                .Contains("user", StringComparison.InvariantCultureIgnoreCase)
                                ? "users"
                                : "groups";

                        members.Add($"{member["id"]}|{memberId}|{odataMemberType}");
                    }

                    properties.Add("members@delta", string.Join(",", members.ToArray()));
                }

                tempGroups.Add(properties);
            }

            // The raw items are swapped for the mapped dictionaries, and Count is set to match, so
            // callers see only mapped data.
            queryResult.Changes = JArray.FromObject(tempGroups);
            queryResult.Count = tempGroups.Count;

            Log.LogInformation("QueryGroups: Query Group is completed for resourceSet : " + resourceSet);
            return queryResult;
        }

        /// <summary>
        /// Same page flow as QueryGroups, for users. It uses the user sync field mappings, "User"
        /// defaults and a "manager@delta" encoding instead of member changes.
        /// </summary>
        public async Task<QueryResult> QueryUsers(string resourceSet, string nextLink, ICollection<string> filterIds,
            ICollection<string> propertyList)
        {
            Log.LogInformation("QueryUsers: Query Users is started for resourceSet : " + resourceSet);
            if (string.IsNullOrEmpty(nextLink))
            {
                var filter = filterIds.Any()
                    ? string.Join(" or ", filterIds.Select(id => "id eq '" + id + "'"))
                    : string.Empty;


                nextLink = manager.GetGraphUri(resourceSet + (filter != string.Empty ? "?$filter=" + filter : ""));
            }

            Log.LogInformation("QueryUsers: Query Users is started for nextLink : " + nextLink);
            var result = await manager.ExecGraphQuery(nextLink, string.Empty);
            if (result == null) return null;
            var vals = Encoding.UTF8.GetString(result);
            
            var queryResult = new QueryResult(JObject.Parse(vals));
            
            var tempUsers = new List<Dictionary<string, string>>();

            foreach (var user in (JArray)queryResult.Changes)
            {
                var properties = user.Deserialize().ExtractData().FilterData(propertyList.ToArray())
                    .FieldMapping(Tenant.FieldMappings.UserSyncFields, Tenant.FieldMappings.SyncFieldPrefix,
                        Tenant.FieldMappings.SyncFieldPrefixExcludes, Configuration.StorageConfiguration.Fields);
                if (!properties.ContainsKey(Configuration.StorageConfiguration.Fields.ObjectType))
                    properties.Add(Configuration.StorageConfiguration.Fields.ObjectType, "User");
                if (!properties.ContainsKey(Configuration.StorageConfiguration.Fields.OdataType))
                    properties.Add(Configuration.StorageConfiguration.Fields.OdataType, "#microsoft.graph.user");
                if (user["@removed"] != null)
                {
                    var removedFrom = JObject.Parse(user["@removed"].ToString());
                    properties.Add("@removedreason", removedFrom["reason"].ToString());
                }

                // Manager changes are encoded as "id|reason" and joined with ",". A new manager
                // "u1" gives "u1|", and a removed one gives "u1|" followed by its reason.
                if (user["manager@delta"] != null)
                {
                    var managersDelta = JArray.Parse(user["manager@delta"].ToString());
                    var managers = new List<string>();

                    foreach (var member in managersDelta)
                    {
                        var memberId = string.Empty;
                        if (member["@removed"] != null)
                        {
                            var removed = (JObject)member["@removed"];
                            memberId = removed["reason"].ToString();
                        }

                        managers.Add($"{member["id"]}|{memberId}");
                    }

                    properties.Add("manager@delta", string.Join(",", managers.ToArray()));
                }

                tempUsers.Add(properties);
            }

            queryResult.Changes = JArray.FromObject(tempUsers);
            queryResult.Count = tempUsers.Count;

            Log.LogInformation("QueryUsers: Query Users is completed for resourceSet : " + resourceSet);
            return queryResult;
        }

        /// <summary>
        /// True only when SyncTags is on and an extension name is given. Turning SyncTags on
        /// without a name logs an error and skips tags, but the fetch does not fail.
        /// </summary>
        private bool CheckIfGroupTagsOn(string tagExtensionName)
        {
            var ifGroupTagsOn = true;
            if (Tenant.FetchOptions.SyncTags)
            {
                if (string.IsNullOrEmpty(tagExtensionName))
                {
                    ifGroupTagsOn = false;
                    Log.LogError("'syncTags' is ON. 'tagExtension' not specified.");
                    Log.LogInformation("Fetching Tags Skipped.");
                }
                else
                {
                    Log.LogInformation("Fetching Group Tags ...");
                }
            }
            else
            {
                ifGroupTagsOn = false;
                Log.LogInformation("Fetching Tags Skipped.");
            }

            return ifGroupTagsOn;
        }

        /// <summary>
        /// Mirrors CheckIfGroupTagsOn for SyncTypes and the type extension name.
        /// </summary>
        private bool CheckIfGroupTypesOn(string typeExtensionName)
        {
            var ifGroupTypesOn = true;
            if (Tenant.FetchOptions.SyncTypes)
            {
                if (string.IsNullOrEmpty(typeExtensionName))
                {
                    ifGroupTypesOn = false;
                    Log.LogError("'syncTypes' is ON. 'typeExtension' not specified.");
                    Log.LogInformation("Fetching Group Types Skipped.");
                }
                else
                {
                    Log.LogInformation("Fetching Group Types ...");
                }
            }
            else
            {
                ifGroupTypesOn = false;
                Log.LogInformation("Fetching Group Types Skipped.");
            }

            return ifGroupTypesOn;
        }

        /// <summary>
        /// Case-insensitive property lookup that returns "" for a missing key, so the
        /// OtherProperties block never stores null.
        /// </summary>
        private static string GetValue(JObject prop, string key)
        {
            var value = prop.GetValue(key, StringComparison.InvariantCultureIgnoreCase);
            return value == null ? "" : value.ToString();
        }

        private async Task<string> GetGraphResultsAsync(string uri, string objectId)
        {
            string vals;

            try
            {
                Log.LogInformation("GetGraphResultsAsync: Get Graph Results is started for uri : " + uri + "; objectId : " + objectId);
                var result = await manager.ExecGraphQuery(uri, objectId);

                if (result != null)
                {
                    var jsonResult = JObject.Parse(Encoding.UTF8.GetString(result));
                    jsonResult.Remove("@odata.context");
                    jsonResult.Remove("@odata.id");
                    vals = jsonResult["value"] != null ? jsonResult["value"].ToString() : jsonResult.ToString();
                }
                else
                {
                    vals = null;
                }

                Log.LogInformation("GetGraphResultsAsync: Get Graph Results is completed for uri : " + uri + "; objectId : " + objectId);
            }
            catch (HttpRequestException hex)
            {
                // A 404 is treated as "no data": it returns null without logging. Callers map that
                // null to an empty dictionary or empty strings. Any other HTTP error is logged and
                // rethrown.
                if (hex.StatusCode == HttpStatusCode.NotFound)
                {
                    vals = null;
                }
                else
                {
                    Log.LogError("Http Exception while processing " + uri + "...");
                    Log.LogError(hex.Message + " - " + hex.StackTrace);
                    throw;
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Error while processing " + uri + "...");
                Log.LogError(ex.Message + " - " + ex.StackTrace);
                throw;
            }

            return vals;
        }
        
        /// <summary>
        /// Returns the raw photo bytes. A null result becomes an empty array, so callers can test
        /// Length instead of checking for null.
        /// </summary>
        public async Task<byte[]> GetUserProfilePicture(string objectId)
        {
            Log.LogInformation("GetUserProfilePicture: Get User Profile Picture is started for objectId : " + objectId);

            var url = manager.GetGraphUri("users/" + objectId + "/photo/$value");
            var result = await manager.ExecGraphQuery(url, objectId);
            Log.LogInformation("GetUserProfilePicture: Get User Profile Picture is completed for objectId : " + objectId);
            return result ?? Array.Empty<byte>();
        }
    }
}
