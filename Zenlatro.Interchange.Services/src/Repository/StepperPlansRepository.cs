/*
 * Stores Stepper plans as rows of a SharePoint list on the root site, one row per plan, with the
 * whole plan as JSON plus separate columns for lookup, publishing state and instance counts. Each
 * public method validates its input and calls SetHttpContext before opening a ClientContext. Reads
 * locate the row by PlanID through FindPlanByIdAsync and rebuild a Plan with BuildPlan. Writes
 * pass the plan through PreparePlan, which enforces the publishing rules, checks versions and
 * stamps the modifier, and then through UpdateListItem, which fills the columns and commits.
 * Failures reach callers as ApiException carrying NotFound, StaleData, BadRequest, InvalidState,
 * Unauthorized or SystemError responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Web;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Stepper;
using Zenlatro.Interchange.Core.Enums.Stepper;
using Zenlatro.Interchange.Core.Interfaces.Stepper;
using Zenlatro.Interchange.Services.Core;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// We use sharepoint lists as a kind of poor man's document database for plans.
    /// There is one list item for each Plan with the following columns defined:
    ///  "ID" - automatically created by sharepoint, evidently a numeric uniqueifier for the row
    ///  "PlanID" - equal to the StepperPlan Id, also a GUID
    ///  "Title" - the name of the plan, which can be used to filter plans and must be unique
    ///  "Published" - true if the plan is published
    ///  "RowVersion" - the row's version, incremented for each modification
    ///  "Json" - a Plan represented as JSON
    ///  "SiteId" - the site associated with a published plan; null otherwise
    ///  "CanceledCount" - the number of instances that have been cancelled
    ///  "CompletedCount" - the number of instances that have been completed
    ///  "CreatedCount" - the number of instances that have been created
    /// </summary>
    internal class StepperPlansRepository : BaseService, IStepperPlansRepository
    {
        /// <summary>
        /// Fetches the metadata 
        /// </summary>
        public async Task<PlanMetadata> FindByIdAsync(string planId, Language language)
        {
            Log.Debug($"StepperPlansRepository.FindByIdAsync planId = {planId}; languageId = {language?.LanguageId ?? 0}");
            Validator.AssertNotEmpty("planId", planId);
            SetHttpContext();
            // Reads through a background context opened on the URL from GetRootSiteUrl, whereas
            // the write methods use GetClientContext.
            using (var ctx = GetBackgroundClientContext(GetRootSiteUrl()))
            {
                // The metadata returned carries InstanceStatistics taken from the count columns,
                // and it is translated only when language has a positive LanguageId.
                Plan plan = BuildPlan(await FindPlanByIdAsync(ctx, planId), language);
                return plan.Metadata;
            }
        }      

        public async Task<Page<PlanMetadata>> ListAsync(PlansFilter filter, Language language)
        {
            Log.Debug($"StepperPlansRepository.ListAsync filter = {filter}");
            Validator.AssertNotNullAndValid("filter", filter);
            SetHttpContext();
            using (ClientContext ctx = GetClientContext())
            {
                try
                {
                    var plansList = GetList(ctx);
                    // option counts the predicates added and also indexes WhereFormats; with no
                    // SiteId and no IsPublished it stays 0, the query has no Where clause, and
                    // every plan is listed.
                    int option = 0;
                    var predicates = new string[2];
                    if (! Validator.IsNullOrEmpty(filter.SiteId))
                    {
                        // SecurityElement.Escape turns XML special characters into entities, so
                        // the site id stays text inside the CAML.
                        predicates[option++] = $"<Eq>{SiteField}<Value Type='Text'>{SecurityElement.Escape(filter.SiteId)}</Value></Eq>";
                    }
                    if (null != filter.IsPublished)
                    {
                        // The Boolean column is compared against 1 for true and 0 for false.
                        predicates[option++] = $"<Eq>{PublishedField}<Value Type='Boolean'>{((bool) filter.IsPublished ? 1 : 0)}</Value></Eq>";
                    }
                    // Example: SiteId "abc" with IsPublished true gives option 2 and
                    // "<Where><And>" followed by the SiteId Eq and the Published Eq with value 1;
                    // with only IsPublished set, option is 1 and predicates[0] holds the Published
                    // test.
                    var where = string.Format(WhereFormats[option], predicates);
                    // The filter's property name is used directly as the field's internal name,
                    // and Ascending is interpolated from the filter's value.
                    var orderBy = $"<OrderBy><FieldRef Name='{filter.OrderBy.PropertyName}' Ascending='{filter.OrderBy.Ascending}'/></OrderBy>";

                    // ViewFields loads only ID, the three counts and Json, which is everything
                    // BuildPlan and the paging links read; RowLimit caps the page at PageSize.
                    CamlQuery query = new CamlQuery()
                    {
                        ViewXml = $"<View><ViewFields>{CountAndJsonFields}</ViewFields><Query>{@where}{orderBy}</Query><RowLimit>{filter.PageSize}</RowLimit></View>"
                    };

                    // PagePosition is a paging token such as one produced below as
                    // NextPagePosition or PreviousPagePosition; it makes the query resume relative
                    // to that row's ID.
                    if (filter.PagePosition != null)
                    {
                        var pos = new ListItemCollectionPosition { PagingInfo = filter.PagePosition };
                        query.ListItemCollectionPosition = pos;
                    }
                    ListItemCollection items = plansList.GetItems(query);
                    ctx.Load(items);
                    await ctx.ExecuteQueryAsync("StepperPlansRepository.ListAsync");

                    IList<PlanMetadata> pageContents = new List<PlanMetadata>(filter.PageSize);
                    PageMetadata pageMetadata = new PageMetadata(filter);
                    Page<PlanMetadata> page = new Page<PlanMetadata>(pageContents, pageMetadata);
                    // Echoes the incoming position back, or "" when the first page was requested.
                    pageMetadata.CurrentPagePosition = query?.ListItemCollectionPosition?.PagingInfo ?? "";
                    var lastItem = items.Count - 1;                
                    if (items.Count > 0)
                    {
                        for (var i = 0; i < items.Count; i++)
                        {
                            ListItem item = items[i];
                            // Example: page 2 with PageSize 10 and 10 rows whose IDs run from 48
                            // to 57 gives PreviousPagePosition "PagedPrev=TRUE&Paged=TRUE&p_ID=48"
                            // and NextPagePosition "Paged=TRUE&p_ID=57". Because of the else-if, a
                            // one-row page beyond the first gets only a previous link.
                            if (0 == i && filter.PageIndex > 1)
                            {
                                // Previous page link is only valid if page is not the first
                                pageMetadata.PreviousPagePosition = $"PagedPrev=TRUE&Paged=TRUE&p_ID={item["ID"]}";
                            }
                            else if (lastItem == i && ! (items.Count < filter.PageSize))
                            {
                                // Next page link is only valid if current page is full
                                pageMetadata.NextPagePosition = $"Paged=TRUE&p_ID={item["ID"]}";
                            }                    
                            // An empty Json cell makes BuildPlan throw an ApiException, which
                            // aborts the whole page and passes unchanged through the catch below.
                            pageContents.Add(BuildPlan(item, language).Metadata);
                        }
                    }

                    return page;
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    // ApiExceptions are rethrown as they are; an UnauthorizedAccessException
                    // becomes an Unauthorized response and anything else becomes a SystemError.
                    if (e is ApiException)
                    {
                        throw (ApiException)e;
                    }
                    throw new ApiException(e is UnauthorizedAccessException ? ValidationResponse.Unauthorized("You are not authorized to perform this action") : ValidationResponse.SystemError("An unexpected error occurred"));
                }
            }
        }

        public async Task<PlanMetadata> CreateAsync(PlanMetadata metadata)
        {
            Log.Debug("StepperPlansRepository.CreateAsync metadata.name = " + metadata?.Name);
            Validator.AssertNotNullAndValid("plan", metadata);
            SetHttpContext();
            using (ClientContext ctx = GetClientContext())
            {
                // A fresh GUID replaces any Id the caller supplied, and the new plan always starts
                // with an empty step list.
                var planId = Guid.NewGuid().ToString();
                metadata.Id = planId;
                Plan plan = new Plan(metadata, new List<Step>());
                // With Insert, PreparePlan forces the plan unpublished and sets its version to 1.
                PreparePlan(CurrentPerson(), plan, UpdateType.Insert);
                var plansList = GetList(ctx);
                ListItemCreationInformation listInfo = new ListItemCreationInformation();
                // AddItem only stages the row; UpdateListItem fills PlanID, Title, SiteId and
                // zeroed counts and commits it, and a duplicate name surfaces there as an
                // InvalidState error.
                var newItem = plansList.AddItem(listInfo);
                await UpdateListItem(ctx, newItem, plan, UpdateType.Insert);
                return plan.Metadata;
            }
        }

        public async Task<PlanMetadata> UpdateAsync(PlanMetadata metadata, IList<Step> newSteps = null)
        {
            Log.Debug("StepperPlansRepository.UpdateAsync metadata.name = " + metadata?.Name);
            Validator.AssertNotNullAndValid("plan", metadata);
            SetHttpContext();
            using (ClientContext ctx = GetClientContext())
            {
                // A missing plan throws NotFound here before anything is changed.
                var oldItem = await FindPlanByIdAsync(ctx, metadata.Id);
                Plan oldPlan = BuildPlan(oldItem, null);
                // When newSteps is null the stored steps are kept, so a metadata-only update
                // leaves the steps untouched.
                var steps = newSteps ?? oldPlan.Steps;
                // The published flag comes from storage, not from the caller, so PreparePlan
                // rejects any update of a stored published plan with BadRequest.
                metadata.IsPublished = oldPlan.Metadata.IsPublished;
                var newPlan = new Plan(metadata, steps);
                // The caller's metadata.Version must equal the stored one; for example, stored 4
                // against caller 3 throws StaleData, while a match saves the plan as version 5.
                PreparePlan(CurrentPerson(), newPlan, UpdateType.Update, oldPlan.Metadata.Version);
                var plansList = GetList(ctx);
                await UpdateListItem(ctx, oldItem, newPlan, UpdateType.Update);
                // Re-reads through FindByIdAsync, which opens its own background context and, with
                // a null language, returns untranslated metadata.
                return await FindByIdAsync(metadata.Id, null);
            }
        }

        public async Task<PlanMetadata> PublishAsync(string planId, Language language)
        {
            Log.Debug($"StepperPlansRepository.PublishAsync planId = {planId}; languageId = {(language == null ? 0 : language.LanguageId)}");
            Validator.AssertNotEmpty("PlanId", planId);
            SetHttpContext();
            using (ClientContext ctx = GetClientContext())
            {
                ListItem item = await FindPlanByIdAsync(ctx, planId);
                Plan plan = BuildPlan(item, null);
                // An already published plan is returned as stored, with no write and no version
                // bump.
                if (plan.Metadata.IsPublished)
                {
                    return plan.Metadata;
                }
                // The flag is set before Validate so validation judges the plan in its published
                // state; an error response throws before anything is written.
                plan.Metadata.IsPublished = true;
                // Validate
                ValidationResponse vr = plan.Validate("");
                if (vr.IsError())
                {
                    throw new ApiException(vr);
                }
                // Passing the plan's own version means Publish skips the version check;
                // PreparePlan adds empty InstanceStatistics if none exist and bumps the version.
                PreparePlan(CurrentPerson(), plan, UpdateType.Publish, plan.Metadata.Version);
                await UpdateListItem(ctx, item, plan, UpdateType.Publish);
                return await FindByIdAsync(plan.Id, language);
            }
        }

        public async Task<PlanMetadata> UnpublishAsync(string planId, Language language)
        {
            Log.Debug($"StepperPlansRepository.UnpublishAsync planId = {planId}; languageId = {(language == null ? 0 : language.LanguageId)}");
            Validator.AssertNotEmpty("PlanId", planId);
            SetHttpContext();
            using (ClientContext ctx = GetClientContext())
            {
                ListItem item = await FindPlanByIdAsync(ctx, planId);
                Plan plan = BuildPlan(item, null);
                // An already unpublished plan is returned unchanged without a write.
                if (!plan.Metadata.IsPublished)
                {
                    return plan.Metadata;
                }
                // Clearing the flag first is what lets PreparePlan accept the change, since it
                // refuses changes to plans still marked published.
                plan.Metadata.IsPublished = false;
                // no validation for unpublish
                PreparePlan(CurrentPerson(), plan, UpdateType.Unpublish, plan.Metadata.Version);
                await UpdateListItem(ctx, item, plan, UpdateType.Unpublish);
                return await FindByIdAsync(plan.Id, language);
            }
        }

        public async Task<bool> DeleteAsync(string planId, bool force)
        {
            Log.Debug("StepperPlansRepository.DeleteAsync planId = " + planId);
            Validator.AssertNotEmpty("PlanId", planId);
            SetHttpContext();
            using (ClientContext ctx = GetClientContext())
            {
                try
                {
                    ListItem item = await FindPlanByIdAsync(ctx, planId);
                    var plan = BuildPlan(item, null);
                    // If there are any instances, then force is required           
                    var instanceCount = plan.Metadata.InstanceStatistics.CreatedCount;
                    if (0 != instanceCount)
                    {
                        if (! force)
                        {
                            throw new ApiException(ValidationResponse.StaleData($"Plan {planId} has {instanceCount} instances; use force = true to delete both the plan and its instances",
                                "You have stale data; refresh and try again"));
                        }
                    }
                    // DeleteObject only stages the removal of the plan's row; ExecuteQueryAsync
                    // commits it.
                    item.DeleteObject();
                    await ctx.ExecuteQueryAsync();
                }
                catch (ApiException ae)
                {
                    // An ApiException with status 404 makes the method return false instead of
                    // throwing; any other ApiException, including the refusal above, is logged and
                    // rethrown.
                    if (404 == ae.ErrorResponse.Status.Code)
                    {
                        return false;
                    }
                    Log.Error(ae);
                    throw ae;
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    throw new ApiException(e is UnauthorizedAccessException ? ValidationResponse.Unauthorized("You are not authorized to perform this action") : ValidationResponse.SystemError("An unexpected error occurred"));
                }
            }

            return true;
        }

        public async Task<Plan> FindStepsByIdAsync(string planId, Language language)
        {
            Log.Debug($"StepperPlansRepository.FindStepsByIdAsync planId = {planId}; languageId = {(language == null ? 0 : language.LanguageId)}");
            Validator.AssertNotEmpty("PlanId", planId);
            SetHttpContext();
            using (var ctx = GetBackgroundClientContext(GetRootSiteUrl()))
            {
                // Unlike FindByIdAsync, this returns the whole Plan including its steps,
                // translated when language has a positive LanguageId.
                return BuildPlan(await FindPlanByIdAsync(ctx, planId), language);
            }
        }

        public async Task<Plan> UpdateStepsAsync(Plan plan, Language language)
        {
            Log.Debug("StepperPlansRepository.UpdateStepsAsync plan.Id = " + plan?.Id);
            Validator.AssertNotNull("plan", plan);
            string planId = plan.Id;
            Validator.AssertNotEmpty("PlanId", planId);
            SetHttpContext();
            using (ClientContext ctx = GetClientContext())
            {
                var item = await FindPlanByIdAsync(ctx, planId);
                // Only the caller's steps are copied onto the stored plan; the rest of the
                // caller's metadata is ignored apart from its Version.
                Plan dbPlan = BuildPlan(item, null);
                // check rowVersion, etc, copy the new steps into dbPlan, update last modified
                dbPlan.Steps = plan.Steps;
                // The stored version is compared with plan.Metadata.Version, so an outdated caller
                // gets StaleData; a stored published plan is rejected with BadRequest.
                PreparePlan(CurrentPerson(), dbPlan, UpdateType.UpdateSteps, plan.Metadata.Version);
                await UpdateListItem(ctx, item, dbPlan, UpdateType.UpdateSteps);
                // Re-reads the row in the same context and translates it for the caller.
                return BuildPlan(await FindPlanByIdAsync(ctx, planId), language);
           }
        }

        public async Task RecordInstanceCount(string planId, InstanceAction action)
        {
            Log.Debug($"StepperPlansRepository.RecordInstanceCount: planId = {planId}, action = {action}");
            Validator.AssertNotEmpty("PlanId", planId);
            Validator.AssertNotNull("action", action);
            SetHttpContext();
            using (var ctx = GetBackgroundClientContext(GetRootSiteUrl()))
            {
                var item = await FindPlanByIdAsync(ctx, planId);
                // The count columns hold numbers that come back as double; each call adds 1 to
                // exactly one column. This writes neither Json nor RowVersion, so the plan version
                // does not change and published plans are counted too.
                switch (action)
                {
                    case InstanceAction.Create:
                        item["CreatedCount"] = ((double) item["CreatedCount"]) + 1;
                        break;
                    case InstanceAction.Complete:
                        item["CompletedCount"] = ((double) item["CompletedCount"]) + 1;
                        break;
                    case InstanceAction.Cancel:
                        item["CanceledCount"] = ((double) item["CanceledCount"]) + 1;
                        break;
                    default:
                        // An action outside the three handled values returns without writing
                        // anything.
                        return;
                }
                try
                {
                    // Update stages the changed count and ExecuteQueryAsync commits it; failures
                    // map to ApiException as elsewhere.
                    item.Update();
                    await ctx.ExecuteQueryAsync();
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    if (e is ApiException)
                    {
                        throw (ApiException)e;
                    }

                    throw new ApiException(e is UnauthorizedAccessException ? ValidationResponse.Unauthorized("You are not authorized to perform this action") : ValidationResponse.SystemError("An unexpected error occurred"));
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Indexed by the number of predicates ListAsync builds: none, one, or two joined with And.
        /// </summary>
        private static readonly string[] WhereFormats =
        {
            "",
            "<Where>{0}</Where>",
            "<Where><And>{0}{1}</And></Where>"
        };

        private static readonly string IdField = "<FieldRef Name='ID'/>";
        private static readonly string CountFields = "<FieldRef Name='CanceledCount'/><FieldRef Name='CompletedCount'/><FieldRef Name='CreatedCount'/>";
        private static readonly string JsonField = "<FieldRef Name='Json'/>";
        /// <summary>
        /// ID is loaded so ListAsync can build paging links and BuildPlan can name the row in its
        /// warning.
        /// </summary>
        private static readonly string CountAndJsonFields = IdField + CountFields + JsonField;

        private static readonly string PlanIdField = "<FieldRef Name='PlanID'/>";
        private static readonly string PublishedField = "<FieldRef Name='Published'/>";
        private static readonly string SiteField = "<FieldRef Name='SiteId'/>";

        /// <summary>
        /// Constructs a Plan given a Sharepoint list item
        /// </summary>
        private static Plan BuildPlan(ListItem item, Language language)
        {
            // A null item yields null rather than an exception.
            if (item == null)
            {
                return null;
            }
            // The JSON holds the entire plan, steps included; an empty value is logged with the
            // row ID and reported as a SystemError.
            var json = Convert.ToString(item["Json"]);
            if (Validator.IsNullOrEmpty(json))
            {
                Log.Warning($"{InterChangeKeys.StepperPlansList}.Json value is empty for Plan with List Id {item["ID"]}");
                throw new ApiException(ValidationResponse.SystemError("An unexpected error occurred"));
            }
            Plan plan = Serializer.JsonDeserialize<Plan>(json);
            // The count columns override any statistics stored in the JSON, because
            // RecordInstanceCount updates only the columns.
            InstanceStatistics instanceCounts = new InstanceStatistics
            {
                CanceledCount = Convert.ToUInt32(item["CanceledCount"]),
                CreatedCount = Convert.ToUInt32(item["CreatedCount"]),
                CompletedCount = Convert.ToUInt32(item["CompletedCount"])
            };
            plan.Metadata.InstanceStatistics = instanceCounts;
            // A null language becomes -1, so translation happens only for a positive LanguageId.
            var languageId = language == null ? -1 : language.LanguageId;
            if (languageId > 0)
            {
                plan.Translate(language);
            }
            return plan;
        }

        private string GetRootSiteUrl()
        {
            // A SiteUrl request header takes precedence; when it is absent or empty, the root site
            // URL from configuration is used.
            var siteUrl = HttpContext.Current.Request.Headers.Get("SiteUrl");
            Log.Debug("StepperPlansRepository.GetRootSiteUrl: headers.SiteUrl = " + siteUrl);

            if (Validator.IsNullOrEmpty(siteUrl))
            {
                siteUrl = ContentTypeServiceInstance.GetRootSiteUrl();
                Log.Debug("StepperPlansRepository.GetRootSiteUrl: using root site url from configuration = " + siteUrl);
            }

            return siteUrl;
        }

        /// <summary>
        /// Returns the list named by InterChangeKeys.StepperPlansList on the root web of the
        /// context.
        /// </summary>
        private List GetList(ClientContext ctx)
        {
            Web web = GetRootWeb(ctx);
            List plansList =  web.Lists.GetByTitle(InterChangeKeys.StepperPlansList);
            if (null == plansList)
            {
                throw new ApiException(ValidationResponse.SystemError("The " + InterChangeKeys.StepperPlansList + " sharepoint list must be created in the root site"));
            }
            return plansList;
        }
        private async Task<ListItem> FindPlanByIdAsync(ClientContext ctx, string planId)
        {
            var plansList = GetList(ctx);
            try
            {
                CamlQuery query = new CamlQuery();
                // Matches the PlanID column against the escaped id, loads the same fields as
                // ListAsync, and stops at the first row.
                query.ViewXml = $@"<View>
                        <Query><Where><Eq>{PlanIdField}<Value Type='Text'>{SecurityElement.Escape(planId)}</Value></Eq></Where></Query>
                        <ViewFields>{CountAndJsonFields}</ViewFields>
                        <RowLimit>1</RowLimit>
                    </View>";
                ListItemCollection items = plansList.GetItems(query);
                ctx.Load(items);
                await ctx.ExecuteQueryAsync();
                // No matching row becomes a NotFound ApiException, which the catch below rethrows
                // unchanged after logging.
                if (0 == items.Count)
                {
                    throw new ApiException(ValidationResponse.NotFound("Plan " + planId));
                }
                return items[0];
            }
            catch (Exception e)
            {
                Log.Error("FindPlanByIdAsync: " + planId, e);
                if (e is ApiException)
                {
                    throw (ApiException)e;
                }
                throw new ApiException(e is UnauthorizedAccessException ? ValidationResponse.Unauthorized("You are not authorized to perform this action") : ValidationResponse.SystemError("An unexpected error occurred"));
            }
        }
        /// <summary>
        /// Builds the modifier stamp from the current user, using Email as the id, falling back to
        /// Title when Email is null, and Title as the name.
        /// </summary>
        private IdName CurrentPerson()
        {
            var person = UserServiceInstance.GetCurrent();
            return new IdName(person?.Email ?? person.Title, person.Title);
        }

        /// <summary>
        /// Selects which checks PreparePlan applies and which columns UpdateListItem writes.
        /// </summary>
        private enum UpdateType : byte
        {
            Insert, Update, Publish, Unpublish, Delete, UpdateSteps
        }

        /// <summary>
        /// Sets the person modifying the plan, the version number, IsPublished, and sets the PlanId for each step
        /// </summary>
        private void PreparePlan(IdName person, Plan plan, UpdateType updateType, ushort version = 0)
        {
            // Must run before UpdateListItem, since it sets the version that becomes the
            // RowVersion column and the modifier stored in the JSON.
            var isInsert = updateType == UpdateType.Insert;
            var isPublish = updateType == UpdateType.Publish;
            // An insert is always unpublished; any other type except Publish throws BadRequest
            // while the plan is still marked published.
            if (isInsert)
            {
                plan.Metadata.IsPublished = false;
            }
            else if (updateType != UpdateType.Publish && plan.Metadata.IsPublished)
            {
                    // We have to unpublish to make changes to a published plan
                throw new ApiException(ValidationResponse.BadRequest("IsPublished", "A published plan can not be updated"));
            }

            // Optimistic concurrency check
            if ((updateType == UpdateType.Update || updateType == UpdateType.UpdateSteps) && plan.Metadata.Version != version)
            {
                // Only Update and UpdateSteps compare versions; Insert, Publish and Unpublish
                // never throw StaleData here.
                throw new ApiException(ValidationResponse.StaleData("Plan", "You have stale data; refresh and try again"));
            }

            // Update a bit of metadata
            plan.Metadata.LastModified = new PunchClockEntry(person);
            // An insert starts at 1 and any other change adds one, e.g. 4 becomes 5; through the
            // ushort cast 65535 wraps to 0.
            plan.Metadata.Version = (ushort)(isInsert ? 1 : plan.Metadata.Version + 1);

            // Initialize instance statistics if not present
            if (isPublish && plan.Metadata.InstanceStatistics == null)
            {
                plan.Metadata.InstanceStatistics = new InstanceStatistics();
            }

            // UpdateSteps returns here, so the step Ids and PlanIds stay exactly as the caller
            // supplied them.
            if (!isInsert && updateType == UpdateType.UpdateSteps)
            {
                return;
            }
            foreach (Step step in plan.Steps)
            {
                // On insert every step gets a new GUID; otherwise only steps with an empty Id get
                // one, and all steps are tied to the plan's Id.
                step.Id = (isInsert || Validator.IsNullOrEmpty(step.Id)) ? Guid.NewGuid().ToString() : step.Id;
                step.PlanId = plan.Id;
            }
        }

        private async Task UpdateListItem(ClientContext ctx, ListItem item, Plan plan, UpdateType updateType)
        {
            try
            {
                // RowVersion and Json are written for every type, so the column always mirrors the
                // version inside the JSON.
                item["RowVersion"] = plan.Metadata.Version;
                item["Json"] = Serializer.JsonSerialize(plan);
                // Publish and Unpublish set only the Published column, Update renames through
                // Title, Insert fills every column, and UpdateSteps changes nothing beyond
                // RowVersion and Json.
                if (UpdateType.Publish == updateType || UpdateType.Unpublish == updateType)
                {
                    item["Published"] = plan.Metadata.IsPublished;
                }
                else if (UpdateType.Update == updateType)
                {
                    item["Title"] = plan.Metadata.Name;
                } else if (updateType == UpdateType.Insert)
                {
                    item["PlanID"] = plan.Metadata.Id;
                    item["Title"] = plan.Metadata.Name;
                    item["Published"] = false;
                    item["SiteId"] = plan.Metadata.SiteId;
                    item["CanceledCount"] = 0;
                    item["CompletedCount"] = 0;
                    item["CreatedCount"] = 0;
                }
                item.Update();
                await ctx.ExecuteQueryAsync();
            }
            catch (Exception e)
            {
                Log.Error(e);
                if (e is ApiException)
                {
                    throw (ApiException)e;
                }

                // A ServerException with this error code is reported as an InvalidState on Name
                // naming the duplicate plan name; other failures map to Unauthorized or
                // SystemError.
                if (e is ServerException && ((ServerException)e).ServerErrorCode == -2130575169)
                {
                    throw new ApiException(ValidationResponse.InvalidState("Name",
                        "The Name '" + plan.Metadata.Name + "' is already used; plan names must be unique"));
                }
                throw new ApiException(e is UnauthorizedAccessException ? ValidationResponse.Unauthorized("You are not authorized to perform this action") : ValidationResponse.SystemError("An unexpected error occurred"));
            }
        }
        #endregion
    }
}
