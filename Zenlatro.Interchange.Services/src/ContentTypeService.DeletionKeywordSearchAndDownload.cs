/*
 * Runs SharePoint client operations for list items and files: restoring a file version, recycling
 * or deleting list items, querying workflow tasks, running keyword search with refiners and
 * downloading file bytes. Each public method opens its own ClientContext from GetClientContext,
 * queues operations on it and sends them with ClientContextExtensions.ExecuteQuery, tagging each
 * round trip with a method label. The delete methods clear cached keys for the list only after
 * their last round trip succeeds. Failures are logged and rethrown, except in RestoreVersion,
 * which logs the failure and still returns the version list.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Workflow;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces;
using static Zenlatro.Logging.TraceEvents;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {

        /// <summary>
        /// itemId may be a numeric list item ID or a server-relative file URL. The result is always
        /// read fresh through GetVersions, so callers get the version list whether or not the
        /// restore succeeded.
        /// </summary>
        public List<Item> RestoreVersion(string listName, string itemId, string versionLabel)
        {
            try
            {
                var fileUrl = itemId;
                long id;
                // For example "42" parses, so the item's FileRef is fetched and used as the URL.
                // "/sites/a/Docs/x.docx" fails to parse and is used as the URL unchanged.
                if (long.TryParse(itemId, out id))
                {
                    HashSet<PropertyExpression> selectFields = ExpressionUtility.SelectDefaultFieldsUnionWith(new string[] { "FileRef" });
                    var item = GetItem(listName, id.ToString(), selectFields);
                    fileUrl = item.Fields.FirstOrDefault(p => p.Name == "FileRef").Value.ToString();
                }

                using (ClientContext ctx = GetClientContext())
                {
                    Web web = GetWeb(ctx);
                    var file = web.GetFileByServerRelativeUrl(fileUrl);
                    // The first round trip loads only the file itself, before its versions are
                    // requested.
                    ctx.Load(file);
                    ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.RestoreVersion");
                    // The file is requested again by the same URL so that its Versions collection
                    // can be loaded in a separate second round trip.
                    var latestFile = web.GetFileByServerRelativeUrl(fileUrl);
                    var collection = latestFile.Versions;
                    ctx.Load(collection);
                    ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.RestoreVersion(2)");
                    // The restore is only queued here and runs on the third round trip.
                    collection.RestoreByLabel(versionLabel);
                    ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.RestoreVersion(3)");
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so a failed restore shows up to the caller only
                // as an unchanged version list.
                Log.Error(ex.ToString());
            }
            // The original itemId is passed on, so GetVersions receives the same ID or URL the
            // caller supplied.
            return GetVersions(listName, itemId);
        }


        /// <summary>
        /// Moves one item to the recycle bin. The web is first resolved from listName, and a
        /// non-empty siteId replaces it. GetSpListByLocation takes the web by ref and may change
        /// it.
        /// </summary>
        public void Delete(string listName, string uniqueId, string siteId = "")
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = GetWeb(ctx, listName);

                    if (!string.IsNullOrEmpty(siteId))
                    {
                        web = GetWebById(ctx, siteId);
                    }

                    List targetList = GetSpListByLocation(listName, ref web);

                    ListItem item = targetList.GetItemById(uniqueId);
                    // Recycle moves the item to the recycle bin. Both it and the list Update go to
                    // the server in the single round trip below.
                    item.Recycle();
                    targetList.Update();

                    ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.Delete");
                }
                // Reached only on success. A rethrown failure skips the cache clear.
                ClearCacheKeysFor(listName);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Recycles every item whose ID is in ids in two round trips: one loads the matching items
        /// and one recycles them. Unlike the single-item overload, the web starts from GetWeb(ctx)
        /// without the list name.
        /// </summary>
        public void Delete(string listName, string[] ids, string siteId = "")
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = GetWeb(ctx);
                    if (!string.IsNullOrEmpty(siteId))
                    {
                        web = GetWebById(ctx, siteId);
                    }

                    List targetList = GetSpListByLocation(listName, ref web);
                    var caml = new CamlQuery();
                    var viewXml = new StringBuilder();
                    // When ids is null or empty, no query is sent, but the cache for the list is
                    // still cleared below.
                    if (ids != null && ids.Length > 0)
                    {
                        viewXml.Append("<View><Query><Where><In><FieldRef Name='ID'/><Values>");
                        foreach (string id in ids)
                        {
                            // Each ID is XML-escaped into its own Value element. For ids {"3","7"}
                            // the filter becomes In on ID with Values 3 and 7.
                            viewXml.AppendFormat("<Value Type=\"Number\">{0}</Value>", System.Security.SecurityElement.Escape(id));
                        }

                        viewXml.Append("</Values></In></Where></Query></View>");
                        caml.ViewXml = viewXml.ToString();

                        ListItemCollection items = targetList.GetItems(caml);
                        ctx.Load(items);
                        ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.Delete(2)");

                        // Items must be loaded before they can be enumerated and recycled. ToList
                        // takes a snapshot of the loaded collection before the recycle calls are
                        // queued.
                        foreach (ListItem l in items.ToList())
                        {
                            l.Recycle();
                        }

                        ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.Delete(3)");
                    }
                }
                ClearCacheKeysFor(listName);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }
        }
      
        /// <summary>
        /// Builds the CAML query from a filter Expression instead of from IDs. Matching items are
        /// deleted with DeleteObject rather than recycled as in the other overloads.
        /// </summary>
        public void Delete(string listName, Expression filterExpression, string siteId = "")
        {
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    Web web = GetWeb(ctx);
                    if (!string.IsNullOrEmpty(siteId))
                    {
                        web = GetWebById(ctx, siteId);
                    }

                    List targetList = GetSpListByLocation(listName, ref web);
                    var criteria = new CamlQueryCriteria { Filter = filterExpression };
                    // The builder's QueryText becomes the CAML view XML, so the query can return
                    // only as many items as the builder allows.
                    var queryRequest = CamlQueryRequestBuilder.Build(criteria, 5000);
                    var caml = new CamlQuery() { ViewXml = queryRequest.QueryText };

                    ListItemCollection items = targetList.GetItems(caml);
                    ctx.Load(items);
                    ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.Delete(4)");

                    foreach (ListItem l in items.ToList())
                    {
                        l.DeleteObject();
                    }

                    // All deletions queued in the loop are sent together in this one round trip.
                    ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.Delete(5)");
                }

                ClearCacheKeysFor(listName);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds CamlQueryCriteria against the first entry of TaskListId, requesting page 1 with
        /// 1000 rows and the RelatedItems, WF4InstanceId and Status fields. It then adds filters
        /// for location, assignee and outcome before handing the criteria to Search.
        /// </summary>
        private Interchange.Core.Entities.Workflow.WorkflowTaskResponse GetWorkflowTasks(Interchange.Core.Entities.Workflow.WorkflowTaskRequest workflowTaskRequest, List<string> locationList, bool assignedToCurrentUserOnly)
        {
            try
            {
                var criteria = new CamlQueryCriteria
                {
                    ListName = workflowTaskRequest.TaskListId[0],
                    SelectFields = ExpressionUtility.SelectDefaultFieldsUnionWith(
                              new string[] { "RelatedItems", "WF4InstanceId", "Status"}),
                    Paging = new Paging(1, 1000)
                };

                if (locationList != null && locationList.Count>0)
                {
                    var locationsWithOrExpression = new List<Expression>();
                    var relatedItemsExpressions = new List<Expression>();

                    // Locations are grouped in pairs. For A, B and C the loop yields Or(Contains
                    // A, Contains B), and C is left over for the step below.
                    foreach (var location in locationList)
                    {
                        locationsWithOrExpression.Add(GenericListPropertyExpression.GetStringProperty("RelatedItems").Contains(location));

                        if (locationsWithOrExpression.Count == 2)
                        {
                            relatedItemsExpressions.Add(Expression.Or(locationsWithOrExpression));
                            locationsWithOrExpression = new List<Expression>();
                        }
                    }

                    // Adds a final odd location on its own. With an even count the pending list is
                    // empty here.
                    if (locationsWithOrExpression.Count == 1)
                    {
                        relatedItemsExpressions.Add(locationsWithOrExpression[0]);
                    }

                    // The pairs are combined with Or, so a task matches if RelatedItems contains
                    // any listed location. The result is merged into the existing filter with
                    // BuildOrExpression.
                    criteria.Filter = ExpressionUtility.BuildOrExpression(criteria.Filter,
                        Expression.Or(relatedItemsExpressions));
                }

                if (assignedToCurrentUserOnly)
                {
                    // Narrows the filter with AND to tasks whose AssignedTo equals the current
                    // user's Id.
                    var assignedToExpression = GenericListPropertyExpression.GetNumericProperty("AssignedTo").EqualTo(GetCurrentUser().Id);
                    criteria.Filter = ExpressionUtility.BuildAndExpression(criteria.Filter, assignedToExpression);
                }

                var expressions = new List<Expression>();
                foreach (WorkflowTaskOutcome taskOutcome in workflowTaskRequest.TaskOutcome)
                {
                    switch (taskOutcome)
                    {
                        case WorkflowTaskOutcome.All:
                            // All clears the outcomes gathered so far, but outcomes listed after
                            // it are still added. [Approved, All, Rejected] filters on Rejected
                            // only, and [All] adds no outcome filter.
                            expressions.Clear();
                            break;
                        case WorkflowTaskOutcome.NotStarted:
                            expressions.Add(GenericListPropertyExpression.GetStringProperty("Status").EqualTo("Not Started"));
                            break;
                        case WorkflowTaskOutcome.Rejected:
                            expressions.Add(GenericListPropertyExpression.GetStringProperty("Status").EqualTo("Rejected"));
                            break;
                        case WorkflowTaskOutcome.Approved:
                            expressions.Add(GenericListPropertyExpression.GetStringProperty("Status").EqualTo("Approved"));
                            break;
                    }
                }

                // Folds the outcome conditions into one Or chain, starting from null. With no
                // conditions the result stays null and no outcome filter is added.
                var outcomeExpression = expressions.Aggregate<Expression, Expression>(null,
                    (current, expression) => ExpressionUtility.BuildOrExpression(current, expression));
                if (outcomeExpression != null)
                {
                    criteria.Filter = criteria.Filter.And(outcomeExpression);
                }

                var items = Search(criteria);
                // A null search result yields an empty task list rather than a null one.
                var response = new WorkflowTaskResponse
                {
                    TaskItems = items != null ? items.RelevantResults : new List<Item>()
                };
                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }

        }
        /// <summary>
        /// Runs a KQL keyword search built from the criteria. It returns one page of items, sorted
        /// by LastModifiedTime descending, together with refiner groups, total counts and the
        /// server's elapsed time.
        /// </summary>
        public Common.Entities.Query.KeywordQueryResponse<List<Item>> Search(KeywordQueryCriteria criteria)
        {
            var items = new List<Item>();
            var refinements = new List<RefinementOptionResponse>();
            var totalRecords = 0;
            var totalRefinementRecords = 0;
            int elapsedTime;
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    var qBuilder = new Zenlatro.Common.Entities.Query.Kql.KqlQueryRequestBuilder(criteria);
                    var queryRequest = qBuilder.Build(out var queryExpression);

                    var kQuery = new KeywordQuery(ctx)
                    {
                        QueryText = queryRequest.QueryText,
                        StartRow = (criteria.Paging.PageIndex - 1) * criteria.Paging.PageSize,
                        RowLimit = criteria.Paging.PageSize
                    };

                    kQuery.SortList.Add("LastModifiedTime", SortDirection.Descending);

                    foreach (var rProperty in queryRequest.ReturnProperties)
                    {
                        kQuery.SelectProperties.Add(rProperty);
                    }

                    var fieldNames = "";

                    if (criteria.Refinement.IsEnabled)
                    {
                        foreach (var refinementInfo in criteria.Refinement.Items)
                        {
                            if (refinementInfo.Refinements.Count > 0)
                            {
                                // All selected refinement tokens of one property are combined
                                // with or() into a single filter entry. Each property adds its own
                                // entry.
                                kQuery.RefinementFilters.Add(refinementInfo.Refinements.Count > 1
                                    ? "or(" + string.Join(",", refinementInfo.Refinements.Select(i => i.Data)) + ")"
                                    : string.Join(" ", refinementInfo.Refinements.Select(i => i.Data)));
                                
                            }

                            // Every refinement property is requested as a refiner, including
                            // properties with no selected tokens. The names are joined as
                            // "Author,FileType," and the trailing comma is trimmed below.
                            fieldNames += refinementInfo.Property.Name + ",";
                           
                        }

                        if (!string.IsNullOrEmpty(fieldNames))
                        {
                            kQuery.Refiners = fieldNames.TrimEnd(',');
                        }
                      
                    }

                    var executor = new SearchExecutor(ctx);
                    // The search is only queued here. The round trip on the next line fills
                    // results.
                    var results = executor.ExecuteQuery(kQuery);
                    ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.Search");
                    elapsedTime = results.Value.ElapsedTime;

                    // A page beyond the end, for example StartRow 40 with 35 total rows, returns
                    // no items and reports totalRecords as 0.
                    if (results.Value.Count > 0 && results.Value[0].TotalRows > kQuery.StartRow)
                    {
                        totalRecords = results.Value[0].TotalRows;
                        EnumerateItems(results.Value[0].ResultRows, items, queryRequest.ReturnProperties.ToList());
                        // The second result table is read as the refiner table. Its rows are
                        // grouped by RefinerName into one response per refiner.
                        if (criteria.Refinement.IsEnabled && results.Value.Count > 1 && results.Value[1] != null)
                        {
                            totalRefinementRecords = results.Value[1].TotalRows;
                            var refinementNames = results.Value[1].ResultRows.Select(dict => dict["RefinerName"]).Distinct().ToList();
                            foreach (string field in refinementNames)
                            {
                                // Distinct runs on the raw objects, while this lookup compares
                                // string forms, so every row of one refiner lands in the same
                                // group.
                                var resultItems = results.Value[1].ResultRows.Where(dict => Convert.ToString(dict["RefinerName"]) == field);
                                var itemList = new List<RefinementItem>();
                                foreach (var fieldValue in resultItems)
                                {
                                    itemList.Add(new RefinementItem
                                    {
                                        RefinerName = fieldValue["RefinerName"] as string,
                                        RefinementName = fieldValue["RefinementName"] as string,
                                        RefinementValue = fieldValue["RefinementValue"] as string,
                                        RefinementToken = fieldValue["RefinementToken"] as string,
                                        RefinementCount = Convert.ToInt32(fieldValue["RefinementCount"])
                                    });
                                }
                                refinements.Add(new RefinementOptionResponse
                                {
                                    HeaderText = field,
                                    Items = itemList
                                });
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }
            // elapsedTime is assigned before any path can reach this line, because failures
            // rethrow.
            return new Common.Entities.Query.KeywordQueryResponse<List<Item>>(items, refinements, totalRecords,totalRefinementRecords, elapsedTime);
        }
        /// <summary>
        /// Finds a file by its server-relative URL within the named list and returns its bytes, or
        /// null when no item matches.
        /// </summary>
        public byte[] Download(string serverRelativeUrl, string listName)
        {
            var caml = new CamlQuery()
            {
                ViewXml = "<View Scope=\"RecursiveAll\"><Query><Where><Contains><FieldRef Name=\"FileRef\" /><Value Type=\"Text\">" + System.Security.SecurityElement.Escape(serverRelativeUrl.TrimStart('/')) + "</Value></Contains></Where></Query></View>"
            };
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    var web = GetWeb(ctx);
                    ctx.Load(web);
                    var documentsList = web.Lists.GetByTitle(listName);

                    var listItems = documentsList.GetItems(caml);
                    ctx.Load(listItems);
                    ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.Download");

                    var requestedPath = serverRelativeUrl.TrimStart('/');
                    // The first item whose FileRef, leading slash trimmed, equals the requested
                    // path or ends with "/" plus it, ignoring case, is chosen. For the request
                    // "Docs/a.docx", "sites/hr/Docs/a.docx" matches but "sites/hr/MyDocs/a.docx"
                    // does not.
                    var fileItem = listItems.ToList().FirstOrDefault(i =>
                    {
                        var fileRef = Convert.ToString(i["FileRef"]).TrimStart('/');
                        return string.Equals(fileRef, requestedPath, StringComparison.OrdinalIgnoreCase)
                            || fileRef.EndsWith("/" + requestedPath, StringComparison.OrdinalIgnoreCase);
                    });
                    if (fileItem != null)
                    {
                        var file = fileItem.File;
                        // The binary stream request and the file load are queued together and sent
                        // in the single round trip below.
                        var fileStream = file.OpenBinaryStream();
                        ctx.Load(file);
                        ClientContextExtensions.ExecuteQuery(ctx, "ContentTypeService.Download(2)");

                        if (fileStream != null)
                        {
                            var ms = new MemoryStream();
                            // The stream's content is copied into a MemoryStream and returned as a
                            // byte array.
                            fileStream.Value.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }
            return null;
        }
    }
}
