/*
 * Stores plan instances as items of a SharePoint list in the root site and reads them back. Each
 * item keeps the whole instance as JSON in its Json column, plus plain columns for the instance,
 * plan and subject IDs and the created, expiry and closed dates that queries filter and sort on.
 * Every public method calls SetHttpContext, opens a background client context for the URL chosen
 * by GetRootSiteUrl, builds a CAML query or item change and runs ExecuteQueryAsync. Lookups by
 * instance ID go through FindListItemByIdAsync, and reads turn an item back into an instance
 * through BuildInstance. ListAsync joins its optional filters with BuildWhere and returns a page
 * whose paging tokens come from PagePosition.
 */
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Stepper;
using Zenlatro.Interchange.Core.Interfaces.Stepper;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using System.Web;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// Sharepoint list for plan instances:
    /// ID 
    /// PlanInstanceId
    /// SubjectId
    /// PlanId
    /// Json
    /// CreatedOn
    /// ExpiresOn
    /// ClosedOn
    /// </summary>
    internal class StepperInstancesRepository : AppSpRepository, IStepperInstancesRepository
    {
        /// <summary>
        /// CAML FieldRef fragments spliced into the query XML below; the names are the list's
        /// internal column names, the same strings CreateAsync and UpdateAsync use as item
        /// indexers, so renaming a column means changing both places.
        /// </summary>
        private static readonly string JsonField = "<FieldRef Name='Json'/>";
        private static readonly string InstanceIdField = "<FieldRef Name='PlanInstanceID'/>";
        private static readonly string ClosedOnField = "<FieldRef Name='ClosedOn'/>";
        private static readonly string SubjectIdField = "<FieldRef Name='SubjectID'/>";
        private static readonly string PlanIdField = "<FieldRef Name='PlanID'/>";
        private static readonly string IdField = "<FieldRef Name='ID'/>";
        /// <summary>
        /// Indexed by how many non-empty predicates BuildWhere received: none gives no Where
        /// element at all, one is wrapped as it is, and three need a nested And because a CAML And
        /// takes exactly two operands.
        /// </summary>
        private static readonly string[] WhereFormats =
        {
                    "",
                    "<Where>{0}</Where>",
                    "<Where><And>{0}{1}</And></Where>",
                    "<Where><And><And>{0}{1}</And>{2}</And></Where>",
        };

        private enum UpdateType : byte
        {
            Insert = 0,
            Update,
            Publish,
            Unpublish,
            Delete,
            UpdateSteps
        }

        /// <summary>
        /// Unlike the other public methods this one does not log or convert exceptions itself; a
        /// missing instance still arrives as the ApiException raised by FindListItemByIdAsync.
        /// </summary>
        public async Task<PlanInstance> FindByIdAsync(string instanceId, Language language)
        {
            TraceEvents.Log.Debug($"StepperInstancesRepository.FindByIdAsync instanceId = {instanceId}");
            SetHttpContext();
            using (var ctx = GetBackgroundClientContext(GetRootSiteUrl()))
            {
                return BuildInstance(await FindListItemByIdAsync(ctx, instanceId), language);
            }
        }

        public async Task<Page<PlanInstance>> ListAsync(InstancesFilter filter, Language language)
        {
            Validator.AssertNotNullAndValid(nameof(filter), filter);
            TraceEvents.Log.Debug($"StepperInstancesRepository.ListAsync filter = {filter}");

            try
            {
                SetHttpContext();
                using (var ctx = GetBackgroundClientContext(GetRootSiteUrl()))
                {
                    var instancesList = GetList(ctx);

                    // IsClosed true asks for items whose ClosedOn is set, false for items without
                    // it, and null drops the predicate so open and closed items are listed
                    // together; UpdateAsync keeps ClosedOn in step with the instance for this to
                    // hold.
                    var op = filter.IsClosed.GetValueOrDefault() ? "IsNotNull" : "IsNull";
                    var closedPredicate = filter.IsClosed == null ? string.Empty : $"<{op}>{ClosedOnField}</{op}>";
                    // SecurityElement.Escape turns XML special characters into entities, so a
                    // filter value stays text inside the CAML instead of changing its structure.
                    var subjectPredicate = Validator.IsNullOrEmpty(filter.SubjectId) ? string.Empty : $"<Eq>{SubjectIdField}<Value Type='Text'>{SecurityElement.Escape(filter.SubjectId)}</Value></Eq>";
                    var planPredicate = Validator.IsNullOrEmpty(filter.PlanId) ? string.Empty : $"<Eq>{PlanIdField}<Value Type='Text'>{SecurityElement.Escape(filter.PlanId)}</Value></Eq>";

                    // Example: IsClosed false and only PlanId set gives BuildWhere the closed and
                    // plan predicates; it counts two and returns them inside one And.
                    var where = BuildWhere(closedPredicate, subjectPredicate, planPredicate);

                    // Only ID, Json and the sort field are loaded; ID and the sort field feed the
                    // paging tokens and Json rebuilds the instance. The bool prints as True or
                    // False, which CAML accepts.
                    var query = new CamlQuery
                    {
                        ViewXml = $"<View><ViewFields>{IdField}{JsonField}<FieldRef Name='{SecurityElement.Escape(filter.OrderBy.PropertyName)}'/></ViewFields><Query>{where}<OrderBy><FieldRef Name='{SecurityElement.Escape(filter.OrderBy.PropertyName)}' Ascending='{filter.OrderBy.Ascending}'/></OrderBy></Query><RowLimit>{filter.PageSize}</RowLimit></View>"
                    };

                    // A token taken from an earlier page's metadata makes SharePoint resume from
                    // the item it names; with no token the first page is read.
                    if (filter.PagePosition != null)
                    {
                        var pos = new ListItemCollectionPosition
                        {
                            PagingInfo = filter.PagePosition
                        };
                        query.ListItemCollectionPosition = pos;
                    }

                    var items = instancesList.GetItems(query);
                    ctx.Load(items);

                    await ctx.ExecuteQueryAsync("StepperInstancesRepository.ListAsync");

                    var pageContents = new List<PlanInstance>(filter.PageSize);
                    var pageMetadata = new PageMetadata(filter);
                    var page = new Page<PlanInstance>(pageContents, pageMetadata);
                    // This is the token the request came in with, read back from the query object
                    // and not from the results, so a caller can reload the same page.
                    pageMetadata.CurrentPagePosition = query?.ListItemCollectionPosition?.PagingInfo;

                    var lastItem = items.Count - 1;
                    if (items.Count > 0)
                    {
                        for (var i = 0; i < items.Count; i++)
                        {
                            var item = items[i];
                            // Example: PageSize 10, PageIndex 2 and ten items back gives
                            // PreviousPagePosition from item 0 and NextPagePosition from item 9;
                            // with only seven items back there is no next token, which marks the
                            // last page. Because of the else, a one-item page past page 1 gets
                            // only the previous token.
                            if (i == 0 && filter.PageIndex > 1)
                            {
                                pageMetadata.PreviousPagePosition = PagePosition(item, filter.OrderBy.PropertyName, true);
                            }
                            else if (i == lastItem && items.Count >= filter.PageSize)
                            {
                                pageMetadata.NextPagePosition = PagePosition(item, filter.OrderBy.PropertyName, false);
                            }
                            // Every item is added to the page, including the ones the tokens were
                            // taken from.
                            pageContents.Add(BuildInstance(item, language));
                        }
                    }

                    return page;

                }
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw ApiException.ToApiException(e);
            }
        }

        /// <summary>
        /// Adds one list item whose plain columns serve filtering and sorting while Json holds the
        /// whole instance that BuildInstance later reads. The instance is returned as passed, and
        /// nothing from SharePoint, such as the item ID, is copied into it. No check is made for an
        /// existing item with the same instance ID.
        /// </summary>
        public async Task<PlanInstance> CreateAsync(PlanInstance instance, Language language)
        {
            Validator.AssertNotNullAndValid(nameof(instance), instance);
            TraceEvents.Log.Debug($"StepperInstancesRepository.CreateAsync: {instance}");

            try
            {
                SetHttpContext();
                using (var ctx = GetBackgroundClientContext(GetRootSiteUrl()))
                {
                    var instancesList = GetList(ctx);
                    var listInfo = new ListItemCreationInformation();
                    var newItem = instancesList.AddItem(listInfo);
                    newItem["PlanInstanceID"] = instance.Id;
                    newItem["PlanID"] = instance.PlanMetadata.Id;
                    newItem["SubjectID"] = instance.Subject.Id;

                    newItem["CreatedOn"] = instance.CreatedAudit.Time;
                    newItem["ExpiresOn"] = instance.Expires;

                    newItem["Json"] = Serializer.JsonSerialize(instance);
                    newItem.Update();

                    await ctx.ExecuteQueryAsync();
                    return instance;
                }
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw ApiException.ToApiException(e);
            }
        }


        /// <summary>
        /// Only ClosedOn, ExpiresOn and Json change; the ID, plan, subject and created columns
        /// written by CreateAsync keep their values. A missing instance fails in
        /// FindListItemByIdAsync before anything is written.
        /// </summary>
        public async Task<PlanInstance> UpdateAsync(PlanInstance instance, Language language)
        {
            Validator.AssertNotNullAndValid(nameof(instance), instance);
            TraceEvents.Log.Debug($"StepperInstancesRepository.UpdateAsync {instance}");


            try
            {
                SetHttpContext();
                using (var ctx = GetBackgroundClientContext(GetRootSiteUrl()))
                {
                    var instancesList = GetList(ctx);
                    var item = await FindListItemByIdAsync(ctx, instance.Id);
                    // ClosedOn and ExpiresOn are written on close; reopening an instance clears
                    // ClosedOn so the list filter treats it as open.
                    if (instance.IsClosed)
                    {
                        item["ClosedOn"] = instance.ClosedAudit.Time;
                        item["ExpiresOn"] = instance.Expires;
                    }
                    else
                    {
                        item["ClosedOn"] = null;
                    }
                    item["Json"] = Serializer.JsonSerialize(instance);
                    item.Update();

                    await ctx.ExecuteQueryAsync();
                    return instance;
                }
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw ApiException.ToApiException(e);
            }
        }

        /// <summary>
        /// Returns true once the item is deleted. An ApiException with status 404 returns false
        /// instead, other ApiExceptions are logged and rethrown, and any other exception is logged
        /// and converted.
        /// </summary>
        public async Task<bool> DeleteAsync(string instanceId)
        {
            Validator.AssertNotEmpty("InstanceId", instanceId);
            TraceEvents.Log.Debug($"StepperInstancesRepository.DeleteAsync instanceId = {instanceId}");

            try
            {
                SetHttpContext();
                using (var ctx = GetBackgroundClientContext(GetRootSiteUrl()))
                {
                    var item = await FindListItemByIdAsync(ctx, instanceId);
                    item.DeleteObject();
                    await ctx.ExecuteQueryAsync();
                }
            }
            catch (ApiException ae)
            {
                if (ae.ErrorResponse.Status.Code == 404)
                {
                    return false;
                }
                TraceEvents.Log.Error(ae);
                throw ae;
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error(e);
                throw ApiException.ToApiException(e);
            }
            return true;
        }

        #region Private 

        /// <summary>
        /// Rebuilds the instance from the Json column alone; the other columns are never read back.
        /// A null item gives null, an empty Json value is logged and reported to the caller only as
        /// a generic system error, and translation runs only for a language whose LanguageId is
        /// above zero.
        /// </summary>
        private static PlanInstance BuildInstance(ListItem item, Language language)
        {
            if (item == null)
            {
                return null;
            }

            var json = (string)item["Json"];
            if (Validator.IsNullOrEmpty(json))
            {
                TraceEvents.Log.Warning($"{InterChangeKeys.StepperInstancesList}.Json value is empty for Instance Id {item["PlanInstanceID"]}");
                throw new ApiException(ValidationResponse.SystemError("An unexpected error occurred"));
            }

            var instance = Serializer.JsonDeserialize<PlanInstance>(json);
            if (language != null && language.LanguageId > 0)
            {
                instance.Translate(language);
            }

            return instance;
        }

        /// <summary>The paging token carries the sort column beside the ID, as SharePoint pages by both.</summary>
        private static string PagePosition(ListItem item, string fieldName, bool prevPage)
        {
            // Example: item 42 sorted by ID going backwards gives
            // PagedPrev=TRUE&Paged=TRUE&p_ID=42. Any other sort column goes to
            // CamlQueryRequestBuilder, with dates in round-trip ("o") form tagged DateTime and
            // every other value tagged Text.
            if (fieldName == "ID")
            {
                return (prevPage ? "PagedPrev=TRUE&" : "") + $"Paged=TRUE&p_ID={item["ID"]}";
            }
            var value = item[fieldName];
            return CamlQueryRequestBuilder.BuildPagePosition(Convert.ToString(item["ID"]), fieldName,
                value is DateTime date ? date.ToString("o") : Convert.ToString(value), value is DateTime ? "DateTime" : "Text", prevPage);
        }

        /// <summary>
        /// Every query and write in this class goes through this lookup on the root web, so the URL
        /// chosen by GetRootSiteUrl decides which list is used.
        /// </summary>
        private List GetList(ClientContext ctx)
        {
            var web = GetRootWeb(ctx);
            var list = web.Lists.GetByTitle(InterChangeKeys.StepperInstancesList);
            if (list == null)
            {
                throw new ApiException(ValidationResponse.SystemError($"The {InterChangeKeys.StepperInstancesList} sharepoint list must be created in the root site"));
            }

            return list;
        }

        /// <summary>
        /// Find a plan instance in PlanInstances sharepoint list.
        /// </summary>
        /// <param name="ctx">SP client context to perform the operation.</param>
        /// <param name="instanceId">Unique identifier for plan instance.</param>
        /// <returns>SP ListItem object.</returns>
        private async Task<ListItem> FindListItemByIdAsync(ClientContext ctx, string instanceId)
        {
            var instancesList = GetList(ctx);

            try
            {
                // Only the Json column is loaded and at most one row comes back, so if several
                // items share an instance ID the first one the query yields is used; callers can
                // still set other columns on the returned item before updating it.
                var query = new CamlQuery()
                {
                    ViewXml = $@"<View>
                        <Query><Where><Eq>{InstanceIdField}<Value Type='Text'>{SecurityElement.Escape(instanceId)}</Value></Eq></Where></Query>
                        <ViewFields>{JsonField}</ViewFields>
                        <RowLimit>1</RowLimit>
                    </View>"
                };
                var items = instancesList.GetItems(query);
                ctx.Load(items);

                await ctx.ExecuteQueryAsync();

                // An empty result becomes a not-found ApiException, which the catch below logs and
                // passes through ToApiException; DeleteAsync looks for a 404 status to turn a
                // missing item into false.
                if (items.Count == 0)
                {
                    throw new ApiException(ValidationResponse.NotFound($"Instance {instanceId}"));
                }

                return items[0];
            }
            catch (Exception e)
            {
                TraceEvents.Log.Error($"FindListItemByIdAsync: {instanceId}", e);
                throw ApiException.ToApiException(e);
            }
        }


        /// <summary>
        /// Empty predicates are skipped and the rest packed to the front in their order, so the
        /// count selects the format and {0} to {2} line up with them. Unused slots stay null, and
        /// the chosen format never reads them.
        /// </summary>
        private string BuildWhere(string p1, string p2, string p3)
        {
            var p = 0;
            var parms = new String[3];
            if (!Validator.IsNullOrEmpty(p1))
            {
                parms[p++] = p1;
            }
            if (!Validator.IsNullOrEmpty(p2))
            {
                parms[p++] = p2;
            }
            if (!Validator.IsNullOrEmpty(p3))
            {
                parms[p++] = p3;
            }
            return String.Format(WhereFormats[p], parms);
        }

        /// <summary>
        /// The SiteUrl request header is used only when it parses as an absolute URL with the same
        /// scheme and server as the configured root site URL; otherwise, including when the header
        /// is absent, the configured URL is used. The header can therefore choose a different site
        /// only on the configured server.
        /// </summary>
        private string GetRootSiteUrl()
        {
            string url = HttpContext.Current.Request.Headers.Get("SiteUrl");
            TraceEvents.Log.Debug($"StepperInstancesRepository.GetRootSiteUrl: headers.SiteUrl = {url}");
            var configuredUrl = ContentTypeServiceInstance.GetRootSiteUrl();
            if (Validator.IsNullOrEmpty(url) || !IsOnSameServer(url, configuredUrl))
            {
                url = configuredUrl;
                TraceEvents.Log.Debug($"StepperInstancesRepository.GetRootSiteUrl: using root site url from configuration = {url}");
            }

            return url;
        }

        private static bool IsOnSameServer(string url, string rootUrl)
        {
            // Scheme, host and port are compared ignoring case, and paths are ignored, so any site
            // on the same server matches. If either string fails to parse as an absolute URI the
            // result is false.
            return Uri.TryCreate(url, UriKind.Absolute, out var requested)
                   && Uri.TryCreate(rootUrl, UriKind.Absolute, out var root)
                   && Uri.Compare(requested, root, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        #endregion

    }
}
