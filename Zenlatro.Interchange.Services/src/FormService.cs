/*
 * Manages forms whose definitions live as items in a central form list and whose submissions go to
 * a per-form SharePoint reference list. AddForm validates a form, creates or updates its reference
 * list and columns, writes the form item through CreateOrUpdateFormListItem and attaches a
 * workflow; the read methods turn those items back into FormItem objects and taxonomy JSON. Form
 * definitions are base64-encoded UTF-8 XML, and their field elements drive the label, option and
 * uniqueness helpers. A submissions list serves as a work queue: QueueDownloadFormSubmissions adds
 * rows with Processed 0, GetPendingFormSubmissionsAsync claims them by setting 2, and
 * UpdateSubmissionProcessedStatusAsync sets 1 or resets to 0. Form ids, item counts, form names
 * and recipient names are cached in AppManager.Caching under keys built by InterChangeKeys.
 */
using Zenlatro.Interchange.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.SharePoint.Client;
using Zenlatro.Interchange.Core.Entities.Item;
using Microsoft.SharePoint.Client.Taxonomy;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Taxonomy;
using Zenlatro.Interchange.Core.Entities.Instructions;
using Zenlatro.Interchange.Core.CustomException;
using System.Web;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Entities.Workflow;
using System.IO;
using System.Web.Hosting;
using Zenlatro.Logging;
using System.Text.RegularExpressions;
using System.Data;

namespace Zenlatro.Interchange.Services
{
    public partial class FormService : BaseService, IFormService
    {
        /// <summary>
        /// Recipient of a form notification; for group notifications one instance carries
        /// comma-joined names and addresses, otherwise there is one instance per address.
        /// </summary>
        private class FormEmailTo
        {
            /// <summary>
            /// Starts both values as empty strings so a recipient never holds null text.
            /// </summary>
            public FormEmailTo()
            {
                EmailAddress = String.Empty;
                Name = String.Empty;
            }

