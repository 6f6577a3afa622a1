/*
 * Runs a search across the configured apps and returns the matches as lists of items, caching the
 * result per user and site. GetList checks the cache, then loads the apps and builds one cloned
 * query per eligible app. It runs all of them through SearchAsync, then adds app fields, previews
 * and per-item permissions to each returned item. When results are not grouped by app, it sorts
 * and pages the first response and appends the other responses to it. Add, Update and Publish have
 * identical bodies: each asks the decision service which actions an item triggers, then runs them
 * through the action service.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Exceptions;
using Zenlatro.Logging;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Action;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using static Zenlatro.Logging.TraceEvents;
namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        /// <summary>
        /// Both the cache-hit path and the normal path return a Clone of the results list rather
        /// than the list held in the cache.
        /// </summary>
        public List<CamlQueryResponse<List<Interchange.Core.Entities.Item.Item>>> GetList(CamlQueryCriteria criteria, string siteId = "", string siteURL = "")
        {
            // The key includes the caller's login name and siteId, so each user and site gets its
            // own entry; siteURL is not part of the key. The key is built before the default
            // SelectFields are filled in below, so it reflects the criteria exactly as the caller
            // passed them.
            string cacheKey = SearchCachingKeys.GetWithSiteId(criteria, criteria.ListName, "GetList(CamlQueryCriteria)", GetCurrentUser().LoginName, siteId);
            var results = AppManager.Caching.Get<List<CamlQueryResponse<List<Interchange.Core.Entities.Item.Item>>>>(cacheKey);

            // A cache hit returns straight away, without the config assertion or any search.
            if (results != null)
            {
                return (List<CamlQueryResponse<List<Interchange.Core.Entities.Item.Item>>>)results.Clone();
            }

            results = new List<CamlQueryResponse<List<Interchange.Core.Entities.Item.Item>>>();
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();
                AssertConfigValid(Context.Config);

                // The call blocks on .Result until the app list is loaded. SetHttpContext runs
                // inside the lambda, on the thread that executes the task, before the awaited
                // call.
                var apps = Task.Run(async () =>
                {
                    SetHttpContext();
                    // returns value from Task
                    return await AppServiceInstance.GetList(new Interchange.Core.Entities.Criteria(), true, false);
                }).Result;


                Log.Debug("AppServiceInstance.GetList(new Criteria())" + sw.ElapsedMilliseconds);
                // Exactly one id in AppIdList counts as single-app mode; an empty list means every
                // app is a candidate.
                bool isSingleApp = criteria.AppIdList.Count == 1;

                // When not in single-app mode and no app has a Type other than control, admin or
                // reports (for example, types [Admin, Reports]), one empty response with zero
                // counts is returned. This return skips the cache write at the end.
                if (!isSingleApp && apps.FindAll(x => !x.Type.Equals("control", StringComparison.InvariantCultureIgnoreCase) && !x.Type.Equals("admin", StringComparison.InvariantCultureIgnoreCase) && !x.Type.Equals("reports", StringComparison.InvariantCultureIgnoreCase)).Count == 0)
                {
                    results.Add(new CamlQueryResponse<List<Interchange.Core.Entities.Item.Item>>("", new List<Interchange.Core.Entities.Item.Item>(), 0, 0));
                    return results;
                }

                // The defaults are written onto the caller's criteria object, so every clone made
                // below inherits them.
                if (criteria.SelectFields.Count == 0)
                {
                    var fields = ExpressionUtility.SelectDefaultFieldsUnionWith(new string[] { "Name", "FileType", "LastModifiedTime", "Editor", "Path", "OriginalPath", "HitHighlightedSummary", "Summary", "FileRef", "FileLeafRef", "FileDirRef", "ServerUrl", "EncodedAbsUrl", "_ModerationStatus" });
                    criteria.SelectFields = fields;
                }

            
                List<CamlQueryCriteria> criteriaList = new List<CamlQueryCriteria>();
                foreach (var app in apps)
                {
                    var isSpecialAppId = criteria.AppIdList.Contains(app.InstanceId);

                    // The non-short-circuit | evaluates both operands, but for two bools it gives
                    // the same result as ||. An app is taken when no ids were given or when its
                    // InstanceId is listed.
                    if ((criteria.AppIdList.Count == 0 | isSpecialAppId) )
                    {
                        var configuration = AppServiceInstance.GetItemConfiguration(app);
                        // An app listed explicitly in AppIdList is searched even if its
                        // configuration excludes it from explorer results.
                        if (isSpecialAppId || !configuration.ExcludeFromExplorerSearchResults)
                        {
                            // When the request has an explorerpage query parameter, only
                            // QuickLinks, File, Author and Slider apps are searched.
                            if (System.Web.HttpContext.Current.Request.QueryString["explorerpage"] != null)
                            {
                                if (!configuration.Type.Equals("QuickLinks", StringComparison.InvariantCultureIgnoreCase)
                                    && !configuration.Type.Equals("File", StringComparison.InvariantCultureIgnoreCase)
                                    && !configuration.Type.Equals("Author", StringComparison.InvariantCultureIgnoreCase)
                                    && !configuration.Type.Equals("Slider", StringComparison.InvariantCultureIgnoreCase)
                                    )
                                {
                                    continue;
                                }
                            }

                            // Only the first configured location is used, and every slash is
                            // removed, e.g. "/Site/Docs" becomes "SiteDocs".
                            var listLocation = configuration.Locations[0];

                            CamlQueryCriteria cloneCriteria = (CamlQueryCriteria)criteria.Clone();
                            cloneCriteria.ListName = listLocation.Replace("/", "");

                            // For File apps that have a filter, the clone's filter is rebuilt from
                            // the original criteria.Filter with a name filter added.
                            if (configuration.Type.Equals("File", StringComparison.InvariantCultureIgnoreCase) && cloneCriteria.Filter != null)
                            {
                                cloneCriteria.Filter = ExpressionUtility.AddNameFilter(criteria.Filter);

                            }

                            if (configuration.Type.Equals("QuickLinks", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // QuickLinks apps are limited to root nodes by ANDing NodeType =
                                // "Root" onto the existing filter.
                                Expression exp = new StringPropertyExpression("NodeType").EqualTo("Root");
                                cloneCriteria.Filter = ExpressionUtility.BuildAndExpression(cloneCriteria.Filter, exp);
                            }

                            // Each clone carries its own app's InstanceId, so each query is tied
                            // to one app.
                            cloneCriteria.AppId = configuration.InstanceId;
                            criteriaList.Add(cloneCriteria);
                        }
                    }
                }

                Log.Debug("Before Search:" + sw.ElapsedMilliseconds);

                var res = Task.Run(async () =>
                                                  {
                                                      SetHttpContext();
                            // returns value from Task
                            return await SearchAsync(criteriaList, criteria.Paging, siteId, siteURL);
                                                  });
                // Blocks until all per-app searches finish. Cached responses come first, so the
                // order can differ from criteriaList; each item carries its SharePoint.ListName.
                results = res.Result;
                
                Log.Debug("After Search:" + sw.ElapsedMilliseconds);

                // The index i also selects criteriaList[i], which is used below when an item has
                // no SharePoint.ListName field.
                for (int i = 0; i < results.Count; i++)
                {
                    CamlQueryResponse<List<Interchange.Core.Entities.Item.Item>> result = results[i];

                    Dictionary<string, string> previews = null;
                    if (result.RelevantResults.Count > 0)
                    {
                        List<string> idList = new List<string>();

                        foreach (Interchange.Core.Entities.Item.Item item in result.RelevantResults)
                        {
                            idList.Add(item.Id.ToString());
                            // Previews are reset for each item, so an item with no matching app
                            // never reuses the previous item's previews.
                            previews = null;
                            List<ItemField> appFields = GetAppForItem(item);
                            if (appFields.Count > 0)
                            {
                                // Previews are looked up only when the app fields include an "Id"
                                // field; that value is resolved to an app and its configuration.
                                ItemField idField = appFields.FirstOrDefault(x => x.Id.Equals("Id"));
                                if (idField != null)
                                {
                                    var appId = idField.Value.ToString();
                                    var curApp = AppServiceInstance.GetItemFromAppId(appId);
                                    var appConfig = AppServiceInstance.GetItemConfiguration(curApp);

                                    previews = AppServiceInstance.GetItemPreviews(item, appConfig);
                                }
                            }
                            if (appFields.Count > 0)
                            {
                                // The loop works on a Clone of the app fields. Link fields are
                                // treated as format strings, e.g. "view?id={0}" with item Id 42
                                // becomes "view?id=42".
                                var originalFields = appFields.Clone();

                                foreach (ItemField appField in originalFields)
                                {
                                    if (appField.Id == "AppViewLink" || appField.Id == "AppEditLink" || appField.Id == "AppDeleteLink" || appField.Id == "AppCommentsLink")
                                    {
                                        appField.Value = string.Format(appField.Value.ToString(), item.Id);
                                    }
                                    item.Fields.Add(appField);
                                }
                                if (previews != null && previews.Count > 0)
                                {
                                    foreach (var preview in previews)
                                    {
                                        // A preview is added only when the item has no field with
                                        // that id yet; key "Image" becomes field "Preview.Image".
                                        if (item.Fields.Where(p => p.Id.Equals("Preview." + preview.Key)).Count() < 1)
                                        {
                                            item.Fields.Add(new ItemField("Preview." + preview.Key, preview.Value));
                                        }
                                    }
                                }
                            }
                        }
                        if (idList.Count > 0)
                        {
                            // Permissions are fetched in one batch per response. The list name
                            // comes from the first item's SharePoint.ListName field, falling back
                            // to the clone at the same index.
                            var listName = Convert.ToString(result.RelevantResults[0].Fields.FirstOrDefault(x => x.Id == "SharePoint.ListName")?.Value ?? criteriaList[i].ListName);
                            Dictionary<string, UserListItemPermission> userPemissions = ListServiceInstance.GetItemLevelPermissionForUser(listName, idList, null);
                            Log.Debug("ContentTypeServoce.GetList => ListServiceInstance.GetItemLevelPermissionForUser(" + listName + "/" + JsonConvert.SerializeObject(idList) + ") => " + JsonConvert.SerializeObject(userPemissions));
                            foreach (Interchange.Core.Entities.Item.Item item in result.RelevantResults)
                            {
                                // An id missing from the permission map gets a default
                                // UserListItemPermission. ItemAddPermission and ItemEditPermission
                                // both take EditListItems.
                                UserListItemPermission individualUserPemissions = userPemissions.ContainsKey(item.Id.ToString()) ? userPemissions[item.Id.ToString()] : new UserListItemPermission();
                                if (individualUserPemissions != null)
                                {
                                    item.Fields.Add(new ItemField("ItemAddPermission", individualUserPemissions.EditListItems));
                                    item.Fields.Add(new ItemField("ItemEditPermission", individualUserPemissions.EditListItems));
                                    item.Fields.Add(new ItemField("ItemViewPermission", individualUserPemissions.ViewListItems));
                                }
                            }
                        }
                    }

                    Log.Debug("After Enumeration of Relevantresulsts:" + sw.ElapsedMilliseconds);
                    // Only the first response is sorted and paged. The sort puts the newest
                    // Modified value first; items with a missing or unparsable Modified date get
                    // DateTime.MinValue and sort last.
                    if (!criteria.GroupByApp && i.Equals(0))
                    {
                        if (result.RelevantResults.Count > 0)
                        {
                            result.RelevantResults.Sort((a, b) =>
                            {
                                var fielda = a.Fields.FirstOrDefault(x => x.Id == "Modified");
                                var dateA = DateTime.MinValue;

                                var fieldB = b.Fields.FirstOrDefault(y => y.Id == "Modified");
                                var dateB = DateTime.MinValue;

                                if (fielda != null)
                                {
                                    DateTime.TryParse(fielda.Value.ToString(), out dateA);
                                }

                                if (fieldB != null)
                                {
                                    DateTime.TryParse(fieldB.Value.ToString(), out dateB);
                                }

                                return dateB.CompareTo(dateA);
                            });

                            int pageIndex = criteria.Paging.PageIndex;
                            int pageSize = criteria.Paging.PageSize;
                            if (!isSingleApp)
                            {
                                // PageIndex is 1-based: index 2 with size 10 skips 10 items and
                                // takes 10. The replacement response receives the unpaged count as
                                // its third argument. Paging applies only outside single-app mode.
                                var paginatedArray = result.RelevantResults.Skip(pageSize * (pageIndex - 1)).Take(pageSize).ToList();
                                results[i] = new CamlQueryResponse<List<Interchange.Core.Entities.Item.Item>>("", paginatedArray, result.RelevantResults.Count, 0);
                            }
                        }
                    }

                    if (isSingleApp)
                    {
                        Interchange.Core.Entities.App curApp = AppServiceInstance.GetItemFromAppId(criteria.AppIdList[0]);
                        // In single-app mode, comment counts are added when the app has the
                        // "Comments" feature enabled. The app is looked up again on every pass of
                        // the loop.
                        if (AppServiceInstance.IsFeatureEnabledForApp("Comments", curApp))
                            CollabServiceInstance.AddCommentCount(results[i].RelevantResults);
                    }
                }

                // Every clone copies GroupByApp from criteria, so this matches the caller's
                // setting. Responses after the first are appended to it after its sort and paging,
                // so they are neither sorted nor paged. They also stay in the list as separate
                // entries.
                if (criteriaList.Count > 0 && !criteriaList[0].GroupByApp)
                {
                    for (int i = 1; i < results.Count; i++)
                    {
                        results[0].RelevantResults.AddRange(results[i].RelevantResults);
                    }
                }
                sw.Stop();
                Log.Debug("End of GetList(CamlQueryCriteria criteria):" + sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // The outer message is always logged and kept. Each inner exception whose message
                // contains the list view threshold text (compared in lower case) has its message
                // appended. The result is rethrown as a DssException that wraps the original
                // exception.
                string message = ex.Message;
                Log.Error(message, ex);
                Exception innerException = ex;
                while (innerException.InnerException != null)
                {
                    innerException = innerException.InnerException;
                    if (innerException.Message.ToLower().Contains("the attempted operation is prohibited because it exceeds the list view threshold enforced by the administrator"))
                    {
                        message = message + ". " + innerException.Message;
                    }
                }
                throw new DssException(message, ex);
            }
            // Results are cached only on the successful search path; exceptions and the early
            // empty return never reach this point.
            AppManager.Caching.Add(cacheKey, results);

            return (List<CamlQueryResponse<List<Interchange.Core.Entities.Item.Item>>>)results.Clone();
        }

        public List<ActionResultMessage> Add(Interchange.Core.Entities.Item.Item item)
        {
            // Both services are resolved from ObjectFactory for the current Context on every call.
            IDecisionService decisionService = ObjectFactory.Get<IDecisionService>(Context);
            IActionService actionService = ObjectFactory.Get<IActionService>(Context);

            // The decision service turns the item into a list of actions, and the action service
            // executes that list and returns one result list.
            List<Interchange.Core.Entities.Action.Action> actionList = decisionService.Evaluate(item);
            return actionService.Execute(actionList);
        }

        public List<ActionResultMessage> Update(Interchange.Core.Entities.Item.Item item)
        {
            // Same steps as Add, so the outcome depends only on what Evaluate returns for the
            // item.
            IDecisionService decisionService = ObjectFactory.Get<IDecisionService>(Context);
            IActionService actionService = ObjectFactory.Get<IActionService>(Context);

            List<Interchange.Core.Entities.Action.Action> actionList = decisionService.Evaluate(item);
            return actionService.Execute(actionList);
        }

        public List<ActionResultMessage> Publish(Interchange.Core.Entities.Item.Item item)
        {
            // Same steps as Add and Update; nothing here marks the item as being published.
            IDecisionService decisionService = ObjectFactory.Get<IDecisionService>(Context);
            IActionService actionService = ObjectFactory.Get<IActionService>(Context);

            List<Interchange.Core.Entities.Action.Action> actionList = decisionService.Evaluate(item);
            return actionService.Execute(actionList);
        }
    }
}
