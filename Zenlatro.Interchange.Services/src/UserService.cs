/*
 * Resolves users, their groups, time zones, profile properties and stored preferences, mostly
 * through SharePoint client object model queries. The current user, a user found by e-mail and the
 * user's time zone are first looked up in AppManager.SessionState, and a fresh result is written
 * back there, so repeat calls in the same session make no SharePoint round trip. When SharePoint
 * reports the system account, the login of the HTTP request's identity is resolved with EnsureUser
 * instead. Group lists combine SharePoint group titles, claims chosen by the configured auth mode,
 * and an Everyone entry. Preference methods build a tenant, site and user key from the current
 * user and block on the async preferences service.
 */
using System.Collections.Generic;
using System;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Infrastructure.SharePoint;
using static Zenlatro.Logging.TraceEvents;
using AutoMapper;
using LinqKit;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.SharePoint.ApplicationPages.ClientPickerQuery;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;
using Microsoft.SharePoint.Client.Utilities;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Infrastructure.SharePoint.Authentication;
using System.Net;
using User = Microsoft.SharePoint.Client.User;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Declares no instance fields, so anything that must outlive a single call is kept in
    /// AppManager.SessionState rather than on the instance.
    /// </summary>
    public class UserService : BaseService, IUserService
    {
        #region "Constructors"

        /// <summary>
        /// Runs once, before any member of UserService is used, so AutoMapperConfig.Configure has
        /// run before the User to MappingUser mappings below are attempted.
        /// </summary>
        static UserService()
        {
            AutoMapperConfig.Configure();
        }

        #endregion

        #region "Public Methods"

        /// <summary>
        /// On a cache miss, loads the web and then its CurrentUser in two separate round trips. It
        /// swaps the system account for the request's user, maps the result, fills in a missing
        /// e-mail, and caches the MappingUser under InterChangeKeys.CurrentUser. Nothing here
        /// refreshes a cached value, so changes made to the user in SharePoint appear only in a new
        /// session.
        /// </summary>
        public MappingUser GetCurrent()
        {
            var currentUser = AppManager.SessionState.Get<MappingUser>(InterChangeKeys.CurrentUser);

            if (currentUser != null)
                return currentUser;

            using (var clientContext = GetClientContextNoConfig())
            {
                var web = clientContext.Web;
                clientContext.Load(web);
                clientContext.ExecuteQuery();
                var user = web.CurrentUser;
                clientContext.Load(user);
                clientContext.ExecuteQuery();
                var userId = user.UserId;
                // When the code runs as the SharePoint system account, CurrentUser is the service
                // identity rather than the signed-in person. The comparison ignores case.
                if (user.LoginName.Equals(@"SHAREPOINT\system", StringComparison.InvariantCultureIgnoreCase))
                {
                    var loginName = user.LoginName;
                    // Each link in the chain is checked because there may be no current request or
                    // no principal. In that case loginName stays as the system account, and
                    // EnsureUser resolves that account itself.
                    if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.User != null && System.Web.HttpContext.Current.User.Identity != null)
                    {
                        loginName = System.Web.HttpContext.Current.User.Identity.Name;
                    }

                    user = web.EnsureUser(loginName);
                    clientContext.Load(user);
                    clientContext.ExecuteQuery("UserService.GetCurrent(3)");
                }  
                currentUser = AutoMapperConfig.AkMapper.Map<User, MappingUser>(user);
                if(String.IsNullOrEmpty(currentUser.Email) && !String.IsNullOrEmpty(currentUser.LoginName))
                {
                    var emailSplit = currentUser.LoginName.Split('|');
                    currentUser.Email = emailSplit[emailSplit.Length > 1 ? emailSplit.Length - 1 : 0];
                }
            }

            // Cache the result now
            AppManager.SessionState.Put(InterChangeKeys.CurrentUser, currentUser);
            return currentUser;
        }

        /// <summary>
        /// Get the UserListItemPermission containing the manage permissions for site level.
        /// </summary>
        /// <param name="siteId">The site id</param>
        /// <param name="userName">The user's login name,If null, the current user will be used</param>
        /// <returns></returns>
        public UserListItemPermission GetUserSiteLevelPermission(string siteId = null, string userName = null)
        {
            // Starts as false, so any failure inside the try block (logged below) reports no
            // manage rights instead of throwing.
            var permission = new UserListItemPermission()
            {
                ManagePermissions = false
            };
            try
            {
                userName = string.IsNullOrEmpty(userName) ? this.GetCurrentUser().LoginName : "i:0#.f|membership|" + userName;

                using (ClientContext clientContext = GetClientContext())
                {
                    // An empty siteId falls back to CoreUtility.GetCurrentSiteId(false), and the
                    // web is then looked up by that id in this context.
                    siteId = string.IsNullOrEmpty(siteId) ? CoreUtility.GetCurrentSiteId(false) : siteId;
                    var web = GetWebById(clientContext, siteId);
                    clientContext.Load(web.Lists);
                    clientContext.ExecuteQuery("ListService.GetUserSiteLevelPermission");
                    // GetUserEffectivePermissions only queues a request. The ExecuteQuery that
                    // follows fills userPermission.Value, so Value must not be read before it
                    // runs. Only the ManagePermissions bit is tested.
                    var userPermission = web.GetUserEffectivePermissions(userName);
                    clientContext.ExecuteQuery("ListService.GetUserSiteLevelPermission(2)");
                    permission.ManagePermissions = userPermission.Value.Has(PermissionKind.ManagePermissions);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return permission;
        }
        /// <summary>
        /// Get User By Email
        /// </summary>
        /// <param name="userEmail">User Email</param>
        /// <returns></returns>
        public MappingUser GetUserByEmail(string userEmail)
        {
            // Results are cached per e-mail through InterChangeKeys.GetNoPrefix with UserKey, so a
            // repeat lookup for the same address in this session makes no SharePoint call.
            var mappingUser = AppManager.SessionState.Get<MappingUser>(InterChangeKeys.GetNoPrefix(InterChangeKeys.UserKey, userEmail));
            if (mappingUser != null)
                return mappingUser;

            using (ClientContext clientContext = GetClientContext())
            {
                var web = clientContext.Web;
                clientContext.Load(web);
                clientContext.ExecuteQuery("UserService.GetUserByEmail");
                User user;
                // GetByEmail fails at ExecuteQuery when no site user has that address. Any
                // exception from that attempt, not only not-found, switches to EnsureUser with the
                // e-mail, which can add the person to the site users. An exception from EnsureUser
                // itself propagates to the caller.
                try
                {
                    user = web.SiteUsers.GetByEmail(userEmail);
                    clientContext.Load(user);
                    clientContext.ExecuteQuery("UserService.GetUserByEmail(2)");
                }
                catch
                {
                    user = web.EnsureUser(userEmail);
                    clientContext.Load(user);
                    clientContext.ExecuteQuery("UserService.GetUserByEmail(2)--catch");
                }

                // Applies the same system-account substitution as GetCurrent, so a lookup that
                // lands on the service account returns the request's user instead.
                if (user.LoginName.Equals(@"SHAREPOINT\system", StringComparison.InvariantCultureIgnoreCase))
                {
                    var loginName = user.LoginName;
                    if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.User != null && System.Web.HttpContext.Current.User.Identity != null)
                    {
                        loginName = System.Web.HttpContext.Current.User.Identity.Name;
                    }

                    user = web.EnsureUser(loginName);
                    clientContext.Load(user);
                    clientContext.ExecuteQuery("UserService.GetUserByEmail(3)");
                }

                // Unlike GetCurrent, no e-mail is derived from the login here, so the cached
                // MappingUser keeps whatever Email the mapping produced.
                mappingUser = AutoMapperConfig.AkMapper.Map<User, MappingUser>(user);
            }

            // Cache the result now
            AppManager.SessionState.Put(InterChangeKeys.GetNoPrefix(InterChangeKeys.UserKey, userEmail),
                mappingUser);
            return mappingUser;
        }

        /// <summary>
        /// Gets the current user TimeZone.
        /// </summary>
        /// <returns></returns>
        public TimeZoneInfo GetCurrentUserTimeZone()
        {
            // A SkipUserTimeZone flag in the session short-circuits to null. It is set below when
            // no zone matched or the lookup failed, so later calls skip SharePoint entirely.
            if (AppManager.SessionState.Get<string>(InterChangeKeys.SkipUserTimeZone) != null)
            {
                return null;
            }

            var timeZone = AppManager.SessionState.Get<TimeZoneInfo>(InterChangeKeys.CurrentUserTimeZone);
            if (timeZone != null)
                return timeZone;

            try
            {
                // The web's regional zone is the baseline. Its description has ' and ' replaced by
                // ' & ' and a bare '(UTC) ' prefix rewritten. Passing the result through
                // GetSystemTimeZone repeats both rewrites, which changes nothing because a
                // rewritten name no longer contains ' and ' or starts with '(UTC) '.
                var userTimeZone = GetWebTimeZone();
                var userTimeZoneName = userTimeZone.Description.Replace(" and ", " & ");
                userTimeZoneName = AlterTimeZoneName(userTimeZoneName);
                var timeZoneFromWeb = GetSystemTimeZone(userTimeZoneName);
                var userTimeZoneThatUsesSPProfileSettings = timeZoneFromWeb;

                using (ClientContext clientContext = GetClientContext())
                {
                    var peopleManager = new PeopleManager(clientContext);
                    clientContext.Load(peopleManager);
                    clientContext.ExecuteQuery("UserService.GetCurrentUserTimeZone");

                    var user = GetCurrentUser();
                    var accountName = user.LoginName;

                    // if peopleManager is null, skip and use userTimeZone as opposed to timeZoneFromSPProfile
                    if (peopleManager != null)
                    {
                        // The user's SPS-TimeZone profile property overrides the web zone only
                        // when it is non-empty and matches an installed system zone. Otherwise the
                        // web zone is kept.
                        var result = peopleManager.GetUserProfilePropertyFor(accountName, "SPS-TimeZone");
                        clientContext.ExecuteQuery("UserService.GetCurrentUserTimeZone(2)");

                        if (!string.IsNullOrEmpty(result.Value))
                        {
                            // GetSystemTimeZone returns null for an unmatched name, so the
                            // null-coalescing operator falls back to the zone derived from the
                            // web.
                            userTimeZoneThatUsesSPProfileSettings = GetSystemTimeZone(result.Value) ?? timeZoneFromWeb;
                        }
                    }
                }
                // Null here means neither the profile zone nor the web zone matched a system zone.
                // The skip flag then makes later calls in the session return null at once instead
                // of repeating these queries.
                if (userTimeZoneThatUsesSPProfileSettings == null)
                {
                    AppManager.SessionState.Put(InterChangeKeys.SkipUserTimeZone, "True");
                }
                // Cache the result now
                AppManager.SessionState.Put(InterChangeKeys.CurrentUserTimeZone, userTimeZoneThatUsesSPProfileSettings);

                return userTimeZoneThatUsesSPProfileSettings;
            }
            catch(Exception e)
            {
                // Any failure is logged and sets the skip flag, so later calls in the session
                // return null without retrying. This call also returns null.
                var coordinatedUniversalTimeZone = GetSystemTimeZone("(UTC) Coordinated Universal Time");
                Log.Error(string.Format("UserService.GetCurrentUserTimeZone => ERROR => {0}", e));
                AppManager.SessionState.Put(InterChangeKeys.SkipUserTimeZone, "True");
                AppManager.SessionState.Put(InterChangeKeys.CurrentUserTimeZone, coordinatedUniversalTimeZone);
                return null;
            }
        }

        /// <summary>
        /// Gets the WEB TimeZoneInfo.
        /// </summary>
        /// <returns></returns>
        public TimeZoneInfo GetWebTimeZoneInfo()
        {
            // Uses an app-only context when UserServiceInstance.UseApplicationContext() returns
            // true, and the user context otherwise. The name rewrite matches
            // GetCurrentUserTimeZone, the match is on exact DisplayName, and null comes back when
            // no installed zone has that name. The result is not cached.
            using (ClientContext clientContext = UserServiceInstance.UseApplicationContext() ? GetAppOnlyClientContext() : GetClientContext())
            {
                var userTimeZone = clientContext.Web.RegionalSettings.TimeZone;
                clientContext.Load(userTimeZone);
                clientContext.ExecuteQuery("UserService.GetWebTimeZoneInfo");
                var fixedTimeZoneName = userTimeZone.Description.Replace(" and ", " & ");
                fixedTimeZoneName = AlterTimeZoneName(fixedTimeZoneName);
                return TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(tz => tz.DisplayName == fixedTimeZoneName);
            }
        }

        /// <summary>
        /// Calculate the WEB's TimeZone bias.
        /// </summary>
        /// <returns>The offset in minutes.</returns>
        public int GetWebTimeZoneBias()
        {
            var webTimeZone = GetWebTimeZone();
            // Biases are in minutes. The daylight or standard choice follows the web's zone, or
            // the server's local zone when no system zone matches. E.g. bias 300 with daylight bias -60 gives 240.
            var webTimeZoneInfo = GetSystemTimeZone(webTimeZone.Description);
            // TimeZoneInfo.IsDaylightSavingTime is given the current UTC instant, which it
            // evaluates in the matched zone. The server-local check is used only when the web zone
            // has no system match.
            var isDaylight = webTimeZoneInfo != null ? webTimeZoneInfo.IsDaylightSavingTime(DateTime.UtcNow) : IsDaylightSavingsTime();
            var modifier = isDaylight ? webTimeZone.Information.DaylightBias : webTimeZone.Information.StandardBias;
            return webTimeZone.Information.Bias + modifier;
        }

        /// <summary>
        /// Searches users only, because an empty groupFilter is neither '*' nor a number.
        /// </summary>
        public List<MappingUser> GetList(string searchTerm, int pageSize, int pageNum)
        {
            return GetList(searchTerm, pageSize, pageNum, String.Empty);
        }

        /// <summary>
        /// groupFilter chooses the people picker scope. '*' searches users and security groups. A
        /// value that parses as an int limits results to that SharePoint group, so '12' sets
        /// SharePointGroupID to 12 and leaves PrincipalType unset here. Anything else, including
        /// null or empty, searches users only.
        /// </summary>
        public List<MappingUser> GetList(string searchTerm, int pageSize, int pageNum, string groupFilter)
        {
            var resultCollection = new List<MappingUser>();
            string result = "";
            var isAllGroups = groupFilter != null && groupFilter.Equals("*");
            int resultGroupId;
            var isGroup = Int32.TryParse(groupFilter, out resultGroupId);
            
            using (ClientContext clientContext = GetClientContext())
            {
                // E-mail addresses are accepted as matches, and at most 30 suggestions are
                // requested from the picker in one call.
                var query = new ClientPeoplePickerQueryParameters
                {
                    AllowEmailAddresses = true,
                    MaximumEntitySuggestions = 30
                };
                if (isAllGroups)
                {
                    query.PrincipalType = PrincipalType.User | PrincipalType.SecurityGroup;
                }
                else if (isGroup)
                {
                    query.SharePointGroupID = resultGroupId;
                }
                else
                {
                    query.PrincipalType = PrincipalType.User;
                }

              
                query.PrincipalSource = PrincipalSource.All;
                query.QueryString = searchTerm;
                query.WebApplicationID = Guid.Empty;
                var clientPeoplePickerSearchUser = ClientPeoplePickerWebServiceInterface.ClientPeoplePickerSearchUser(clientContext, query);
                clientContext.ExecuteQuery("UserService.GetList");
                // The picker result is a JSON string that is only populated after ExecuteQuery, so
                // Value is read after the round trip.
                result = clientPeoplePickerSearchUser.Value;

                
            }
            // The JSON is parsed dynamically as an array of entities. Each becomes a MappingUser
            // with Id 0, the entity Key as LoginName and DisplayText as Title. A missing Key or
            // DisplayText becomes an empty string. No site user id is resolved; GetUserId can turn
            // a LoginName into one.
            dynamic data = JsonConvert.DeserializeObject(result);
            foreach (var item in data)
            {
                var groupId = item["Key"] != null ? item["Key"].Value : "";
                var groupTitle = item["DisplayText"] != null ? item["DisplayText"].Value : "";
                 
                resultCollection.Add(new MappingUser()
                {
                    Id = 0,
                    LoginName = groupId,
                    Title = groupTitle
                });
               
            }
            return resultCollection;
        }

        /// <summary>
        /// A passing cookie check from AppManager.Cookie returns true immediately. Only a failing
        /// check evaluates the fallback conditions below.
        /// </summary>
        public bool IsAuthorized()
        {
            var isAuthorized = AppManager.Cookie.IsAuthorized();

            //If MAAD cookies are present, return true
            //Requests from an Azure V-Net posted on a Cosmos DB call do not have the cookie, then we need to check for the AuthHighTrustLoggedIn 
            //and the simulated Sp Host Url flag is present in the session.
            if (!isAuthorized)
            {
                // The first clause is true unless all three are missing: a context token, a cached
                // cookie container, and an authenticated LogonUserIdentity together with an SP
                // host URL. For example, with no token and no container, an authenticated identity
                // plus a host URL still makes it true. Either remaining clause also grants access
                // on its own: the high-trust logged-in session flag, or OAuth mode with a session
                // id cookie present.
                isAuthorized = !(String.IsNullOrEmpty(ContextUtility.GetContextToken(false)) &&
                               AppManager.SessionState.Get<object>(InterChangeKeys.AuthCachedCookieContainer) == null &&
                               (System.Web.HttpContext.Current.Request.LogonUserIdentity == null || !System.Web.HttpContext.Current.Request.LogonUserIdentity.IsAuthenticated || String.IsNullOrEmpty(ContextUtility.GetSpHostUrl(false)))) ||
                               AppManager.SessionState.Get<bool>(InterChangeKeys.AuthHighTrustLoggedIn) ||
                                (AppSettings.OAuthMode() && !String.IsNullOrEmpty(AppManager.Cookie.GetValue(AppSettings.OAuth.SessionId)));
            }

            return isAuthorized;
        }

        /// <summary>
        /// Returns list of azure AD groups in which user is member of
        /// </summary>
        /// <returns></returns>
        public List<string> GetADGroupsForUser(string emailFieldName, string emailFieldValue, string groupsFieldName)
        {
            // All three arguments are required, with empty strings counting as missing, and they
            // are checked before any storage access. The user is the first entry in the storage
            // handler's Read(null) result whose named property equals emailFieldValue.
            var result = new List<string>();

            if (String.IsNullOrEmpty(emailFieldName))
            {
                throw new ArgumentNullException("emailFieldName");
            }
            if (String.IsNullOrEmpty(emailFieldValue))
            {
                throw new ArgumentNullException("emailFieldValue");
            }
            if (String.IsNullOrEmpty(groupsFieldName))
            {
                throw new ArgumentNullException("groupsFieldName");
            }

            // The predicate compares case-insensitively under the current culture. It is built
            // once here and applied to the Users collection inside the try block below.
            var whereExpression = PredicateBuilder.New<PeopleDirectoryUser>(user => user.GetValueForProperty(emailFieldName).Equals(emailFieldValue, StringComparison.CurrentCultureIgnoreCase));

            try
            {
                var pdsHandler = ObjectFactory.Get<IPeopleDirectoryUserStorageHandler>(Context);
                var results = pdsHandler.Read(null);
                // Null-conditional access turns a null result or a null Users collection into no
                // match, which leaves the empty list.
                var userResult = results?.Users?.Where(whereExpression).FirstOrDefault();
                // The groups property holds a JSON array of group names that is deserialized as it
                // is. Any error, including malformed JSON or a failure while filtering, is logged,
                // and the empty list is returned.
                if (userResult != null)
                {
                    //Json is stored in groups property of user, 
                    //Eg: 
                    //{"\u0000A\u0000A\u0000D\u0000 \u0000S\u0000e\u0000c\u0000u\u0000r\u0000i\u0000t\u0000y\u0000 \u0000G\u0000r\u0000o\u0000u\u0000p\u0000","\u0000A\u0000A\u0000D\u0000 \u0000C\u0000e\u0000n\u0000t\u0000e\u0000r\u0000 \u0000o\u0000f\u0000 \u0000E\u0000x\u0000c\u0000e\u0000l\u0000l\u0000e\u0000n\u0000c\u0000e\u0000 \u0000G\u0000r\u0000o\u0000u\u0000p\u0000"}
                    result = JsonConvert.DeserializeObject<List<string>>(userResult.GetValueForProperty(groupsFieldName));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error in storage service: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// EnsureUser resolves the login and may add it to the site users. Any failure is logged
        /// and returns 0, so callers see 0 for both not-found and error.
        /// </summary>
        public int GetUserId(string loginName)
        {
            var userId = 0;

            try
            {
                using (ClientContext clientContext = GetClientContext())
                {
                    User user = clientContext.Web.EnsureUser(loginName);
                    clientContext.Load(user);
                    clientContext.ExecuteQuery("UserService.GetUserId");
                    userId = user.Id;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed getting user if for " + loginName, ex);
            }

            return userId;
        }

        /// <summary>
        /// Returns the same object id that AppendClaims uses to look up groups when Azure Search is
        /// off.
        /// </summary>
        public string GetCurrentUserObjectId()
        {
            return GetAdUserObjectId();
        }
        /// <summary>
        /// Builds a flat dictionary of profile properties for the user with this e-mail, plus
        /// details of the context's current user. Profile keys are lowercased and prefixed with
        /// 'sp-', so 'SPS-MUILanguages' becomes 'sp-sps-muilanguages', the key
        /// UseApplicationContext reads. When keys collide after lowercasing, the first one wins.
        /// </summary>
        public Dictionary<string, string> GetUserProperties(string userEmailId)
        {
            var properties = new Dictionary<string, String>();
            try
            {         
                using (ClientContext clientContext = GetClientContext())
                {
                    var peopleManager = new PeopleManager(clientContext);
                    var web1 = clientContext.Web;
                    clientContext.Load(web1);
                    clientContext.Load(peopleManager);
                    // The web, the people manager and then CurrentUser are loaded in separate
                    // round trips. CurrentUser must be executed before its Id, LoginName and other
                    // fields are read below.
                    clientContext.ExecuteQuery("UserService.GetUserProperties");
                    var user = clientContext.Web.CurrentUser;
                    clientContext.Load(user);
                    clientContext.ExecuteQuery("UserService.GetUserProperties(2)");
                    
                  
                    // If no path is missing then people manager will be null
                    if (peopleManager != null)
                    {
                        // GetUserByEmail may answer from the session cache or call EnsureUser. An
                        // exception there, or anywhere else in this try block, makes the method
                        // return whatever properties were collected so far instead of throwing.
                        var currentUser = GetUserByEmail(userEmailId);
                        
                        if (currentUser != null)
                        {
                            var personProperties = peopleManager.GetPropertiesFor(currentUser.LoginName);
                            clientContext.Load(personProperties);
                            clientContext.ExecuteQuery("UserService.GetUserProperties(2)");

                            foreach (var property in personProperties.UserProfileProperties)
                            {
                                var key = "sp-" + property.Key.ToLower();
                                if (!properties.ContainsKey(key))
                                {
                                    properties.Add(key, property.Value);
                                }
                            }
                        }
                        // These six keys describe the context's current user, not necessarily the
                        // user looked up by e-mail. UserId is serialized to JSON, or stored as
                        // null when absent.
                        properties.Add("sp-currentuser-id",        user.Id.ToString());
                        properties.Add("sp-currentuser-userid", user.UserId == null ? null : JsonConvert.SerializeObject(user.UserId));
                        properties.Add("sp-currentuser-userloginname", user.LoginName);
                        properties.Add("sp-currentuser-issiteadmin", user.IsSiteAdmin.ToString());
                        properties.Add("sp-currentuser-title", user.Title);
                        properties.Add("sp-currentuser-email", user.Email);
                    }
                    // and return peopleProperties
                }
                return properties;
            }
            catch (Exception e)
            {
                Log.Error("Unable to fetch properties for user " + userEmailId, e);
                return properties;
            }
        }
        /// <summary>
        /// Decides from the current user's profile language list. It returns true only when the
        /// first entry's language part is not 'en': 'fr-FR,en-US' gives 'fr' and true, while
        /// 'en-GB' gives false. An empty value, a missing key (the indexer throws) or any other
        /// error gives false.
        /// </summary>
        public bool UseApplicationContext()
        {
            try
            {
                var user = GetCurrentUser();
                var email = user.Email;
                var props = GetUserProperties(email);
                var muiLangs = props["sp-sps-muilanguages"];
                if (String.IsNullOrWhiteSpace(muiLangs))
                {
                    Log.Debug("UseApplicationContext(null) => false");
                    return false;
                }
                else
                {
                    var firstLang = muiLangs?.Split(',')[0];
                    Log.Debug("UseApplicationContext(" + firstLang + ") => " + firstLang?.Split('-')[0]?.ToLower());
                    return firstLang?.Split('-')[0]?.ToLower() != "en";
                }
            }

            catch (Exception e)
            {

                Log.Error("Error in UseApplicationContext : " + e.Message);
                Log.Debug("UseApplicationContext(error) => false");
                return false;
            }
        }
        #endregion

        #region "Private Methods"

        /// <summary>
        /// Gets the system TimeZone by supplying a timeZoneName.
        /// </summary>
        /// <param name="timeZoneName">Name of the time zone.</param>
        /// <returns></returns>
        private static TimeZoneInfo GetSystemTimeZone(string timeZoneName)
        {
            // Matches exactly and case-sensitively on the DisplayName of the zones installed on
            // the server, so the outcome depends on the host. Null means no match. For example,
            // '(UTC) Dublin, Edinburgh, Lisbon, London' is compared as '(UTC+00:00) Dublin,
            // Edinburgh, Lisbon, London'.
            var systemTimeZone = TimeZoneInfo.GetSystemTimeZones();

            // We have to fix the incorrect html unicode character for "&" in the 
            // AlterUserProfileTimeZoneName method,  we fix it where it is used below
            var userTimeZoneDisplayName = timeZoneName.Replace(" and ", " & ");
            userTimeZoneDisplayName = AlterTimeZoneName(userTimeZoneDisplayName);
            return systemTimeZone.FirstOrDefault(t => t.DisplayName.Equals(userTimeZoneDisplayName));
        }

        /// <summary>
        /// Gets the User WEBs time zone.
        /// </summary>
        /// <returns></returns>
        public Microsoft.SharePoint.Client.TimeZone GetWebTimeZone()
        {
            // The Load expression requests only RegionalSettings.TimeZone. Callers read
            // Description and Information from the returned object.
            var clientContext = GetClientContext();

            var web = clientContext.Web;
            clientContext.Load(web,
                w =>
                    w.RegionalSettings.TimeZone
                );
            clientContext.ExecuteQuery("UserService.GetWebTimeZone");

            return web.RegionalSettings.TimeZone;
        }

        /// <summary>
        /// Determines whether we are currently in daylight savings time.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is daylight savings time; otherwise, <c>false</c>.
        /// </returns>
        public bool IsDaylightSavingsTime()
        {
            // Uses the server's local zone and local clock, not the web's zone. GetWebTimeZoneBias
            // uses it only when the web zone has no system match.
            return System.TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now);
        }

        /// <summary>
        /// The current user's SharePoint groups and group claims, with Everyone.
        /// </summary>
        public List<string> GetCurrentUserGroups()
        {
            // SharePoint groups come from the context's CurrentUser, while GetCurrent supplies the
            // e-mail used for the claim lookup.
            return GetUserGroups(ctx => ctx.Web.CurrentUser, GetCurrent().Email);
        }

        /// <summary>
        /// The SharePoint groups and group claims of the site user with that e-mail, with Everyone.
        /// </summary>
        public List<string> GetUserGroupsForUser(string userEmail)
        {
            // GetByEmail throws at ExecuteQuery when no site user has this address. Unlike
            // GetUserByEmail, there is no EnsureUser fallback here.
            return GetUserGroups(ctx => ctx.Web.SiteUsers.GetByEmail(userEmail), userEmail);
        }

        /// <summary>
        /// pickUser receives the new context, so the User it returns is bound to it. SharePoint
        /// group titles come first, then claims, then Everyone. Duplicates are removed ignoring
        /// case, keeping the first spelling: ['Members','members'] plus claim 'MEMBERS' yields
        /// ['Members', Everyone].
        /// </summary>
        private List<string> GetUserGroups(Func<ClientContext, User> pickUser, string email)
        {
            var groups = new List<string>();
            using (ClientContext ctx = GetClientContext())
            {
                var user = pickUser(ctx);
                ctx.Load(user.Groups);
                ctx.ExecuteQuery("UserService.GetUserGroups");
                groups.AddRange(user.Groups.Select(g => g.Title));
            }
            groups.AddRange(GetGroupClaims(email));
            groups.Add(UserSet.EveryoneName);
            return groups.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Gets the AD group claims.
        /// </summary>
        /// <param name="email">Email id of current user</param>
        /// <returns></returns>
        private List<string> GetGroupClaims(string email)
        {
            var claimList = new List<string>();
            try
            {
                // Claims are fetched only for ADFS, IDP or AAD (compared ignoring case), or when
                // OAuth mode is on. Any other mode returns the empty list without further calls.
                var authMode = AppSettings.GetAuthMode();
                var shouldGetClaims = authMode.Equals("ADFS", StringComparison.InvariantCultureIgnoreCase) ||
                                      authMode.Equals("IDP", StringComparison.InvariantCultureIgnoreCase) ||
                                      authMode.Equals("AAD", StringComparison.InvariantCultureIgnoreCase) ||
                                      AppSettings.OAuthMode();
                if (!shouldGetClaims) return claimList;
                
                switch (authMode)
                {
                    case "ADFS":
                    case "IDP":
                        // ADFS and IDP use the cached claims as they are. AAD starts from
                        // SpOnlineClaimsHelper.GroupClaims and appends directory groups for the
                        // e-mail. OAuth starts from an empty list and only appends.
                        claimList = ADFSClaimsHelper.GetCachedClaims();
                        break;
                    case "AAD":
                        claimList = SpOnlineClaimsHelper.GroupClaims;
                        claimList = AppendClaims(email, claimList);
                        break;
                      
                    case "OAuth":
                        claimList = AppendClaims(email, claimList);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("UserService.GetGroupClaims:PrincipalResolveError:" + ex.Message, ex);
            }

           
                // A null from any helper is replaced here by an empty list, so this method never
                // returns null and callers can AddRange its result directly.
                if (claimList == null)
                {
                    claimList = new List<string>();
                }
            return claimList;

        }

        /// <summary>
        /// With no e-mail, the list is returned unchanged. When the people data entity configures
        /// UserGroups, groups come from IPeopleQuery keyed by a user identifier. Otherwise they
        /// come from GetADGroupsForUser with 'mail' and 'memberof'.
        /// </summary>
        private List<string> AppendClaims(string email, List<string> claimList)
        {
            var userEmail = email;
            if (String.IsNullOrEmpty(email)) return claimList;
            var userGroups = new List<string>();
            if (!String.IsNullOrEmpty(AppSettings.GetPeopleDataEntity().UserGroups))
            {
                var peopleQuery = ObjectFactory.Get<IPeopleQuery>();
                var userIdentifier = AppSettings.IsAzureSearchEnabled ? userEmail : GetAdUserObjectId();
                userIdentifier = !String.IsNullOrEmpty(userIdentifier) ? userIdentifier : userEmail;
                // In Azure Search mode the identifier is the e-mail. Otherwise it is the AD object
                // id, falling back to the e-mail when that id is empty. A value that parses as a
                // Guid is searched in the RowKey column, and anything else in mail. .Result blocks
                // until the lookup finishes, and a failure surfaces as an AggregateException that
                // GetGroupClaims catches and logs.
                if (Guid.TryParse(userIdentifier, out var userGuid))
                    userGroups = peopleQuery.GetGroupsAsync("RowKey", userIdentifier, "groupName").Result;
                else
                    userGroups = peopleQuery.GetGroupsAsync("mail", userIdentifier, "groupName").Result;
            }
            else
            {
                userGroups = GetADGroupsForUser("mail", userEmail, "memberof");
            }

            // AddRange changes the list passed in. A new list is created only when none was given,
            // and a null group result returns the incoming list untouched.
            if (userGroups == null) return claimList;
            if (claimList == null)
            {
                claimList = new List<string>();
            }
            claimList.AddRange(userGroups);

            return claimList;
        }

        /// <summary>
        /// Fixes the Names of Time zones that are off due to HTML unicode display code of "&".
        /// </summary>
        /// <param name="timeZoneName">Name of the time zone.</param>
        /// <returns>Time Zone display name</returns>
        private static string AlterTimeZoneName(string timeZoneName)
        {
            // Only a name starting with '(UTC) ' that is not Coordinated Universal Time (ignoring
            // case) is rewritten. '(UTC) Monrovia, Reykjavik' becomes '(UTC+00:00) Monrovia,
            // Reykjavik', while '(UTC) Coordinated Universal Time' is returned unchanged.
            if (timeZoneName.StartsWith("(UTC) ") && !timeZoneName.Equals("(UTC) Coordinated Universal Time", StringComparison.InvariantCultureIgnoreCase))
            {
                timeZoneName = timeZoneName.Replace("(UTC) ", "(UTC+00:00) ");
            }
            return timeZoneName;
        }

        #endregion

        #region User Preferences
        /// <summary>
        /// Upserts the current user's preferences under one tenant and site key. Unlike
        /// GetUserPreferences, errors are logged and rethrown to the caller.
        /// </summary>
        public string SetUserPreferences(Dictionary<string, string> preferences, bool useSiteId = false)
        {
            var output = "";
            MappingUser user;
            try
            {
                user = GetCurrent();
                
                // A null user yields an empty user id rather than an exception. Otherwise the id
                // is normalized from LoginName and Email.
                var userId = user == null ? "" : MappingUser.NormalizeUserPrincipalName(user.LoginName, user.Email);

                var tenantId = AppSettings.GetTenantId();
                // useSiteId scopes the record to the root site and web ids from CoreUtility.
                // Otherwise the literal 'all' is used, the same site key that
                // GetAppManagerThemeCacheKey and the other non-site-scoped calls send.
                var siteId = useSiteId ? CoreUtility.GetPipedSiteIdWebIdForRoot() : "all";

                UserPreferences userPrefs = new UserPreferences()
                {
                    UserId = userId,
                    TenantId = tenantId,
                    SiteId = siteId,
                    Preferences = preferences
                };

                Log.Debug($"UserService.SetUserPreferences: tenantId = {tenantId}, siteId = {siteId}, userId = {userId}");
                
                // Task.Run executes the call on a thread-pool thread, where SetHttpContext is
                // invoked before the request. .Result blocks until it completes, and a failure
                // arrives as an AggregateException that the catch logs and rethrows.
                var apiResponse = Task.Run(async () =>
                {
                    // Need to add auth cookies to any external service call from here
                    SetHttpContext();
                    return await UserPreferencesServiceInstance.UpsertPreferencesAsync(userPrefs);
                }).Result;	
                output = apiResponse.ToString();
            }
            catch (Exception e)
            {
                Log.Error($"UserService.SetUserPreferences error: - {e}");
                throw;
            }

            return output;
        }

        /// <summary>
        /// Uses the same keys and blocking flow as SetUserPreferences, but sends the dictionary
        /// through PatchPreferencesAsync with tenant, site and user passed separately.
        /// </summary>
        public string UpdateUserPreferences(Dictionary<string, string> preferences, bool useSiteId = false)
        {
            var output = "";
            MappingUser user;
            try
            {
                user = GetCurrent();
                
                var userId = user == null ? "" : MappingUser.NormalizeUserPrincipalName(user.LoginName, user.Email);

                var tenantId = AppSettings.GetTenantId();
                var siteId = useSiteId ? CoreUtility.GetPipedSiteIdWebIdForRoot() : "all";

                UserPreferences userPrefs = new UserPreferences()
                {
                    UserId = userId,
                    TenantId = tenantId,
                    SiteId = siteId,
                    Preferences = preferences
                };

                Log.Debug($"UserService.UpdateUserPreferences: tenantId = {tenantId}, siteId = {siteId}, userId = {userId}");
                
                var apiResponse = Task.Run(async () =>
                {
                    // Need to add auth cookies to any external service call from here
                    SetHttpContext();
                    return await UserPreferencesServiceInstance.PatchPreferencesAsync(userPrefs.TenantId, userPrefs.SiteId, userPrefs.UserId, userPrefs.Preferences);
                }).Result;	
   
                output = apiResponse.ToString();
            }
            catch (Exception e)
            {
                Log.Error($"UserService.UpdateUserPreferences error: - {e}");
                throw;
            }

            return output;
        }

        /// <summary>
        /// Reads preferences with the same tenant, site and user keys the setters use. Any failure
        /// is logged and yields an empty or partly filled dictionary, never an exception.
        /// </summary>
        public Dictionary<string, string> GetUserPreferences(bool useSiteId = false)
        {
            var prefDict = new Dictionary<string, string>();
            try
            {
                var user = GetCurrent();

                var userId = user == null ? "" : MappingUser.NormalizeUserPrincipalName(user.LoginName, user.Email);
                var siteId = useSiteId ? CoreUtility.GetPipedSiteIdWebIdForRoot() : "all";
                var tenantId = AppSettings.GetTenantId();

                Log.Debug($"UserService.GetUserPreferences: tenantId = {tenantId}, siteId = {siteId}, userId = {userId}");

                var apiResponse = Task.Run(async () =>
                {
                    // Need to add auth cookies to any external service call from here
                    SetHttpContext();
                    return await UserPreferencesServiceInstance.GetPreferencesAsync(tenantId, siteId, userId, true);
                }).Result;	

                if (apiResponse != null)
                {
                    // Entries are copied one by one. A duplicate key makes Add throw, and the
                    // catch then returns whatever was copied so far.
                    foreach (var po in apiResponse.Data)
                    {
                        prefDict.Add(po.Key, po.Value);
                    }
                }
                Log.Debug($"UserService.GetUserPreferences: Result = {Newtonsoft.Json.JsonConvert.SerializeObject(prefDict)}");
            }
            catch (Exception e)
            {
                Log.Error($"UserService.GetUserPreferences error: - {e}");
            }

            return prefDict;
        }

        /// <summary>
        /// Each call makes a fresh service read, and the key is matched ignoring case. An empty
        /// dictionary returns '', but a non-empty one without the key returns null, because
        /// FirstOrDefault yields a default KeyValuePair whose Value is null.
        /// </summary>
        public string GetUserPreferencesByKey(string key, bool useSiteId = false)
        {
            var userPreferencesDictionary = this.GetUserPreferences(useSiteId);
            var output = "";
            if (userPreferencesDictionary.Any())
            {
                output = userPreferencesDictionary.Where(x => x.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault().Value;
            }
            return output;
        }

        /// <summary>
        /// Each call makes a full service read. It returns false for an empty dictionary, which
        /// also covers any error, since GetUserPreferences returns empty then.
        /// </summary>
        public bool CheckUserPreferenceKeyPresent(string key, bool useSiteId = false)
        {
            var userPreferencesDictionary = this.GetUserPreferences(useSiteId);
            var output = false;
            if (userPreferencesDictionary.Any())
            {
                output = userPreferencesDictionary.Any(x => x.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
            }
            return output;
        }

        /// <summary>
        /// Reads a named preference set from ConfigurationServiceInstance rather than the
        /// preferences service. It returns '' when the set is null and null when the key is absent,
        /// with the key matched ignoring case.
        /// </summary>
        public string GetUserPreferencesValueByKey(string name, string key)
        {
            var userPreferencesDictionary = ConfigurationServiceInstance.GetUserPreferencesByName(name);
            if (userPreferencesDictionary == null)
                return "";

            return userPreferencesDictionary.Where(x => x.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase))
                .FirstOrDefault().Value;
        }

        /// <summary>
        /// Builds the key from the same tenant, 'all' site and normalized user id that
        /// GetUserPreferences sends when useSiteId is false. A null key from InterChangeKeys
        /// becomes ''.
        /// </summary>
        public string GetAppManagerThemeCacheKey()
        {
            var user = GetCurrent();
            var userId = user == null ? "" : MappingUser.NormalizeUserPrincipalName(user.LoginName, user.Email);
            var siteId = "all"; 
            var tenantId = AppSettings.GetTenantId();
            var Key = InterChangeKeys.GetAppManagerThemeCacheKey(tenantId, siteId, userId);
            return Key ?? "";
        }
        #endregion
    }
}
