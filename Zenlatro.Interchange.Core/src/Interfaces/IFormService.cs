/*
 * Declares form operations over SharePoint-backed forms, built on the shared entity, taxonomy and
 * JSON types. It covers saving and listing form definitions, reading submissions and their
 * metadata, exporting submissions as CSV, validating a form definition string, reading workflow
 * and approver data, resolving site users, and processing pending submissions in batches.
 * Taxonomy-related calls take an ITermStoreService argument instead of relying on a stored one.
 */
using Zenlatro.Interchange.Core.Entities.Instructions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Taxonomy;
using Zenlatro.Interchange.Core.Entities.Item;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IFormService : IBaseService
    {
        void AddForm(FormItem instruction, bool isHidden, string orderFields, string workflowGUID, string workflowType, string workflowName, string mode);
        /// <summary>
        /// Every parameter after sortAscending is optional. A bare call passes a null filter,
        /// allsites false, isPaging false, pageIndex -1 and getSubmissionCount true.
        /// </summary>
        FormDetails GetForms(string sortField, bool sortAscending, SearchFilter filters = null, bool allsites = false, bool isPaging = false, int pageIndex = -1, bool getSubmissionCount = true);
        /// <summary>
        /// One overload takes an integer id, and the other takes a reference list name together
        /// with the list's Guid.
        /// </summary>
        FormItem GetFormMetaData(int Id);
        FormItem GetFormMetaData(string formReferenceListName, Guid listId);
        FormItemDetails GetFormData(string sortField, string sortOrder, string formName, FormDataSearchViewModel filters = null, bool isPaging = false, int pageIndex = -1);
        FormDataSubmission GetFormItemData(string formName, int formItemId, string siteId);
        Task<string> ListToCSVAsync(string formName, MappingUser downloaderUser, string siteId);
        JObject GetFormWorkFlow(string formListId);
        string GetFormGuid(string formName, string siteId);
        bool DoesCategoriesColumnExist();
        /// <summary>
        /// The term store service is passed in on each call, and selectedNodes may be left null.
        /// </summary>
        JObject GetFormCategories(ITermStoreService termStoreService, SelectedTaxonomyNodes selectedNodes = null);
        string GetSubmitterId(Guid listId, int formItemId);
        List<FormUser> GetSiteUsers(string searchText);
        List<Comment> GetFormItemApproverComments(int formItemId, string listId);
        /// <summary>
        /// The formItem argument is optional, so callers that already hold the definition can pass
        /// it in.
        /// </summary>
        FormDataSubmission MapFieldNamesToLabels(FormDataSubmission submission, string formReferenceListName, FormItem formItem = null);
        FormDataSubmission RemoveWorkflowColumn(FormDataSubmission item);
        /// <summary>
        /// The three validators below take the raw form definition string. This one returns the
        /// offending names, while the other two return a bool.
        /// </summary>
        IEnumerable<string> IsUsingReservedFieldNames(string formDefinition);
        bool DoesFieldNamesUnique(string formDefinition);
        bool DoesFieldLabelsUnique(string formDefinition);
        /// <summary>
        /// Pairs with UpdateSubmissionProcessedStatusAsync, which takes a form item id, a
        /// completion flag and a process type string for each handled item.
        /// </summary>
        Task<IEnumerable<FormPendingSubmission>> GetPendingFormSubmissionsAsync(int batchSize);
        Task<bool> UpdateSubmissionProcessedStatusAsync(int formItemId, bool completedProcessing, string processType);

        string GetFormTitle(string formListId);
        Task<List<FormNotificationEmail>> GetEmailNotificationsAsync(string interchangeUrl, Guid listId, string formName, int formItemId, string formTitle, string itemTitle, string siteId);

        /// <summary>
        /// siteId defaults to an empty string, not null.
        /// </summary>
        IEnumerable<string> GetPendingApprovalByUser(Guid listId, int listItemId, string siteId = "");
        List<string> GetRequiredFields(FormItem formItem);

        string QueueDownloadFormSubmissions(string formName);

        MappingTermSet GetTermSetFromTermStore(ITermStoreService termStoreService);

        List<FormUser> GetSiteUsersByEmail(string[] emails);

        Task<bool> TerminateWorkflowAsync(Guid appId, int submissionId, int formItemId, string siteId);
    }
}
