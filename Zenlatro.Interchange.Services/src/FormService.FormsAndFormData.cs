/*
 * Reads forms and their submissions from SharePoint through the client object model. Every form
 * lookup loads all items of the forms list in one query and then matches them in memory by
 * reference list id, reference list name or title. GetForms and GetFormData build view models and
 * then apply search, status and date filters, sorting by reflection and fixed pages of ten, all in
 * memory after the query. GetFormItemData combines a submission's field values with its pending
 * approvers and with approver comments gathered from the task lists of its workflow instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.Entities.Workflow;
using Zenlatro.Interchange.Core.Utilities;
using Comment = Zenlatro.Interchange.Core.Entities.Instructions.Comment;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// The form reads: forms are items of the forms list (IdsFormlist), each naming the list its
    /// submissions go to (ReferenceList / ReferenceListId) and its workflow (JSON).
    /// </summary>
    public partial class FormService
    {
        /// <summary>The forms list's items, with the given fields besides the default ones.</summary>
        private List<ListItem> FormListItems(ClientContext ctx)
        {
            // The forms list is found by title, on whichever web GetWeb resolves for that list
            // name.
            var list = GetWeb(ctx, InterChangeKeys.IdsFormlist).Lists.GetByTitle(InterChangeKeys.IdsFormlist);
            // The all-items query carries no filter or row limit, so every form comes back in one
            // round trip; the collection can be used only after ExecuteQuery below.
            var items = list.GetItems(CamlQuery.CreateAllItemsQuery());
            ctx.Load(items);
            ctx.ExecuteQuery("FormService.FormListItems");
            return items.ToList();
        }

        /// <summary>
        /// Each call sends a fresh query. When several items match, the first wins, and the result
        /// is null when none match.
        /// </summary>
        private ListItem FindForm(ClientContext ctx, Func<ListItem, bool> match) => FormListItems(ctx).FirstOrDefault(match);

        /// <summary>
        /// A non-empty listId is compared as text with ReferenceListId, ignoring case, and the name
        /// is not used. Only Guid.Empty falls back to comparing the ReferenceList name.
        /// </summary>
        private static bool IsForm(ListItem item, string referenceListName, Guid listId) =>
            listId != Guid.Empty
                ? string.Equals(item["ReferenceListId"]?.ToString(), listId.ToString(), StringComparison.OrdinalIgnoreCase)
                : string.Equals(item["ReferenceList"]?.ToString(), referenceListName, StringComparison.OrdinalIgnoreCase);

        private bool DoesFormTitleExist(string title)
        {
            using (ClientContext ctx = GetClientContext())
            {
                // Titles match without regard to case.
                return FindForm(ctx, i => string.Equals(i["Title"]?.ToString(), title, StringComparison.OrdinalIgnoreCase)) != null;
            }
        }

        /// <summary>The form whose submissions go to that list (by id when given, else by name).</summary>
        public FormItem GetFormMetaData(string formReferenceListName, Guid listId)
        {
            // Only the id is kept. The context is disposed before the int overload runs, which
            // opens its own; the result is null when no form matches.
            int? id;
            using (ClientContext ctx = GetClientContext())
            {
                id = FindForm(ctx, i => IsForm(i, formReferenceListName, listId))?.Id;
            }
            return id.HasValue ? GetFormMetaData(id.Value) : null;
        }

        public string GetFormTitle(string formListId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                // Guid.Parse throws on text that is not a GUID, whereas GetFormWorkFlow returns
                // null for such text.
                return FindForm(ctx, i => IsForm(i, null, Guid.Parse(formListId)))?["Title"]?.ToString();
            }
        }

        /// <summary>The workflow settings (JSON) of the form whose submissions go to that list; null when none.</summary>
        public JObject GetFormWorkFlow(string formListId)
        {
            if (!Guid.TryParse(formListId, out var listId)) return null;
            using (ClientContext ctx = GetClientContext())
            {
                var workflow = FindForm(ctx, i => IsForm(i, null, listId))?["Workflow"]?.ToString();
                // JObject.Parse throws when the stored workflow text is not a JSON object.
                return string.IsNullOrWhiteSpace(workflow) ? null : JObject.Parse(workflow);
            }
        }

        /// <summary>
        /// The forms of the current site (of every site with allsites), filtered and sorted, a page
        /// at a time when paging; with their submission counts when asked.
        /// </summary>
        public FormDetails GetForms(string sortField, bool sortAscending, SearchFilter filters = null, bool allsites = false, bool isPaging = false, int pageIndex = -1, bool getSubmissionCount = true)
        {
            var siteId = CoreUtility.GetCurrentSiteId();
            List<FormItem> forms;
            using (ClientContext ctx = GetClientContext())
            {
                // A form with an empty SiteId counts as belonging to every site, and allsites
                // keeps all forms whatever their SiteId.
                forms = FormListItems(ctx)
                    .Where(i => allsites || string.IsNullOrEmpty(i["SiteId"]?.ToString()) || i["SiteId"].ToString() == siteId)
                    .Select(i => new FormItem
                    {
                        Id = i.Id.ToString(),
                        SiteId = i["SiteId"]?.ToString(),
                        Name = i["Title"]?.ToString(),
                        Description = i["FormDescription"]?.ToString() ?? "",
                        CreatedDate = i["Created"]?.ToString(),
                        Workflow = i["Workflow"]?.ToString() ?? "",
                        ReferenceList = i["ReferenceList"]?.ToString() ?? "",
                        ReferenceListId = i["ReferenceListId"]?.ToString() ?? ""
                    }).ToList();
            }
            if (!string.IsNullOrEmpty(filters?.SearchText))
            {
                // The search looks only at the form name, as a case-insensitive substring.
                forms = forms.Where(f => (f.Name ?? "").IndexOf(filters.SearchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            // An empty sortField or "Title" maps to Name, since FormItem holds the title there.
            // Any name FormItem lacks also falls back to Name.
            var property = typeof(FormItem).GetProperty(string.IsNullOrEmpty(sortField) || sortField == "Title" ? "Name" : sortField) ?? typeof(FormItem).GetProperty("Name");
            // Values are compared as strings, so a null value sorts first when ascending.
            forms = (sortAscending ? forms.OrderBy(f => property.GetValue(f)?.ToString()) : forms.OrderByDescending(f => property.GetValue(f)?.ToString())).ToList();
            if (isPaging && pageIndex >= 0)
            {
                // Pages hold ten forms: pageIndex 2 skips 20 and returns forms 21 to 30. When
                // isPaging is off or the index is negative, everything is returned, and PageIndex
                // echoes the given value.
                forms = forms.Skip(pageIndex * 10).Take(10).ToList();
            }
            if (getSubmissionCount)
            {
                // Counts are filled in after sorting and paging, so only the forms on the returned
                // page are counted, with one GetItemCount call per form by its reference list
                // name.
                forms.ForEach(f => f.ItemsCount = GetItemCount(f.ReferenceList));
            }
            return new FormDetails { FormItems = forms, PageIndex = pageIndex, ShowFormsFromAllSites = allsites };
        }

        /// <summary>
        /// The submissions of a form (by its list name), filtered and sorted, a page at a time
        /// when paging.
        /// </summary>
        public FormItemDetails GetFormData(string sortField, string sortOrder, string formName, FormDataSearchViewModel filters = null, bool isPaging = false, int pageIndex = -1)
        {
            // The form is matched by list name only. When none matches, form is null and every
            // row's Workflow and ReferenceListId stay null.
            var form = GetFormMetaData(formName, Guid.Empty);
            var rows = new List<FormDataItem>();
            using (ClientContext ctx = GetClientContext())
            {
                // Submissions are read from the list whose title is the form name, on the web
                // GetWeb resolves for it.
                var list = GetWeb(ctx, formName).Lists.GetByTitle(formName);
                var items = list.GetItems(CamlQuery.CreateAllItemsQuery());
                ctx.Load(items);
                ctx.ExecuteQuery("FormService.GetFormData");
                foreach (var item in items)
                {
                    rows.Add(new FormDataItem
                    {
                        Id = item.Id,
                        Name = item["Title"]?.ToString(),
                        SubmittedBy = (item["Author"] as FieldLookupValue)?.LookupValue,
                        SubmittedDate = item["Created"] as DateTime? ?? DateTime.MinValue,
                        Status = item["Status"]?.ToString(),
                        Workflow = form?.Workflow,
                        ReferenceListId = form?.ReferenceListId
                    });
                }
            }
            if (!string.IsNullOrEmpty(filters?.SearchText))
            {
                rows = rows.Where(r => (r.Name ?? "").IndexOf(filters.SearchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }
            if (!string.IsNullOrEmpty(filters?.Status))
            {
                // Status must match in full, ignoring case.
                rows = rows.Where(r => string.Equals(r.Status, filters.Status, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // Both bounds are parsed with the current culture and are inclusive. An end date given
            // without a time means midnight at its start, so later submissions that day fall
            // outside.
            if (DateTime.TryParse(filters?.StartDate, out var start)) rows = rows.Where(r => r.SubmittedDate >= start).ToList();
            if (DateTime.TryParse(filters?.EndDate, out var end)) rows = rows.Where(r => r.SubmittedDate <= end).ToList();
            // An unknown or null sortField falls back to SubmittedDate. Raw property values are
            // compared, so dates sort in time order rather than as text.
            var property = typeof(FormDataItem).GetProperty(sortField ?? "") ?? typeof(FormDataItem).GetProperty("SubmittedDate");
            // Order is descending unless sortOrder is "asc", in any case.
            rows = (string.Equals(sortOrder, "asc", StringComparison.OrdinalIgnoreCase) ? rows.OrderBy(r => property.GetValue(r)) : rows.OrderByDescending(r => property.GetValue(r))).ToList();
            if (isPaging && pageIndex >= 0)
            {
                // Same paging rule as GetForms, ten rows per page.
                rows = rows.Skip(pageIndex * 10).Take(10).ToList();
            }
            return new FormItemDetails { FormDataItems = rows, PageIndex = pageIndex };
        }

        /// <summary>
        /// One submission (by the form list's id when given, else its name, on the given site):
        /// its submitter, date, status, field values, pending approvers and approver comments.
        /// </summary>
        private FormDataSubmission GetFormItemData(string formName, int formItemId, Guid listId, string siteId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                // A given siteId picks the web by id; otherwise the web is resolved from the form
                // name.
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx, formName) : GetWebById(ctx, siteId);
                var list = listId != Guid.Empty ? web.Lists.GetById(listId) : web.Lists.GetByTitle(formName);
                var item = list.GetItemById(formItemId);
                var fields = list.Fields;
                // The list id, fields, item and its text values are loaded in a single round trip.
                // list.Id is needed below for the approver lookups.
                ctx.Load(list, l => l.Id);
                ctx.Load(fields);
                ctx.Load(item);
                ctx.Load(item, i => i.FieldValuesAsText);
                ctx.ExecuteQuery("FormService.GetFormItemData");
                var author = item["Author"] as FieldLookupValue;
                // Only columns in the "Zenlatro Custom Columns" group count as form fields. They
                // are keyed by internal name, and their text value is an empty string when null.
                var formFields = fields.Where(f => f.Group == "Zenlatro Custom Columns").Select(f => f.InternalName);
                return new FormDataSubmission
                {
                    Id = item.Id,
                    Title = item["Title"]?.ToString(),
                    SubmittedBy = author?.LookupValue,
                    SubmittedById = author?.LookupId.ToString(),
                    SubmittedDate = item["Created"] as DateTime? ?? DateTime.MinValue,
                    Status = item["Status"]?.ToString(),
                    FieldValues = formFields.ToDictionary(f => f, f => item.FieldValuesAsText[f] ?? ""),
                    PendingForApprovalBy = GetPendingApprovalByUser(list.Id, formItemId, siteId).ToList(),
                    Comments = GetFormItemApproverComments(formItemId, list.Id.ToString())
                };
            }
        }

        /// <summary>The approvers' comments on the submission: the comments of the tasks of its workflows.</summary>
        public List<Comment> GetFormItemApproverComments(int formItemId, string listId)
        {
            var comments = new List<Comment>();
            // Guid.Parse throws on a list id that is not a GUID; a null instance list is treated
            // as empty.
            var instances = WorkflowServiceInstance.GetWorkflowInstancesForListItem(Guid.Parse(listId), formItemId) ?? new List<MappingWorkflowInstance>();
            foreach (var instance in instances)
            {
                // Each workflow instance may keep its tasks in a different list, so the task list
                // id and a new context are fetched per instance.
                var taskListId = WorkflowServiceInstance.GetTaskListId(instance.Id);
                using (ClientContext ctx = GetClientContext())
                {
                    // The CAML query keeps only the tasks whose WorkflowInstanceID equals this
                    // instance's id.
                    var tasks = GetWeb(ctx).Lists.GetById(taskListId).GetItems(new CamlQuery
                    {
                        ViewXml = "<View><Query><Where><Eq><FieldRef Name='WorkflowInstanceID' /><Value Type='Guid'>" + instance.Id + "</Value></Eq></Where></Query></View>"
                    });
                    ctx.Load(tasks);
                    ctx.ExecuteQuery("FormService.GetFormItemApproverComments");
                    // Tasks without moderation comments are skipped. The author is the task's last
                    // editor, and the date is Modified as text.
                    comments.AddRange(tasks.Where(t => !string.IsNullOrEmpty(t["_ModerationComments"]?.ToString())).Select(t => new Comment
                    {
                        Description = t["_ModerationComments"].ToString(),
                        Author = (t["Editor"] as FieldLookupValue)?.LookupValue,
                        Date = t["Modified"]?.ToString()
                    }));
                }
            }
            // Comments appear grouped by workflow instance, in the order the instances were
            // returned, with no sorting.
            return comments;
        }
    }
}