            public string EmailAddress { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Saves a form: a mode of exactly "add" (case-sensitive) creates it, and any other value
        /// updates it. The steps run in a fixed order: validation, field change detection, list
        /// creation, permission grant, form item save, column sync, then workflow attachment. The
        /// form needs at least one CategoryList entry, because the first category's FieldList
        /// supplies the columns.
        /// </summary>
        public void AddForm(FormItem formItem, bool isHidden, string orderFields, string workflowGuid, string chosenWorkflowType, string chosenWorkflowName, string mode)
        {
            // An empty or null name stops the save before any SharePoint call.
            if (string.IsNullOrEmpty(formItem.Name))
            {
                throw new InvalidInput("Title is not set");
            }

            // The app-only context does the list and column work; CreateOrUpdateFormListItem opens
            // its own context for the form item.
            using (var clientContext = GetAppOnlyClientContext())
            {
                var newProductMasterId = Guid.Empty;

                // Only new forms are checked for a duplicate title and given a reference list name
                // that no existing list uses, which may carry a numeric suffix from
                // GetUniqueReferenceListName.
                if (mode == "add")
                {
                    var doesFormTitleExist = DoesFormTitleExist(formItem.Name);
                    if (doesFormTitleExist)
                    {
                        throw new InvalidInput("Form exists with this title");
                    }

                    // On Add, we want to make sure that ReferenceList is unique
                    formItem.ReferenceList = GetUniqueReferenceListName(formItem.ReferenceList);
                }

                // Changes are computed from the incoming FormItem before anything is written; they
                // supply DeletedFields and AddedFields for the column sync below.
                var formFieldChanges = new FormFieldChanges();
                formFieldChanges.ComputeChanges(formItem);

                var referenceListTitle = formItem.ReferenceList;

                // On add the id is cleared, so the workflow lookup below runs without an existing
                // list; the id is later replaced by the GUID of the list that is created.
                if (mode == "add")
                {
                    formItem.ReferenceListId = null;
                }

                // GetFormWorkFlow yields the list's workflow settings as an object or null; only
                // its workflowname is read below.
                var wfObject = GetFormWorkFlow(formItem.ReferenceListId);

                // Get version state of the reference list
                bool enableVersioning = true;
                bool enableContentApproval = true;
                // Versioning and content approval stay on for any named workflow except "email
                // notification", which is compared in lower case; no workflow or that notification
                // turns both off.
                if (string.IsNullOrEmpty(chosenWorkflowName) || chosenWorkflowName.ToLower() == "email notification")
                {
                    enableVersioning = false;
                    enableContentApproval = false;
                }

                var listCreationInfo = new ListCreationInfo
                {
                    Description = referenceListTitle,
                    ListTemplate = Zenlatro.Interchange.Core.Enums.ListTemplateType.GenericList,
                    QuickLaunch = Zenlatro.Interchange.Core.Enums.QuickLaunchOptions.Off,
                    Title = referenceListTitle,
                    Hidden = isHidden,
                    EnableVersioning = enableVersioning,
                    EnableContentApproval = enableContentApproval
                };

                // Returns the id of the created or updated list; this GUID becomes the form's
                // ReferenceListId and the target of the workflow attachment.
                newProductMasterId = ListServiceInstance.CreateOrUpdateList(listCreationInfo, referenceListTitle, clientContext);

                //2022-06-09, everyone requires contribute permission to submit the form #49747
                try
                {
                    // Any failure while granting contribute permission to everyone is logged, and
                    // the save goes on.
                    ListServiceInstance.EveryOneHasContributePermission(new List<string> { referenceListTitle }, CoreUtility.GetCurrentSiteId());
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error("ListService.EveryOneHasContributePermission:" + ex.Message);
                }

                // Set before CreateOrUpdateFormListItem so that the stored form item records the
                // real list GUID.
                formItem.ReferenceListId = newProductMasterId.ToString();

                // If the chosen workflow is already attached, it is not added again
                if (wfObject != null)
                {
                    // When the workflow already on the list has the chosen name, the name is
                    // cleared so the final step does not attach it a second time.
                    if (wfObject["workflowname"].ToString() == chosenWorkflowName)
                    {
                        chosenWorkflowName = string.Empty;
                    }
                }

                // The form item is saved before the columns change, so an error in the column sync
                // leaves the form item already written.
                CreateOrUpdateFormListItem(formItem, orderFields, mode);
                var list = ListServiceInstance.GetListByTitle(referenceListTitle, clientContext);
                // Content decides how columns change: an empty list can have its columns rebuilt,
                // while a list that holds submissions only loses deleted columns and gains added
                // ones.
                bool hasContent = ListHasContent(referenceListTitle, clientContext);
                // Get all of the fields on the form and recreate the list
                // Get new field metadata from form
                List<string> deletedFields = formFieldChanges.DeletedFields.Keys.ToList();

                var fieldService = new Zenlatro.Interchange.Services.Instructions.FieldService();

                // With no items, RemoveAnyFieldThatNeedsToBeRemoved receives the full field list
                // and the deleted names, and then a column is created for every field of the first
                // category.
                if (!hasContent)
                {
                    // Remove deleted list fields if form is not active/in use
                    fieldService.RemoveAnyFieldThatNeedsToBeRemoved(list, formItem.CategoryList[0].FieldList, clientContext, deletedFields);
                    // Create all fields 
                    if (formItem.CategoryList[0].FieldList != null)
                    {
                        foreach (var field in formItem.CategoryList[0].FieldList)
                        {
                            var siteColumn = SiteColumnCreationInfo.CreateListColumnInfo(field);
                            fieldService.CreateListColumn(siteColumn, list, clientContext);
                        }
                    }
                }
                else
                {
                    // Remove deleted list fields
                    fieldService.RemoveDeletedFields(list, clientContext, deletedFields);
                    // Create only new fields
                    if (formItem.CategoryList[0].FieldList != null)
                    {
                        // Only fields whose names appear in AddedFields get a new column; fields
                        // that already existed keep their current list column.
                        foreach (var field in formItem.CategoryList[0].FieldList)
                        {
                            if ((formFieldChanges.AddedFields.ContainsKey(field.Name)))
                            {
                                var siteColumn = SiteColumnCreationInfo.CreateListColumnInfo(field);
                                fieldService.CreateListColumn(siteColumn, list, clientContext);
                            }
                        }
                    }
                }

                // The workflow is attached last, using the same name for both name arguments; this
                // never happens for the email notification choice or for a name cleared above.
                if (!string.IsNullOrEmpty(chosenWorkflowName) && chosenWorkflowName.ToLower() != "email notification")
                {
                    WorkflowServiceInstance.AddWorkflowToList(newProductMasterId, chosenWorkflowName, chosenWorkflowName, null, null);
                }
            }
        }

        /// <summary>
        /// Reports whether the named list holds at least one item; the RowLimit of 1 fetches one
        /// row at most, so the cost does not grow with the size of the list.
        /// </summary>
        private bool ListHasContent(string listName, ClientContext ctx)
        {
            bool hasContent = false;
            var list = ListServiceInstance.GetListByTitle(listName, ctx);
            var camlQuery = new CamlQuery { ViewXml = "<View><RowLimit>1</RowLimit></View>" };
            var collListItem = list.GetItems(camlQuery);
            ctx.Load(collListItem);
            ctx.ExecuteQuery("FormService.ListHasContent");
            hasContent = collListItem.Any();

            return hasContent;
        }

        /// <summary>
        /// Writes the form's metadata into the central form list, adding an item or updating the
        /// matching one. Each value passes through ScanVulnerability with the loaded field
        /// collection before it is assigned, and a single final ExecuteQuery commits all the
        /// assignments.
        /// </summary>
        private void CreateOrUpdateFormListItem(FormItem formItem, string orderFields, string mode)
        {
            using (ClientContext clientContext = GetClientContext())
            {
                var web = GetWeb(clientContext, InterChangeKeys.IdsFormlist);
                var lists = web.Lists;
                // All lists of the web are loaded, and the form list is picked by its title,
                // compared without regard to case.
                var results = clientContext.LoadQuery(lists);
                web.Context.ExecuteQuery("FormService.CreateOrUpdateFormListItem");
                var oList = results.FirstOrDefault(folder => folder.Title.Equals(InterChangeKeys.IdsFormlist, StringComparison.InvariantCultureIgnoreCase));


                var fields = oList.Fields;
                // Fields are loaded because ScanVulnerability receives them along with each value.
                clientContext.Load(fields);
                clientContext.ExecuteQuery("FormService.CreateOrUpdateFormListItem(2)");

                // if ID exists
                ListItem oListItem = ListServiceInstance.GetListItemByFieldValuesAsText(formItem.Id, formItem.ReferenceList, oList, clientContext, false, "ReferenceList");
                // With no match a new form item is added; otherwise a second lookup, with the same
                // ReferenceList value and an empty id, must find no item other than the one being
                // updated, or AlreadyExistsException is thrown.
                if (oListItem == null)
                {
                    oListItem = oList.AddItem(new ListItemCreationInformation());
                }
                else
                {
                    // Must insure that ListItem with same title does not exist (except the one we are updating)
                    var oListItemtmp = ListServiceInstance.GetListItemByFieldValuesAsText("", formItem.ReferenceList, oList, clientContext, false, "ReferenceList");
                    if (oListItemtmp != null && oListItemtmp.Id != oListItem.Id)
                    {
                        throw new AlreadyExistsException("An item with that name already exists");
                    }
                }

                oListItem["Title"] = ScanVulnerability(formItem.Name, "Title", fields);
                // ReferenceList is written only on add, so an update never changes which list a
                // form points to.
                if (mode == "add")
                {
                    // cannot change reference list if it is in use
                    oListItem[InterChangeKeys.IdsReferencelist] = ScanVulnerability(formItem.ReferenceList, InterChangeKeys.IdsReferencelist, fields);
                }

                oListItem[InterChangeKeys.IdsOrderFields] = ScanVulnerability(orderFields, InterChangeKeys.IdsOrderFields, fields);
                // SiteId is written as the raw current site id and does not go through
                // ScanVulnerability.
                oListItem["SiteId"] = CoreUtility.GetCurrentSiteId();
                oListItem[InterChangeKeys.IdsFormDefinition] = ScanVulnerability(formItem.FormDefinition, InterChangeKeys.IdsFormDefinition, fields);
                oListItem[InterChangeKeys.IdsFormDescription] = ScanVulnerability(formItem.Description, InterChangeKeys.IdsFormDescription, fields);

                // The categories column is optional; when present it stores the Category of every
                // CategoryList entry joined with semicolons, e.g. Sales and Support become
                // "Sales;Support".
                var doesCategoriesColumnExist = DoesCategoriesColumnExist();
                if (doesCategoriesColumnExist)
                {
                    oListItem[InterChangeKeys.IdsFormCategories] = ScanVulnerability(string.Join(";", formItem.CategoryList.Select(x => x.Category)), InterChangeKeys.IdsFormCategories, fields);
                }

                oListItem[InterChangeKeys.IdsFormPostback] = ScanVulnerability(formItem.Postback, InterChangeKeys.IdsFormPostback, fields);
                oListItem[InterChangeKeys.IdsFormRestrictions] = ScanVulnerability(formItem.FormRestrictions, InterChangeKeys.IdsFormRestrictions, fields);
                oListItem[InterChangeKeys.IdsActionButtonText] = ScanVulnerability(formItem.ActionButtonText, InterChangeKeys.IdsActionButtonText, fields);
                oListItem[InterChangeKeys.IdsFormWorkflow] = ScanVulnerability(formItem.Workflow, InterChangeKeys.IdsFormWorkflow, oList.Fields);
                oListItem[InterChangeKeys.IdsReferenceListId] = ScanVulnerability(formItem.ReferenceListId, InterChangeKeys.IdsReferenceListId, oList.Fields);

                // Nothing is saved before this ExecuteQuery; if it fails, the cache update below
                // is not reached.
                oListItem.Update();
                web.Context.ExecuteQuery("FormService.CreateOrUpdateFormListItem(3)");

                // After the save, the cache entry mapping ReferenceListId to form name is
                // refreshed, so lookups from list id to form title see the current name.
                CacheFormItem(InterChangeKeys.ReferenceListIdToFormTitleCacheKey, formItem.ReferenceListId, formItem.Name);
            }
        }

        /// <summary>
        /// Stores a value under a key built from the cache name, the item key and the current site
        /// and web ids, which gives each site and web its own entry. An existing entry is removed
        /// before the add, so the call overwrites.
        /// </summary>
        private static void CacheFormItem(string cacheName, string formItemKey, string formItemValue)
        {
            var cacheKey = InterChangeKeys.GetFormItemsCacheKey(cacheName, formItemKey, CoreUtility.GetPipedSiteIdWebId());
            var fromItemsysn = AppManager.Caching.Get<string>(cacheKey);
            if (fromItemsysn == null)
            {
                AppManager.Caching.Add(cacheKey, formItemValue);
            }
            else
            {
                AppManager.Caching.Remove(cacheKey);
                AppManager.Caching.Add(cacheKey, formItemValue);
            }
        }

        /// <summary>
        /// Reads the value that CacheFormItem stored for the same cache name and key in the current
        /// site and web; null when nothing is cached.
        /// </summary>
        private static string GetFormItemFromCache(string cacheName, string formItemKey)
        {
            var cacheKey = InterChangeKeys.GetFormItemsCacheKey(cacheName, formItemKey, CoreUtility.GetPipedSiteIdWebId());
            return AppManager.Caching.Get<string>(cacheKey);
        }

        /// <summary>
        /// Cuts descriptions longer than 250 characters to 247 characters plus "...", exactly 250
        /// in total; e.g. a 300-character text keeps characters 0 to 246 and gains the ellipsis.
        /// </summary>
        private static string TruncateDescription(string formDescription)
        {
            if (formDescription.Length > 250)
            {
                formDescription = formDescription.Substring(0, 247) + "...";
            }
            return formDescription;
        }

        /// <summary>
        /// Returns the number of items in a list and reads SharePoint only on a cache miss. The
        /// count is cached as a string per list name and site/web; an empty name returns 0 without
        /// any call, and a cached value that cannot be parsed yields 0 from TryParse.
        /// </summary>
        private int GetItemCount(string listName)
        {
            int spItemCount = 0;
            if (string.IsNullOrEmpty(listName))
                return spItemCount;

            var cacheKey = InterChangeKeys.GetFormItemCountCacheKey(listName, CoreUtility.GetPipedSiteIdWebId());
            var spCount = AppManager.Caching.Get<string>(cacheKey);

            if (string.IsNullOrEmpty(spCount))
            {
                // Get Item count from SP
                using (ClientContext clientContext = GetClientContext())
                {
                    var web = GetWeb(clientContext, listName);
                    var list = web.Lists.GetByTitle(listName);
                    // Only ItemCount is requested, so none of the list's items are fetched.
                    clientContext.Load(list, item => item.ItemCount);
                    clientContext.ExecuteQuery("FormService.GetItemCount");
                    spItemCount = list.ItemCount;

                    // Cache item count
                    AppManager.Caching.Add(cacheKey, spItemCount.ToString());
                }
            }
            else
            {
                // Get item count from cache
                int.TryParse(spCount, out spItemCount);
            }

            return spItemCount;
        }

        /// <summary>
        /// Builds a FormItem from the form list item with the given id. The named fields are
        /// requested explicitly, with Categories added only when the form list has that column;
        /// text fields missing on the item become empty strings, while Created is read without a
        /// null check.
        /// </summary>
        public FormItem GetFormMetaData(int Id)
        {
            var model = new FormItem();

            using (ClientContext clientContext = GetClientContext())
            {
                var web = GetWeb(clientContext, InterChangeKeys.IdsFormlist);
                var lists = web.Lists;
                var results = clientContext.LoadQuery(lists);
                web.Context.ExecuteQuery("FormService.GetFormMetaData");
                var oList = results.FirstOrDefault(folder => folder.Title.Equals(InterChangeKeys.IdsFormlist, StringComparison.InvariantCultureIgnoreCase));

                var oListItem = oList.GetItemById(Id);

                clientContext.Load(oListItem, item => item.Id, item => item.DisplayName, item => item["Created"], item => item["FormDefinition"], item => item["FormDescription"], item => item["PostBack"], item => item["FormRestrictions"], item => item["ActionButtonText"], item => item["Workflow"], item => item["ReferenceList"], item => item["ReferenceListId"], item => item["ColumnOrder"]);
                // The extra Load for Categories is queued before the single ExecuteQuery, so both
                // sets of fields arrive in one round trip.
                var doesCategoriesColumnExist = DoesCategoriesColumnExist();
                if (doesCategoriesColumnExist)
                {
                    clientContext.Load(oListItem, item => item["Categories"]);
                }
                clientContext.ExecuteQuery("FormService.GetFormMetaData(2)");

                model.Id = oListItem.Id.ToString();
                model.Name = oListItem.DisplayName;
                model.Description = oListItem["FormDescription"]?.ToString() ?? "";
                model.CreatedDate = oListItem["Created"].ToString();
                model.FormDefinition = oListItem["FormDefinition"]?.ToString() ?? "";
                model.Postback = oListItem["PostBack"]?.ToString() ?? "";
                model.FormRestrictions = oListItem["FormRestrictions"]?.ToString() ?? "";
                model.ActionButtonText = oListItem["ActionButtonText"]?.ToString() ?? "";
                model.Workflow = oListItem["Workflow"]?.ToString() ?? "";
                model.ReferenceList = oListItem["ReferenceList"]?.ToString() ?? "";
                model.ReferenceListId = oListItem["ReferenceListId"]?.ToString() ?? "";
                model.ColumnOrder = oListItem["ColumnOrder"]?.ToString() ?? "";

                // Each taxonomy value becomes a SelectedTaxonomyNode with its label, term GUID and
                // WssId; without a Categories value, SelectedCategories is null rather than an
                // empty set.
                if (doesCategoriesColumnExist && oListItem["Categories"] != null)
                {
                    var taxonomyFieldValueCollection = (TaxonomyFieldValueCollection)oListItem["Categories"];
                    var selectedNodes = new SelectedTaxonomyNodes();
                    foreach (TaxonomyFieldValue val in taxonomyFieldValueCollection)
                    {
                        var thisNode = new SelectedTaxonomyNode
                        {
                            Label = val.Label,
                            TermGuid = val.TermGuid,
                            WssId = val.WssId
                        };
                        selectedNodes.SelectedNodes.Add(thisNode);
                    }

                    model.SelectedCategories = selectedNodes;
                }
                else
                {
                    model.SelectedCategories = null;
                }
            }

            return model;
        }

        /// <summary>
        /// Looks through the form list's fields, as returned by AppDalService.GetFields, for one
        /// named "categories" in any letter case; the loop does not stop early, but any match makes
        /// the result true. GetFormMetaData and CreateOrUpdateFormListItem call this on each read
        /// or write.
        /// </summary>
        public bool DoesCategoriesColumnExist()
        {
            var fields = AppDalService.GetFields(InterChangeKeys.IdsFormlist, "", "author");
            bool doesCategoriesColumnExist = false;
            foreach (TemplateField field in fields)
            {
                if (field.Name.ToLower() == "categories")
                {
                    doesCategoriesColumnExist = true;
                }
            }
            return doesCategoriesColumnExist;
        }

        /// <summary>
        /// Collects the AssignedTo value of every task of every workflow instance on one list item.
        /// Duplicate assignees are kept; any exception is caught and the names gathered so far are
        /// returned, so callers get a possibly shorter list instead of an exception.
        /// </summary>
        public IEnumerable<string> GetPendingApprovalByUser(Guid listId, int listItemId, string siteId = "")
        {
            var pendingApprovals = new List<string>();
            try
            {
                List<MappingWorkflowInstance> results = WorkflowServiceInstance.GetWorkflowInstancesForListItem(listId, listItemId, siteId);
                if (results != null)
                {
                    foreach (var instance in results)
                    {
                        List<WorkflowTaskItemResponse> tasks = WorkflowServiceInstance.GetAllTasksByInstance(instance.Id, 0, true, "");
                        if (tasks != null)
                        {
                            foreach (var task in tasks)
                            {
                                pendingApprovals.Add(task.AssignedTo);
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {

            }

            return pendingApprovals;
        }

        /// <summary>
        /// Looks up submission data by form name; Guid.Empty marks the list id as not given for the
        /// four-argument overload.
        /// </summary>
        public FormDataSubmission GetFormItemData(string formName, int formItemId, string siteId)
        {
            return GetFormItemData(formName, formItemId, Guid.Empty, siteId);
        }

        /// <summary>
        /// Looks up submission data by list id, passing an empty name and an empty site id to the
        /// four-argument overload.
        /// </summary>
        private FormDataSubmission GetFormItemData(Guid listId, int formItemId)
        {
            return GetFormItemData(string.Empty, formItemId, listId, string.Empty);
        }

        /// <summary>
        /// Returns the submitter's id and falls back to the current user's id when the submission
        /// is not found or has no SubmittedById; the current user is read first in both cases.
        /// </summary>
        public string GetSubmitterId(Guid listId, int formItemId)
        {
            string submitterId = GetCurrentUser().Id.ToString();
            var model = GetFormItemData(listId, formItemId);

            if (model?.SubmittedById != null && !string.IsNullOrEmpty(model.SubmittedById))
            {
                submitterId = model.SubmittedById;
            }

            return submitterId;
        }

        /// <summary>
        /// Converts a submitted value to display text. Arrays must be string arrays for the cast
        /// and are joined with commas, e.g. {"a","b"} becomes "a,b"; other values use ToString with
        /// each newline turned into an HTML line break.
        /// </summary>
        private static string GetFieldValues(object field)
        {
            string fieldvalue;
            TraceEvents.Log.Debug("before FormService.GetFieldValues - field type check");
            if (field.GetType().IsArray)
            {
                TraceEvents.Log.Debug("before FormService.GetFieldValues - field type is array");
                string[] subFieldValues = (string[])field;
                fieldvalue = string.Join(",", subFieldValues);
            }
            else
            {
                TraceEvents.Log.Debug("before FormService.GetFieldValues - field type is not an array");
                fieldvalue = field.ToString().Replace("\n", "<br />");
            }
            TraceEvents.Log.Debug("before FormService.GetFieldValues - fieldValue = " + fieldvalue);
            return fieldvalue;
        }

        /// <summary>
        /// Picks the address to mail a user: Email when it is set, otherwise the part of LoginName
        /// after the last '|', e.g. "x|y|z" gives "z", or the whole login name when it has no '|'.
        /// ListToCSVAsync repeats this rule inline.
        /// </summary>
        private static string GetEmailForCurrentUser(MappingUser emailUser)
        {
            string emailUnparsed = emailUser.LoginName;
            string email = string.Empty;
            //check email first
            if (!string.IsNullOrEmpty(emailUser.Email))
            {
                email = emailUser.Email;
            }
            else
            {
                //try login name
                if (emailUnparsed.Contains("|"))
                {
                    var element = emailUnparsed.Split('|');
                    email = element[element.Length - 1];
                }
                else
                {
                    email = emailUnparsed;
                }
            }
            return email;
        }

        /// <summary>
        /// Queues a CSV download request instead of building the file. A row in the submissions
        /// list records the form, the requesting user as JSON, Processed 0 and ProcessStatus
        /// Pending, which is what GetPendingFormSubmissionsAsync selects. Returns the address the
        /// download link will be mailed to.
        /// </summary>
        public string QueueDownloadFormSubmissions(string formName)
        {
            using (ClientContext clientContext = GetClientContext())
            {
                var web = GetWeb(clientContext, InterChangeKeys.IdsFormSubmissionslist);
                var lists = web.Lists;
                var results = clientContext.LoadQuery(lists);
                web.Context.ExecuteQuery("FormService.QueueDownloadFormSubmissions");
                var oList = results.FirstOrDefault(folder => folder.Title.Equals(InterChangeKeys.IdsFormSubmissionslist, StringComparison.InvariantCultureIgnoreCase));

                var oListItem = oList.AddItem(new ListItemCreationInformation());
                // The form is resolved by name; its Id and ReferenceList fill FormID and FormName.
                var model = GetFormMetaData(formName, Guid.Empty);
                oListItem["Title"] = model.Name;
                oListItem["SiteId"] = CoreUtility.GetPipedSiteIdWebIdForCurrentSite();
                oListItem["FormName"] = model.ReferenceList;
                oListItem["FormID"] = model.Id;
                // Request rows carry SubmissionID 0, which GetPendingFormSubmissionsAsync reads
                // back as the string "0".
                oListItem["SubmissionID"] = 0;
                oListItem["Processed"] = 0;
                oListItem["ProcessStatus"] = "Pending";
                oListItem["ProcessType"] = "senddownloadlink";
                // The user comes from session state under InterChangeKeys.CurrentUser; the same
                // object is serialized into the row and used for the returned address.
                MappingUser emailUser = AppManager.SessionState.Get<MappingUser>(InterChangeKeys.CurrentUser);
                oListItem["DownloaderUser"] = JsonConvert.SerializeObject(emailUser);
                oListItem.Update();
                web.Context.ExecuteQuery("FormService.QueueDownloadFormSubmissions(2)");
                return GetEmailForCurrentUser(emailUser);
            }
        }

        /// <summary>
        /// Builds a CSV of a form's submissions, writes it to the temp upload folder and mails the
        /// downloader a link to it. All the work, including the SharePoint queries, the file write
        /// and the email send, runs synchronously before the single await, which only reapplies the
        /// HTTP context and returns the address used.
        /// </summary>
        public async Task<string> ListToCSVAsync(string formName, MappingUser downloaderUser, string siteId)
        {
            if (downloaderUser == null)
                throw new ArgumentNullException("downloaderUser");

            StringBuilder result = new StringBuilder();
            // All workflow tasks are fetched once and then filtered per row by list id and item
            // id.
            var tasks = WorkflowServiceInstance.GetAllTasks();

            using (ClientContext clientContext = GetClientContext())
            {
                // Without a site id, the current site collection's id resolves the list GUID and
                // the web is found by list name; with one, both use that site id.
                var formListId = string.IsNullOrEmpty(siteId) ? Guid.Parse(GetFormGuid(formName, clientContext.Site.Id.ToString())) : Guid.Parse(GetFormGuid(formName, siteId));
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(clientContext, formName) : GetWebById(clientContext, siteId);
                var oList = web.Lists.GetByTitle(formName);
                // One query with a row limit of 5000 returns at most 5000 submissions.
                CamlQuery camlQuery = new CamlQuery
                {
                    ViewXml = "<View><RowLimit>5000</RowLimit></View>"
                };
                var collListItem = oList.GetItems(camlQuery);
                clientContext.Load(collListItem);
                clientContext.ExecuteQuery("FormService.ListToCSVAsync");

                var fields = AppDalService.GetFields(formName, siteId, "author");
                // Columns whose names equal a cleaned workflow name are left out of both the
                // header and the rows, so header and data columns stay aligned.
                var workflowNames = GetWorkflowNames();
                //column header
                result.Append("id");
                result.Append(",");
                result.Append("Submitted By");
                result.Append(",");
                result.Append("Submitted Date");
                // Every header name is quoted; a name that contains a quote or a comma also has
                // its quotes doubled, so Size "L" becomes "Size ""L""".
                foreach (var field in fields.Where(fld => !workflowNames.Contains(fld.Name)))
                {                
                    result.Append(",");
                    var value = field.Name;
                    if (value.IndexOfAny(new[] { '"', ',' }) != -1)
                    {
                        result.AppendFormat("\"{0}\"", value.Replace("\"", "\"\""));
                    }
                    else
                    {
                        result.Append(String.Concat("\"", value, "\""));
                    }
                }
                result.Append(",");
                result.Append("Status");
                result.Append(",");
                result.Append("Approvals");
                result.AppendLine();

                foreach (ListItem oListItem in collListItem)
                {
                    // Author is read as a user lookup, and its display name fills the Submitted By
                    // column.
                    var submittedBy = oListItem["Author"] as FieldUserValue;
                    // This is a deferred query, so it is evaluated again each time it is
                    // enumerated or First is called on it.
                    var itemTasks = tasks.Where(task => task.ListId == formListId && task.ItemId == oListItem.Id);
                    //row data
                    result.Append(String.Format("\"{0}\"", oListItem.Id));
                    result.Append(",");
                    result.Append(String.Concat("\"", submittedBy.LookupValue, "\""));
                    result.Append(",");
                    result.Append(String.Format("\"{0}\"", oListItem["Created"]));                    
                    foreach (var field in fields.Where(fld => !workflowNames.Contains(fld.Name)))
                    {                     
                        result.Append(",");                        
                        string value = "";
                        // A null value leaves an empty quoted cell.
                        if (oListItem[field.Id] != null)
                        {                            
                            // Multi-value fields arrive as object arrays and are joined with
                            // semicolons.
                            if (oListItem[field.Id].GetType().IsArray)
                            {
                                List<string> multiValues = new List<string>();
                                foreach (var val in (object[])oListItem[field.Id])
                                {
                                    multiValues.Add(val.ToString());
                                }

                                value = string.Join(";", multiValues);
                            }
                            else if (oListItem[field.Id].ToString().Contains("://") && oListItem[field.Id].ToString().Contains(";"))
                            {
                                //csv escape url
                                List<string> multiValues = new List<string>();
                                var links = oListItem[field.Id].ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var url in links)
                                {
                                    multiValues.Add(Uri.EscapeUriString(url));
                                }
                                value = string.Join(";", multiValues);
                            }
                            else
                            {
                                DateTime datetimevalue;
                                // Any remaining value that DateTime.TryParse accepts under the
                                // current culture is rewritten as MM/dd/yyyy, which drops any time
                                // part; other values keep their ToString text.
                                value = oListItem[field.Id] != null ? DateTime.TryParse(oListItem[field.Id].ToString(), out datetimevalue) ? datetimevalue.ToString("MM/dd/yyyy") : oListItem[field.Id].ToString() : "";
                            }
                        }

                        // Quotes inside a cell are doubled only when the value holds a quote or a
                        // comma; every cell is wrapped in quotes either way.
                        if (value.IndexOfAny(new[] { '"', ',' }) != -1)
                        {
                            result.AppendFormat("\"{0}\"", value.Replace("\"", "\"\""));
                        }
                        else
                        {
                            result.Append(String.Concat("\"", value, "\""));
                        }
                    }

                    // _ModerationStatus holds the numeric moderation state; Enum.Parse turns it
                    // into the SPModerationStatusType name, and Denied is reported as Rejected.
                    string status = Enum.Parse(typeof(SPModerationStatusType), oListItem["_ModerationStatus"].ToString()).ToString();
                    if (status.ToLower() == "denied")
                    {
                        // When denied, this should be marked rejected
                        status = "Rejected";
                    }
                    result.Append(",");
                    result.Append(String.Concat("\"", status, "\""));

                    // All approvals share one quoted cell: each approved task adds
                    // "AssignedTo;LastModifiedDate", with a comma before it unless it is the first
                    // task in the item's task sequence.
                    result.Append(",");
                    result.Append("\"");
                    foreach (var itemTask in itemTasks)
                    {
                        if (itemTask.TaskOutcome.ToLower() == "approved")
                        {
                            if (itemTasks.First() != itemTask)
                            {
                                result.Append(",");
                            }
                            result.Append(itemTask.AssignedTo);
                            result.Append(";");
                            result.Append(itemTask.LastModifiedDate);
                        }
                    }
                    result.Append("\"");

                    result.AppendLine();
                }

            }

            // A new GUID in the file name keeps downloads of the same form from overwriting each
            // other.
            Guid miliseconds = Guid.NewGuid();
            var guidStr = miliseconds.ToString();
            var filename = formName + "-" + guidStr + ".csv";

            // HttpContext.Current must be available here, so this runs on the request thread; the
            // link keeps the current request's scheme and host and replaces its path and query
            // with the download action.
            var curContext = HttpContext.Current;
            var requestUrl = curContext.Request.Url.ToString();
            string newPath = "/FormsReporting/FormDownload?fileName=" + filename;
            // With a site id the link also carries it, e.g.
            // /FormsReporting/FormDownload?fileName=Orders-<guid>.csv&siteId=<id>.
            if(!string.IsNullOrEmpty(siteId))
            {
                newPath += "&siteId=" + siteId;
            }           
            requestUrl = requestUrl.Replace(curContext.Request.Url.PathAndQuery, newPath);
            //Email sending
            var emailUser = downloaderUser;
            string emailUnparsed = emailUser.LoginName;
            string name = emailUser.Title;
            string email = string.Empty;
            //check email first
            if (!string.IsNullOrEmpty(emailUser.Email))
            {
                email = emailUser.Email;
            }
            else
            {
                //try login name
                if (emailUnparsed.Contains("|"))
                {
                    var element = emailUnparsed.Split('|');
                    email = element[element.Length - 1];
                }
                else
                {
                    email = emailUnparsed;
                }
            }
            // The mail template's {Name} and {Url} tokens receive the user's Title and the
            // download link by plain string replacement.
            Dictionary<string, string> tokenMapping = new Dictionary<string, string>()
            {
                {"{Name}", name },
                {"{Url}", requestUrl }
            };

            // The file name goes through GetPathInsideFolder, so a form name that would lead
            // outside TempUploadPath raises InvalidInput before anything is written.
            System.IO.File.WriteAllText(GetPathInsideFolder(AppSettings.TempUploadPath, filename), result.ToString());
            // The template is read from a fixed path under the application's physical root.
            string emailHtmlPath = HostingEnvironment.ApplicationPhysicalPath + "Areas\\FormsReporting\\Views\\Mail\\form-data.html";
            string html = System.IO.File.ReadAllText(emailHtmlPath);
            foreach (var key in tokenMapping.Keys)
            {
                html = html.Replace(key, tokenMapping[key]);
            }
            var emailManager = new EmailManager();
            TraceEvents.Log.Debug("FormService.ListToCSVAsync() - GetSystemEmail - SiteId Param = " + siteId);
            // The sender address is looked up per site id, and an empty site id is passed on
            // unchanged.
            var from = ConfigurationServiceInstance.GetSystemEmail(siteId);
            emailManager.Send(email, from, "Form Report Download", html, null);

            // On the worker thread, Task.Run reapplies the HTTP context through SetHttpContext and
            // then returns the recipient address.
            return await Task.Run(() =>
            {
                SetHttpContext();
                return email;
            });
        }

        /// <summary>
        /// Resolves a file name inside a base folder and rejects any result outside it. An empty
        /// base means the current directory, and a trailing separator is added so that a sibling
        /// such as C:\temp2 cannot pass as inside C:\temp. E.g. base C:\temp with "..\x.csv"
        /// resolves to C:\x.csv, which does not start with C:\temp\, so InvalidInput is thrown; the
        /// comparison ignores case.
        /// </summary>
        private static string GetPathInsideFolder(string baseFolder, string fileName)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidInput("Invalid file name");
            }
            return fullPath;
        }

        /// <summary>
        /// Requests the items of the named list whose ReferenceListId text equals listId, at most
        /// 100 of them. The collection is not loaded here: the caller must Load it and call
        /// ExecuteQuery on the same context before reading it.
        /// </summary>
        private ListItemCollection GetFormDataByListId(string formName, string listId, ClientContext ctx)
        {
            var web = GetWeb(ctx, formName);
            var lists = web.Lists;
            var results = ctx.LoadQuery(lists);
            web.Context.ExecuteQuery("FormService.GetFormDataByListId");
            var oList = results.FirstOrDefault(folder => folder.Title.Equals(formName, StringComparison.InvariantCultureIgnoreCase));
            var camlQuery = new CamlQuery { ViewXml = "<View><Query><Where><Eq><FieldRef Name='ReferenceListId'></FieldRef><Value Type='Text'>" + listId + "</Value></Eq></Where></Query><RowLimit>100</RowLimit></View>" };
            return oList.GetItems(camlQuery);
        }

        /// <summary>
        /// Returns a list's GUID as text, cached per form name and site id. On a miss, every list
        /// of the web with that site id is loaded and the one titled formName, in any case,
        /// supplies the id; later calls skip SharePoint.
        /// </summary>
        public string GetFormGuid(string formName, string siteId)
        {
            var cacheKey = InterChangeKeys.GetFormGuidCacheKey(formName, siteId);
            string formId = AppManager.Caching.Get<string>(cacheKey);
            if (formId == null)
            {
                using (ClientContext clientContext = GetClientContext())
                {
                    var web = GetWebById(clientContext, siteId);
                    var lists = web.Lists;
                    var results = clientContext.LoadQuery(lists);
                    web.Context.ExecuteQuery("FormService.GetFormGuid");
                    var oList = results.FirstOrDefault(folder => folder.Title.Equals(formName, StringComparison.InvariantCultureIgnoreCase));

                    formId = oList.Id.ToString();
                }

                AppManager.Caching.Add(cacheKey, formId);
            }

            return formId;
        }

        /// <summary>
        /// Builds the form categories object, including any selected categories
        /// </summary>
        public JObject GetFormCategories(ITermStoreService termStoreService, SelectedTaxonomyNodes selectedNodes = null)
        {
            // The defaults describe an empty single-choice picker, and later steps overwrite
            // whatever the metadata or a selection can fill. UniqueId is a GUID without dashes, 32
            // hex digits.
            JObject o = new JObject();
            var uniqueId = Guid.NewGuid();
            o["UniqueId"] = uniqueId.ToString().Replace("-", "");
            o["SelectedTerms"] = null;
            o["IsMultiChoice"] = false;
            o["MappingTermSet"] = null;
            o["GroupId"] = "";
            o["SelectedTermsJSON"] = "{ \"SelectedNodes\": [] }";
            o["SelectedTermsDisplay"] = "";

            // Multi-choice and open state come from the Categories field's schema; IsTermSetOpen
            // is first set to false and then replaced.
            var fieldMetaData = GetTaxonomyFieldMetaData(termStoreService);
            o["IsTermSetOpen"] = false;
            o["IsMultiChoice"] = fieldMetaData.AllowMultipleValues;
            o["IsTermSetOpen"] = fieldMetaData.Open;

            // Both ids must be GUID text; if the field metadata left them unset, the Guid
            // constructor throws before the term store is queried.
            Guid sspId = new Guid(fieldMetaData.SspId);
            Guid termSetId = new Guid(fieldMetaData.TermSetId);

            var mts = termStoreService.GetSiteCollectionTermStoreTermSet(sspId, termSetId);

            // Without a term set, MappingTermSet stays null.
            if (mts != null)
            {
                o["MappingTermSet"] = JObject.FromObject(mts);
            }


            // A selection fills three views of the same terms: the node array, the serialized
            // SelectedTaxonomyNodes, and the labels joined by "; ", e.g. "Finance; HR".
            if (selectedNodes?.SelectedNodes != null && selectedNodes.SelectedNodes.Count > 0)
            {

                o["SelectedTerms"] = JArray.FromObject(selectedNodes.SelectedNodes.ToArray());
                o["SelectedTermsJSON"] = JsonConvert.SerializeObject(selectedNodes, Newtonsoft.Json.Formatting.None);
                var s = selectedNodes.SelectedNodes.Select(t => t.Label).ToArray();
                o["SelectedTermsDisplay"] = string.Join("; ", s);
            }

            return o;
        }

        /// <summary>
        /// Reads the schema of the form list's Categories field and copies its taxonomy settings
        /// into a TaxonomyField. Only taxonomy single or multi fields are read; parse errors and
        /// missing properties are logged and the partly filled model is still returned, so callers
        /// may receive empty ids.
        /// </summary>
        private Zenlatro.Interchange.Core.Entities.Instructions.TaxonomyField GetTaxonomyFieldMetaData(ITermStoreService termStoreService)
        {
            var model = new Zenlatro.Interchange.Core.Entities.Instructions.TaxonomyField();
            XElement el = null;
            var formList = InterChangeKeys.IdsFormlist;
            using (ClientContext clientContext = GetClientContext())
            {
                var web = GetWeb(clientContext, formList);
                var lists = web.Lists;
                var results = clientContext.LoadQuery(lists);
                web.Context.ExecuteQuery("FormService.GetTaxonomyFieldMetaData");
                var oList = results.FirstOrDefault(folder => folder.Title.Equals(formList, StringComparison.InvariantCultureIgnoreCase));

                // The field is looked up by internal name or title, and it is loaded with its
                // SchemaXml in one further query.
                var field = oList.Fields.GetByInternalNameOrTitle("Categories");
                clientContext.Load(field);
                clientContext.ExecuteQuery("FormService.GetTaxonomyFieldMetaData(2)");

                if (field.TypeAsString == "TaxonomyFieldType" || field.TypeAsString == "TaxonomyFieldTypeMulti")
                {
                    if (field != null && field.SchemaXml.Trim().Length > 0)
                    {
                        try
                        {
                            el = XElement.Parse(field.SchemaXml);
                        }
                        catch (Exception)
                        {
                            TraceEvents.Log.Error(String.Format("GetTaxonomyFieldMetaData: Field {0} SchemaXml failed to parse.", field.Id));
                        }
                    }

                    if (el != null)
                    {
                        // The schema's own Type attribute is checked against the same two taxonomy
                        // types before any value is read from it.
                        if (el.Attribute("Type") != null && (el.Attribute("Type").Value.Equals("TaxonomyFieldType") || el.Attribute("Type").Value.Equals("TaxonomyFieldTypeMulti")))
                        {
                            try
                            {
                                // SourceID and Mult are attributes of the Field element, while
                                // TermSetId, Open and SspId sit in the customization property list
                                // read by GetSchemaXmlPropertyValue. Mult and Open are true only
                                // for the text "true" in any case.
                                model.SourceID = GetXElementAttributeValue(el, "SourceID");
                                model.AllowMultipleValues = GetXElementAttributeValue(el, "Mult").Equals("true", StringComparison.InvariantCultureIgnoreCase);
                                model.TermSetId = GetSchemaXmlPropertyValue(el, "TermSetId");
                                model.Open = GetSchemaXmlPropertyValue(el, "Open").Equals("true", StringComparison.InvariantCultureIgnoreCase);
                                model.SspId = GetSchemaXmlPropertyValue(el, "SspId");
                            }
                            catch (Exception)
                            {
                                TraceEvents.Log.Error(String.Format("GetTaxonomyFieldMetaData: Field {0} SchemaXml missing required property.", field.Id));
                            }
                        }
                    }
                    else
                    {
                        TraceEvents.Log.Error(String.Format("AuthorController.Snippet: Field {0} SchemaXml is null.", field.Id));
                    }
                }

                return model;
            }
        }

        /// <summary>
        /// Returns the term set configured on the Categories field; the same GUID requirement as in
        /// GetFormCategories applies.
        /// </summary>
        public MappingTermSet GetTermSetFromTermStore(ITermStoreService termStoreService)
        {
            var model = GetTaxonomyFieldMetaData(termStoreService);
            var sspId = new Guid(model.SspId);
            var termSetId = new Guid(model.TermSetId);
            return termStoreService.GetSiteCollectionTermStoreTermSet(sspId, termSetId);
        }

        /// <summary>
        /// Returns an attribute's value, or an empty string when the element or the attribute is
        /// missing.
        /// </summary>
        private string GetXElementAttributeValue(XElement el, string attrName)
        {
            var a = "";
            if (el?.Attribute(attrName) != null)
            {
                a = el.Attribute(attrName).Value;
            }

            return a;
        }

        /// <summary>
        /// Finds a Property whose Name text equals propertyName under Customization/ArrayOfProperty
        /// and returns the text of its sibling Value, so Name SspId yields the SspId value. No
        /// match gives an empty string; a matching Property without a Value throws, and the
        /// caller's catch logs it.
        /// </summary>
        private static string GetSchemaXmlPropertyValue(XElement el, string propertyName)
        {
            string propertyValue = string.Empty;
            XElement p = el?.XPathSelectElement("./Customization/ArrayOfProperty/Property/Name[text()='" + propertyName + "']");
            if (p != null)
            {
                propertyValue = p.Parent.Element("Value").Value;
            }

            return propertyValue;
        }

        /// <summary>
        /// Searches the site user information list and keeps only users who belong to one of the
        /// groups authorized for reporting. The search text is trimmed and matched as a substring
        /// of Title or EMail, and each candidate then costs one EnsureUser round trip to read its
        /// groups. Errors are logged and rethrown.
        /// </summary>
        public List<FormUser> GetSiteUsers(string searchText)
        {
            searchText = string.IsNullOrEmpty(searchText) ? string.Empty : searchText.Trim();

            var siteUsers = new List<FormUser>();
            // Get SiteUserInfoList
            try
            {
                using (ClientContext clientContext = GetClientContext())
                {
                    var web = GetWeb(clientContext);
                    var list = web.SiteUserInfoList;

                    //2023-09-12 #54422 only get the users from the authorized groups for reporting
                    var authorizedGroups = ConfigurationServiceInstance.GetAuthorizedGroupsForReporting();
                    var expressions = new List<Expression>();

                    var query = new CamlQuery();
                    var criteria = new CamlQueryCriteria();

                    if (!string.IsNullOrEmpty(searchText))
                    {
                        expressions.Add(
                            Expression.Or(new Expression[]
                            {
                                new StringPropertyExpression("Title").Contains(searchText),
                                    new StringPropertyExpression("EMail").Contains(searchText)
                            })
                        );
                    }

                    criteria.Filter = Expression.And(expressions);
                    // CamlQueryRequestBuilder turns the criteria into view XML with a row limit of
                    // 1000.
                    CamlQueryRequest camlQueryRequest = CamlQueryRequestBuilder.Build(criteria, 1000);
                    query.ViewXml = camlQueryRequest.QueryText;
                    IEnumerable<ListItem> userCollection = clientContext.LoadQuery(list.GetItems(query));
                    clientContext.ExecuteQuery("FormService.GetSiteUsers");

                    foreach (ListItem user in userCollection)
                    {
                        var email = user["EMail"]?.ToString() ?? "";
                        var title = user["Title"].ToString();
                        //2021-05-21 Fixed an issue where AD users was within field EMail, but there was a extra system user without EMail in SiteUserInfoList - duplicated user.
                        if (!string.IsNullOrEmpty(email) && !title.Contains(@"\"))
                        {
                            // Only users with an email and no backslash in Title reach this
                            // lookup; EnsureUser resolves each of them by title.
                            var groupUsers = web.EnsureUser(title);
                            clientContext.Load(groupUsers);
                            clientContext.Load(groupUsers.Groups);
                            clientContext.ExecuteQuery("FormService.GetSiteUsers(2)");

                            var groupMemberOf = groupUsers.Groups.Cast<Microsoft.SharePoint.Client.Group>().Select(g => g.Title).ToList();
                            // Group titles are compared exactly; the first authorized group found
                            // adds the user once and ends the check.
                            foreach(var g in authorizedGroups)
                            {
                                if (groupMemberOf.Contains(g))
                                {                                    
                                    siteUsers.Add(new FormUser { Title = title, Email = email, Id = user.Id });
                                    break;
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                //We have encountered errors while executing search for the SP users info list
                TraceEvents.Log.Error("Error while executing GetSiteUsers: " + ex.Message);
                throw;
            }

            return siteUsers;
        }

        /// <summary>
        /// Gets the users from the SharePoint site user information list by email
        /// </summary>
        /// <param name="emails">Collection of email addresses of users</param>
        /// <returns>
        /// List of site users mapping (for each user with email address
        /// matched with those provided in the <paramref name="emails"/> parameter)
        /// </returns>
        public List<FormUser> GetSiteUsersByEmail(string[] emails)
        {

            // Unlike GetSiteUsers, no group membership is checked; a null array returns an empty
            // list without any query.
            var siteUsers = new List<FormUser>();

            // Get SiteUserInfoList
            try
            {

                if (emails != null)
                {
                    using (ClientContext clientContext = GetClientContext())
                    {
                        var web = GetWeb(clientContext);
                        var list = web.SiteUserInfoList;

                        var expressions = new List<Expression>();

                        var query = new CamlQuery();
                        var criteria = new CamlQueryCriteria();

                        // Each address becomes an exact EMail match and the matches are combined
                        // with Or; an empty array adds no filter.
                        if (emails.Count() > 0)
                        {
                            var emaillist = new List<Expression>();
                            foreach (var email in emails)
                            {
                                emaillist.Add(new StringPropertyExpression("EMail").EqualTo(email));
                            }

                            expressions.Add(
                                Expression.Or(emaillist)
                                );
                        }


                        criteria.Filter = Expression.And(expressions);
                        CamlQueryRequest camlQueryRequest = CamlQueryRequestBuilder.Build(criteria, 1000);
                        query.ViewXml = camlQueryRequest.QueryText;
                        IEnumerable<ListItem> userCollection = clientContext.LoadQuery(list.GetItems(query));
                        clientContext.ExecuteQuery("FormService.GetSiteUsersByEmail");
                        foreach (ListItem user in userCollection)
                        {
                            var email = user["EMail"]?.ToString() ?? "";
                            var title = user["Title"].ToString();
                            //2021-05-21 Fixed an issue where AD users was within field EMail, but there was a extra system user without EMail in SiteUserInfoList - duplicated user.
                            if (!string.IsNullOrEmpty(email) && !title.Contains(@"\"))
                            {
                                // Users without an email or with a backslash in Title are left
                                // out, as in GetSiteUsers.
                                siteUsers.Add(new FormUser { Title = title, Email = email, Id = user.Id });
                            }
                                
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("Error while executing GetSiteUsers: " + ex.Message);
                throw;
            }

            return siteUsers;
        }

        /// <summary>
        /// Decodes the form definition and returns the label of each field element, at any depth,
        /// whose required attribute is true. Invalid base64 throws FormatException and invalid XML
        /// throws XmlException; the attribute goes through Convert.ToBoolean, so only "true" or
        /// "false" in any case are accepted, and a missing attribute means not required.
        /// </summary>
        public List<string> GetRequiredFields(FormItem formItem)
        {
            var results = new List<string>();
            string formDefinition = Encoding.UTF8.GetString(Convert.FromBase64String(formItem.FormDefinition));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(formDefinition);
            string xPath = "//field";
            foreach (XmlNode node in doc.SelectNodes(xPath))
            {
                var required = node.Attributes["required"] != null ? Convert.ToBoolean(node.Attributes["required"].Value) : false;
                if (required)
                {
                    results.Add(node.Attributes["label"].Value);
                }
            }

            return results;
        }

        /// <summary>
        /// Maps each field's name attribute to its label. Dictionary.Add throws on a name repeated
        /// with the same letter case; DoesFieldNamesUnique checks a stricter, case-insensitive
        /// rule.
        /// </summary>
        private static Dictionary<string, string> GetNameLabelMappings(FormItem formItem)
        {
            var mappings = new Dictionary<string, string>();
            string formDefinition = Encoding.UTF8.GetString(Convert.FromBase64String(formItem.FormDefinition));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(formDefinition);
            string xPath = "//field";
            foreach (XmlNode node in doc.SelectNodes(xPath))
            {
                mappings.Add(node.Attributes["name"].Value, node.Attributes["label"].Value);
            }
            return mappings;
        }

        /// <summary>
        /// For each field, maps the value attribute of each option to the option's inner text,
        /// keyed by field name; fields without options get an empty map. A repeated name or option
        /// value makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> MapValuesToLabels(FormItem formItem)
        {
            var mappings = new Dictionary<string, Dictionary<string, string>>();

            string formDefinition = Encoding.UTF8.GetString(Convert.FromBase64String(formItem.FormDefinition));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(formDefinition);
            string xPath = "//field";
            foreach (XmlNode node in doc.SelectNodes(xPath))
            {
                var thisMapping = new Dictionary<string, string>();
                foreach (XmlNode child in node.SelectNodes("./option"))
                {
                    thisMapping.Add(child.Attributes["value"].Value, child.InnerText);
                }
                mappings.Add(node.Attributes["name"].Value, thisMapping);
            }

            return mappings;
        }

        /// <summary>
        /// Maps field names to field labels for each form field and its value
        /// </summary>
        public FormDataSubmission MapFieldNamesToLabels(FormDataSubmission submission, string formReferenceListName, FormItem formItem = null)
        {
            // Without a FormItem, the form is loaded by reference list name.
            if (formItem == null)
            {
                formItem = GetFormMetaData(formReferenceListName, Guid.Empty);
            }

            var nameLabelMappings = GetNameLabelMappings(formItem);
            var valuesLabelMappings = MapValuesToLabels(formItem);
            var replacementFieldValues = new Dictionary<string, string>();
            // Each key becomes its label when the form defines one, and each value becomes its
            // option text when it exactly matches an option value; e.g. key dept labelled
            // Department with option hr shown as Human Resources turns dept=hr into
            // Department=Human Resources. Values that match no option, such as several selections
            // in one string, stay as they are, and two keys with the same label make Add throw.
            foreach (string key in submission.FieldValues.Keys)
            {
                replacementFieldValues.Add(nameLabelMappings.ContainsKey(key) ? nameLabelMappings[key] : key, valuesLabelMappings.ContainsKey(key) && valuesLabelMappings[key].ContainsKey(submission.FieldValues[key]) ? valuesLabelMappings[key][submission.FieldValues[key]] : submission.FieldValues[key]);
            }
            // The submission is changed in place and returned; FieldLabels keeps the name-to-label
            // map for callers.
            submission.FieldValues = replacementFieldValues;
            submission.FieldLabels = nameLabelMappings;
            return submission;
        }

        /// <summary>
        /// Removes submission keys equal to a cleaned published workflow name and returns the same
        /// instance, so the caller's object is changed too.
        /// </summary>
        public FormDataSubmission RemoveWorkflowColumn(FormDataSubmission item)
        {
            var workflowNames = GetWorkflowNames();
            foreach (string workflowName in workflowNames)
            {
                if (item.FieldValues.ContainsKey(workflowName))
                {
                    item.FieldValues.Remove(workflowName);
                }
            }
            return item;
        }

        /// <summary>
        /// Returns published workflow definition names with every run of characters outside 0-9,
        /// a-z and A-Z removed, e.g. "Approval - Step 2" becomes "ApprovalStep2"; these are
        /// compared with field names and submission keys.
        /// </summary>
        private List<string> GetWorkflowNames()
        {
            var workflowNames = new List<string>();
            Dictionary<Guid, string> workflows = WorkflowServiceInstance.GetPublishedWorkflowDefinitions();
            foreach (var workflow in workflows)
            {
                string clean = Regex.Replace(workflow.Value, @"[^0-9a-zA-Z]+", "");
                workflowNames.Add(clean);
            }

            return workflowNames;
        }
            
        /// <summary>
        /// Check for reserved words e.g. name that are used as field name in form definition
        /// </summary>
        public IEnumerable<string> IsUsingReservedFieldNames(string formDefinition)
        {
            // Only "name" is reserved, and the comparison is in lower case, so a field named Name
            // or NAME is reported; an empty result means no reserved names are used.
            var validationMessages = new List<string>();
            string[] reservedFieldNames = new string[] { "name" };
            formDefinition = Encoding.UTF8.GetString(Convert.FromBase64String(formDefinition));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(formDefinition);
            string xPath = "//field";
            foreach (XmlNode node in doc.SelectNodes(xPath))
            {
                //check for reserved keywords e.g(name)
                if (reservedFieldNames.Contains(node.Attributes["name"].Value.ToLower()))
                {
                    validationMessages.Add("Field name '" + node.Attributes["name"].Value + "' is a reserved field name.");
                }

            }

            return validationMessages;
        }


        /// <summary>
        /// This method check if field names in the form builder is unique
        /// we create temp list and add value if the field is unique
        /// if temp list already contain the field then is not unique and set isUnique to false
        /// </summary>
        public bool DoesFieldNamesUnique(string formDefinition)
        {
            // Names are compared in lower case, so Email and email count as duplicates; the loop
            // stops at the first repeat.
            var isUnique = true;
            List<string> tmpFieldNamesList = new List<string>();
            formDefinition = Encoding.UTF8.GetString(Convert.FromBase64String(formDefinition));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(formDefinition);
            string xPath = "//field";
            foreach (XmlNode node in doc.SelectNodes(xPath))
            {
                if (!tmpFieldNamesList.Contains(node.Attributes["name"].Value.ToLower()))
                {
                    tmpFieldNamesList.Add(node.Attributes["name"].Value.ToLower());
                }
                else
                {
                    isUnique = false;
                    break;
                }
            }
            return isUnique;
        }

        /// <summary>
        /// Applies the same case-insensitive check to label attributes; distinct labels keep
        /// MapFieldNamesToLabels from adding the same label key twice.
        /// </summary>
        public bool DoesFieldLabelsUnique(string formDefinition)
        {
            var isUnique = true;
            List<string> tmpFieldLabelsList = new List<string>();
            formDefinition = Encoding.UTF8.GetString(Convert.FromBase64String(formDefinition));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(formDefinition);
            string xPath = "//field";
            foreach (XmlNode node in doc.SelectNodes(xPath))
            {
                if (!tmpFieldLabelsList.Contains(node.Attributes["label"].Value.ToLower()))
                {
                    tmpFieldLabelsList.Add(node.Attributes["label"].Value.ToLower());
                }
                else
                {
                    isUnique = false;
                    break;
                }
            }
            return isUnique;
        }

        /// <summary>
        /// Claims up to batchSize queued rows from the submissions list: rows with Processed 0
        /// whose ProcessStatus is not "Workflow Started". Each claimed row is set to Processed 2
        /// with its own ExecuteQuery, so the next poll's Processed 0 filter skips it while it is
        /// being handled.
        /// </summary>
        public async Task<IEnumerable<FormPendingSubmission>> GetPendingFormSubmissionsAsync(int batchSize)
        {
            var formPendingSubmissions = new List<FormPendingSubmission>();

            using (ClientContext clientContext = GetClientContext())
            {
                var web = GetWeb(clientContext, InterChangeKeys.IdsFormSubmissionslist);
                var oList = web.Lists.GetByTitle(InterChangeKeys.IdsFormSubmissionslist);
                CamlQuery camlQuery = new CamlQuery
                {
                    ViewXml = "<View><Query>" +
                                    "<Where>" +
                                        "<And>" +
                                            "<Eq>" +
                                                "<FieldRef Name='Processed' />" +
                                                "<Value Type='Number'>0</Value>" +
                                            "</Eq>" +
                                            "<Neq>" +
                                                "<FieldRef Name='ProcessStatus' />" +
                                                "<Value Type='Text'>Workflow Started</Value>" +
                                            "</Neq>" +
                                        "</And>" +
                                    "</Where>" +
                                "</Query>" +
                                "<RowLimit>" + batchSize + "</RowLimit>" +
                            "</View>"
                };
                var collListItem = oList.GetItems(camlQuery);
                clientContext.Load(collListItem);
                clientContext.ExecuteQuery();
                foreach (ListItem oListItem in collListItem)
                {
                    var pendingFormSubmission = new FormPendingSubmission();
                    // ProcessStatus, ProcessType, DownloaderUser and FormName are read without
                    // null checks, while Owner, FormID, SubmissionID and ReferenceListId fall back
                    // to empty, 0, "0" or Guid.Empty.
                    pendingFormSubmission.ProcessStatus = oListItem["ProcessStatus"].ToString();
                    pendingFormSubmission.ProcessType = oListItem["ProcessType"].ToString();
                    pendingFormSubmission.DownloaderUser = oListItem["DownloaderUser"].ToString();
                    pendingFormSubmission.Processed = Convert.ToInt32(oListItem["Processed"]);
                    pendingFormSubmission.FormOwner = oListItem["Owner"]?.ToString() ?? "";
                    pendingFormSubmission.FormName = oListItem["FormName"].ToString();
                    pendingFormSubmission.FormId = (oListItem["FormID"] == null) ? 0 : Convert.ToInt32(oListItem["FormID"]);
                    pendingFormSubmission.SubmissionId = (oListItem["SubmissionID"] == null) ? "0" : Convert.ToInt32(oListItem["SubmissionID"]).ToString();
                    // A ReferenceListId that is present must be GUID text, or Guid.Parse throws.
                    pendingFormSubmission.ReferenceListId = (oListItem["ReferenceListId"] == null) ? Guid.Empty : Guid.Parse(oListItem["ReferenceListId"].ToString());
                    formPendingSubmissions.Add(pendingFormSubmission);
                    
                    //set PendingFormSubmission item status to in-progress
                    oListItem["Processed"] = 2;
                    oListItem.Update();
                    clientContext.ExecuteQuery();
                }
            }
            // All the work is done before this point; Task.Run only reapplies the HTTP context and
            // returns the list.
            return await Task.Run(() => {
                SetHttpContext();
                return formPendingSubmissions;
            });
        }

        /// <summary>
        /// Terminate Workflow and update Form data item
        /// </summary>
        public async Task<bool> TerminateWorkflowAsync(Guid appId, int submissionId, int formItemId, string siteId)
        {
            // After termination the queue row is reset to Processed 0 with empty ProcessType and
            // ProcessStatus, which makes it match GetPendingFormSubmissionsAsync's filter again.
            WorkflowServiceInstance.TerminateWorkflow(appId, submissionId, string.Empty, siteId);
            // Update terminate item status
            return await UpdateSubmissionProcessedStatusAsync(formItemId, false, string.Empty);
            
        }

        /// <summary>
        /// Update form submission item (from the form submissions list) to be marked as processed, with the process type and process status
        /// </summary>
        public async Task<bool> UpdateSubmissionProcessedStatusAsync(int formItemId, bool completedProcessing, string processStatus)
        {
            // processType stays empty, so every call clears ProcessType.
            string processType = string.Empty;
            using (ClientContext clientContext = GetClientContext())
            {
                Web taskWeb = GetWeb(clientContext, InterChangeKeys.IdsFormSubmissionslist);
                var oList = taskWeb.Lists.GetByTitle(InterChangeKeys.IdsFormSubmissionslist);

                ListItem oListItem = oList.GetItemById(formItemId);
                var fields = oList.Fields;
                clientContext.Load(fields);
                clientContext.ExecuteQuery("FormService.UpdateSubmissionProcessedStatusAsync");

                // Processed 1 marks a finished row, and 0 puts it back among the pending rows.
                if (completedProcessing)
                    oListItem["Processed"] = 1;
                else
                    oListItem["Processed"] = 0;
                oListItem["ProcessType"] = string.IsNullOrEmpty(processType) ? string.Empty : ScanVulnerability(processType, "ProcessType", fields);
                // An empty status clears ProcessStatus; a non-empty one passes through
                // ScanVulnerability with the loaded fields.
                oListItem["ProcessStatus"] = string.IsNullOrEmpty(processStatus) ? string.Empty : ScanVulnerability(processStatus, "ProcessStatus", fields);
                oListItem.Update();
                clientContext.ExecuteQuery("FormService.UpdateSubmissionProcessedStatusAsync(2)");
            }
            
            return await Task.Run(() => {
                SetHttpContext();
                return true;
            });
        }

        /// <summary>
        /// Builds the recipients of a notification workflow from the form list's workflow settings.
        /// Only a workflow whose type is "notification", in any case, yields recipients: its
        /// semicolon-separated addresses become one FormEmailTo each or, when
        /// groupnotificationemails is true, a single FormEmailTo. Any error is logged and the
        /// recipients built so far are returned.
        /// </summary>
        private List<FormEmailTo> GetNotificationEmailsTo(string formName, string siteId)
        {
            var emaillist = new List<FormEmailTo>();

            try
            {
                var listId = GetFormGuid(formName, siteId);
                JObject wfObject = GetFormWorkFlow(listId);
                if (wfObject != null && wfObject["type"].ToString().ToLower() == "notification")
                {
                    var emails = wfObject["notificationemails"].ToString().Split(';');
                    var isGroup = false;
                    if (wfObject["groupnotificationemails"] != null)
                    {
                        // bool.Parse accepts only "true" or "false" in any case; other text throws
                        // and is logged by the outer catch.
                        isGroup = bool.Parse(wfObject["groupnotificationemails"].ToString());
                    }
                    if (isGroup)
                    {
                        var nameL = new List<string>();
                        var emailL = new List<string>();

                        foreach (var email in emails)
                        {
                            // Display names are cached per address; on a miss the name is the
                            // title of the first GetSiteUsers match, which covers only users in
                            // authorized reporting groups, or else the address itself.
                            var cacheKey = InterChangeKeys.GetEmailNameCacheKey(email);
                            var name = AppManager.Caching.Get<string>(cacheKey);
                            if (string.IsNullOrEmpty(name))
                            {
                                name = email;
                                var users = GetSiteUsers(email);
                                if (users.Count > 0)
                                {
                                    name = users[0].Title;
                                }
                                AppManager.Caching.Add(cacheKey, name);
                            }
                            if (!nameL.Contains(name))
                            {
                                nameL.Add(name);
                            }
                            if (!emailL.Contains(email))
                            {
                                emailL.Add(email);
                            }
                        }
                        // Names and addresses are each kept once, e.g. addresses a;b;a with names
                        // A and B give one entry with Name "A,B" and EmailAddress "a,b".
                        emaillist.Add(new FormEmailTo { Name = string.Join(",", nameL), EmailAddress = string.Join(",", emailL) });
                    }
                    else
                    {
                        foreach (var email in emails)
                        {
                            var cacheKey = InterChangeKeys.GetEmailNameCacheKey(email);
                            var name = AppManager.Caching.Get<string>(cacheKey);
                            if (string.IsNullOrEmpty(name))
                            {
                                name = email;
                                var users = GetSiteUsers(email);
                                if (users.Count > 0)
                                {
                                    name = users[0].Title;
                                }
                                AppManager.Caching.Add(cacheKey, name);
                            }
                            emaillist.Add(new FormEmailTo { Name = name, EmailAddress = email });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Zenlatro.Logging.TraceEvents.Log.Error(ex.ToString());
            }
           

            return emaillist;
        }

        /// <summary>
        /// Subject line used for every notification mail of a form.
        /// </summary>
        private static string GetEmailNotificationSubject(string formName)
        {
            return "Form Submission for Form " + formName;
        }

        /// <summary>
        /// Prepares one notification mail per recipient entry for a submission: workflow columns
        /// are removed, names and option values are turned into labels, and the fields are rendered
        /// through the forms-notification template. The mails are returned, not sent.
        /// </summary>
        public async Task<List<FormNotificationEmail>> GetEmailNotificationsAsync(string interchangeUrl, Guid listId, string formName, int formItemId, string formTitle, string itemTitle, string siteId)
        {
            var ret = new List<FormNotificationEmail>();
            FormDataSubmission item = GetFormItemData(String.Empty, formItemId, listId, siteId);
            // strip out the workflow fields
            item = RemoveWorkflowColumn(item);
            // apply map field names to labels
            item = MapFieldNamesToLabels(item, formName);
            // MapPath gives a physical file path, which GetTemplate reads as a file URI.
            string template = HostingEnvironment.MapPath("~/Views/Mail/forms-notification.html");
            var emaillist = GetNotificationEmailsTo(formName, siteId);
            foreach (var email in emaillist)
            {
                // The link carries the list id, names, item id and site id as query values,
                // inserted as given; the body's FormTitle uses formName while the subject uses
                // formTitle.
                var model = new FormNotificationEmailModel()
                {
                    Name = email.Name,
                    FormTitle = formName,
                    Url = string.Format("{0}/FormsReporting/FormData/SubmittedForm?formReferenceListId={1}&formReferenceListName={2}&formName={3}&formItemName={4}&formItemId={5}&siteId={6}", interchangeUrl, listId, formName, formTitle, itemTitle, formItemId, siteId),
                    FormFields = ConvertFormFieldsForEmail(item.FieldValues)
                };
                // The raw HTML of the view model becomes the mail body.
                var viewModel = CreateViewModel(model, template);
                ret.Add(new FormNotificationEmail()
                {
                    Subject = GetEmailNotificationSubject(formTitle),
                    Body = viewModel.RawHtml,
                    To = email.EmailAddress
                });
            }

            return await Task.Run(() => {
                SetHttpContext();
                return ret;
            });
        }

        private List<FormFields> ConvertFormFieldsForEmail(Dictionary<string, string> formfields)
        {
            var formFieldsList = new List<FormFields>();
            foreach (var key in formfields.Keys)
            {
                var fieldValue = string.Empty;
                if (formfields[key].Contains("://") && formfields[key].Contains(";"))
                {
                    var links = formfields[key].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    fieldValue += "<p>";
                    for (int i = 0; i < links.Length; i++)
                    {
                        fieldValue += "<a href='" + Uri.EscapeUriString(links[i]) + "'>" + links[i] + "</a>";
                        if (i != links.Length - 1)
                        {
                            fieldValue += "<br />";
                        }
                    }
                    fieldValue += "</p>";
                }
                else
                {
                    fieldValue = formfields[key].Replace("\n", "<br />");
                }
                formFieldsList.Add(new FormFields() { FieldName = key, FieldValue = fieldValue });
            }
            return formFieldsList;
        }

        /// <summary>
        /// Creates the view model helper instance, which contains both the raw and rendered json.  For emailing, use the RawMessage
        /// non rendered as TextEncoding recursively applies to templated sub items.
        /// </summary>
        private ViewModelHelper<IDictionary<string, object>> CreateViewModel<T>(T data, string displayTemplate) where T : new()
        {
            // The model is round-tripped through JSON so that ViewModelHelper receives a plain
            // string-keyed dictionary along with the loaded template text.
            var serializedModel = Zenlatro.Common.Utilities.Serializer.JsonSerialize(data);
            var d = JsonConvert.DeserializeObject<IDictionary<string, object>>(serializedModel);
            var displayLoaded = GetTemplate(displayTemplate);
            return new ViewModelHelper<IDictionary<string, object>>(d, displayLoaded);
        }

        /// <summary>
        /// Loads template text. An empty URI gives an empty string, a string that is not an
        /// absolute URI is returned as the template itself, a file URI is read from disk, and any
        /// other absolute URI leaves the text empty. A templateId then narrows the text to one
        /// script block.
        /// </summary>
        private static string GetTemplate(string templateUri, string templateId = "")
        {
            if (string.IsNullOrEmpty(templateUri))
                return "";

            Uri uri;
            try
            {
                uri = new Uri(templateUri);
            }
            catch (Exception)
            {
                return templateUri;
            }

            var loadedTemplate = string.Empty;
            if (uri.IsFile)
            {
                using (var reader = new StreamReader(templateUri))
                {
                    loadedTemplate = reader.ReadToEnd();
                }
            }

            // future functionality, allows us to have multiple templates on pages without incurring
            // multiple ajax requests, can pick the template out by using an id
            if (!string.IsNullOrEmpty(templateId))
            {
                loadedTemplate = Get(loadedTemplate, templateId);
            }

            return loadedTemplate;
        }

        /// <summary>
        /// Future functionality, allows us to have multiple templates on pages without incurring
        /// multiple ajax requests, can pick the template out by using an id
        /// </summary>
        private static string Get(string loadedTemplate, string templateId)
        {
            // Wrapping in an xml element gives the template a single root, so several top-level
            // script blocks parse as one document; the template must still be well-formed XML.
            var base64Xml = XElement.Parse("<xml>" + loadedTemplate + "</xml>");

            StringBuilder innerXml = new StringBuilder();
            // Only direct script children with a matching id attribute count; the first one's
            // child nodes are concatenated as XML, and no match gives an empty string.
            var el = base64Xml.Elements("script").Where(node => (string)node.Attribute("id") == templateId).FirstOrDefault();

            if (el == null) return "";

            el.Nodes().ToList().ForEach(node => innerXml.Append(node));

            return innerXml.ToString();
        }

        /// <summary>
        /// Tries up to 100 names, starting with the given one and moving to the next suffix
        /// whenever the name already exists on the current site. After 100 attempts the last
        /// candidate is returned, whether or not that list exists.
        /// </summary>
        private string GetUniqueReferenceListName(string referenceListName)
        {
            var newReferenceListName = referenceListName;
            bool listExists;

            // safeguard against infinite loop
            int tryCounter = 0;
            do
            {
                tryCounter++;
                listExists = ListServiceInstance.ListExists(newReferenceListName, null, CoreUtility.GetCurrentSiteId());
                Console.WriteLine(listExists);
                if (listExists)
                {
                    newReferenceListName = GenerateUniqueReferenceList(newReferenceListName);
                }
            } while (listExists && tryCounter < 100);

            return newReferenceListName;
        }

        /// <summary>
        /// Produces the next candidate within 30 characters. A name that does not end in three
        /// digits and has three or fewer characters to spare is cut to 27 characters before "001"
        /// is appended; e.g. a 29-character name has 1 to spare, loses 2 characters and becomes 27
        /// plus "001", 30 in all. Names already ending in three digits keep their length.
        /// </summary>
        private string GenerateUniqueReferenceList(string referenceListName)
        {
            // remember - 30 Characters Max
            int padLength = 3;
            var newReferenceListName = referenceListName;
            const int max = 30;
            var remainingChars = max - referenceListName.Length;
            if (remainingChars <= padLength && !IsEndNumeric(referenceListName))
            {
                newReferenceListName = newReferenceListName.Substring(0, referenceListName.Length - (padLength - remainingChars));
            }
            newReferenceListName = IncrementByOne(newReferenceListName, "000");

            return newReferenceListName;
        }

        /// <summary>
        /// A name ending in three digits has them replaced by their value plus one, so "Orders009"
        /// becomes "Orders010"; any other name gets "001" appended. IsEndNumeric accepts non-ASCII
        /// numerals that int.TryParse rejects, in which case the value stays 0 and the suffix
        /// becomes 001; a suffix of 999 gives four digits, which AddPad cannot pad.
        /// </summary>
        private string IncrementByOne(string referenceListName, string thePad)
        {
            var newReferenceListName = referenceListName;
            if (IsEndNumeric(referenceListName))
            {
                int padLength = 3;
                int.TryParse(referenceListName.Substring(referenceListName.Length - padLength), out int incrementedNumber);
                ++incrementedNumber;
                newReferenceListName = newReferenceListName.Substring(0, referenceListName.Length - padLength);
                newReferenceListName += AddPad(incrementedNumber.ToString(), thePad);
            }
            else
            {
                newReferenceListName += AddPad("1", "000");
            }

            return newReferenceListName;
        }

        /// <summary>
        /// True when the last three characters are numeric by char.IsNumber; names shorter than
        /// three characters give false.
        /// </summary>
        private static bool IsEndNumeric(string referenceListName)
        {
            if (referenceListName.Length < 3)
            {
                return false;
            }

            var lastChar = referenceListName[referenceListName.Length - 1];
            var penUltChar = referenceListName[referenceListName.Length - 2];
            var antePenUltChar = referenceListName[referenceListName.Length - 3];

            return char.IsNumber(antePenUltChar) && char.IsNumber(penUltChar) && char.IsNumber(lastChar);
        }

        /// <summary>
        /// Left-pads a number with the start of pad, so "7" with "000" gives "007"; a number longer
        /// than pad makes the Substring length negative, which throws ArgumentOutOfRangeException.
        /// </summary>
        private static string AddPad(string number, string pad = "000")
        {
            return pad.Substring(0, pad.Length - number.Length) + number;
        }
    }
}
