using Zenlatro.PeopleSync.Core;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Implementation;
using Zenlatro.PeopleSync.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Okta
{
    public class OktaSource : SyncBase, ISyncSource
    {
        private readonly string _oktaAuthorization;
        private readonly OktaData _oktaData;

        public OktaSource(SyncRequest syncRequest)
        {
            // A null request fails here before the authorization value or data helper are built
            // from it.
            Configuration = syncRequest ?? throw new ArgumentNullException(nameof(syncRequest));
            // The tenant's application secret is sent with the "SSWS" scheme prefix on every
            // request this class makes.
            _oktaAuthorization = "SSWS " + Configuration.TenantConfiguration.ApplicationSecret;
            _oktaData = new OktaData(syncRequest);
        }

        #region "Delta Profile Sync"
        /// <summary>
        ///  Fetch Group Extension Method
        /// </summary>
        /// <param name="lastExtensionLink">last task link</param>
        /// <param name="groupExtensions">Group Extension KeyValue pair list</param>
        /// <returns>string</returns>
        public string FetchGroupExtensions(string lastExtensionLink, GroupExtensionTarget targets, List<KeyValuePair<string, (string, string, string, string)>> groupExtensions)
        {
            // Group extensions are not read from this provider; an empty link tells the caller
            // there is nothing further to fetch.
            return string.Empty;
        }

        #endregion

        #region "Source Service methods"
        /// <summary>
        /// Retrieves Azure Application Role Assignments assigned to a user.
        /// </summary>
        /// <param name="objectId">objectdId</param>
        /// <returns>Dictionary Application Role Assignments </returns>
        public async Task<Dictionary<string, string>> GetAppRoleAssignments(string objectId)
        {
            // Role assignments are unavailable from this provider, so an empty dictionary is
            // always returned.
            return await Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Retrieves the license and licence plan.
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Dictionary with all assigned License and assigned plans to the user.</returns>
        public async Task<Dictionary<string, string>> GetAssignedLicenses(string objectId)
        {
            return await Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Executes the callback to run the task (Needed while running the sync from the SQL) 
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetData(string objectId, SyncTask.ProcessTask callback)
        {
            Dictionary<string, string> dictMetadata = new Dictionary<string, string>();

            // Blocks the calling thread until the callback finishes; an exception inside the
            // callback surfaces as an AggregateException from Wait.
            Task.Run(async () =>
            {
                // invoke the callback and capture the result
                dictMetadata = await callback(objectId);
            }).Wait();

            // If the callback returns null, null is returned rather than the empty dictionary
            // created above.
            return dictMetadata;
        }

        /// <summary>
        /// Retrieves a mixed collection of user and contact resources manager for the user or contact, as outlined in Get manager.
        /// Returns user's directs reports if it's a user and direct user reports if it's a manager
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Dictionary of directs reports as a value</returns>
        public async Task<Dictionary<string, string>> GetDirectReports(string objectId)
        {
            return await Task.Run(() =>
            {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Retrieves the value of Azure Group extended property.
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Returns dictionary of Azure Group extended Property</returns>
        public async Task<Dictionary<string, string>> GetExtendedPropertiesForGroup(string objectId)
        {
            return await Task.Run(() => {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Retrieves the value of Azure AD extended property.
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Returns dictionary of Azure user extended Property</returns>
        public async Task<Dictionary<string, string>> GetExtendedProperties(string objectId)
        {
            // The profile link is built from the object id alone; an empty first argument means no
            // continuation link is used.
            string userProfileLink = _oktaData.GetUserLink(string.Empty, objectId, true);
            // Blocks on the response body even though the method is async, so the call holds its
            // thread until the profile is read.
            var userResult = _oktaData.GetResponseResult(userProfileLink, _oktaAuthorization).Content.ReadAsStringAsync().Result;
            return _oktaData.GetUser(userResult, Configuration);
        }

        /// <summary>
        /// Retrives User work profile card settings. Skills, CompanyQuestion etc.,
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Returns work profile card settings of Dictionary type</returns>
        public async Task<Dictionary<string, string>> DelveProperties(string objectId)
        {
            return await Task.Run(() => {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Retrieves the group members and its membership.
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <param name="nextLink">string</param>
        /// <returns>Zenlatro QueryResult which contains the response</returns>
        public async Task<QueryResult> GetGroupMembers(string objectId, string nextLink)
        {
            var members = await Task.Run(() => {
                return GetGroupMembers(objectId);
            });
            // All members are returned in one result joined by ", " with no further page, so the
            // nextLink argument is never used and the count equals the number of members.
            return new QueryResult(new Dictionary<string, string>()
            {
                { "Members", string.Join(", ", members.ToArray()) }
            }, false, string.Empty, members.Count());
        }
        /// <summary>
        /// Returns manager information back to core
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Returns manager information</returns>
        public async Task<Dictionary<string, string>> GetManager(string objectId)
        {
            var client = await Task.Run(() => {
                return GetManager(objectId, false);
            });
            // The manager's address is read from the "userPrincipalName" key of the object built
            // by the synchronous overload; a null or empty lookup yields an empty managerUpn
            // rather than a missing key.
            var managerUpn = client is not null && client.ContainsKey("userPrincipalName") ? client["userPrincipalName"]?.ToString() : string.Empty; // Field that stores the Manager's email
            // Both keys are always present; "manager" is the serialized manager object only when
            // one was found with at least one field, otherwise an empty string.
            return new Dictionary<string, string>()
            {
                 { "manager",  (client != null && client.Count > 0 ? JsonConvert.SerializeObject(client) : string.Empty) },
                 { "managerUpn", !string.IsNullOrEmpty(managerUpn) ? managerUpn.Trim() : "" }
            };
        }

        /// <summary>
        /// Retrieves the Azure resources that are owned by a user.
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Dictionary Ownedddevices</returns>
        public async Task<Dictionary<string, string>> GetOwnedDevices(string objectId)
        {
            return await Task.Run(() => {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Retrieves the Azure devices that are registred to a user
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Dictionary RegisteredDevices</returns>
        public async Task<Dictionary<string, string>> GetRegisteredDevices(string objectId)
        {
            return await Task.Run(() => {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Returns the list of values for Azure attributes
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>All the location extension attributes value are being returned.</returns>
        public async Task<Dictionary<string, string>> OnPremisesExtensionAttributes(string objectId)
        {
            return await Task.Run(() => {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Query Azure AD for a list of groups, and return results in the Zenlatro QueryResult format of the objectId, displayName
        /// </summary>
        /// <returns></returns>
        public QueryResult QueryGroups(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
        {
            string groupsLink = _oktaData.GetGroupLink(nextLink, string.Empty, true);
            var responseResult = _oktaData.GetResponseResult(groupsLink, _oktaAuthorization);
            string result = responseResult.Content.ReadAsStringAsync().Result;
            // The next link comes from the response headers; when absent, HasMore is false and the
            // continuation link is built with the flag off.
            string nextPageLink = _oktaData.GetNextLink(responseResult.Headers);
            JArray response = JArray.FromObject(_oktaData.MapGroup(result, Configuration));
            // An empty page still yields a result with a count of zero, and paging stops only when
            // the headers carry no next link.
            return new QueryResult(response, !string.IsNullOrEmpty(nextPageLink), _oktaData.GetGroupLink(nextPageLink, string.Empty, !string.IsNullOrEmpty(nextPageLink)), response.Count);
        }

        /// <summary>
        /// Query Azure AD for a list of users, and return results in the Zenlatro QueryResult format of the objectId, userPrincipalName, mail, manager
        /// </summary>
        /// <returns></returns>
        public QueryResult QueryUsers(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
        {
            string usersLink = _oktaData.GetUserLink(nextLink, string.Empty, true);
            var responseResult = _oktaData.GetResponseResult(usersLink, _oktaAuthorization);
            string result = responseResult.Content.ReadAsStringAsync().Result;
            // Same paging rule as QueryGroups: the continuation depends only on the header link,
            // not on how many users this page held.
            string nextPageLink = _oktaData.GetNextLink(responseResult.Headers);
            JArray response = JArray.FromObject(_oktaData.MapUser(result, Configuration));
            return new QueryResult(response, !string.IsNullOrEmpty(nextPageLink), _oktaData.GetUserLink(nextPageLink, string.Empty, !string.IsNullOrEmpty(nextPageLink)), response.Count);
        }

        /// <summary>
        /// Retrieves the groups that a user is a member of.
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Dictionary of valus of Groups</returns>
        public async Task<Dictionary<string, string>> GetUserGroups(string objectId)
        {
            var arrGroup = new List<string>();
            try
            {
                string groupsLink = _oktaData.GetUserGroupsLink(objectId);
                // Follows the next link from the response headers page by page until none is
                // returned; an empty body on a page adds nothing but still advances to the next
                // link.
                do
                {
                    var responseResult = _oktaData.GetResponseResult(groupsLink, _oktaAuthorization);
                    string result = responseResult.Content.ReadAsStringAsync().Result;
                    if (!string.IsNullOrEmpty(result))
                    {
                        foreach (var item in _oktaData.MapGroup(result, Configuration))
                        {
                            // Each entry is "objectId|displayName"; entries are joined with "~#~",
                            // so a user in two groups gives "g1|Sales~#~g2|Support".
                            arrGroup.Add(item["objectId"] + "|" + item["displayName"]);
                        }
                    }

                    groupsLink = _oktaData.GetNextLink(responseResult.Headers);
                } while (!string.IsNullOrEmpty(groupsLink));
            }
            catch (Exception)
            {
                // Any failure while paging discards groups already collected, so callers see
                // either the complete membership or an empty "MemberOf" value, never a partial
                // list.
                arrGroup = new List<string>(); // Lets not break the sync for this. It can be that an object was delete before the sync processed this method
            }
            return new Dictionary<string, string>()
            {
                { "MemberOf", string.Join("~#~", arrGroup.ToArray()) },
            };
        }
        private List<string> GetGroupMembers(string groupid)
        {
            var resultList = new List<string>();
            string groupsLink = _oktaData.GetGroupMembersLink(groupid);
            do
            {
                var responseResult = _oktaData.GetResponseResult(groupsLink, _oktaAuthorization);
                string result = responseResult.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrEmpty(result))
                {
                    foreach (var item in _oktaData.MapUser(result, Configuration))
                    {
                        // Each entry is "objectId|Email" from the mapped user; unlike
                        // GetUserGroups this loop has no catch, so a failing page propagates to
                        // the caller.
                        resultList.Add(item["objectId"] + "|" + item["Email"]);
                    }
                }
                groupsLink = _oktaData.GetNextLink(responseResult.Headers);
            } while (!string.IsNullOrEmpty(groupsLink));
            return resultList;
        }

        /// <summary>
        /// Retrieves the Azure group that a group is a member of.
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Dictionary of valus of Groups</returns>
        public async Task<Dictionary<string, string>> GetGroupParentGroups(string objectId)
        {
            return await Task.Run(() => {
                return new Dictionary<string, string>();
            });
        }

        /// <summary>
        /// Retrieves the Azure groups that are direct.
        /// </summary>
        /// <param name="objectId">objectId</param>
        /// <returns>Dictionary</returns>
        public async Task<Dictionary<string, string>> GetGroupChildGroups(string objectId)
        {
            return await Task.Run(() => {
                return new Dictionary<string, string>();
            });
        }
        /// <summary>
        /// Retrieves the manager of a user.
        /// </summary>
        /// <param name="userid">userid</param>
        /// <param name="isManagerId">bool</param>
        /// <returns>JObject Userprofile</returns>
        public JObject GetManager(string userid, bool isManagerId)
        {
            // Starts as an empty dictionary so a missing or empty profile response serializes to
            // an empty JSON object, while any exception sets it to null and the method returns
            // null.
            var client = new Dictionary<string, object>();
            try
            {
                string userProfileLink = _oktaData.GetUserLink(string.Empty, userid, true);
                var userResult = _oktaData.GetResponseResult(userProfileLink, _oktaAuthorization).Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrEmpty(userResult))
                {
                    // With isManagerId true the id is taken to be the manager's own, so the full
                    // mapped profile is returned instead of the reduced manager shape.
                    if (isManagerId)
                        client = _oktaData.GetUser(userResult, Configuration).ToDictionary(kvp => kvp.Key, kvp => (object)kvp.Value);
                    else
                    {
                        var oktaUser = _oktaData.GetUser(userResult, Configuration);
                        // A manager object is built only when ManagerId is non-empty and both
                        // managerEmail and managerName exist in the mapped user; otherwise the
                        // result stays an empty dictionary, which the async GetManager turns into
                        // empty strings.
                        if (oktaUser.TryGetValue("ManagerId", out var managerId) && !string.IsNullOrEmpty(managerId) && oktaUser.TryGetValue("managerEmail", out var managerEmail) && oktaUser.TryGetValue("managerName", out var managerName))
                            client = new Dictionary<string, object>()
                            {
                                { "businessPhones" , Array.Empty<string>()},
                                { "displayName" , managerName },
                                { "givenName" , managerName },
                                { "jobTitle" , null },
                                { "mobilePhone" , null },
                                { "officeLocation" , null },
                                { "surname" , managerName },
                                { "userPrincipalName" , managerEmail },
                                { "id" , null },
                                { "mail" , managerEmail},
                                { "mailNickname" , managerEmail},
                                { "country" , null},
                                { "department" , null},
                                { "objectId" , null}
                            };
                    }
                }
            }
            catch (Exception)
            {
                client = null;
            }
            if (client == null)
                return null;
            return JObject.Parse(JsonConvert.SerializeObject(client));
        }

        /// <summary>
        /// Gets the latest delta link information
        /// </summary>
        /// <returns></returns>
        public QueryResult GetLatestDeltaLink(string resourceSet)
        {
            var response = new List<Dictionary<string, string>>();
            // Delta sync is not offered by this provider: always zero items and no next link, so
            // callers fall back to full paging.
            return new QueryResult(JArray.FromObject(response), false, string.Empty, response.Count);
        }

        /// <summary>
        /// Gets user profile picture. Zenlatro is not storing the picture.
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns>Empty array</returns>
        public Task<byte[]> GetUserProfilePicture(string objectId)
        {
            return Task.Run(() => {
                // Always yields a zero-length byte array, since pictures are not provided by this
                // source.
                return System.Text.Encoding.ASCII.GetBytes(string.Empty);
            });
        }
        #endregion
    }
}
