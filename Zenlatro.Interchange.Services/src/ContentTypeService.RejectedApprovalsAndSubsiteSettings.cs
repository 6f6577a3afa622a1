/*
 * Part of ContentTypeService that assembles approval-workflow items submitted by the current user,
 * and also hosts SharePoint helpers for subsite override settings, site collection ids,
 * publishing, list lookup, folder discovery and template folder creation.
 * GetCustomRejectedApprovals merges content apps with form-backed apps, drops apps without
 * workflow subscriptions, and runs one search on the approval workflow list. It then enriches each
 * hit with app fields, previews and comment counts. Most helpers open their own ClientContext and
 * dispose it before returning. Exceptions are logged through TraceEvents and then rethrown, or
 * wrapped in DssException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Workflow;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.Client.WebParts;
using File = Microsoft.SharePoint.Client.File;
using Microsoft.SharePoint.Client.WorkflowServices;
using Query = Microsoft.SharePoint.Client.Search.Query;

namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        #region methods

        /// <summary>
        /// Adds every app from appList whose Id is not already in formsAppList, so a forms entry
        /// wins on a duplicate Id. For example, forms [A] and apps [A, B] give [A(form), B].
        /// </summary>
        private static IList<AppConfiguration> ReplaceFormsApp(IList<AppConfiguration> appList, List<AppConfiguration> formsAppList)
        {
            // The assignment copies only the reference, so the caller's formsAppList is the list
            // that grows and is returned.
            var formsAppListTemp = formsAppList;
            foreach (var app in appList)
            {
                if (formsAppListTemp.Any(appConfig => appConfig.Id == app.Id))
                {
                    continue;
                }
                formsAppListTemp.Add(app);
            }
            return formsAppListTemp;
        }

        /// <summary>
        /// Builds one "FormsReporting" AppConfiguration per form, using the form's reference list
        /// as Id, InstanceId and sole location.
        /// </summary>
        private static List<AppConfiguration> GetAppConfigurationForForms()
        {
            var formService = new FormService();
            var forms = formService.GetForms("Title", true, null, false, false, -1, false).FormItems;
            var appConfigurationList = new List<AppConfiguration>();
            foreach (var form in forms)
            {
                // Forms without a reference list are skipped, because the Id and the location both
                // come from that list.
                if (string.IsNullOrEmpty(form.ReferenceListId))
                {
                    continue;
                }
                var appConfiguration = new AppConfiguration
                {
                    Id = form.ReferenceListId,
                    InstanceId = form.ReferenceListId,
                    Title = form.Name,
                    Type = "FormsReporting",
                    Image = "fa fa-newspaper-o"
                };
                appConfiguration.Locations.Add(form.ReferenceList);
                appConfigurationList.Add(appConfiguration);
            }
            return appConfigurationList;
        }
        /// <summary>
        /// Searches the approval workflow list for entries submitted by the current user, narrowed
        /// by optional refiners and an optional app. Each hit is rewritten to point at its source
        /// item, then gets app fields, previews and comment counts. An empty response is returned
        /// when no app qualifies.
        /// </summary>
        public WorkflowTaskResponse GetCustomRejectedApprovals(WorkflowTaskRequest taskRequest)
        {
            var taskResponse = new WorkflowTaskResponse
            {
                TaskItems = new List<Item>()
            };

            try
            {
                var searchExpList = new List<Expression>();
                var selectAppId = "";

                // Refiners, including QueryText, are read only when RefinerQueryString is
                // non-empty; a QueryText sent without it adds no filter.
                if (!string.IsNullOrEmpty(taskRequest.RefinerQueryString))
                {
                    var filterQuery = System.Web.HttpUtility.ParseQueryString(taskRequest.RefinerQueryString);
               
                    var keyword = filterQuery["keyword"];
                    var startDate = filterQuery["startdt"];
                    var endDate = filterQuery["enddt"];
                    var filterAuthor = filterQuery["author"];
                    var filterEditor = filterQuery["editor"];
                    selectAppId = filterQuery["app"];

                    if (!string.IsNullOrEmpty(keyword))
                    {
                        searchExpList.Add(new StringPropertyExpression("Title").Contains(keyword));
                    }

                    if (!string.IsNullOrEmpty(taskRequest.QueryText))
                    {
                        searchExpList.Add(new StringPropertyExpression("Title").Contains(taskRequest.QueryText));
                    }

                    // Both dates give an inclusive range on Modified, and one date gives an
                    // open-ended bound. Unparsable text makes Convert.ToDateTime throw, which ends
                    // in the DssException below.
                    if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                    {
                        searchExpList.Add(
                            (new DatePropertyExpression("Modified").GreaterThanOrEqualTo(Convert.ToDateTime(startDate))) &
                            (new DatePropertyExpression("Modified").LessThanOrEqualTo(Convert.ToDateTime(endDate))));
                    }
                    else if (!string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
                    {
                        searchExpList.Add(new DatePropertyExpression("Modified").GreaterThanOrEqualTo(Convert.ToDateTime(startDate)));
                    }
                    else if (string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                    {
                        searchExpList.Add(new DatePropertyExpression("Modified").LessThanOrEqualTo(Convert.ToDateTime(endDate)));
                    }

                    if (!string.IsNullOrEmpty(filterAuthor))
                    {
                        // The user id is turned into text and parsed back as a long, so the Author
                        // filter compares against a numeric id.
                        var userId = UserServiceInstance.GetUserId(filterAuthor);                              
                        searchExpList.Add(GenericListProperty.Author.EqualTo(long.Parse(userId.ToString())));
                    }

                    if (!string.IsNullOrEmpty(filterEditor))
                    {
                        var userId = UserServiceInstance.GetUserId(filterEditor);                             
                        searchExpList.Add(GenericListProperty.Editor.EqualTo(long.Parse(userId.ToString())));
                    }
                }

                //need subscriptions only of type content
                IList<AppConfiguration> contentTypeApps = ListExtension.Clone(AppServiceInstance.GetList("content"));
                // Form apps are merged in, and for an Id present in both lists the form
                // configuration is kept.
                var formsApp = GetAppConfigurationForForms();
                contentTypeApps = ReplaceFormsApp(contentTypeApps, formsApp);

                // With no apps there is nothing to search, so the empty response goes back without
                // querying workflows.
                if (contentTypeApps.Count == 0)
                {
                    return taskResponse;
                }
                var appIds = contentTypeApps.Select(app => app.Id).ToList();

                // Subscriptions come back keyed by app Id; a null or empty value means the app has
                // no workflow.
                var dicAppWorkflowSubscriptions = WorkflowServiceInstance.GetAllWorkflowSubscriptions(appIds);

                var taskListIds = new List<string>();
                // Apps without subscriptions are removed from both appIds and contentTypeApps, and
                // task list ids from the rest are collected without duplicates.
                foreach (var subscription in dicAppWorkflowSubscriptions)
                {
                    if (subscription.Value == null || subscription.Value.Count == 0)
                    {
                        appIds.Remove(subscription.Key);
                        var appToRemove = contentTypeApps.FirstOrDefault(app => app.Id == subscription.Key);
                        contentTypeApps.Remove(appToRemove);
                    }
                    else
                    {
                        foreach (var wftask in subscription.Value.Where(wftask =>
                            !taskListIds.Contains(wftask.TaskListId.ToString())))
                        {
                            taskListIds.Add(wftask.TaskListId.ToString());
                        }
                    }
                }
                // If every app lacked subscriptions, no approval item can match, so the search is
                // skipped.
                if (contentTypeApps.Count == 0)
                {
                    return taskResponse;
                }
                // Lookup from list Id to location and title, used per result below; FirstOrDefault
                // there returns the earliest entry, so entries added in this first loop take
                // precedence.
                var lstTaskGuid = new List<ListToGuid>();
                foreach(var app in formsApp) { 
                    lstTaskGuid.Add(new ListToGuid
                    {
                        Location = app.Locations[0],
                        ListGuid = app.Id,
                        ListTitle = app.Title
                    });
                }
                foreach (var app in contentTypeApps)
                {
                    // A selected app limits these entries to that one app; the first loop adds its
                    // entries regardless of the selection.
                    if (!string.IsNullOrEmpty(selectAppId) && app.Id != selectAppId) { continue; }
                    var item = AppServiceInstance.GetItemConfiguration(app);
                    if (item != null)
                    {
                        // Only the first location of the item configuration is used, which assumes
                        // Locations is non-empty.
                        var location = item.Locations[0];
                        lstTaskGuid.Add(new ListToGuid
                        {
                            Location = location,
                            ListGuid = app.Id,
                            ListTitle = app.Title
                        });
                    }
                }
                // The collected task list ids are written back onto the caller's request object.
                taskRequest.TaskListId = taskListIds;
                //Need item from workflow list on application ids as single search
                var appExpression = new Expression();
                // Without an app filter only the submitter is matched. "FormsReporting", in any
                // case, excludes every content app Id and matches the submitter. Any other value
                // matches that AppListId and the submitter.
                if (!string.IsNullOrEmpty(selectAppId))
                {
                    if (selectAppId.Equals("FormsReporting", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var appsToRemove = ListExtension.Clone(AppServiceInstance.GetList("content"));
                        var appIdtoRemove = appsToRemove.Select(p => p.Id).ToList();
                        // The first Id seeds the chain and later Ids are ANDed on, so ids [x, y]
                        // give AppListId != x AND AppListId != y. An empty content list leaves the
                        // initial new Expression() in place before the submitter clause is added.
                        for (int i = 0; i < appIdtoRemove.Count; i++)
                        {
                            if (i == 0)
                            {
                                appExpression = new StringPropertyExpression("AppListId").NotEqualTo(appIdtoRemove[i]);
                                continue;
                            }
                            appExpression = appExpression.And(new StringPropertyExpression("AppListId").NotEqualTo(appIdtoRemove[i]));
                        }
                        appExpression = appExpression.And(new NumericPropertyExpression("AppSubmitterId").EqualTo(GetCurrentUser().Id));
                    }
                    else
                    {
                        appExpression = new StringPropertyExpression("AppListId").EqualTo(selectAppId);
                        appExpression = appExpression.And(new NumericPropertyExpression("AppSubmitterId").EqualTo(GetCurrentUser().Id));
                    }
                }
                else
                {
                    appExpression = new NumericPropertyExpression("AppSubmitterId").EqualTo(GetCurrentUser().Id);
                }



                // One query over the approval workflow list covers all apps, with the app and
                // submitter filter as the base.
                var reCriteria = new CamlQueryCriteria()
                {
                    ListName = AppSettings.ApprovalWorkflowList,
                    SelectFields = ExpressionUtility.SelectDefaultFieldsUnionWith(new[]
                    {
                        "AppListId", "AppItemId", "Name", "FileType", "Author", "LastModifiedTime", "Editor", "Path",
                        "OriginalPath", "HitHighlightedSummary", "Summary", "FileRef", "FileLeafRef", "FileDirRef", "ServerUrl", "EncodedAbsUrl"
                    }),
                    Filter = appExpression
                };
                // Refiner expressions are ANDed together and then ANDed onto the app and submitter
                // filter.
                if (searchExpList.Count > 0)
                {
                    reCriteria.Filter = ExpressionUtility.BuildAndExpression(reCriteria.Filter,
                        Expression.And(searchExpList));
                }

                var reSearchResult = ContentTypeServiceInstance.Search(reCriteria);

                foreach (var item in reSearchResult.RelevantResults)
                {
                    var listIdField = item.Fields.FirstOrDefault(p => p.Id == "AppListId");
                    var itemIdField = item.Fields.FirstOrDefault(p => p.Id == "AppItemId");
                    // Results lacking either the source list id or the source item id cannot be
                    // mapped back, so they are skipped.
                    if (listIdField == null || itemIdField == null)
                    {
                        continue;
                    }

                    // The item Id becomes the source item's id, which is numeric via
                    // Convert.ToInt32 and throws otherwise. The comment counts below are keyed on
                    // it.
                    item.WorkflowItemId = Convert.ToInt32(itemIdField.Value);
                    item.Id = item.WorkflowItemId;
                    item.Fields.Add(new ItemField("WorkflowItemId", item.WorkflowItemId));
                    item.Fields.Add(new ItemField("_ModerationStatus", 1)); //pending status
                    item.Fields.Add(new ItemField("AppId", listIdField.Value));
                    item.Fields.Add(new ItemField("ListId", listIdField.Value));
                    // Task-related fields are added empty because these results come from the
                    // workflow list, not from a task list.
                    item.Fields.Add(new ItemField("TaskId", ""));
                    item.Fields.Add(new ItemField("WorkflowInstanceID", ""));
                    item.Fields.Add(new ItemField("TaskListId", ""));
                    var taskGuid = lstTaskGuid.FirstOrDefault(x =>
                        x.ListGuid.Equals(listIdField.Value));
                    // A result whose list Id has no lookup entry is left out of the response, even
                    // though fields were already added to it.
                    if (taskGuid == null)
                    {
                        continue;
                    }
                    var location = taskGuid.Location;


                    // A matching form app is preferred, and otherwise the app configuration is
                    // resolved from the list location.
                    var app = formsApp.FirstOrDefault(x =>
                                  x.Id.Equals(listIdField.Value)) ?? AppServiceInstance.GetItemConfigurationByLocation(location);
                    // The type comparison is case-insensitive through ToLower and picks
                    // form-specific or item-specific field mapping.
                    var appFields = app.Type.ToLower() == "formsreporting" ? GetAppFieldsForFormItem(app, item) : GetAppFieldsForItem(app, item);
                    item.Fields.AddRange(appFields);

                    var previewFields = AppServiceInstance.GetItemPreviews(item, app);
                    if (previewFields.Count > 0)
                    {
                        foreach (var field in previewFields)
                        {
                            // Preview values are namespaced with a "Preview." prefix, so a preview
                            // key "Body" becomes the field "Preview.Body".
                            item.Fields.Add(new ItemField($"Preview.{field.Key}", field.Value));
                        }
                    }
                    taskResponse.TaskItems.Add(item);
                }

                
                // Comment counts are attached in one pass over all collected items, matched on the
                // WorkflowItemId field.
                CollabServiceInstance.AddCommentCount(taskResponse.TaskItems, useWorkflowItemIdField: true);
            }
            catch (System.Exception ex)
            {
                TraceEvents.Log.Error(ex.Message, ex);
                // Any failure is logged and rethrown as DssException with the original as its
                // inner exception, so partial results are never returned.
                throw new DssException(ex.Message, ex);
            }

            return taskResponse;
        }

        /// <summary>
        /// Matches comma-separated site ids, from the argument or else from the stored raw value,
        /// against every web found recursively from the root. It saves a SiteConfiguration with
        /// override enabled for each match. It returns true whenever no exception escapes, even
        /// when nothing was saved.
        /// </summary>
        public bool UpdateSubsiteOverrideSettings(string rawData = "")
        {
            var selectedSites = new List<SiteConfiguration>();

            try
            {
                var config = ObjectFactory.Resolve<IDssConfig>();
                if (string.IsNullOrWhiteSpace(rawData))
                {
                    // The stored value is read by blocking on the task's Result.
                    rawData = config.GetSelectedSubsitesRawValue().Result;
                }

                if (!string.IsNullOrWhiteSpace(rawData))
                {
                    // An empty or whitespace value, after the fallback, skips the SharePoint work
                    // entirely.
                    using (ClientContext ctx = GetClientContext())
                    {
                        //split raw data into list
                        var listSelectedSubsites = rawData.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries).ToList();
                        var rootWeb = GetRootWeb(ctx);
                        var recursiveWebs = new List<string>();
                        // recursiveWebs is filled with comma-joined strings whose first part is
                        // the web id.
                        GetRecursiveWebs(ctx, rootWeb, ref recursiveWebs);

                        foreach (var id in listSelectedSubsites)
                        {
                            var siteId = id.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries)?[0];
                            //find the site guid and name and replace with proper value
                            var stored =
                                recursiveWebs.Where(x => x.Split(',')[0].Equals(siteId)).FirstOrDefault();

                            // Ids with no matching web are dropped without error.
                            if (stored != null)
                            {
                                // The stored entry needs at least three non-empty parts. For
                                // example, "g1,/sites/a,t" gives SiteId "g1", SiteUrl "/sites/a"
                                // and Value "g1,/sites/a,t".
                                var parts =
                                    stored.Split(new[] {","},
                                        StringSplitOptions.RemoveEmptyEntries);
                                SiteConfiguration final =
                                    new SiteConfiguration {SiteId = parts[0], SiteUrl = parts[1],OverrideEnabled=true};
                                final.Value = parts[0] + "," + parts[1] + "," + parts[2];

                                selectedSites.Add(final);
                            }
                        }

                        // Settings are written only when at least one id matched, so an
                        // all-unknown input leaves the stored selection untouched.
                        if (selectedSites.Count > 0)
                        {
                            config.UpdateSelectedSubsites(selectedSites);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                TraceEvents.Log.Error(e.Message, e);
                throw;
            }

            return true;
        }
        /// <summary>
        /// Opens a context for siteUrl without the configured defaults, returns the base lookup's
        /// result and disposes the context; errors are logged and rethrown unchanged.
        /// </summary>
        public string GetSiteCollectionId(string siteUrl = "")
        {
            try
            {
                using (var ctx = GetClientContextNoConfig(siteUrl))
                {
                    return base.GetSiteCollectionId(ctx);
                }
            }
            catch (System.Exception e)
            {
                TraceEvents.Log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Parses the field's text with DateTime.Parse; no time zone conversion happens here, so
        /// the Kind follows the parsed text.
        /// </summary>
        private static DateTime GetUtc(ItemField field)
        {
            return DateTime.Parse(field.Value.ToString());
        }

        /// <summary>
        /// Finds the list by case-insensitive name. Only when moderation or versioning is enabled
        /// does it publish each item in turn through the per-item overload. It returns true even
        /// when the list is not found.
        /// </summary>
        private async Task<bool> Publish(string listName, Dictionary<string, List<ItemField>> updatableItems)
        {
            var listResponse = GetAllLists();
            var currentList = listResponse.FirstOrDefault(i => string.Equals(i.Name, listName, StringComparison.CurrentCultureIgnoreCase));

            if (currentList != null && (currentList.EnableModeration || currentList.EnableVersioning))
            {
                foreach (var updatableItem in updatableItems)
                {
                    // The HTTP context is set before each awaited per-item publish.
                    SetHttpContext();
                    await Publish(listName, updatableItem.Key, updatableItem.Value);
                }
            }
            return true;

        }

        /// <summary>
        /// Resolves a List from a GUID string, or by name through its stored id when DoesListExists
        /// confirms it, falling back to GetByTitle. The web parameter is read but not reassigned.
        /// </summary>
        private List GetSpListByLocation(string listName, ref Web web)
        {
            Guid listGuid;
            List spList = null;
            if (Guid.TryParse(listName, out listGuid))
            {
                spList = web.Lists.GetById(listGuid);
            }
            else
            {
                if (Guid.TryParse(GetListId(listName), out listGuid))
                {
                    // These CSOM getters only build a reference, so a missing list surfaces when a
                    // later query executes, not here.
                    spList = DoesListExists(listName,listGuid.ToString()) ? web.Lists.GetById(listGuid) : web.Lists.GetByTitle(listName);
                }
            }

            return spList ?? web.Lists.GetByTitle(listName);
        }

        /// <summary>
        /// Returns true if the query results exist
        /// </summary>
        /// <param name="searchCriteria"></param>
        /// <returns></returns>
        public async Task<bool> CheckTitleAlreadyExist(CamlQueryCriteria searchCriteria, string siteId = "")
        {
            // The search runs inside Task.Run, which sets the HTTP context and opens its own
            // client context there. An empty siteId searches the default web.
            return await Task.Run(() =>
            {
                SetHttpContext();
                using (ClientContext ctx = GetClientContext())
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                    var queryResult = Search(searchCriteria, ctx, web);
                    return queryResult.ResultRowsCount > 0;
                }
            });
        }
        /// <summary>
        /// Walks the list's folder tree depth-first, collecting the server-relative URLs of folders
        /// whose property bag holds "vti_listservertemplate". The folders accumulator is shared
        /// across recursive calls, and only the first call loads the root's subfolders.
        /// </summary>
        private static List<string> GetListFolders(ClientContext ctx, List oList, FolderCollection collFolder = null, List<string> folders = null)
        {
            if (folders == null)
            {
                folders = new List<string>();
            }

            if (collFolder == null)
            {
                collFolder = oList.RootFolder.Folders;
                ctx.Load(collFolder);
                ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.GetListFolders");
            }

            foreach (var currFolder in collFolder)
            {
                // Each folder costs two round trips, one for its properties and one for its child
                // folders, so large trees make many server calls.
                ctx.Load(currFolder, l => l.Properties, l=>l.ServerRelativeUrl, l => l.Folders, l => l.Name);
                ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.GetListFolders(2)");
                if (currFolder.Properties.FieldValues.ContainsKey("vti_listservertemplate"))
                {
                    folders.Add(currFolder.ServerRelativeUrl);
                }
                FolderCollection childFolders = currFolder.Folders;
                ctx.Load(childFolders);
                ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.GetListFolders(3)");
                if (childFolders.Count > 0)
                {
                    GetListFolders(ctx, oList, childFolders,folders);
                }
            }

            return folders;
        }

        #endregion // methods
        #region public methods


        /// <summary>
        /// Ensure template upload folder
        /// </summary>
        public void EnsureTemplatesFolder(TemplateListItem file)
        {
            // The template path is made relative to the site collection and unescaped before
            // splitting into folder names.
            var path = WidgetManagerImportUtility.MakeDisplayTemplateUrlRelative(GetSiteCollectionUrlForViews(), file.Path);
            path = Uri.UnescapeDataString(path);
            TraceEvents.Log.Debug("ContentTypeService.EnsureTemplatesFolder relativePath:" + path);
            var pathSegments = path.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            // The first segment is dropped, so only the folders below it are created; for example
            // "a/b/c" gives [b, c].
            pathSegments = pathSegments.Skip(1).ToArray();
            using (ClientContext ctx = GetClientContext())
            {
                var web = GetWeb(ctx);
                var list = web.Lists.GetByTitle(CoreUtility.GetAssetLibraryName());
                // List settings and the root folder URL are loaded in one round trip before
                // EnsureFolders starts from the root folder.
                ctx.Load(list, l => l.EnableVersioning,
                    l => l.EnableMinorVersions, l => l.EffectiveBasePermissions, l => l.ForceCheckout);
                ctx.Load(list.RootFolder, x => x.ServerRelativeUrl);
                ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.EnsureTemplatesFolder");
                EnsureFolders(web, pathSegments, list.RootFolder);
            }
        }

        #endregion // public methods
    }
}
