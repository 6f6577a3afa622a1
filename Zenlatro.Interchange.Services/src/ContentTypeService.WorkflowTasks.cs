/*
 * Returns workflow tasks across the content apps and form apps that have workflow subscriptions,
 * optionally joined with the list items the tasks refer to. Refiner parameters become one AND
 * filter; apps without subscriptions are dropped, and their task list ids are collected and stored
 * on the request before the tasks are fetched. Each task's RelatedItems JSON yields the base item
 * id and list id. When JoinWithBaseItem is set, each app's list is searched for those ids, and the
 * found items get the task's fields, app fields and previews. Outcome counts are then taken, and
 * the result is paged and given comment counts.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Workflow;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Services.Core;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using OfficeDevPnP.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        #region workflow task list
        public WorkflowTaskResponse GetWorkflowTasks(WorkflowTaskRequest taskRequest)
        {
            // TaskItems starts as an empty list, so each early return below yields an empty,
            // non-null collection.
            var result = new WorkflowTaskResponse()
            {
                TaskItems = new List<Item>()
            };

            try
            {
                // Runs inside the try, so an invalid configuration also ends in the catch below
                // and is rethrown as DssException.
                AssertConfigValid(Context.Config);
                CamlQueryCriteria criteria = null;
                var expressions = new List<Expression>();
                // An empty appId means no app restriction; it is set only from the "app" refiner
                // parameter.
                var appId = "";

                // The QueryText title filter sits inside this block, so it only applies when a
                // refiner string is also present.
                if (!string.IsNullOrEmpty(taskRequest.RefinerQueryString))
                {
                    // ParseQueryString yields null for absent keys, so each IsNullOrEmpty check
                    // below skips parameters that were not supplied.
                    var queryString = HttpUtility.ParseQueryString(taskRequest.RefinerQueryString);
                    var keyword = queryString["keyword"];
                    var startDate = queryString["startdt"];
                    var endDate = queryString["enddt"];
                    var author = queryString["author"];
                    var editor = queryString["editor"];
                    var status = queryString["status"];
                    appId = queryString["app"];

                    if (!string.IsNullOrEmpty(keyword))
                    {
                        expressions.Add(new StringPropertyExpression("Title").Contains(keyword));
                    }
                    if (!string.IsNullOrEmpty(taskRequest.QueryText))
                    {
                        expressions.Add(new StringPropertyExpression("Title").Contains(taskRequest.QueryText));
                    }
                    // Both dates give an inclusive range on Modified; one date gives an open-ended
                    // bound; neither adds no date filter. Convert.ToDateTime throws on unparsable
                    // text, which the outer catch turns into a DssException.
                    if (!string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                    {
                        expressions.Add(new DatePropertyExpression("Modified").GreaterThanOrEqualTo(Convert.ToDateTime(startDate)) &
                                        new DatePropertyExpression("Modified").LessThanOrEqualTo(Convert.ToDateTime(endDate)));
                    }
                    else if (!string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
                    {
                        expressions.Add(new DatePropertyExpression("Modified").GreaterThanOrEqualTo(Convert.ToDateTime(startDate)));
                    }
                    else if (string.IsNullOrEmpty(startDate) && !string.IsNullOrEmpty(endDate))
                    {
                        expressions.Add(new DatePropertyExpression("Modified").LessThanOrEqualTo(Convert.ToDateTime(endDate)));
                    }
                    if (!string.IsNullOrEmpty(author))
                    {
                        // The looked-up id goes through ToString and long.Parse, so a value that
                        // does not parse as a long throws here.
                        var authorID = UserServiceInstance.GetUserId(author);
                        expressions.Add(GenericListProperty.Author.EqualTo(long.Parse(authorID.ToString())));
                    }
                    if (!string.IsNullOrEmpty(editor))
                    {
                        var editorID = UserServiceInstance.GetUserId(editor);
                        expressions.Add(GenericListProperty.Editor.EqualTo(long.Parse(editorID.ToString())));
                    }
                    if (!string.IsNullOrEmpty(status))
                    {
                        // This is a substring match on the moderation status text, not an equality
                        // test.
                        expressions.Add(new StringPropertyExpression("_ModerationStatus").Contains(status));
                    }
                }

                // All collected expressions are ANDed into one filter; criteria stays null when
                // none were added, so only the ID filter is used later.
                if (expressions.Count > 0)
                {
                    criteria = new CamlQueryCriteria
                    {
                        Filter = Expression.And(expressions)
                    };
                }

                var apps = AppServiceInstance.GetList("content").Clone();
                var formApps = new List<AppConfiguration>();

                // A failure loading form configurations is logged and swallowed, and processing
                // continues with an empty formApps list.
                try
                {
                    formApps = GetAppConfigurationForForms();
                }
                catch (Exception ex)
                {
                    Log.Error("GetAppConfigurationForForms:" + ex.Message, ex);
                }

                apps = ReplaceFormsApp(apps, formApps);

                // Nothing to search, so the empty result is returned.
                if (apps.Count == 0)
                {
                    return result;
                }

                var appsIds = apps.Select(app => app.Id).ToList();

                // Each entry's Key is an app id and its Value the subscriptions for that app.
                var workspaces = WorkflowServiceInstance.GetAllWorkflowSubscriptions(appsIds);

                var taskListIds = new List<string>();

                foreach (var subscription in workspaces)
                {
                    // Apps with no subscriptions are removed from both appsIds and apps, so later
                    // steps never query them.
                    if (subscription.Value == null || subscription.Value.Count == 0)
                    {
                        appsIds.Remove(subscription.Key);
                        apps.Remove(apps.FirstOrDefault(app => app.Id == subscription.Key));
                    }
                    else
                    {
                        // Task list ids are kept as strings and deduplicated; two subscriptions
                        // sharing one task list contribute a single entry.
                        foreach (var wftask in subscription.Value.Where(wftask => !taskListIds.Contains(wftask.TaskListId.ToString())))
                        {
                            taskListIds.Add(wftask.TaskListId.ToString());
                        }
                    }
                }

                if (apps.Count == 0)
                {
                    return result;
                }

                // uniqueGuid maps a list id to its first location and title; form apps are added
                // first, then content apps that have an item configuration.
                var uniqueGuid = new List<ListToGuid>();
                foreach (var form in formApps)
                {
                    uniqueGuid.Add(new ListToGuid() { Location = form.Locations[0], ListGuid = form.Id, ListTitle = form.Title });
                }
                foreach (var app in apps)
                {
                    // The appId filter limits only which apps are added to uniqueGuid; appsIds
                    // itself stays unfiltered.
                    if (!string.IsNullOrEmpty(appId) && app.Id != appId)
                    {
                        continue;
                    }

                    var itemConfigurationByAppId = AppServiceInstance.GetItemConfiguration(app);
                    // Apps without an item configuration get no uniqueGuid entry, so their items
                    // are skipped in the join below.
                    if (itemConfigurationByAppId != null)
                    {
                        var location = itemConfigurationByAppId.Locations[0];
                        uniqueGuid.Add(new ListToGuid() { Location = location, ListGuid = app.Id, ListTitle = app.Title });
                    }
                }

                // This overwrites any task list ids the caller supplied with the ones gathered
                // from subscriptions.
                taskRequest.TaskListId = taskListIds;

                result = GetWorkflowTasks(taskRequest, appsIds, true);

                foreach (var task in result.TaskItems)
                {
                    // RelatedItems holds JSON with ItemId and ListId arrays; only the first
                    // element of each is used. For example, ItemId [12] and ListId ["abc"] give
                    // WorkflowItemId 12 and ListId "abc".
                    var relatedItems = task.Fields.FirstOrDefault(p => p.Id == "RelatedItems");

                    if (relatedItems != null)
                    {
                        var value = JsonConvert.DeserializeObject<dynamic>(relatedItems.Value.ToString());
                        task.WorkflowItemId = Convert.ToInt32(value.ItemId[0].ToString());
                        task.Fields.Add(new ItemField("WorkflowItemId", Convert.ToInt32(value.ItemId[0].ToString())));
                        task.Fields.Add(new ItemField("ListId", value.ListId[0].ToString()));
                        task.WorkflowItemId = Convert.ToInt32(value.ItemId[0].ToString());
                        var id = task.Fields.FirstOrDefault(p => p.Id == "ID");
                        var WF4InstanceId = task.Fields.FirstOrDefault(p => p.Id == "WF4InstanceId");
                        task.Fields.Add(new ItemField("TaskId", id.Value));
                        task.Fields.Add(new ItemField("WorkflowInstanceID", WF4InstanceId.Value));
                        // TaskListId is always the first gathered task list id, whichever list
                        // this task came from.
                        task.Fields.Add(new ItemField("TaskListId", taskRequest.TaskListId[0]));
                    }
                }

                // Without a join, outcome counts cover all fetched tasks and the result is
                // returned unpaged.
                if (!taskRequest.JoinWithBaseItem)
                {
                    foreach (var workflowTaskOutcome in taskRequest.TaskOutcome)
                    {
                        result.TaskOutcomeCount[workflowTaskOutcome] = result.GetCount(workflowTaskOutcome);
                    }

                    return result;
                }
                var taskItems = result.TaskItems;

                var taskListInfo = new Dictionary<string, CamlQueryResponse<List<Item>>>();

                var selectFields = Common.ExpressionUtility.SelectDefaultFieldsUnionWith(
              new[] { "Name", "FileType", "Author", "LastModifiedTime", "Editor", "Path", "OriginalPath", "HitHighlightedSummary", "Summary", "FileRef", "FileLeafRef", "FileDirRef", "ServerUrl", "EncodedAbsUrl", "_ModerationStatus" }
                      );

                // One search per remaining app list, limited to the first page of 1000 items.
                foreach (var guid in appsIds)
                {
                    CamlQueryCriteria query = new CamlQueryCriteria();
                    query.ListName = guid;
                    query.Paging = new Paging() { PageIndex = 1, PageSize = 1000 };
                    query.SelectFields = selectFields;

                    // The list match is a substring test on the task's ListId text, not an exact
                    // comparison.
                    var filteredItem = taskItems.Where(items => items.Fields.Exists(p => p.Id.Equals("ListId") && Convert.ToString(p.Value).Contains(guid)));

                    if (!filteredItem.Any())
                    {
                        continue;
                    }

                    // A specific appId narrows the tasks by ListId. "FormsReporting", in any
                    // casing, instead keeps tasks whose ListId is not exactly a content app id.
                    if (!string.IsNullOrEmpty(appId))
                    {
                        if (!appId.Equals("FormsReporting", StringComparison.InvariantCultureIgnoreCase))
                        {
                            filteredItem = filteredItem.Where(items => items.Fields.Exists(p => p.Id.Equals("ListId") && Convert.ToString(p.Value).Contains(appId)));
                        }
                        else
                        {
                            var contentApps = AppServiceInstance.GetList("content").Clone().ToList();
                            var contentIds = contentApps.Select(p => p.Id).ToList();
                            filteredItem = filteredItem.Where(items => items.Fields.Exists(p => p.Id.Equals("ListId") && !contentIds.Contains(Convert.ToString(p.Value))));
                        }
                    }

                    var ids = filteredItem.Select(item => item.WorkflowItemId).ToList();

                    // The ids are joined with commas, e.g. items 3 and 7 give "3,7", and the
                    // refiner criteria, when present, are ANDed onto this filter.
                    query.Filter = new NumericPropertyExpression("ID").In(string.Join(",", ids));
                    if (criteria != null)
                    {
                        query.Filter = Common.ExpressionUtility.BuildAndExpression(query.Filter, criteria.Filter);
                    }
                    // Responses are keyed by list id, which the join below uses to match tasks and
                    // locations.
                    taskListInfo.Add(guid, Search(query));
                }

                var finalTasks = new List<Item>();
                if (taskListInfo.Count > 0)
                {
                    foreach (var response in taskListInfo)
                    {
                        foreach (var item in response.Value.RelevantResults)
                        {
                            // Finds the task for a returned item by exact match on WorkflowItemId
                            // and substring match on ListId. Only the first such task is used.
                            var taskItem = taskItems.FirstOrDefault(it => it.Fields.Exists(p => p.Id.Equals("WorkflowItemId") && Convert.ToString(p.Value) == Convert.ToString(item.WorkflowItemId)) &&
                                                                          it.Fields.Exists(p => p.Id.Equals("ListId") && Convert.ToString(p.Value).Contains(response.Key)));

                            if (taskItem == null)
                            {
                                continue;
                            }

                            // Items from lists without an entry in uniqueGuid are skipped.
                            var locationEntry = uniqueGuid.FirstOrDefault(uniqueid => uniqueid.ListGuid == response.Key);
                            if (locationEntry == null)
                            {
                                continue;
                            }
                            var locationStr = locationEntry.Location;

                            // Form apps are looked up by id first; other apps fall back to a
                            // lookup by the list's location.
                            var appInfo = formApps.FirstOrDefault(uniqueid => uniqueid.Id == response.Key) ?? AppServiceInstance.GetItemConfigurationByLocation(locationStr);

                            AppendFields(item, taskItem);
                            // The type comparison is case-insensitive through ToLower, choosing
                            // form-specific or general app fields.
                            List<ItemField> itemIds = appInfo.Type.ToLower() == "formsreporting" ?
                                GetAppFieldsForFormItem(appInfo, item)
                                 : GetAppFieldsForItem(appInfo, item);
                            item.Fields.AddRange(itemIds);

                            var previews = AppServiceInstance.GetItemPreviews(item, appInfo);
                            if (previews.Count > 0)
                            {
                                foreach (var preview in previews)
                                {
                                    // Preview keys get a "Preview." prefix to keep them apart from
                                    // the item's own fields.
                                    item.Fields.Add(new ItemField("Preview." + preview.Key, preview.Value));
                                }
                            }
                            finalTasks.Add(item);
                        }
                    }
                }
                // From here the result holds the joined list items, each carrying its task's
                // fields, rather than the raw tasks.
                taskItems = finalTasks;
                result.TaskItems = taskItems;

                // Outcome counts are taken over all joined items, before paging trims the list.
                foreach (var workflowTaskOutcome in taskRequest.TaskOutcome)
                {
                    result.TaskOutcomeCount[workflowTaskOutcome] = result.GetCount(workflowTaskOutcome);
                }

                // A PageIndex of zero or less is treated as the first page.
                if (taskRequest.PageInfo.PageIndex <= 0) taskRequest.PageInfo.PageIndex = 1;

                // With PageIndex 2 and PageSize 10, items 11 to 20 are kept: 10 skipped, 10 taken.
                taskItems = taskItems.Skip((taskRequest.PageInfo.PageIndex - 1) * taskRequest.PageInfo.PageSize).Take(taskRequest.PageInfo.PageSize).ToList();

                // Comment counts are added only for the items on the returned page.
                CollabServiceInstance.AddCommentCount(taskItems, true);

                result.TaskItems = taskItems;
            }
            catch (Exception ex)
            {
                // Every failure above is logged and rethrown as DssException, with the original
                // exception as the inner one.
                Log.Error(ex.Message, ex);
                throw new DssException(ex.Message, ex);
            }

            return result;
        }
        #endregion
    }


}
