/*
 * Resolves app definitions for the current user and builds the data around them. It fetches raw
 * apps from AppDalService and filters them by security, name, type, id and whether each app's
 * target list exists. It then orders them by the user's saved order, and also looks up
 * configurations, field templates, previews, users and languages. Most lookups go through
 * AppManager.Caching: keys for app lists and single apps include the user's login name, while
 * configuration and field template keys depend only on the instance. The synchronous single-app
 * lookups run the async GetList on a task, call SetHttpContext inside it and block on Result.
 * Context.Config.Apps holds configuration lists keyed by lower-case app type; LoadAppsInContext
 * fills it and the configuration and location lookups read from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Security;
using Zenlatro.Interchange.Core.Entities.Types;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Microsoft.SharePoint.Client;
using static Zenlatro.Logging.TraceEvents;
using Zenlatro.Interchange.Services.Instructions;
using System.Security.Authentication;
using Language = Zenlatro.Interchange.Core.Entities.Language;
using MappingFieldType = Zenlatro.Common.Enums.MappingFieldType;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Serves app lookups, filtered app lists, app configurations, field templates, previews,
    /// languages and field ordering. Nearly every read tries AppManager.Caching first and queries
    /// only on a miss.
    /// </summary>
    public class AppService : BaseService, IAppService
    {
        /// <summary>
        /// Looks up an app by its Id, not its instance id, for the current user. It returns null
        /// for a blank id, the cached App when one exists, and otherwise the first app from GetList
        /// whose Id matches without regard to case. A miss caches nothing, so the next call queries
        /// again.
        /// </summary>
        public App GetItemFromListId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;

            // The key is built from "app", the id and the user, the same shape GetItemFromAppId uses
            // with an instance id, so both methods can read each other's cache entries.
            var fieldTemplatesCacheKey = AppCachingKeys.GetNoPrefix(InterChangeKeys.GetFieldsTemplateItem,"app", id) + "|" + GetCurrentUser().LoginName;
            var app = AppManager.Caching.Get<App>(fieldTemplatesCacheKey);
            if (app == null)
            {
                // NotFound<App>() yields default(App), which is null, so every path that finds no
                // match returns null.
                app = NotFound<App>();
                var query = new Criteria();
                query.AddFilter("id", RelationalOperator.Equals, id);

                // GetList is async. It runs on a thread-pool task and calls SetHttpContext inside
                // that task before querying, so the query runs with the request context set again
                // on the worker thread.
                var instance = Task.Run(async () =>
                {
                    SetHttpContext();
                    return await GetList(query);
                });
                Log.Debug("AppService.GetItem != null");
                // Result blocks until the query finishes. Exceptions from GetList, such as
                // DssException or AuthenticationException, reach the caller wrapped in an
                // AggregateException.
                var appList = instance.Result; 
                if (appList != null)
                {
                    Log.Debug("AppService.GetItem.Result != null");
                    if (appList.Count > 0)
                    {
                        Log.Debug("AppService.GetItem appList.Count > 0");
                        // GetList has already narrowed the list to this id with an exact,
                        // case-sensitive match, so this pass only picks the first entry, comparing
                        // case-insensitively.
                        app = appList.FirstOrDefault(x => x.Id.Equals(id, System.StringComparison.InvariantCultureIgnoreCase));
                        if (app != null)
                        {
                            Log.Debug("AppService.GetItem result != null)");
                            // Only a found app is cached. The key carries the login name, so two
                            // users never share an entry even for the same id.
                            AppManager.Caching.Add(fieldTemplatesCacheKey, app);
                        }
                    }
                }
            }
            Log.Debug("AppService.GetItem i returning");
            return app;
        }

        /// <summary>
        /// Get Single Item App App Detail from AppId
        /// </summary>
        /// <param name="id">AppId (Unique Value across DSS client instance) AppInstnaceId, match in web.config</param>
        /// <param name="applySecurityFilter">Indicates whether if security filter must be applied.</param>
        /// <param name="applyAdminAccessFilter"></param>
        /// <returns>App Object</returns>
        public App GetItemFromAppId(string id, bool applySecurityFilter = true, bool applyAdminAccessFilter = false)
        {
            // Resolves an app by instance id. The instance id is first mapped to an app Id through
            // the 'content' configurations, the list is queried by that Id, and the result is
            // matched back by InstanceId.
            if (string.IsNullOrWhiteSpace(id)) return null;

            // configuredApp stays null when no content configuration has this InstanceId. The
            // query below then uses the given id itself as the app Id.
            var configuredApp = Context.Config.Apps["content"]
                .FirstOrDefault(i => i.InstanceId == id);

            // Example: id 'abc' for user 'u1' with the filter off gives the GetNoPrefix result
            // plus '|u1|unfiltered'. The suffix means a list built without the security filter is
            // never served to a filtered call, and the reverse.
            var appCacheKeyWithoutInstance = AppCachingKeys.GetNoPrefix(InterChangeKeys.GetFieldsTemplateItem, "app", id) + "|" + GetCurrentUser().LoginName + (applySecurityFilter ? "" : "|unfiltered");
            var app = AppManager.Caching.Get<App>(appCacheKeyWithoutInstance);
            if (app == null)
            {
                app = NotFound<App>();
                var query = new Criteria();
                query.AddFilter("id", RelationalOperator.Equals, configuredApp != null ? configuredApp.Id : id);

                var instance = Task.Run(async () =>
                {
                    SetHttpContext();
                    // The applySecurityFilter parameter is forwarded to the query.
                    return await GetList(query, applySecurityFilter, applyAdminAccessFilter);
                });
                var appList = instance.Result;
                if (appList != null)
                {
                    Log.Debug("AppService.GetItem.Result != null");
                    if (appList.Count > 0)
                    {
                        Log.Debug("AppService.GetItem appList.Count > 0");
                        // The match is on InstanceId. An app whose Id matched but whose instance
                        // differs is not returned, and the method gives null.
                        app = appList.FirstOrDefault(x => x.InstanceId.Equals(id, System.StringComparison.InvariantCultureIgnoreCase));
                        if (app != null)
                        {
                            Log.Debug("AppService.GetItem result != null)");
                            AppManager.Caching.Add(appCacheKeyWithoutInstance, app);
                        }
                    }
                }
            }
            Log.Debug("AppService.GetItem i returning");
            return app;
        }

        /// <summary>
        /// Get Single Item App App Detail from AppId
        /// </summary>
        /// <param name="appId">AppId (Unique Value across DSS client instance)</param>
        /// <param name="appInstanceId">AppInstanceId, match in web.config</param>
        /// <returns>App Object</returns>
        public App GetItem(string appId, string appInstanceId)
        {
            // appId drives the query and appInstanceId picks the instance among the results. A
            // blank appId returns null before any loading or caching.
            if (string.IsNullOrWhiteSpace(appId)) return null;

            // Trailing slashes are trimmed, so 'inst/' and 'inst' produce the same cache key and
            // match the same InstanceId.
            appInstanceId = appInstanceId?.TrimEnd('/');
            // Makes sure the admin management apps are in Context.Config.Apps before the lookup.
            // LoadAppsInContext returns at once when the 'admin' key already exists.
            LoadAppsInContext("admin");
            var fieldTemplatesCacheKey = AppCachingKeys.GetNoPrefix(InterChangeKeys.GetFieldsTemplateItem,appId, appInstanceId) + "|" + GetCurrentUser().LoginName;
            var app = AppManager.Caching.Get<App>(fieldTemplatesCacheKey);
            if (app == null)
            {
                app = NotFound<App>();
                var query = new Criteria();
                query.AddFilter("id", RelationalOperator.Equals, appId);

                var instance = Task.Run(async () =>
                {
                    SetHttpContext();
                    return await GetList(query);
                });
                var appList = instance.Result;
                if (appList != null)
                {
                    Log.Debug("AppService.GetItem.Result != null");
                    if (appList.Count > 0)
                    {
                        Log.Debug("AppService.GetItem appList.Count > 0");
                        // A null appInstanceId makes Equals(null, ...) return false for every app,
                        // so the method then returns null.
                        app = appList.FirstOrDefault(x => x.InstanceId.Equals(appInstanceId, System.StringComparison.InvariantCultureIgnoreCase));
                        if (app != null)
                        {
                            Log.Debug("AppService.GetItem result != null)");
                            AppManager.Caching.Add(fieldTemplatesCacheKey, app);
                        }
                    }
                }
            }
            Log.Debug("AppService.GetItem i returning");
            return app;
        }

        /// <summary>
        /// Finds the configuration for an app in three steps: the cache keyed by instance id, then
        /// every app-type list in Context.Config.Apps, then the management configurations. It
        /// returns null for a null app.
        /// </summary>
        public AppConfiguration GetItemConfiguration(App app)
        {
            if (app == null) return null;

            // The key depends only on the instance id, so every user reads the same cached
            // configuration.
            var appConfigCacheKey = InterChangeKeys.GetAppConfigKeyForApp(app.InstanceId);
            var appConfig = AppManager.Caching.Get<AppConfiguration>(appConfigCacheKey);
            if (appConfig == null)
            {
                foreach (List<AppConfiguration> apps in Context.Config.Apps.Values)
                {
                    Log.Debug($"AppService.GetItemConfiguration var apps in Context.Config.Apps.Values Count=>{Context.Config.Apps.Values.Count}");
                    // The Id must always match. The InstanceId must also match only when
                    // IsContentApp() is true for the entry, so for other entries the first one
                    // with the same Id is taken whatever its instance.
                    appConfig = apps.FirstOrDefault(x => string.Equals(x.Id, app.Id, StringComparison.CurrentCultureIgnoreCase)
                                                         && (!x.IsContentApp() || string.Equals(x.InstanceId, app.InstanceId, StringComparison.CurrentCultureIgnoreCase)));
                    if (appConfig != null)
                    {
                        // The search stops at the first list that holds a match; lists are visited
                        // in the order Apps.Values enumerates them.
                        AppManager.Caching.Add(appConfigCacheKey, appConfig);
                        break;
                    }
                }
            }

            // A hit is returned through Clone() rather than as the cached object. The management
            // fallback is matched by InstanceId, is built fresh on each call and is never cached.
            return appConfig != null
                ? appConfig.Clone() as AppConfiguration
                : GetManagementAppConfigurations().FirstOrDefault(config => config.InstanceId.Equals(app.InstanceId, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Finds the first configuration whose Locations contain the given location. It narrows the
        /// search to one instance when a Guid instance id is found in the argument, the current
        /// route or the referring URL, tried in that order.
        /// </summary>
        public AppConfiguration GetItemConfigurationByLocation(string location, string appId = null)
        {
            AppConfiguration returnObj = null;
            string lookFor = location;

            try
            {
                Log.Debug("Start Tracking AppService.GetItemConfigurationByLocation");

                // The location is normalized to leading and trailing slashes because
                // Locations.Contains compares whole strings: 'news' becomes '/news' and then
                // '/news/'. A null location throws, and the catch below logs and rethrows it.
                if (!location.StartsWith("/"))
                {
                    lookFor = "/" + lookFor;
                }
                if (!location.EndsWith("/"))
                {
                    lookFor = lookFor + "/";
                }
                if (Context.Config?.Apps != null)
                {
                    Guid appGuid = Guid.Empty;

                    // Only a value that parses as a Guid counts. Anything else is dropped, so a
                    // non-Guid value never filters by InstanceId.
                    if (string.IsNullOrEmpty(appId) || !Guid.TryParse(appId, out appGuid))
                    {
                        appId = null;
                    }

                    if (string.IsNullOrEmpty(appId))
                    {
                        Log.Debug("appId is null - checking current route for parameter [id]");
                        // Reads the route data of System.Web.HttpContext.Current, so this step
                        // needs a live web request.
                        if (System.Web.HttpContext.Current.Request.RequestContext.RouteData.Values.ContainsKey("id"))
                        {
                            appId = System.Web.HttpContext.Current.Request.RequestContext.RouteData.Values["id"].ToString();
                            Log.Debug("current route for parameter [id], appId = " + appId);
                            if (!Guid.TryParse(appId, out appGuid))
                            {
                                appId = null;
                                Log.Debug("appId is null - current route for parameter [id] not valid");
                            }
                        }
                    }

                    //hack for web controls
                    if (string.IsNullOrEmpty(appId))
                    {
                        // When neither the argument nor the route gave a Guid, the referrer is
                        // parsed instead. A throwaway HttpContext is built around the referrer URL
                        // so the route table can resolve it the way it would resolve a real
                        // request.
                        Log.Debug("appId is null - checking referrer url");
                        var referrerUrl = System.Web.HttpContext.Current.Request.UrlReferrer?.AbsoluteUri;                        
                        Log.Debug("referrer url = " + referrerUrl);
                        if (!string.IsNullOrEmpty(referrerUrl))
                        {
                            Log.Debug("referrer url found - preparing route");
                            // The referrer query string is lower-cased and its '?' removed, so
                            // '?AppInstanceId=X' becomes 'appinstanceid=x'. The key then matches
                            // the lookup below, and the value is lower-cased as well.
                            string query = string.IsNullOrEmpty(System.Web.HttpContext.Current.Request.UrlReferrer.Query) ? string.Empty : System.Web.HttpContext.Current.Request.UrlReferrer.Query.ToLower().Replace("?", "");
                            Log.Debug("referrer url found - preparing route - queryString = " + query);
                            // The request gets no file name, the referrer URL and the prepared
                            // query string. The response writes to a StringWriter that is never
                            // read.
                            var httpReq = new System.Web.HttpRequest(null, referrerUrl, query);
                            var httpRes = new System.Web.HttpResponse(new System.IO.StringWriter());
                            var httpContext = new System.Web.HttpContext(httpReq, httpRes);
                            var routeData =
                                    System.Web.Routing.RouteTable.Routes.GetRouteData(
                                        new System.Web.HttpContextWrapper(httpContext));
                            Log.Debug("referrer url found - - checking current route for parameter [id]");
                            // GetRouteData returns null when no route matches, and then no id is
                            // taken from the route.
                            if (routeData != null && routeData.Values.ContainsKey("id"))
                            {
                                appId = routeData.Values["id"].ToString();
                                Log.Debug("referrer url found - current route for parameter [id], appId = " + appId);
                            }
                            // The query string is only consulted when the route gave no id.
                            if (string.IsNullOrEmpty(appId) && !string.IsNullOrEmpty(httpReq.QueryString["appinstanceid"]))
                            {
                                appId =
                                    httpReq.QueryString["appinstanceid"];
                                Log.Debug("referrer url found -  not in current route / found in querystring, appId = " + appId);
                            }
                            // Guid.TryParse(null) returns false, so appId goes back to null when
                            // neither source gave a usable value and the search is then by
                            // location alone.
                            if (!Guid.TryParse(appId, out appGuid))
                            {
                                appId = null;
                                Log.Debug("appId is null - current route for parameter [id] not valid");
                            }
                        }
                    }
                    // The first list holding an entry with this location wins. When appId is set,
                    // that entry's InstanceId must also equal it exactly, case included.
                    foreach (List<AppConfiguration> appconfigList in Context.Config.Apps.Values)
                    {
                        returnObj = appconfigList.FirstOrDefault(x => x.Locations.Contains(lookFor) && (string.IsNullOrEmpty(appId) || x.InstanceId.Equals(appId)));
                        if (returnObj != null)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Failures are logged and rethrown unchanged, so callers see the original
                // exception type.
                Log.Error("End Tracking AppService.GetItemConfigurationByLocation");
                Log.Error(exp);
                throw;
            }
            
            // Stays null when Context.Config or its Apps is null or when no entry matches.
            return returnObj;
        }

        /// <summary>
        /// Loads the management apps of the given type into the context.
        /// </summary>
        /// <param name="appType">App type</param>
        /// <param name="siteId">Site Id</param>
        public void LoadAppsInContext(string appType, string siteId = "")
        {
            Log.Info("LoadAppsInContext: apptype: " + appType);
            // Keys are lower-cased, so 'Admin' and 'admin' are the same entry. A type that is
            // already loaded is left as it is and the cache is not touched.
            if (AreAppsLoadedInContext(appType.ToLower())) return;

            // Stores management configurations as the entry for this type. siteId is only passed
            // through to pick the cache key from which management apps are read.
            Context.Config.Apps.Add(appType.ToLower(), GetManagementAppConfigurations(siteId));
            var securityFilteredListCacheKey = GetSecurityFilteredAppListCacheKey();
            Log.Info("LoadAppsInContext: securityFilteredListCacheKey: " + securityFilteredListCacheKey);
            // Removes the current user's app-list cache entry, the key without a context suffix,
            // once the new type is in the context.
            AppManager.Caching.RemoveAll(new[] { securityFilteredListCacheKey });
        }

        /// <summary>
        /// Removes the apps of the given type from the context.
        /// </summary>
        /// <param name="appType">App type</param>
        public void UnloadAppsFromContext(string appType)
        {
            // Does nothing when the type is not loaded. Otherwise it drops the entry and clears
            // the same user cache key that LoadAppsInContext clears.
            if (AreAppsLoadedInContext(appType.ToLower()))
            {
                Context.Config.Apps.Remove(appType.ToLower());
                var securityFilteredListCacheKey = GetSecurityFilteredAppListCacheKey();
                AppManager.Caching.RemoveAll(new[] { securityFilteredListCacheKey });
            }
        }

        /// <summary>
        /// Checks whether the current user is allowed to see the app.
        /// </summary>
        /// <param name="appId">App Id</param>
        /// <returns>True when the app is available to the user</returns>
        public async Task<bool> IsUserAuthorizedForApp(string appId)
        {
            // Authorization comes down to whether GetList with the default flags returns any app
            // for this id. An app the user may view but whose target list does not exist also
            // yields false.
            var query = new Criteria();
            query.AddFilter("id", RelationalOperator.Equals, appId);
            var apps = await GetList(query);
            return apps != null && apps.Count > 0;
        }

        /// <summary>
        /// Retrieve list of Apps
        /// </summary>
        /// <param name="criteria"></param>
        /// <param name="applySecurityFilter">Indicates whether if security filter must be applied.</param>
        /// <param name="applyAdminAccessFilter">Allows admin access filter to be applied.</param>
        /// <returns>List of Apps</returns>
        public async Task<List<App>> GetList(Criteria criteria, bool applySecurityFilter = true, bool applyAdminAccessFilter = false)
        {
            // The steps are: read raw apps from AppDalService, reduce them by security (cached per
            // user and flag combination), check name, target list, id and type, then order by the
            // user's saved order. An empty raw list gives an empty result.
            try
            {
                var currentUser = GetCurrentUser();
                var result = new List<App>();
                var userId = currentUser.LoginName;
                var id = GetFilterValue(criteria, "id");
                var term = GetFilterValue(criteria, "name");
                var appType = GetFilterValue(criteria, "type");
                // The two flags are appended as 'True'/'False' text, so the default call uses the
                // user's 'GetList' key plus 'TrueFalse'. Each flag combination therefore keeps its
                // own cached list.
                var securityFilteredListCacheKey = GetSecurityFilteredAppListCacheKey("GetList") + applySecurityFilter.ToString() + applyAdminAccessFilter.ToString();

                AssertConfigValid(Context.Config);

                var rawList = AppDalService.GetList(criteria).Clone().ToList();

                if (rawList.Count > 0)
                {
                    IList<App> securityFilteredList;
                    // to check if the user is a member of admin group.
                    var userGroups = UserServiceInstance.GetCurrentUserGroups();
                    // AdministratorGroup is a comma-separated list of names, each compared exactly
                    // with the user's groups. Example: 'Admins,Owners' gives two names, and a user
                    // in 'Owners' counts as an administrator.
                    var adminGroups = Context.Config.AdministratorGroup == null ? Array.Empty<string>() : Context.Config.AdministratorGroup.Split(',');
                    var isUserInAdminGroup = userGroups.Any(userGroup => adminGroups.Contains(userGroup));

                    // Caching is not utilized when the logged-in user is in Admin Group and security filter is not applied.
                    // The intention in making these checks is to always fetch all the apps configured,
                    // so that all apps are available to administrator to configure.

                    var secList = AppManager.Caching.Get<List<App>>(securityFilteredListCacheKey);

                    // An administrator asking for the unfiltered list gets every raw app and skips
                    // the cached list. Everyone else starts from a clone of the cached list, or
                    // from null when nothing is cached.
                    if (!applySecurityFilter && isUserInAdminGroup)
                        securityFilteredList = rawList.Cast<App>().ToList();
                    else
                        securityFilteredList = secList?.Clone();

                    // Reached only on a cache miss on the filtered path. With
                    // applyAdminAccessFilter set, administrators keep every app; otherwise each
                    // app needs View permission as a List object. The result is cached under this
                    // user and flag key.
                    if (securityFilteredList == null)
                    {
                        securityFilteredList = rawList.Cast<App>().Where(app => (applyAdminAccessFilter && isUserInAdminGroup) || SecurityServiceInstance.CheckSecurity(StandardPermission.View, ObjectType.List, app)).ToList();
                        Log.Debug($"AppService.GetList check 2 securityFilteredList != null Count=>{securityFilteredList.Count}");
                        AppManager.Caching.Add(securityFilteredListCacheKey, securityFilteredList.ToList());
                    }
                    
                    // The loop walks a clone of the filtered list rather than the list that was
                    // just cached.
                    var secListForLoop = securityFilteredList.Clone() as List<App>;
                    foreach (App app in secListForLoop)
                    {
                        Log.Debug($"AppService.GetList entered for each var app in securityFilteredList ");
                        var filterType = !string.IsNullOrWhiteSpace(appType);
                        var add = string.IsNullOrWhiteSpace(term) || CoreUtility.ContainsSearchTerm(app.Name, term);
                        // The target-list check runs only for apps that have a location, are not
                        // of type 'control', and whose name passed the term test. It uses the
                        // first location with its slashes stripped, so '/news/' becomes 'news'.
                        if (((AppConfiguration)app).Locations.Count > 0 && !app.Type.Equals("control", StringComparison.InvariantCultureIgnoreCase) && add)
                        {
                            // apps without a target location should not be filtered by document library check
                            var location = ((AppConfiguration)app).Locations[0]; // retrieve first target location
                            if (!string.IsNullOrEmpty(app.Id))
                            {
                                // An empty app Id skips the existence check and keeps the result
                                // of the name test.
                                add = await ContentTypeServiceInstance.DoesListExistsAsync(location.TrimEnd('/').TrimStart('/'), app.Id, "");
                            }
                        }

                        // The cached filtered list is keyed by user and flags, not by criteria, so
                        // it can hold apps missing from this call's raw list. Matching each Id
                        // against rawList drops them.
                        var rawAppConfig = rawList.FirstOrDefault(x => x.Id.Equals(app.Id, StringComparison.InvariantCultureIgnoreCase));
                        add = add && rawAppConfig != null;

                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            // An id filter adds an exact, case-sensitive id match to the name,
                            // location and raw-list checks above.
                            add = add && app.Id.Equals(id);
                        }
                        else if (filterType)
                            add = add && app.Type.Equals(appType, StringComparison.InvariantCultureIgnoreCase);

                        if (add)
                        {
                            result.Add(app);
                        }                        
                    }
                }

                // Ordering is needed only for two or more apps. AppUtility.OrderApps applies the
                // order that AppDalService.GetAppOrder returns for this login name.
                if (result.Count > 1)
                {
                    SetHttpContext();
                    Log.Debug("AppService.GetList result.Count > 1");
                    var userSortedList = AppDalService.GetAppOrder(userId);
                    result = AppUtility.OrderApps(result, userSortedList);
                }
                Log.Debug("AppService.GetList returning");
                return result;
            }
            catch (AuthenticationException aex)
            {
                // An AuthenticationException passes through as it is, so callers can tell it apart
                // from other errors. Any other failure is logged and wrapped in a DssException.
                Log.Error($"AuthenticationException in AppService.GetList{aex}");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw new DssException(ex.Message, ex);
            }
        }


        /// <summary>
        /// Retrieve list of Apps
        /// </summary>
        /// <param name="userEmail">user to check the authorization against.</param>
        /// <param name="criteria">the criteria to be used when filtering the query.</param>
        /// <returns>List of Apps</returns>
        public async Task<List<App>> GetListForUser(Criteria criteria, string userEmail)
        {
            // Works like GetList but for a user looked up by email: the security filter always
            // applies and judges that user, and there is no administrator shortcut.
            Log.Debug("AppService.GetList");

            List<App> result;
            try
            {
                var currentUser = UserServiceInstance.GetUserByEmail(userEmail);
                // This user's login name, not the caller's, drives the cache key and the saved
                // order.
                var userId = currentUser.LoginName;
                var id = GetFilterValue(criteria, "id");
                var term = GetFilterValue(criteria, "name");
                var appType = GetFilterValue(criteria, "type");
                // Unlike GetList, this key carries no filter flags. It is built from the login of
                // the user being checked, so each user's list is cached apart from the caller's.
                var securityFilteredListCacheKey = AppCachingKeys.GetWithSiteIdNoLanguage("AppAllowedList", userId, "GetListForUser");

                result = new List<App>();

                AssertConfigValid(Context.Config);
                Log.Debug("AppService.GetList Context.Config.AdministratorGroup=>" + Context.Config.AdministratorGroup);

                Log.Debug("AppService.GetList Started AppDalService.GetList");
                var rawList = AppDalService.GetList(criteria);
                Log.Debug($"AppService.GetList Finished AppDalService.GetList Count=>{rawList.Count}");

                if (rawList.Count > 0)
                {
                    var securityFilteredList = AppManager.Caching.Get<List<App>>(securityFilteredListCacheKey);
                    if (securityFilteredList == null)
                    {
                        Log.Debug("AppService.GetList check securityFilteredList == null");
                        // CheckSecurity receives the email, so View permission is judged for that
                        // user rather than for the caller.
                        securityFilteredList = rawList.Cast<App>().Where(app =>
                            SecurityServiceInstance.CheckSecurity(userEmail, StandardPermission.View,
                                ObjectType.List, app)).ToList();
                        // ToList never returns null, so a freshly filtered list is always cached
                        // here.
                        if (securityFilteredList != null)
                        {
                            Log.Debug($"AppService.GetList check 2 securityFilteredList != null Count=>{securityFilteredList.Count}");
                            AppManager.Caching.Add(securityFilteredListCacheKey, securityFilteredList);
                        }
                    }

                    foreach (var app in securityFilteredList)
                    {
                        Log.Debug($"AppService.GetList entered for each var app in securityFilteredList ");
                        var filterType = !string.IsNullOrWhiteSpace(appType);
                        var add = string.IsNullOrWhiteSpace(term)
                                  || CoreUtility.ContainsSearchTerm(app.Name, term);
                        if (((AppConfiguration)app).Locations.Count > 0 && !app.Type.Equals("control", StringComparison.InvariantCultureIgnoreCase) && add) // apps without a target location should not be filtered by document library check
                        {
                            var location = ((AppConfiguration)app).Locations[0]; // retrieve first target location
                            // Unlike GetList, an app with an empty Id still goes through the
                            // target-list check.
                            add = await ContentTypeServiceInstance.DoesListExistsAsync(location.TrimEnd('/').TrimStart('/'), app.Id, "");
                        }

                        // The cached list depends only on the user, so apps missing from this
                        // criteria's raw list are dropped here.
                        var rawAppConfig = rawList.FirstOrDefault(x => x.Id.Equals(app.Id, StringComparison.InvariantCultureIgnoreCase));
                        add = add && rawAppConfig != null;

                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            // As in GetList, an id filter adds a case-sensitive id match to the
                            // other checks.
                            add = add && app.Id.Equals(id);
                        }
                        else if (filterType)
                            add = add && app.Type.Equals(appType, StringComparison.InvariantCultureIgnoreCase);

                        if (add)
                        {
                            result.Add(app);
                        }
                    }
                }

                // Apps are ordered by the order AppDalService keeps for the checked user's login
                // name.
                if (result.Count > 1)
                {
                    Log.Debug("AppService.GetList result.Count > 1");
                    var userSortedList = AppDalService.GetAppOrder(userId);
                    result = AppUtility.OrderApps(result, userSortedList);
                }
            }
            catch (AuthenticationException aex)
            {
                Log.Error($"AuthenticationException in AppService.GetList{aex}");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in AppService.GetList" + ex.Message, ex);
                throw new DssException(ex.Message, ex);
            }
            Log.Debug("AppService.GetList returning");
            return result;
        }

        /// <summary>
        /// Get list of App Acccess from Apps Configuration
        /// </summary>
        /// <returns>List of App configurations</returns>
        public List<AppConfiguration> GetManagementAppConfigurations(string siteId = "")
        {
            Log.Info("GetManagementAppConfigurations");
            // Wraps each current-site management app in a new AppConfiguration with empty
            // collections, so Locations, Fields, Metadata and the rest are never null. These
            // entries have no locations and are always excluded from explorer search results.
            var appApiConfigList = new List<AppConfiguration>();

            foreach (App app in GetConfiguredManagementAppsAll(siteId))
            {
                // RedirectUrl is the admin app URL with the instance id appended directly, with no
                // separator added.
                appApiConfigList.Add(new AppConfiguration
                {
                    Name = app.Name,
                    Id = app.Id,
                    InstanceId = app.InstanceId,
                    Type = app.Type,
#pragma warning disable CS0618 // Type or member is obsolete
                    RedirectUrl = AppUtility.CreateAdminAppUrl(app) + app.InstanceId,
#pragma warning restore CS0618 // Type or member is obsolete
                    Enabled = app.Enabled,
                    ExcludeFromExplorerSearchResults = true,
                    Image = app.Image,
                    SmallIcon = app.SmallIcon,
                    Authorization = app.Authorization,
                    SiteId = app.SiteId,
                    Locations = new List<string>(),
                    Links = new List<LinkResource>(),
                    Fields = new List<FieldMapping>(),
                    Metadata = new List<Metadata>(),
                    Refiners = new List<Refiner>(),
                    Previews = new List<Preview>(),
                    FieldMappings = new Dictionary<string, string>(),
                    Settings = new System.Collections.Specialized.NameValueCollection(),
                    CustomSettings = new List<CustomSettingsField>()
                });
            }

            Log.Info($"GetManagementAppConfigurations: count:{appApiConfigList.Count}");
            return appApiConfigList;
        }

        /// <summary>
        /// Get configured management apps in admin context
        /// </summary>
        /// <returns>List of Apps</returns>
        /// <param name="siteId">Site Id</param>
        public List<App> GetConfiguredManagementAppsAll(string siteId = "")
        {
            // Makes sure the management apps are cached, then reads them under the siteId key. A
            // miss yields an empty list.
            CacheAllManagementApps(siteId);

            var allManagementApps = AppManager.Caching.Get<List<App>>(InterChangeKeys.GetAllManagementAppsCacheKey(siteId)) ?? new List<App>();
            // Keeps only apps whose SiteId equals the current site id from
            // CoreUtility.GetCurrentSiteId(false), whatever siteId was passed in.
            allManagementApps = allManagementApps.Where(app => app.SiteId == CoreUtility.GetCurrentSiteId(false)).ToList();

            Log.Info($"CacheAllManagementApps: count: {allManagementApps.Count}");
            return allManagementApps;
        }

        public void CacheAllManagementApps(string siteId = "")
        {
            var allManagementApps = AppManager.Caching.Get<List<App>>(InterChangeKeys.GetAllManagementAppsCacheKey(siteId));
            if (allManagementApps == null)
            {
                // On a miss the apps are read from the apps list with only the default 'admin'
                // AppType selector.
                allManagementApps = GetManagementApps(null);
                AppManager.Caching.Add(InterChangeKeys.GetAllManagementAppsCacheKey(), allManagementApps);
            }

            Log.Info($"CacheAllManagementApps: count: {allManagementApps.Count}");
        }

        public List<App> GetConfiguredManagementAppsByName(string appName)
        {
            // A null or empty name throws ArgumentNullException. Names are compared in the current
            // culture, ignoring case, and several apps can match.
            if (string.IsNullOrEmpty(appName)) throw new ArgumentNullException(nameof(appName));

            return GetConfiguredManagementAppsAll().Where(app => app.Name.Equals(appName, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Get configured management apps by type in admin context
        /// </summary>
        public List<App> GetConfiguredManagementAppsByType(string appType)
        {
            if (string.IsNullOrEmpty(appType)) throw new ArgumentNullException(nameof(appType));
            // Compares appType with each app's Id, ignoring case, among the current site's
            // management apps.
            return GetConfiguredManagementAppsAll().Where(app => app.Id.Equals(appType, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Get configured management apps by app instance id in admin context
        /// </summary>
        /// <returns></returns>
        /// <param name="appInstanceId">App Access Instance Id</param>
        public App GetConfiguredManagementAppByInstanceId(string appInstanceId)
        {
            // Throws for a null or empty id. Returns null when no current-site management app has
            // this InstanceId, ignoring case.
            if (string.IsNullOrEmpty(appInstanceId)) throw new ArgumentNullException(nameof(appInstanceId));
            
            return GetConfiguredManagementAppsAll().FirstOrDefault(app => app.InstanceId.Equals(appInstanceId, StringComparison.CurrentCultureIgnoreCase));
        }

        //We are not marking it obsolete as this will work only for master pages. Keeping it for
        //upgradation master pages for older implementation. Benefit of keeping this unmarked is that
        //it does not require actual source site to deploy these apps. 
        public List<AppConfiguration> GetList(string type)
        {
            // Lower-cases the type and returns its entry from Context.Config.Apps. That is the
            // stored list itself rather than a copy, so changing it changes the context. A null
            // entry gives a new empty list.
            Log.Info("GetList: Type:" + type);
            if (!String.IsNullOrEmpty(type))
            {
                type = type.ToLower();
            }

            if (Context.Config.Apps[type] != null)
            {
                Log.Info("GetList: Found Type:");
                return Context.Config.Apps[type];
            }
            return new List<AppConfiguration>();
        }

        /// <summary>
        /// Save App Access Order of current user
        /// </summary>
        /// <param name="idList">AppIds list ordered as per user sorted</param>
        public void SavePositions(List<string> idList)
        {
            // Saves the order under the current user's login name.
            var currentUser = GetCurrentUser();
            var userId = currentUser.LoginName;
            SavePositions(userId, idList);
        }

        /// <summary>
        /// Save position of App Access order
        /// </summary>
        /// <param name="userId">user login name</param>
        /// <param name="list">ids list</param>
        public void SavePositions(string userId, List<string> list)
        {
            try
            {
                AssertConfigValid(Context.Config);
                // Blank ids are removed in place from the caller's list. If none remain, the
                // DssException thrown is caught below and wrapped in another DssException.
                list.RemoveAll(string.IsNullOrWhiteSpace);
                if (list.Count == 0)
                {
                    throw new DssException("No apps to reorder");
                }                
                // Positions are written first. The app, search and site app-list cache entries
                // that follow are removed only when the save returns without throwing.
                AppDalService.SavePositions(userId, list);
                // we need to refreesh app list cache
                AppManager.Caching.RemoveAll(new[] { AppCachingKeys.Get(),SearchCachingKeys.GetWithSiteIdNoHash(),AppCachingKeys.GetWithSiteIdNoLanguage() });
            }
            catch (Exception exception)
            {
                Log.Error(exception.Message, exception);
                throw new DssException(exception.Message, exception);
            }
        }
        
        /// <summary>
        /// Returns all fields required by an app, including the content fields, metadata fields, Author Name and Last Modified.
        /// </summary>
        /// <param name="app">App partial object with at least the App's Instance Id configured.</param>
        /// <returns></returns>
        public TemplateItem GetFields(App app)
        {
            // Passes GetFieldType.All. The type is part of the template cache key, so each of the
            // three variants is cached on its own per instance.
            return GetFields(app, GetFieldType.All);
        }

        /// <summary>
        /// Only returns the fields set as content on this app instance.
        /// </summary>
        /// <param name="app">App partial object with at least the App's Instance Id configured.</param>
        /// <returns></returns>
        public TemplateItem GetContentFields(App app)
        {
            return GetFields(app, GetFieldType.Content);
        }

        /// <summary>
        /// Only returns the metadata configured for this app.
        /// </summary>
        /// <param name="app">App partial object with at least the App's Instance Id configured.</param>
        /// <returns></returns>
        public TemplateItem GetMetadataFields(App app)
        {
            return GetFields(app, GetFieldType.Metadata);
        }

        public bool ContentApprovalRequired(App app, string itemId = "")
        {

            // The configuration serves only as an existence check. Its values are never read, and
            // the answer comes from ContentTypeServiceInstance for the app Id and the optional
            // item id.
            var appConfig = GetItemConfiguration(app);
            // Definition config not found must be wrong.
            if (appConfig == null) return false;

            // Determine if app definition & list require content moderationusing default web service.
            return ContentTypeServiceInstance.DoesApprovalRequired(app.Id,itemId);
        }

        public Dictionary<string, string> GetItemPreviews(Item item, App app)
        {
            var appConfig = GetItemConfiguration(app);

            // An app without a configuration gets an empty dictionary.
            return appConfig != null ? GetItemPreviews(item, appConfig) : new Dictionary<string, string>();            
        }

        public Dictionary<string, string> GetItemPreviews(Item item, AppConfiguration appConfig)
        {
            // Builds one URL per preview, keyed by preview name. Two previews with the same name
            // make Dictionary.Add throw ArgumentException.
            var previewUrls = new Dictionary<string, string>();
            if(appConfig.Previews.Count <= 0) return previewUrls;
            Log.Debug($"AppServices.GetItemPreviews previewCount {appConfig.Previews.Count}");

            foreach ( var preview in appConfig.Previews )
            {   
              // The base is preview.GetUrl(item.Fields, Context) when there is an item, or the raw
              // UrlFormat otherwise. Then '?listid=' or '&listid=' is added, depending on whether
              // the base already has '?', followed by the configuration Id, '&preview=1' and, with
              // an item, '&itemid='. Example: 'page.aspx?x=1', Id 'L', item 7 gives
              // 'page.aspx?x=1&listid=L&preview=1&itemid=7'.
              previewUrls.Add(preview.Name, ((item != null ? preview.GetUrl(item.Fields, Context) + (preview.GetUrl(item.Fields, Context).IndexOf('?') > -1 ? "&listid=" : "?listid=") : preview.UrlFormat + (preview.UrlFormat.IndexOf('?') > -1 ? "&listid=" : "?listid=")) + appConfig.Id + "&preview=1"  + (item != null ?  $"&itemid={item.Id}" : "")) );
            }
            return previewUrls;
        }

        public List<string> GetPreviewUrlTokenList(List<Preview> previews)
        {
            var urls = new List<string>();
            if(previews.Count <= 0) return urls;

            foreach ( var preview in previews )
            {   
                // Null or empty tokens are skipped, so the result can be shorter than the preview
                // list.
                string url = preview.GetUrlToken();
                if (!string.IsNullOrEmpty(url))
                {
                    urls.Add(url);
                }
            }
            return urls;
        }

        /// <summary>
        /// Gets users in the defined authorization groups.
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public List<MappingUser> GetUsersForApp(App app)
        {
            var users = new List<MappingUser>();
            AssertConfigValid(Context.Config);
            var appConfig = GetItemConfiguration(app);
            // Only View and Modify authorizations count. If any has the role 'Everyone' in any
            // case, all site users are returned; otherwise the users of every named group are.
            // With no such authorizations, the list stays empty.
            var groupAuths = appConfig.Authorization.FindAll(x => x.Permission == StandardPermission.View || x.Permission == StandardPermission.Modify);
            if (groupAuths.Count > 0)
            {
                //Everyone group look up any user
                if (groupAuths.Exists(x => x.Role.Equals("Everyone", StringComparison.CurrentCultureIgnoreCase)))
                {
                    users = ContentTypeServiceInstance.GetSiteUsers();
                }
                else //query just users in the security groups
                {
                    var groupNames = groupAuths.ConvertAll(x => x.Role);
                    users = ContentTypeServiceInstance.GetUsersInGroup(groupNames);
                }
            }
            return users;
        }

        public bool IsFeatureEnabledForApp(string feature, App app)
        {
            // 'Comments' is the only feature recognized; any other name returns false. An app with
            // no configuration also gives false.
            if (!feature.Equals("Comments", StringComparison.InvariantCultureIgnoreCase)) return false;

            var appConfig = GetItemConfiguration(app);

            return appConfig?.EnableComments ?? false;
        }

        /// <summary>
        /// Get all active languages
        /// </summary>
        /// <returns></returns>
        public List<Language> GetActiveLanguages()
        {
            try
            {
                // The cache key depends on the root site and web, with the 'Active' suffix.
                var cacheKey = InterChangeKeys.GetNoPrefix(InterChangeKeys.LanguagePrefix, CoreUtility.GetPipedSiteIdWebIdForRoot(), "Active");
                var languageSetting = AppManager.Caching.Get<List<Language>>(cacheKey);
                // An empty cached list counts as a miss. If no language is active, the empty list
                // is cached but then reloaded on every call.
                if (languageSetting != null && languageSetting.Count > 0)
                {
                    // The cached list is returned through Clone() rather than as the cached
                    // instance.
                    return languageSetting.Clone() as List<Language>;
                }
                else
                {
                    languageSetting = GetAllLanguages();
                    var localLangSettings = new List<Language>();
                    if (languageSetting != null && languageSetting.Count > 0)
                    {
                        localLangSettings.AddRange(languageSetting.Where(language => language.IsActive));
                        // Only active languages are cached, and only when the full list had
                        // entries.
                        AppManager.Caching.Add(cacheKey, localLangSettings);
                    }
                    return localLangSettings.Clone() as List<Language>;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Every language of the languages list (on the central site for a delivery site),
        /// active or not.
        /// </summary>
        public List<Language> GetAllLanguages()
        {
            // Reads the named columns of the languages list. On a delivery site the central site
            // URL is passed so the list is read there; otherwise null is passed.
            var items = ListServiceInstance.GetItemsFromList(InterChangeKeys.LaguageListName, new Dictionary<string, string>(),
                new List<string> { "ID", "Title", "LanguageId", "LanguageCode", "Direction", "IsActive", "SiteVisible", "IsDefault", "Fallback" },
                true, true, 1000, CoreUtility.IsDeliverySite() ? ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl()) : null);
            // A missing ID or LanguageId becomes 0 through Convert.ToInt32(null), and a missing
            // flag becomes false through Convert.ToBoolean(null). Non-numeric or non-boolean text
            // throws FormatException. Text fields default to empty strings.
            return items.Select(item => new Language
            {
                Id = Convert.ToInt32(item["ID"]?.ToString()),
                Name = item["Title"]?.ToString() ?? string.Empty,
                LanguageId = Convert.ToInt32(item["LanguageId"]?.ToString()),
                Code = item["LanguageCode"]?.ToString() ?? string.Empty,
                Direction = item["Direction"]?.ToString() ?? string.Empty,
                IsActive = Convert.ToBoolean(item["IsActive"]?.ToString()),
                IsSiteVisible = Convert.ToBoolean(item["SiteVisible"]?.ToString()),
                IsDefault = Convert.ToBoolean(item["IsDefault"]?.ToString()),
                FallBack = item["Fallback"]?.ToString() ?? string.Empty
            }).ToList();
        }

        public Language GetLanguage(int languageId = 0)
        {
            var appConfig = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            // Returns an empty Language when language variation is off and UseListsAsMultilingual
            // holds a false value. Example: 'False' returns new Language(), while an empty setting
            // goes on to the lookup.
            if (!LanguageVariationEnabled() && !string.IsNullOrEmpty(appConfig.UseListsAsMultilingual) && !Convert.ToBoolean(appConfig.UseListsAsMultilingual))
                return new Language();
            try
            {
                // A positive languageId wins; 0 or a negative value falls back to the id stored in
                // the cookie. Returns null when no active language has that LanguageId.
                var currentLanguageId = languageId > 0 ? languageId : AppManager.Cookie.GetLanguageId();
                return GetActiveLanguages().FirstOrDefault(l => l.LanguageId == currentLanguageId);
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Get system default language (based on culture)
        /// </summary>
        /// <returns></returns>
        public Language GetDefaultLanguage()
        {
            var appConfig = ConfigurationServiceInstance.Get(CoreUtility.GetPipedSiteIdWebIdForRoot());
            // Same gate as GetLanguage: variation off and a false UseListsAsMultilingual give an
            // empty Language.
            if (!LanguageVariationEnabled() && !string.IsNullOrEmpty(appConfig.UseListsAsMultilingual) && !Convert.ToBoolean(appConfig.UseListsAsMultilingual))
                return new Language();
            try
            {
                var languageSetting = GetActiveLanguages();
                var active = new Language();
                // With no active languages, or none marked as default, a new empty Language is
                // returned rather than null.
                if (languageSetting == null || !(languageSetting.Count > 0)) return active;
                foreach (var language in languageSetting)
                {
                    if (!language.IsActive || !language.IsDefault) continue;
                    active = language;
                    break;
                }
                return active;
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }

        #region App Configurations

        /// <summary>
        /// Add App Access Configurations
        /// </summary>
        /// <param name="app">App App</param>
        public void AddAppConfigurations(AppConfiguration app)
        {
            // Appends to the 'content' list; an app already present is added again.
            Context.Config.Apps["content"].Add(app);
        }

        /// <summary>
        /// Remove App Access Configurations
        /// </summary>
        /// <param name="id">Application Id</param>
        public void RemoveAppConfiguration(string id)
        {
            // Replaces the content list with a new one that leaves out every entry with exactly
            // this Id, case-sensitive.
            Context.Config.Apps["content"] = Context.Config.Apps["content"].Where(i => i.Id != id).ToList();
        }
        #endregion
        #region Helper Methods

        // check to see if the appType is loaded in the context.
        private bool AreAppsLoadedInContext(string appType)
        {
            // Lower-cases again, so callers may pass the type in any case.
            Log.Info($"AreAppsLoadedInContext: {Context.Config.Apps.ContainsKey(appType.ToLower())}");
            return Context.Config.Apps.ContainsKey(appType.ToLower());
        }

        private string GetSecurityFilteredAppListCacheKey(string contextKey = "")
        {
            // The key depends on the site and the user's login. A contextKey such as 'GetList'
            // adds a third part, so it names a different entry than the key without one.
            var currentUser = GetCurrentUser();
            var userId = currentUser.LoginName;
            return !string.IsNullOrEmpty(contextKey) ? AppCachingKeys.GetWithSiteIdNoLanguage("AppAllowedList", userId, contextKey) : AppCachingKeys.GetWithSiteIdNoLanguage("AppAllowedList", userId);
        }

        /// <summary>
        /// Get Management Apps List
        /// </summary>
        /// <param name="selectors">Dictionary list of selectors for select in SP List Query</param>
        /// <returns>List of Apps</returns>
        private static List<App> GetManagementApps(Dictionary<string, string> selectors)
        {
            // A null selector dictionary is replaced with a new one. AppType defaults to 'admin'
            // unless the caller set it, and a caller's dictionary is changed in place.
            if (selectors == null)
            {
                selectors = new Dictionary<string, string>();
            }

            if (!selectors.ContainsKey("AppType"))
            {
                selectors.Add("AppType", "admin");
            }

            var apps = new List<App>();

            var listService = new ListService();

            var items = listService.GetItemsFromList(InterChangeKeys.AppsList, selectors, new List<string>{"Title","AppId", "AppIcon", "AppAuthorization", "AppRedirectUrl", "AppType", "Enabled", "AppInstanceId", "SiteId"});

            // Enabled is read with Convert.ToBoolean on the field text. AppAuthorization is split
            // on ';' and each part HTML-decoded into a View authorization, so 'Group A;Group B'
            // gives two entries. A missing AppAuthorization gives an empty list.
            foreach (ListItem listItem in items)
            {
                apps.Add(new App
                {
                    Id = listItem["AppId"]?.ToString() ?? "",
                    InstanceId = listItem["AppInstanceId"]?.ToString() ?? "",
                    Name = listItem["Title"]?.ToString() ?? "",
                    Image = listItem["AppIcon"]?.ToString() ?? "",
                    RedirectUrl = listItem["AppRedirectUrl"]?.ToString() ?? "",
                    Type = listItem["AppType"]?.ToString() ?? "",                    
                    SiteId = listItem["SiteId"]?.ToString() ?? "",
                    Enabled = Convert.ToBoolean(listItem["Enabled"].ToString()),
                    Authorization = listItem["AppAuthorization"]?.ToString().Split(';').ToList().Select(@group => new Authorization(StandardPermission.View, System.Web.HttpUtility.HtmlDecode(@group))).ToList() ?? new List<Authorization>(),
                });
            }

            // Outside legacy sites, apps named in the central or the delivery filter are removed,
            // depending on which kind of site is current.
            if (CoreUtility.IsLegacySite() == false)
            {
                if (CoreUtility.IsCentralSite())
                {
                    apps.RemoveAll(a => AppSettings.CentralManagementAppsFilter.Contains(a.Name));
                }
                else
                {
                    apps.RemoveAll(a => AppSettings.DeliveryManagementAppsFilter.Contains(a.Name));
                }
            }

            if (!string.IsNullOrEmpty(CoreUtility.GetSubsiteId()))
            {
                // On a subsite, filtered department apps are kept only when the subsite id
                // contains their SiteId as a substring. An empty SiteId is contained in any
                // string, so such apps stay.
                apps.RemoveAll((a) => AppSettings.DepartmentManagementAppsFilter.Contains(a.Name) && !CoreUtility.GetSubsiteId().Contains(a.SiteId));
            }

            return apps;
        }

        public TemplateItem GetFieldsForList(string listName, string siteId)
        {
            // Builds a template for a list by name. Columns that are writable, visible, not
            // attachments and of a valid type become mappings, which are then merged with the list
            // fields from AppDalService.
            var fieldMappings = new List<FieldMapping>();
            var fieldNames = new List<string>();
            var listResponse = new ListResponse();


            // A list that does not exist leaves fieldNames empty, so the template ends up with no
            // fields.
            if (ContentTypeServiceInstance.DoesListExists(listName, String.Empty, siteId))
            {
                listResponse = ContentTypeServiceInstance.GetListResponse(listName, siteId);
                if (listResponse != null)
                {
                    listResponse.Properties = listResponse.Properties
                        .Where(property => property.ReadOnlyField == false && property.Hidden == false &&
                                           property.FieldTypeKind != MappingFieldType.Attachments &&
                                           property.FieldTypeKind != MappingFieldType.Invalid)
                        .ToList();
                    if (listResponse.Properties != null)
                    {
                        fieldNames = listResponse.Properties.Select(property => property.Title).ToList();
                    }
                }
            }
            
            if (fieldNames != null && fieldNames.Count > 0)
            {
                // Each column title becomes a mapping whose ID is the ID attribute of that
                // column's SchemaXml. Its flags start false and its DisplayOrder at 0.
                fieldMappings.AddRange
                (
                    fieldNames.Select(x => new FieldMapping
                    {
                        Name = x,
                        ID = GetColumnXml(listResponse, x, "ID"),
                        IsAutoTranslate = false,
                        CanAutoTranslate = false,
                        IsImage = false,
                        IsRequired = false,
                        DisplayOrder = 0
                    })
                );
            }

            var template = new TemplateItem
            {
                AppId = string.Empty, Name = listName
            };
            // allFields supplies the Type of each mapping in the loop below. The same DAL call is
            // repeated inside the branches that fill template.Fields.
            var allFields = AppDalService.GetFields(listName, siteId, "author");

            var hasContentFields = fieldMappings.Any(a => a.MappingType == FieldMappingType.Content);

            // The default field type is Content.
            if (!hasContentFields)
            {
                // With no Content mapping, a temporary one named after the list is added so the
                // AddRange runs once, and is then removed. Either branch adds the DAL fields whose
                // names are among the column titles, once per Content mapping.
                var contentField = new FieldMapping();
                contentField.MappingType = FieldMappingType.Content;
                contentField.Name = listName;
                fieldMappings.Add(contentField);
                fieldMappings.FindAll(x => x.MappingType == FieldMappingType.Content)
                    .ForEach(
                        a => template.Fields.AddRange(
                                AppDalService.GetFields(listName, siteId, "author").FindAll(x => fieldNames.Contains(x.Name))
                        ));
                fieldMappings.Remove(contentField);
            }
            else
            {
                fieldMappings.FindAll(x => x.MappingType == FieldMappingType.Content)
                    .ForEach(
                        a => template.Fields.AddRange(
                                AppDalService.GetFields(listName, siteId, "author").FindAll(x => fieldNames.Contains(x.Name))
                        ));
            }

            foreach (var mapping in fieldMappings)
            {
                // Takes the Type of the first DAL field with exactly the mapping's name.
                // ToList()[0] throws ArgumentOutOfRangeException when no field has that name.
                var fieldType = allFields
                    .Where(x => x.Name.Equals(mapping.Name))
                    .ToList()[0].Type;
                var field = new TemplateField
                {
                    Id = mapping.Name,
                    Name = mapping.Name,
                    Type = fieldType,
                    Validation = mapping.ValidationString,
                    Hint = mapping.Hint,
                    IsMetaDataField = mapping.IsMetaDataField,
                    IsHidden = mapping.IsHidden,
                    IsAutoTranslate = mapping.IsAutoTranslate,
                };
                // A field already in the template is merged: flags are OR-ed, and Validation and
                // DisplayOrder come from the mapping. Hint keeps an existing empty string and
                // otherwise takes the mapping's Hint. Example: existing 'a' and mapping 'x' give
                // 'x', while existing '' gives ''.
                var found = template.Fields.FirstOrDefault(f => f.Name.Equals(mapping.Name));
                if (found != null)
                {
                    found.IsRequired = found.IsRequired || mapping.IsRequired;
                    found.Validation = mapping.ValidationString;
                    found.Hint = found.Hint != null && found.Hint.Length == 0 ? found.Hint : mapping.Hint;
                    found.IsMetaDataField = found.IsMetaDataField || mapping.IsMetaDataField;
                    found.IsHidden = found.IsHidden || mapping.IsHidden;
                    found.IsAutoTranslate = found.IsAutoTranslate || mapping.IsAutoTranslate;
                    found.DisplayOrder = mapping.DisplayOrder;
                }
                else
                {
                    template.Fields.Add(field);
                }
            }
            return template;
        }

        private static string GetColumnXml(ListResponse listResponse, string title, string fieldName)
        {
            // Uses the SchemaXml of the first property whose Title equals title exactly. With
            // none, the empty schema yields an empty attribute value.
            var tmp = new ListResponse
            {
                Properties = listResponse.Properties.Where(property => property.Title == title).ToList()
            };
            var schemaXml = "";
            if (tmp.Properties.Count > 0)
            {
                schemaXml = tmp.Properties[0].SchemaXml;
            }

            return GetAttributeForProperty(schemaXml, fieldName);
        }

        /// <summary>
        /// Get fields as per requested type.
        /// </summary>
        /// <param name="app">App object with App Instance Id at least as available variable, rest will be populated by function.</param>
        /// <param name="requestedType">Content type, Metadata type or All are the possibilities.</param>
        /// <returns>List of template field objects.</returns>
        protected TemplateItem GetFields(App app, GetFieldType requestedType)
        {
            if (app == null)
                return null;

            // The key depends on the instance id and the requested type only, so all users share
            // one cached template per variant.
            var fieldTemplatesCacheKey = AppCachingKeys.GetNoPrefix(InterChangeKeys.GetFieldsTemplateItem, app.InstanceId, requestedType);
            var fieldTemplates = AppManager.Caching.Get<TemplateItem>(fieldTemplatesCacheKey);
            // A cached template is returned as the stored object, not a copy.
            if (fieldTemplates != null)
                return fieldTemplates;

            fieldTemplates = NotFound<TemplateItem>();
            if (!app.Equals(NotFound<App>()))
            {
                fieldTemplates = new TemplateItem
                {
                    AppId = app.Id, Name = app.Name
                };
                // Content mappings add the DAL fields of the named list, then ContentType mappings
                // add the fields of the named content type. Both pass through IsFieldRequested.
                var appConfig = GetItemConfiguration(app);

                appConfig.Fields.FindAll(x => x.MappingType == FieldMappingType.Content)
                    .ForEach(
                        mapping => fieldTemplates.Fields.AddRange(
                                AppDalService.GetFields(mapping.Name, string.Empty, appConfig.Type)
                                    .FindAll(x => IsFieldRequested(x, appConfig, requestedType))
                        ));

                appConfig.Fields.FindAll(x => x.MappingType == FieldMappingType.ContentType)
                        .ForEach(
                        mapping => fieldTemplates.Fields.AddRange(
                                AppDalService.GetTypeFields(mapping.Name, appConfig.Type)
                                    .FindAll(x=> IsFieldRequested(x,appConfig,requestedType))
                        ));

                // Each Metadata mapping becomes a field. It is skipped when IsFieldRequested
                // refuses it, merged into an existing field of the same name by the same rules as
                // GetFieldsForList, and otherwise appended.
                appConfig.Fields.FindAll(x => x.MappingType == FieldMappingType.Metadata)
                    .ForEach(mapping =>
                    {
                        var field =
                            new TemplateField
                            {
                                Id = mapping.Name,
                                Name = mapping.Name,
                                Type = mapping.DataType,
                                Validation = mapping.ValidationString,
                                Hint = mapping.Hint,
                                IsMetaDataField = mapping.IsMetaDataField,
                                IsHidden = mapping.IsHidden,
                                IsAutoTranslate = mapping.IsAutoTranslate,
                                DisplayOrder = mapping.DisplayOrder
                            };

                        if (!IsFieldRequested(field, appConfig, requestedType))
                            return;

                        var found = fieldTemplates.Fields.FirstOrDefault(f => f.Name.Equals(mapping.Name));
                        if (found != null)
                        {
                            found.IsRequired = found.IsRequired || mapping.IsRequired;
                            found.Validation = mapping.ValidationString;
                            found.Hint = found.Hint != null && found.Hint.Length == 0 ? found.Hint : mapping.Hint;
                            found.IsMetaDataField = found.IsMetaDataField || mapping.IsMetaDataField;
                            found.IsHidden = found.IsHidden || mapping.IsHidden;
                            found.IsAutoTranslate = found.IsAutoTranslate || mapping.IsAutoTranslate;
                            found.DisplayOrder = mapping.DisplayOrder;
                        }
                        else
                        {
                            fieldTemplates.Fields.Add(field);
                        }
                    });

                // Text and Note fields, judged by the Type attribute of their SchemaXml, may be
                // auto-translated. They default to auto-translate unless a configured field of
                // that name sets IsAutoTranslate to false. Names in ExcludeFieldsFromAutoTranslate
                // lose CanAutoTranslate but keep IsAutoTranslate.
                fieldTemplates.Fields.FindAll(x => GetAttributeForProperty(x.SchemaXml, "Type") == "Text" || GetAttributeForProperty(x.SchemaXml, "Type") == "Note")
                    .ForEach(item =>
                    {
                        item.CanAutoTranslate = true;
                        // Solely content type fields support autotranslate. If Box is check on the field the individual file instance should be the one configured. not the definition.
                        if (!appConfig.Fields.Where(f => f.Name == item.Name && f.IsAutoTranslate == false).Any())
                        {
                            item.IsAutoTranslate = true;
                        }
                        if (AppSettings.ExcludeFieldsFromAutoTranslate.Contains(item.Name))
                        {
                            item.CanAutoTranslate = false;
                        }
                    });

                // OrderBy is stable, so fields with the same DisplayOrder stay in insertion order:
                // content, then content type, then metadata.
                fieldTemplates.Fields = fieldTemplates.Fields.OrderBy(x => x.DisplayOrder).ToList(); //apply sorting by display order
                foreach (TemplateField field in fieldTemplates.Fields)
                {
                    // Fields without a Type fall back to typeof(Text).
                    if (field.Type == null)
                    {
                        field.Type = typeof(Text);
                    }
                }
                
                // Only built templates are cached; a null app returns before this point.
                AppManager.Caching.Add(fieldTemplatesCacheKey, fieldTemplates);
            }

            return fieldTemplates;
        }

        // gets the attribute value for a schema attribute for a when the
        // container has multiple schema attributes.
        private static string GetAttributeForProperty(string schemaXml, string attributeName)
        {
            // Returns an empty string when the result of XElementExtensions.TryParse is null or no
            // attribute matches. Only the root element's attributes are searched, and the XName
            // comparison means the attribute must have no namespace.
            var element = XElementExtensions.TryParse(null, schemaXml);
            if (element != null)
            {
                foreach (var attribute in element.Attributes())
                {
                    if (attribute.Name == attributeName)
                    {
                        return attribute.Value;
                    }
                }
            }
            return string.Empty;
        }

        public List<TemplateField> ReorderFields(string appName, List<TemplateField> originalFields)
        {
            // With an instruction list name set, loads all lists of the web in one query and finds
            // the one with that title. It then reads the IdsOrderFields text of the item titled
            // appName as a comma-separated order of field names.
            var instructionList = AppSettings.ZenlatroIdsConfig;
            if (!string.IsNullOrEmpty(instructionList))
            {
                using (ClientContext cc = GetClientContext())
                {
                    var lists = cc.Web.Lists;
                    var results = cc.LoadQuery(lists);
                    var reorderedFields = new List<TemplateField>();

                    var incompleteFields = new List<TemplateField>(); //to hold fields that are not reordered and need to be added ot end

                    // The query runs here, before results is enumerated, because LoadQuery only
                    // fills the collection once the query executes.
                    cc.Web.Context.ExecuteQuery("AppService.ReorderFields");

                    var folder = results.FirstOrDefault(list =>
                        list.Title.Equals(instructionList, StringComparison.InvariantCultureIgnoreCase));
                    if (folder != null)
                    {
                        var item = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", appName, folder, cc);
                        if (item?.FieldValues[InterChangeKeys.IdsOrderFields] != null)
                        {
                            string orderValue = item.FieldValuesAsText[InterChangeKeys.IdsOrderFields];
                            if (!string.IsNullOrEmpty(orderValue))
                            {
                                var idsList = orderValue.Split(',');
                                // Names are matched exactly and names not found are skipped. A
                                // name listed twice adds its field twice.
                                foreach(var field in idsList)
                                {
                                    var availableField = originalFields.FirstOrDefault(i => i.Name == field);
                                    if (availableField != null)
                                    {
                                        reorderedFields.Add(availableField);
                                    }
                                }

                                //add remaining columns that are not reordered in the field mappings
                                //Get the difference between list of reordered columns and all columns
                                var remainingFields = originalFields.Except(reorderedFields);

                                // Fields missing from the order come first, followed by the
                                // ordered ones. Example: fields A, B, C with order 'C,A' return B,
                                // C, A.
                                if (remainingFields.Count() > 0)
                                {
                                    foreach (var f in remainingFields)
                                        incompleteFields.Add(f); //add to incomplete fields
                                }

                                incompleteFields.AddRange(reorderedFields);

                                return incompleteFields;

                            }
                        }
                    }
                }
            }            
            // The original list is returned unchanged when there is no setting, no list, no item
            // or an empty order value.
            return originalFields;
        }

        public List<ItemField> ReorderFields(string appName, List<ItemField> originalFields)
        {
            // Works like the TemplateField overload, except that field names are matched ignoring
            // case.
            var instructionList = AppSettings.ZenlatroIdsConfig;
            if (!string.IsNullOrEmpty(instructionList))
            {
                using (ClientContext cc = GetClientContext())
                {
                    ListCollection oLists = cc.Web.Lists;
                    IEnumerable<List> results = cc.LoadQuery(oLists);
                    List<ItemField> reorderedFields = new List<ItemField>();

                    var incompleteFields = new List<ItemField>(); //to hold fields that are not reordered and need to be added ot end

                    cc.Web.Context.ExecuteQuery("AppService.ReorderFields");

                    List folder = results.FirstOrDefault(list =>
                        list.Title.Equals(instructionList, StringComparison.InvariantCultureIgnoreCase));
                    if (folder != null)
                    {
                        ListItem item = ListServiceInstance.GetListItemByTitleFieldValuesAsText("", appName, folder, cc);
                        if (item?.FieldValues[InterChangeKeys.IdsOrderFields] != null)
                        {
                            string orderValue = item.FieldValuesAsText[InterChangeKeys.IdsOrderFields];
                            if (!string.IsNullOrEmpty(orderValue))
                            {
                                var idsList = orderValue.Split(',');
                                foreach (var field in idsList)
                                {
                                    // Case-insensitive, so an order entry 'title' matches a field
                                    // named 'Title'.
                                    var availableField = originalFields.FirstOrDefault(i => i.Name.Equals(field, StringComparison.InvariantCultureIgnoreCase));
                                    if (availableField != null)
                                    {
                                        reorderedFields.Add(availableField);
                                    }
                                }

                                //add remaining columns that are not reordered in the field mappings
                                //Get the difference between list of reordered columns and all columns
                                var remainingFields = originalFields.Except(reorderedFields);

                                if (remainingFields.Count() > 0)
                                {
                                    foreach (var f in remainingFields)
                                        incompleteFields.Add(f); //add to incomplete fields
                                }

                                incompleteFields.AddRange(reorderedFields);

                                return incompleteFields;

                            }
                        }
                    }
                }
            }
            return originalFields;
        }
        
        private static bool IsFieldRequested(TemplateField field, AppConfiguration appConfig, GetFieldType requestedType)
        {
            // A field is requested unless a Metadata entry matching its Id or Name exists; in that
            // case the entry's Display decides.
            var requested = true;
            var meta = appConfig.Metadata.FirstOrDefault(x => x.Name.Equals(field.Id) || x.Name.Equals((field.Name)));
            if (meta != null)
            {
                requested = meta.Display;
            }
            return requested;
        }

        private T NotFound<T>()
        {
            // Returns default(T), which is null for reference types, and marks not found in the
            // lookups above.
            return default(T);
        }


        /// <summary>
        /// Purpose of this enumeration is differentiate fields on the basis of type.
        /// </summary>
        protected enum GetFieldType
        {
            /// <summary>
            /// Chooses which variant of the field template is built and forms part of that
            /// variant's cache key.
            /// </summary>
            All,
            Content,
            Metadata
        }
        #endregion
    }
}
