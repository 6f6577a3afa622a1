/*
 * Reads users, groups and related directory data for a sync run, using Azure AD Graph, the
 * Microsoft Graph SDK and raw Graph REST calls. QueryUsers and QueryGroups build a query string on
 * a WebClient, download one page through DownloadDataAsync, and replace each returned change with
 * a flat field dictionary chosen by the configured field lists and prefixes. FetchGroupExtensions
 * pages through Unified groups on Microsoft Graph, adds tag, type, visibility and creation date
 * per group to a caller-owned list, and returns the last page link it read successfully. The
 * per-object Get methods take an untyped client that they cast to ActiveDirectoryClient, follow
 * paged navigation collections until no more pages are reported, and return JSON strings under
 * fixed keys. The only shared state is Configuration, set from the SyncRequest in the constructor,
 * and synchronous methods block on async work with Task.Run(...).Wait().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Enums;
using Zenlatro.PeopleSync.Core.Interfaces;
using Zenlatro.PeopleSync.Core.Rest;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    /// <summary>
    /// Configuration supplies the API version, field lists, fetch options, retry limit and resource
    /// URI that the methods below read when they are called.
    /// </summary>
    public class SyncSource : SyncBase, ISyncSource
    {
        /// <summary>
        /// Only stores the request; every setting is read from it at call time, so later changes to
        /// the same SyncRequest object are seen by later calls.
        /// </summary>
        public SyncSource(SyncRequest syncRequest)
        {
            Configuration = syncRequest;
        }

        /// <summary>
        /// Returns null when the download yields no bytes; otherwise it returns the parsed page
        /// with its Changes rewritten into mapped field dictionaries.
        /// </summary>
        public QueryResult QueryUsers(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
        {
            WebClient webClient = new WebClient();
            webClient.QueryString.Add("api-version", Configuration.ApiVersion);
            // The deltaLink parameter is always sent, as an empty string when nextLink is null, so
            // a first request and a continuation differ only in its value.
            webClient.QueryString.Add("deltaLink", nextLink ?? string.Empty);

            // Any() is called directly, so both collections must be non-null; an empty one simply
            // leaves its parameter out.
            if (propertyList.Any())
            {
                webClient.QueryString.Add("$select", string.Join(",", propertyList));
            }

            if (objectClassList.Any())
            {
                // Each class becomes an isof test joined with "or", for example ["User","Contact"]
                // gives "isof('User') or isof('Contact')".
                webClient.QueryString.Add("$filter", string.Join(" or ", objectClassList.Select(x => $"isof('{x}')")));
            }

            byte[] responseBytes = null;
            // Wait() blocks the calling thread until the download completes, and an exception
            // thrown inside surfaces wrapped in an AggregateException.
            Task.Run(async () =>
            {
                responseBytes = await DownloadDataAsync(webClient, resourceSet);
            }).Wait();

            // A null QueryResult is returned here, so callers have to handle null as well as a
            // page with no changes.
            if (responseBytes == null)
            {
                return null;
            }

            var response = new QueryResult(JObject.Parse(Encoding.UTF8.GetString(responseBytes)));

            var userList = new List<Dictionary<string, string>>();
            // Each raw change goes through Utility.Deserialize, then ExtractData with an empty
            // string, then FieldMapping with UserSyncFields and the prefix and prefix-exclude
            // settings. The result is copied into a new dictionary, one per change and in the same
            // order.
            foreach (dynamic change in response.Changes)
            {
                var fields = new Dictionary<string, string>(Utility.FieldMapping(Utility.ExtractData(Utility.Deserialize(change), string.Empty), Configuration.UserSyncFields, Configuration.SyncFieldPrefix, Configuration.SyncFieldPrefixExcludes));
                userList.Add(fields);
            }

            // Callers therefore receive the mapped dictionaries in Changes, not the raw Graph
            // objects; the other parts of the parsed response are kept as parsed.
            response.Changes = JArray.FromObject(userList);

            return response;
        }

        /// <summary>
        /// Built the same way as QueryUsers except that changes are mapped with GroupSyncFields, so
        /// a change to request building or parsing in one method has a twin in the other.
        /// </summary>
        public QueryResult QueryGroups(string resourceSet, string nextLink, ICollection<string> objectClassList, ICollection<string> propertyList)
        {
            WebClient webClient = new WebClient();
            webClient.QueryString.Add("api-version", Configuration.ApiVersion);
            webClient.QueryString.Add("deltaLink", nextLink ?? string.Empty);

            if (propertyList.Any())
            {
                webClient.QueryString.Add("$select", string.Join(",", propertyList));
            }

            if (objectClassList.Any())
            {
                webClient.QueryString.Add("$filter", string.Join(" or ", objectClassList.Select(x => $"isof('{x}')")));
            }

            byte[] responseBytes = null;
            Task.Run(async () =>
            {
                responseBytes = await DownloadDataAsync(webClient, resourceSet);
            }).Wait();

            if (responseBytes == null)
            {
                return null;
            }

            var response = new QueryResult(JObject.Parse(Encoding.UTF8.GetString(responseBytes)));

            var groupList = new List<Dictionary<string, string>>();
            foreach (dynamic change in response.Changes)
            {
                var fields = new Dictionary<string, string>(Utility.FieldMapping(Utility.ExtractData(Utility.Deserialize(change), string.Empty), Configuration.GroupSyncFields, Configuration.SyncFieldPrefix, Configuration.SyncFieldPrefixExcludes));
                groupList.Add(fields);
            }

            response.Changes = JArray.FromObject(groupList);

            return response;
        }

        public string FetchGroupExtensions(string lastExtensionLink, GroupExtensionTarget targets, List<KeyValuePair<string, (string CreatedDate, string Visibility, string GroupTag, string GroupType)>> groupExtension)
        {
            // targets All enables both kinds, Tags only tags and Types only types. Because of the
            // short-circuit &&, a disabled kind never calls its config check, so it logs nothing;
            // for example, Tags never reaches CheckIfGroupTypesOn.
            var checkIfApplicableExtensionSync = targets == GroupExtensionTarget.All || targets == GroupExtensionTarget.Tags;
            var doFetchGroupTags = checkIfApplicableExtensionSync && CheckIfGroupTagsOn(Configuration.FetchOptions.TagExtension);

            checkIfApplicableExtensionSync = targets == GroupExtensionTarget.All || targets == GroupExtensionTarget.Types;
            var doFetchGroupTypes = checkIfApplicableExtensionSync && CheckIfGroupTypesOn(Configuration.FetchOptions.TypeExtension);

            var groupExtensionSyncError = false;

            // With neither kind enabled, no request is made and the caller's link comes back
            // unchanged.
            if (!doFetchGroupTags && !doFetchGroupTypes)
            {
                return lastExtensionLink;
            }

            byte[] restresponse = null;
            var extensionUrl = lastExtensionLink;
            // Without a saved link, the first-page URL selects base fields plus the enabled
            // extension names; for example, tag extension "extA" and type extension "extB" append
            // ",extA,extB" to the $select list.
            if(string.IsNullOrEmpty(extensionUrl))
            {
                var ext = doFetchGroupTags ? "," + Configuration.FetchOptions.TagExtension : string.Empty;
                ext += doFetchGroupTypes ? "," + Configuration.FetchOptions.TypeExtension : string.Empty;

                extensionUrl = "https://graph.microsoft.com/v1.0/groups?$filter=groupTypes/any(c:c+eq+'Unified')&$select=id,displayName,groupTypes,visibility,createdDateTime" + ext;
            }
            ConsoleLogger.ShowNormal($"Group {targets} Extenions Url => {extensionUrl}");

            // This first request sits outside the retry handling, so a failure here propagates out
            // of the method as an AggregateException.
            Task.Run(async () =>
            {
                restresponse = await AuthenticationHelper.ExecGraphRestQuery(Configuration, extensionUrl);
            }).Wait();

            JObject groupresponse = JObject.Parse(Encoding.UTF8.GetString(restresponse));

            var retryGraphCall = false;
            var retryAttempt = 0;
            // Each pass walks the current page, then stops if there is no nextLink and no retry is
            // pending; otherwise it requests the next page. After a failed request groupresponse
            // is unchanged, so the same page is walked again before its nextLink is requested once
            // more.
            while (true)
            {
                foreach (var groupIterator in groupresponse["value"])
                {
                    var createdDate = "";
                    var visibility = "";
                    var grouptype = "";
                    var grouptag = "";

                    // Token values become their text through ToString, so nested extension objects
                    // arrive as JSON strings and are parsed again below.
                    Dictionary<string, string> groupProperties = ((IEnumerable<KeyValuePair<string, JToken>>)groupIterator).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString());

                    // The indexer requires an id property; a group object without one throws
                    // KeyNotFoundException.
                    var id = groupProperties["id"];

                    if (doFetchGroupTags)
                    {
                        // Extension properties are found by a case-insensitive suffix match on the
                        // key, and the first match is used. Its JSON value is parsed and only its
                        // "tags" member is kept as text.
                        if (groupProperties.Keys.Any(k => k.ToLower().EndsWith("_grouptags")))
                        {
                            var initialTag = groupProperties.Keys.First(k => k.ToLower().EndsWith("_grouptags"));

                            grouptag = JsonConvert.DeserializeObject<dynamic>(groupProperties[initialTag])["tags"].ToString();
                        }
                    }

                    if (doFetchGroupTypes)
                    {
                        // Same suffix lookup as for tags, reading the "grouptype" member of the
                        // first key ending in "_grouptype".
                        if (groupProperties.Keys.Any(k => k.ToLower().EndsWith("_grouptype")))
                        {
                            var initialType = groupProperties.Keys.First(k => k.ToLower().EndsWith("_grouptype"));

                            grouptype = JsonConvert.DeserializeObject<dynamic>(groupProperties[initialType])["grouptype"].ToString();
                        }
                    }

                    // visibility and createdDate stay empty strings when the group lacks those
                    // properties, and the empty values still form part of the tuple compared
                    // below.
                    if (groupProperties.Keys.Any(k => k.ToLower().EndsWith("visibility")))
                    {
                        visibility = groupProperties["visibility"];
                    }

                    if (groupProperties.Keys.Any(k => k.ToLower().EndsWith("createddatetime")))
                    {
                        createdDate = groupProperties["createdDateTime"];
                    }

                    //Use groupExtension.Contains() instead of ContainsKey, so that two records with same Key but different details are added
                    if (Configuration.InitialSync || !groupExtension.Contains(new KeyValuePair<string, (string, string, string, string)>(id, (createdDate, visibility, grouptag, grouptype))))
                    {
                        //add only those groups which were updated
                        groupExtension.Add(new KeyValuePair<string, (string, string, string, string)>(id, (createdDate, visibility, grouptag, grouptype)));
                    }
                }

                //as long as it has an next link it will keep repeating
                if (groupresponse["@odata.nextLink"] == null && retryGraphCall == false)
                    break;

                retryGraphCall = false;
                ConsoleLogger.ShowNormal($"Fetching More Group Extensions ... ");
                // On a normal pass this is the next page's link; on a retry it is the link of the
                // page walked again, that is, the request that failed.
                extensionUrl = groupresponse["@odata.nextLink"]?.ToString();
                ConsoleLogger.ShowNormal($"Group {targets} Extenions Url => {extensionUrl}");
                try
                {
                    Task.Run(async () =>
                    {
                        restresponse = await AuthenticationHelper.ExecGraphRestQuery(Configuration, extensionUrl);
                    }).Wait();
                    groupresponse = JObject.Parse(Encoding.UTF8.GetString(restresponse));
                    // The link advances only after a page is fetched and parsed, so the return
                    // value is the last page read successfully. With one page the input link comes
                    // back unchanged; with three pages it is the third page's URL.
                    lastExtensionLink = extensionUrl;
                }
                catch (Exception ex)
                {
                    ConsoleLogger.ShowError("\nWill Retry due to error in fetching Group Extensions. " + ex.Message + " " + ex.InnerException?.Message);
                    retryGraphCall = true;
                    // retryAttempt is not reset after a successful page, so failures add up across
                    // the whole run. With MaxRetryAttempt 3, the third failure at any point ends
                    // paging.
                    retryAttempt++;
                    if (retryAttempt >= Configuration.MaxRetryAttempt)
                    {
                        retryAttempt = 0;
                        //Set Has Error Flag
                        groupExtensionSyncError = true;
                        break;
                    }
                }
            }

            // The error is only logged; the returned link looks the same as after a complete run
            // that stopped at the same page.
            if (groupExtensionSyncError)
            {
                ConsoleLogger.ShowError("Fetching Group Extensions Completed with errors. Group Data may not be synced correctly.");
            }
            else
            {
                ConsoleLogger.ShowInfo("Fetching Group Extensions Completed.");
            }

            return lastExtensionLink;
        }

        //Check Config settings before Fetching Group Tags
        private bool CheckIfGroupTagsOn(string tagExtensionName)
        {
            // Starts true and is cleared in both skip branches, so it stays true only when
            // SyncTags is on and a tag extension name is given.
            bool doFetchGroupTags = true;
            if (Configuration.FetchOptions.SyncTags)
            {
                if (string.IsNullOrEmpty(tagExtensionName))
                {
                    doFetchGroupTags = false;
                    ConsoleLogger.ShowError("'syncTags' is ON. 'tagExtension' not specified.");
                    ConsoleLogger.ShowInfo("Fetching Tags Skipped.");
                }
                else
                {
                    ConsoleLogger.ShowInfo("Fetching Group Tags ...");
                }
            }
            else
            {
                doFetchGroupTags = false;
                ConsoleLogger.ShowInfo("Fetching Tags Skipped.");
            }
            return doFetchGroupTags;
        }

        //Check Config settings before Fetching Group Types
        private bool CheckIfGroupTypesOn(string typeExtensionName)
        {
            // True only when SyncTags's counterpart SyncTypes is on and a type extension name is
            // given; each outcome is logged.
            bool doFetchGroupTypes = true;
            if (Configuration.FetchOptions.SyncTypes)
            {
                if (string.IsNullOrEmpty(typeExtensionName))
                {
                    doFetchGroupTypes = false;
                    ConsoleLogger.ShowError("'syncTypes' is ON. 'typeExtension' not specified.");
                    ConsoleLogger.ShowInfo("Fetching Group Types Skipped.");
                }
                else
                {
                    ConsoleLogger.ShowInfo("Fetching Group Types ...");
                }
            }
            else
            {
                doFetchGroupTypes = false;
                ConsoleLogger.ShowInfo("Fetching Group Types Skipped.");
            }
            return doFetchGroupTypes;
        }

        public Dictionary<string, string> GetData(string objectId, object client, SyncTask.ProcessTask callback)
        {
            // The client must be an ActiveDirectoryClient; any other object throws
            // InvalidCastException before the callback runs.
            var graphServiceClient = (ActiveDirectoryClient)client;

            Dictionary<string, string> values = new Dictionary<string, string>();

            // The callback's result replaces the initial empty dictionary, so a callback that
            // returns null makes this method return null.
            Task.Run(async () =>
            {
                values = await callback(objectId, graphServiceClient);
            }).Wait();

            return values;
        }

        /// <summary>
        /// Returns two keys from one user fetch: the licenses as JSON and their count as text, for
        /// example "2" for two licenses.
        /// </summary>
        public async Task<Dictionary<string, string>> GetAssignedLicenses(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;
            IUser user = await graphServiceClient.Users.GetByObjectId(objectId).ExecuteAsync();

            return new Dictionary<string, string>
            {
                { "AssignedLicenses", JsonConvert.SerializeObject(user.AssignedLicenses) },
                { "NumberOfLicenses", user.AssignedLicenses.Count.ToString() }
            };
        }

        public async Task<Dictionary<string, string>> GetAppRoleAssignments(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;
            IUser user = await graphServiceClient.Users.GetByObjectId(objectId).ExecuteAsync();

            var appRoles = new List<AppRoleAssignment>();
            // The fetched user is cast to IUserFetcher to reach its AppRoleAssignments navigation
            // collection, which is fetched one page at a time.
            var assignments = await ((IUserFetcher)user).AppRoleAssignments.ExecuteAsync();

            do
            {
                // OfType drops any page entry that is not an AppRoleAssignment; the Select passes
                // each item through unchanged.
                foreach (AppRoleAssignment directoryObject in assignments.CurrentPage.ToList().OfType<AppRoleAssignment>().Select(directoryObject => directoryObject))
                {
                    appRoles.Add(directoryObject);
                }

                // The next page is fetched only while more pages are reported, so every page,
                // including the last one, is read.
                assignments = assignments.MorePagesAvailable ? await assignments.GetNextPageAsync() : null;

            } while (assignments != null);

            // Only seven identifying fields per assignment are serialized, as a JSON array under
            // the key "AppRoleAssignments".
            return new Dictionary<string, string>
            {
                {
                    "AppRoleAssignments", JsonConvert.SerializeObject(
                        appRoles.Select(role => new
                        {
                            Id = role.Id,
                            ObjectId = role.ObjectId,
                            PrincipalDisplayName = role.PrincipalDisplayName,
                            PrincipalId = role.PrincipalId,
                            PrincipalType = role.PrincipalType,
                            ResourceDisplayName = role.ResourceDisplayName,
                            ResourceId = role.ResourceId
                        })
                        ) }
            };
        }

        public async Task<Dictionary<string, string>> GetDirectReports(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;
            var user = (IUserFetcher)await graphServiceClient.Users.GetByObjectId(objectId).ExecuteAsync();

            var directReports = new List<User>();
            var reports = await user.DirectReports.ExecuteAsync();

            do
            {
                // Only User objects are kept, so any other directory object type among the direct
                // reports is left out of the result.
                foreach (User directoryObject in reports.CurrentPage.ToList().OfType<User>().Select(directoryObject => directoryObject))
                {
                    directReports.Add(directoryObject);
                }

                reports = reports.MorePagesAvailable ? await reports.GetNextPageAsync() : null;

            } while (reports != null);

            // FacsimileTelephoneNumber is written under the name Fax; the other serialized fields
            // keep their property names.
            return new Dictionary<string, string>
            {
                {
                    "DirectReports", JsonConvert.SerializeObject(
                        directReports.Select(report => new
                        {
                            DisplayName = report.DisplayName,
                            GivenName = report.GivenName,
                            Surname = report.Surname,
                            Mobile = report.Mobile,
                            City = report.City,
                            CompanyName = report.CompanyName,
                            Country = report.Country,
                            Department = report.Department,
                            JobTitle = report.JobTitle,
                            Mail = report.Mail,
                            MailNickname = report.MailNickname,
                            Fax = report.FacsimileTelephoneNumber,
                            ObjectId = report.ObjectId
                        })
                        ) }
            };
        }

        /// <summary>
        /// Pages through the user's owned devices and serializes seven device fields under
        /// "OwnedDevices"; non-Device entries are skipped.
        /// </summary>
        public async Task<Dictionary<string, string>> GetOwnedDevices(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;
            var user = (IUserFetcher)await graphServiceClient.Users.GetByObjectId(objectId).ExecuteAsync();

            var devices = new List<Device>();
            var ownedDevices = await user.OwnedDevices.ExecuteAsync();

            do
            {
                foreach (Device directoryObject in ownedDevices.CurrentPage.ToList().OfType<Device>().Select(directoryObject => directoryObject))
                {
                    devices.Add(directoryObject);
                }

                ownedDevices = ownedDevices.MorePagesAvailable ? await ownedDevices.GetNextPageAsync() : null;

            } while (ownedDevices != null);

            return new Dictionary<string, string>
            {
                {
                    "OwnedDevices", JsonConvert.SerializeObject(
                        devices.Select(device => new
                        {
                            DeviceId = device.DeviceId,
                            DeviceMetadata = device.DeviceMetadata,
                            DeviceObjectVersion = device.DeviceObjectVersion,
                            DeviceOSType = device.DeviceOSType,
                            DeviceOSVersion = device.DeviceOSVersion,
                            DeviceTrustType = device.DeviceTrustType,
                            DisplayName = device.DisplayName
                        })
                        ) }
            };
        }

        /// <summary>
        /// Same paging and projection as GetOwnedDevices, but reads RegisteredDevices and uses the
        /// key "RegisteredDevices".
        /// </summary>
        public async Task<Dictionary<string, string>> GetRegisteredDevices(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;
            var user = (IUserFetcher)await graphServiceClient.Users.GetByObjectId(objectId).ExecuteAsync();

            var devices = new List<Device>();
            var registeredDevices = await user.RegisteredDevices.ExecuteAsync();

            do
            {
                foreach (Device directoryObject in registeredDevices.CurrentPage.ToList().OfType<Device>().Select(directoryObject => directoryObject))
                {
                    devices.Add(directoryObject);
                }

                registeredDevices = registeredDevices.MorePagesAvailable ? await registeredDevices.GetNextPageAsync() : null;

            } while (registeredDevices != null);

            return new Dictionary<string, string>
            {
                {
                    "RegisteredDevices", JsonConvert.SerializeObject(
                        devices.Select(device => new
                        {
                            DeviceId = device.DeviceId,
                            DeviceMetadata = device.DeviceMetadata,
                            DeviceObjectVersion = device.DeviceObjectVersion,
                            DeviceOSType = device.DeviceOSType,
                            DeviceOSVersion = device.DeviceOSVersion,
                            DeviceTrustType = device.DeviceTrustType,
                            DisplayName = device.DisplayName
                        })
                        ) }
            };
        }

        public async Task<Dictionary<string, string>> GetExtendedProperties(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;

            var response = new Dictionary<string, string>();
            // The fetched user is cast to the concrete User type; an object of another IUser
            // implementation throws InvalidCastException.
            var user = (User)await graphServiceClient.Users.GetByObjectId(objectId).ExecuteAsync();

            var extProperties = user.GetExtendedProperties();

            foreach (var key in extProperties.Keys)
            {
                // Null extended values are stored as empty strings, and others as their ToString
                // text.
                response.Add(key, extProperties[key] != null ? extProperties[key].ToString() : string.Empty);
            }

            // Added after the extended properties, so an extended property already named
            // "AllProperties" makes this Add throw ArgumentException.
            response.Add("AllProperties", JsonConvert.SerializeObject(user));

            return response;
        }

        public async Task<Dictionary<string, string>> GetManager(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;

            // Asks AuthenticationHelper for a Microsoft Graph token on every call; this method
            // does not keep the token or the client it builds.
            var accessToken = await AuthenticationHelper.GetTokenForMicrosoftGraphResource(Configuration);
            var serviceClient = new Microsoft.Graph.GraphServiceClient(new Microsoft.Graph.DelegateAuthenticationProvider(
                                                          (requestMessage) =>
                                                          {
                                                              // The delegate sets the bearer token on each request
                                                              // the GraphServiceClient sends.
                                                              requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("bearer", accessToken);
                                                              return System.Threading.Tasks.Task.FromResult(0);
                                                          }), null);
            Microsoft.Graph.User manager;
            try
            {
                // .Result blocks inside this async method. Any failure, including a missing
                // manager, is caught, and the "as" cast leaves null when the manager is not a
                // User.
                manager = serviceClient.Users[objectId].Manager.Request().GetAsync().Result as Microsoft.Graph.User;
            }
            catch (Exception)
            {
                manager = null;
            }

            // The "manager" key is always present, holding the manager as JSON or an empty string.
            return new Dictionary<string, string>
            {
                { "manager", manager != null ? JsonConvert.SerializeObject(manager) : string.Empty }
            };
        }

        public async Task<Dictionary<string, string>> GetGroupMembers(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;

            List<string> tempUsers = new List<string>();

            var members = await graphServiceClient.Groups.GetByObjectId(objectId).ExecuteAsync();

            IPagedCollection<IDirectoryObject> pagedCollection = await ((IGroupFetcher)members).Members.ExecuteAsync();
            do
            {
                // Only User members are listed, as "objectId|email" with Mail or, when Mail is
                // empty, UserPrincipalName. Two members give "<id1>|<mail1>, <id2>|<mail2>".
                foreach (User directoryObject in pagedCollection.CurrentPage.ToList().OfType<User>().Select(directoryObject => directoryObject))
                {
                    var email = string.IsNullOrEmpty(directoryObject.Mail) ? directoryObject.UserPrincipalName : directoryObject.Mail;

                    tempUsers.Add(directoryObject.ObjectId + "|" + email);
                }

                pagedCollection = pagedCollection.MorePagesAvailable ? await pagedCollection.GetNextPageAsync() : null;

            } while (pagedCollection != null);

            var response = new Dictionary<string, string>
            {
                {"Members" , String.Join(", ", tempUsers.ToArray())}
            };

            return response;
        }

        public async Task<Dictionary<string, string>> GetExtendedPropertiesForGroup(string objectId, object client)
        {
            var graphServiceClient = (ActiveDirectoryClient)client;

            var response = new Dictionary<string, string>();
            var group = (IGroup)await graphServiceClient.Groups.GetByObjectId(objectId).ExecuteAsync();

            var extProperties = group.GetExtendedProperties();

            // Unlike the user variant, a null extension map is tolerated and yields an empty
            // dictionary.
            if (extProperties != null)
            {
                foreach (var key in extProperties.Keys)
                {
                    response.Add(key, extProperties[key] != null ? extProperties[key].ToString() : string.Empty);
                }
            }
            return response;
        }

        public async Task<Dictionary<string, string>> OnPremisesExtensionAttributes(string objectId, object client)
        {
            // The beta endpoint URL is built by joining MicrosoftGraphResourceUri, the path and
            // the object id, with no encoding.
            var graphEndpoint = Configuration.MicrosoftGraphResourceUri + "/beta/users/" + objectId + "/onPremisesExtensionAttributes";
            var graphServiceClient = (ActiveDirectoryClient)client;

            string response;
            // The token request sits outside the try, so a token failure propagates, while request
            // or parse failures below are caught.
            var accessToken = await AuthenticationHelper.GetTokenForMicrosoftGraphResource(Configuration);
            try
            {
                OAuth2Client oAuth2Client = new OAuth2Client();
                response = await oAuth2Client.GetData(graphEndpoint, null, accessToken);

                JObject responseJson = JObject.Parse(response);
                // Removing @odata.context leaves just the attribute values in the returned JSON
                // text.
                responseJson.Remove("@odata.context");
                response = responseJson.ToString();
            }
            catch (Exception)
            {
                response = null;
            }

            // On any caught failure the key holds an empty string, so callers see the same key
            // either way.
            return new Dictionary<string, string>
                {
                    { "onPremisesExtensionAttributes", response ?? "" }
                };
        }
    }
}
