/*
 * Maps SharePoint field metadata to interchange field types, turns workflow items into per-list
 * CAML query criteria, finds the Web to query, and runs cached CAML searches and item counts.
 * Workflow items carry a WorkflowListId and a WorkflowItemId field. GetListGuids collects the
 * distinct list GUIDs, and GetCriteriaList turns each GUID into criteria that filter on the
 * matching item IDs. Search and SearchAsync answer from the per-user cache when they can;
 * otherwise they query through ServicesFacade. Before a search or count, ValidateLanguage changes
 * the criteria's Filter in place. The Web lookups depend on the shared SubSite value, and some of
 * them only queue a Load without running it.
 */
using Zenlatro.Common;
using static Zenlatro.Common.AppManager;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Infrastructure.SharePoint;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Types;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Interchange.Services.Core;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Expression = Zenlatro.Common.Entities.Query.Expressions.Expression;
using Type = System.Type;

namespace Zenlatro.Interchange.Services
{
    public abstract partial class BaseService : ContextHelper, IBaseService, IInterchangeConnection
    {
        /// <summary>
        /// Takes the first WorkflowListId field of each item, matched case-insensitively, and skips
        /// items that have none. The LINQ query is lazy, so each value is checked against guidList
        /// as it stands at that moment, which drops duplicates and keeps first-seen order. Example:
        /// items with A, B, A and no field give [A, B].
        /// </summary>
        protected List<string> GetListGuids(List<Item> itemList)
        {
            List<string> guidList = new List<string>();

            foreach (string listGuid in itemList.Select(item =>
                    item.Fields.Where(x => x.Id.Equals("WorkflowListId", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault())
                                .Where(listIdField => listIdField != null)
                                .Select(listIdField => listIdField.Value.ToString())
                                .Where(listGuid => !guidList.Contains(listGuid)))
            {
                guidList.Add(listGuid);
            }
            return guidList;
        }

        /// <summary>
        /// Only a null config is rejected; any non-null configuration passes, whatever its
        /// contents.
        /// </summary>
        protected void AssertConfigValid(ApplicationConfiguration config)
        {
            bool isValid = (config != null);

            if (!isValid)
            {
                throw new InvalidConfiguration("Invalid configuration.");
            }
        }

        protected void FilterForLists(List<Item> itemList, List<ListToGuid> listToGuids)
        {
            // Walks backwards so that RemoveAt never shifts an index that has not been visited
            // yet. The list is changed in place.
            for (int index = itemList.Count - 1; index >= 0; index--)
            {
                bool isMatch = false;

                Item item = itemList[index];
                // This match on the field Id is case-sensitive, unlike in GetListGuids. An item
                // without the field keeps isMatch false and is removed.
                ItemField listIdField = item.Fields.FirstOrDefault(x => x.Id.Equals("WorkflowListId"));
                if (listIdField != null)
                {
                    string itemListGuid = listIdField.Value.ToString();

                    // The list GUID is compared with an ordinary case-sensitive Equals, so GUID
                    // strings that differ only in letter case do not match.
                    isMatch = listToGuids.FirstOrDefault(x => x.ListGuid.Equals(itemListGuid)) != null;
                }

                if (!isMatch)
                {
                    itemList.RemoveAt(index);
                }
            }
        }

        protected Type GetTypeFromSharePoint(SPPropertyInfo prop)
        {
            Type fieldType;

            // The FieldTypeKind enum name is used unless it is "Invalid"; in that case the display
            // name is used. That is why the cases mix enum names such as "Note" with display names
            // such as "Publishing HTML".
            string type = prop.FieldTypeKind.ToString().Equals("Invalid") ? prop.TypeDisplayName : prop.FieldTypeKind.ToString();

            switch (type)
            {
                case "Calculated":
                    // Calculated
                    fieldType = typeof(Calculated);
                    break;

                case "Note":
                case "Publishing HTML":
                    // A plain substring test on the schema: only an explicit RichText="FALSE gives
                    // MultiLine. A missing attribute gives RichText.
                    fieldType = prop.SchemaXml.Contains("RichText=\"FALSE") ? typeof(Interchange.Core.Entities.Types.MultiLine) : typeof(RichText);
                    break;

                case "DateTime":
                case "Date And Time":
                case "Publishing Schedule Start Date":
                case "Publishing Schedule End Date":
                    // Only an explicit Format="DateOnly in the schema gives Date; every other
                    // value, or no Format, gives DateTime.
                    fieldType = prop.SchemaXml.Contains("Format=\"DateOnly") ? typeof(Interchange.Core.Entities.Types.Date) : typeof(Interchange.Core.Entities.Types.DateTime);
                    break;

                case "Boolean":
                    // True/False
                    fieldType = typeof(Interchange.Core.Entities.Types.Boolean);
                    break;

                case "Choice":
                    // Radio is chosen only when the schema contains Format="RadioButtons;
                    // otherwise the field is a Choice.
                    fieldType = prop.SchemaXml.Contains("Format=\"RadioButtons") ? typeof(Interchange.Core.Entities.Types.Radio) : typeof(Interchange.Core.Entities.Types.Choice);
                    break;

                case "MultiChoice":
                    fieldType = typeof(Interchange.Core.Entities.Types.MultiChoice);
                    break;

                case "Lookup":
                    // Lookup - single
                    fieldType = typeof(Interchange.Core.Entities.Types.Lookup);
                    break;

                case "URL":
                    // U.R.L field or Image field (both are url)
                    fieldType = GetUrlType(prop);
                    break;

                case "Publishing Hyperlink":
                    // Hyperlink
                    fieldType = typeof(Interchange.Core.Entities.Types.PublishingUrlSelector);
                    break;

                case "Number":
                    // Number
                    fieldType = typeof(Interchange.Core.Entities.Types.Number);
                    break;

                case "Currency":
                    fieldType = typeof(Interchange.Core.Entities.Types.Currency);
                    break;

                case "Publishing Image":
                    // Publishing Image
                    fieldType = typeof(Interchange.Core.Entities.Types.PublishingImage);
                    break;

                // TaxonomyFieldType
                case "TaxonomyFieldType":
                    fieldType = typeof(TaxonomyFieldType);
                    break;

                // TaxonomyFieldTypeMulti
                case "TaxonomyFieldTypeMulti":
                    fieldType = typeof(TaxonomyFieldTypeMulti);
                    break;

                // OutcomeChoice
                case "OutcomeChoice":
                    fieldType = typeof(TaskOutcome);
                    break;

                case "User":
                    // User Selector
                    fieldType = typeof(UserSelector);
                    break;

                case "File":
                    // File
                    fieldType = typeof(Interchange.Core.Entities.Types.File);
                    break;

                case "Media Field":
                    fieldType = typeof(Richmedia);
                    break;

                case "Summary Links":
                    fieldType = typeof(SummaryLinks);
                    break;

                case "AllDayEvent":
                    fieldType = typeof(AllDayEvent);
                    break;

                case "Recurrence":
                    fieldType = typeof(Recurrence);
                    break;

                case "Resources":
                    fieldType = typeof(Resources);
                    break;

                case "Free/Busy":
                    fieldType = typeof(FreeBusy);
                    break;

                case "Check Double Booking":
                    fieldType = typeof(CheckDoubleBooking);
                    break;

                default:
                    // Any type not listed above, including unknown custom types, falls back to
                    // Text.
                    fieldType = typeof(Interchange.Core.Entities.Types.Text);
                    break;
            }

            return fieldType;
        }

        /// <summary>
        /// Returns the field's choices keyed by their zero-based position in document order. For
        /// example, two CHOICE nodes give keys 0 and 1.
        /// </summary>
        protected LookupValue GetChoiceValues(string schemaXml)
        {
            LookupValue results = new LookupValue();
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver set, the parser fetches no external resources named in the
                // schema.
                doc.XmlResolver = null;
                doc.LoadXml(schemaXml);
                // This absolute path only matches when the root element is Field; any other root
                // gives an empty node list and an empty result.
                XmlNodeList nodes = doc.SelectNodes("/Field/CHOICES/CHOICE");
                if (nodes != null)
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        XmlNode node = nodes[i];
                        // InnerXml keeps escaped markup, so "A &amp; B" stays escaped in the
                        // stored value.
                        string txt = node.InnerXml;

                        // Add the value to the collection
                        results.Values.Add(i, txt);
                    }
            }
            catch (Exception ex)
            {
                // Parse failures are logged and then rethrown unchanged, so callers still see the
                // original exception.
                Log.Error(ex.ToString());
                throw;
            }

            return results;
        }

        protected Type GetUrlType(SPPropertyInfo prop)
        {
            // UrlSelector is the default unless the schema clearly marks the field as an image.
            Type propType = typeof(Interchange.Core.Entities.Types.UrlSelector);
            // U.R.L field or Image field (both are url)
            if (prop.TypeDisplayName.Equals("Hyperlink or Picture", StringComparison.InvariantCultureIgnoreCase))
            {
                XElement element = Interchange.Core.XElementExtensions.TryParse(null, prop.SchemaXml);
                // The null-conditional operator covers a schema that TryParse could not turn into
                // an element.
                if (element?.Attribute("Format") != null)
                {
                    if (element.Attribute("Format").Value != null && element.Attribute("Format").Value.Trim().Length > 0)
                    {
                        // The value is lowercased but not trimmed, so " Image" matches no case and
                        // stays UrlSelector. Values other than image and hyperlink also leave the
                        // default.
                        switch (element.Attribute("Format").Value.ToLower())
                        {
                            case "image":
                                propType = typeof(Interchange.Core.Entities.Types.Image);
                                break;

                            case "hyperlink":
                                propType = typeof(Interchange.Core.Entities.Types.UrlSelector);
                                break;
                        }
                    }
                }
            }
            return propType;
        }

        /// <summary>
        /// Builds one criteria object per GUID that has matching items. A GUID with no items
        /// produces nothing, so the result can be shorter than guidList.
        /// </summary>
        protected List<CamlQueryCriteria> GetCriteriaList(List<Item> itemList, List<string> guidList, int pageSize = 10, Expression expStatus = null)
        {
            List<CamlQueryCriteria> criteriaList = new List<CamlQueryCriteria>();

            // The select-field set is built once, before the loop, and assigned to every criteria
            // object.
            HashSet<PropertyExpression> fields = ExpressionUtility.SelectDefaultFieldsUnionWith(new string[] { "Name", "FileType", "Author", "LastModifiedTime", "Editor", "Path", "OriginalPath", "HitHighlightedSummary", "Summary", "FileRef", "FileLeafRef", "FileDirRef", "ServerUrl", "EncodedAbsUrl", "_ModerationStatus" });

            foreach (string guid in guidList)
            {
                CamlQueryCriteria criteria = new CamlQueryCriteria
                {
                    Paging =
                    {
                        PageSize = pageSize
                    },
                    SelectFields = fields
                };
                //get all items that match a list guid.
                List<Item> results = itemList.FindAll(x => x.Fields.FirstOrDefault(i => i.Id.Equals("WorkflowListId", StringComparison.InvariantCultureIgnoreCase))?.Value.ToString().Equals(guid) == true);
                // The items were matched on WorkflowListId, ignoring the case of the field Id but
                // not the case of the GUID value.
                if (results.Count > 0)
                {
                    //build list of ids
                    List<int> ids = new List<int>();
                    foreach (Item result in results)
                    {
                        ItemField idField = result.Fields.FirstOrDefault(x => x.Id.Equals("WorkflowItemId", StringComparison.InvariantCultureIgnoreCase));
                        // A WorkflowItemId value that does not parse as an int is skipped
                        // silently, so the ID filter can hold fewer IDs than there are results.
                        if (int.TryParse(idField.Value.ToString(), out int id))
                            ids.Add(id);
                    }

                    // The IDs are joined with commas for the In expression. For example, items 4
                    // and 9 give "4,9".
                    Expression exp = new StringPropertyExpression("ID").In(string.Join(",", ids.ToArray()));
                    if (expStatus != null)
                    {
                        // The optional status expression is combined with AND, so items must match
                        // both the ID set and the status.
                        exp = ExpressionUtility.BuildAndExpression(exp, expStatus);
                    }
                    criteria.Filter = exp;
                    // The GUID is used as the list name; later lookups such as GetCount try it as
                    // a GUID before falling back to a title.
                    criteria.ListName = guid;
                    criteriaList.Add(criteria);
                }
            }
            return criteriaList;
        }

        /// <summary>
        /// Adds the new item's fields whose Id is not already present, matched case-sensitively.
        /// Fields that already exist keep their values and are never overwritten.
        /// </summary>
        protected void AppendFields(Item existingItem, Item itemToAdd)
        {
            foreach (ItemField field in itemToAdd.Fields)
            {
                bool exists = existingItem.Fields.FirstOrDefault(x => x.Id.Equals(field.Id)) != null;
                if (!exists)
                {
                    existingItem.Fields.Add(field);
                }
            }
        }

        protected void PopulatePropertyTypesForField(ItemField itemField, TemplateItem template)
        {
            if (itemField == null) return;

            // The template field is found by comparing its Id with the item field's Name. Id and
            // Name are then both replaced from the template.
            TemplateField templateField = template.Fields.FirstOrDefault(f => f.Id == itemField.Name);
            if (templateField != null)
            {
                itemField.Type = templateField.Type;
                itemField.Id = templateField.Id;
                itemField.Name = templateField.Name;
                // Required if either side says so; the template can make a field required but
                // never optional.
                itemField.IsRequired = itemField.IsRequired || templateField.IsRequired;
                // An existing, non-blank schema on the item field wins; the template schema only
                // fills a null or blank one.
                itemField.SchemaXml = ((itemField.SchemaXml == null) || (itemField.SchemaXml.Trim().Length <= 0)) ? templateField.SchemaXml : itemField.SchemaXml;
                // The default value always comes from the template, even when the item field
                // already had one.
                itemField.DefaultValue = templateField.GetDefaultValue();
            }
        }

        /// <summary>
        /// Gets web based on list id/name and validates if it belongs to root site or not.
        /// </summary>
        public override Web GetWeb(ClientContext ctx, string listName)
        {
            // Picks the site collection's root web when the list name counts as a root-site
            // object; otherwise the current or SubSite web.
            return CheckIfRootSiteObject(listName) ? GetRootWeb(ctx) : GetWeb(ctx);
        }

        protected Web GetRootWeb(ClientContext ctx)
        {
            try
            {
                ctx.Load(ctx.Site.RootWeb);
                if (string.IsNullOrEmpty(SubSite))
                {
                    // With no SubSite, the root web is returned after only queuing Load. Its
                    // properties are usable only once the caller runs ExecuteQuery.
                    return ctx.Site.RootWeb;
                }
                else
                {
                    var web = ctx.Site.RootWeb;
                    // With a SubSite set, Title and Id are loaded as well and the query runs here,
                    // so the returned web is populated.
                    ctx.Load(web, website => website.Title, website => website.Id);
                    ctx.ExecuteQuery("BaseService.GetRootWeb");
                    return web;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }

        }

        protected Web GetWeb(ClientContext ctx)
        {
            try
            {
                ctx.Load(ctx.Web);
                if (string.IsNullOrEmpty(SubSite))
                {
                    Log.Debug("GetWeb subsite id: " + (string.IsNullOrEmpty(SubSite) ? "Subsite is null" : SubSite));
                    // No SubSite: the context's own web is returned after a queued Load, without
                    // running the query.
                    return ctx.Web;
                }
                else if (Guid.TryParse(CoreUtility.GetWebIdFromPipedFormat(SubSite), out var id))
                {
                    Log.Debug("GetWeb TryParse subsite id: " + (string.IsNullOrEmpty(SubSite) ? "Subsite is null" : SubSite));

                    var web = ctx.Site.OpenWebById(id);
                    ctx.Load(web);
                    ctx.ExecuteQuery("BaseService.GetWeb");

                    return web;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }
        }

        public override Web GetWebById(ClientContext ctx, string siteId)
        {
            try
            {
                // The piped format is reduced to the web id first, so the exception message at the
                // end shows the reduced value.
                siteId = CoreUtility.GetWebIdFromPipedFormat(siteId);
                ctx.Load(ctx.Web);
                ctx.Load(ctx.Site);
                ctx.Load(ctx.Site.RootWeb);
                // The query runs only for a GUID; a non-GUID id returns null without contacting
                // the server.
                if (Guid.TryParse(siteId, out var id))
                {
                    ctx.ExecuteQuery("BaseService.GetWebById");
                    Log.Info("GetWebById ctx: " + ctx.Site.Url);
                    Log.Info($"GetWebById: {id}");
                    Log.Info("GetWebById RootWeb: " + ctx.Site.RootWeb.ServerRelativeUrl + " - Site: " + ctx.Site.ServerRelativeUrl + " - Web: " + ctx.Web.ServerRelativeUrl);
                    Log.Info($"GetWebById RootWebId: {ctx.Site.RootWeb.Id} - SiteId: {ctx.Site.Id} - WebId: {ctx.Web.Id}");
                    var web = ctx.Web;
                    // The id is compared with the site collection's Id, not the web's Id, and a
                    // match returns the context's current web.
                    if (ctx.Site.Id == id)
                    {
                        return web;
                    }

                    web = ctx.Site.OpenWebById(id);
                    ctx.Load(web);
                    ctx.ExecuteQuery("BaseService.GetWebById => " + siteId);
                    return web;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                // Every failure is logged and wrapped in a new Exception that names the siteId,
                // with the original as the inner exception.
                throw new Exception("GetWebById has failed with siteId " + siteId, ex);
            }
        }

        public string GetSiteUrlById(string siteId)
        {
            var serverSiteUrl = string.Empty;
            // A separate client context is opened and disposed here, so only the URL string leaves
            // the method.
            using (ClientContext ctx = GetClientContext())
            {
                var web = GetWebById(ctx, siteId);
                serverSiteUrl = web.Url;
            }

            return serverSiteUrl;
        }
 
        protected CamlQueryResponse<List<Item>> Search(CamlQueryCriteria criteria, ClientContext ctx, Web web)
        {
            // Runs SearchAsync on a thread-pool thread, setting the HTTP context there first, and
            // blocks on Result. Exceptions therefore arrive wrapped in an AggregateException.
            var task = Task.Run(async () =>
            {
                SetHttpContext();
                return await SearchAsync(criteria, ctx, web);
            });
            return task.Result;
        }
        protected async Task<CamlQueryResponse<List<Item>>> SearchAsync(CamlQueryCriteria criteria, ClientContext ctx, Web web, string siteId = null)
        {
            var result = new List<Item>();
            var stopwatch = new Stopwatch();
            // The cache key includes the criteria, the list, this method's signature text, the
            // current user's login and the site id, so results are kept per user.
            var key = SearchCachingKeys.GetWithSiteId(criteria, criteria.ListName, "Search(CamlQueryCriteria,ClientContext,Web)", GetCurrentUser().LoginName, siteId);
            var response = Caching.Get<CamlQueryResponse<List<Item>>>(key, false);
            if (response != null)
            {
                // A cache hit returns a clone, so the caller can change the response without
                // touching the cached copy. This method reads the cache but does not write to it.
                return response.Clone() as CamlQueryResponse<List<Item>>;
            }

            return await Task.Run(() =>
            {
                // The HTTP context is set again because this lambda runs on a different
                // thread-pool thread.
                SetHttpContext();

                return CamlQuerySearch();
            });

            CamlQueryResponse<List<Item>> CamlQuerySearch()
            {
                stopwatch.Start();
                CamlQueryResponse<List<Item>> lCamlResponse;
                stopwatch.Stop();
                // ValidateLanguage adds to criteria.Filter, so it runs once, before the retry
                // loop, and the filter is not stacked on each pass.
                ValidateLanguage(criteria, criteria.ListName);
                while (true)
                {
                    var camlResponse = ServicesFacade.SearchList.CamlQuerySearch(web, ctx, criteria);
                    //Only results that user has permission to see are returned in the result.
                    //If all results are filtered out based on permissions, thorw a 403 exception
                    if (camlResponse == null || camlResponse.ListCount == 0)
                    {
                        throw new ZenlatroAccessDeniedException(ZenlatroAccessDeniedException.GetDefaultAccessDeniedMessage());
                    }


                    // The loop ends only when there is no case-corrected text and the query text
                    // is not empty. For example, QueryText "foo" with an empty correction ends the
                    // loop.
                    if (((camlResponse.CaseCorrectedQueryText == "" || camlResponse.CaseCorrectedQueryText == null) && (camlResponse.QueryText != "" && camlResponse.QueryText != null)))
                    {
                        lCamlResponse = camlResponse.Clone() as CamlQueryResponse<List<Item>>;
                        break;
                    }

                    // Otherwise the corrected text, such as "Foo", replaces the query text and the
                    // search runs again. The caller's criteria object is changed by this.
                    criteria.QueryText = camlResponse.CaseCorrectedQueryText;
                    continue;
                }
                return lCamlResponse;
            }

        }

        protected void ValidateLanguage(CamlQueryCriteria criteria, string listName)

        {
            int languageId = Context.LanguageId;
            Log.Debug($"ValidateLanguage -> Is languageneutral list -> {ViewHelperUtility.IsListLanguageNeutral(listName)}, -> listName -> {listName}, -> lang neutral list count -> {ConfigurationServiceInstance.FeatureDefinitions.LanguageNeutralList?.Count}");
            // Language-neutral lists get no language filter.
            if (ViewHelperUtility.IsListLanguageNeutral(listName))
                return;
            // A positive language id on the criteria wins over the context language. For example,
            // criteria id 0 with context 1033 filters on AkLanguageId = 1033.
            var exp = GenericListProperty.AkLanguageId.EqualTo(criteria.LanguageId > 0 ? criteria.LanguageId : languageId);
            // The language condition is ANDed with any existing filter. Calling this twice on the
            // same criteria adds the condition twice.
            criteria.Filter = criteria.Filter == null ? exp : ExpressionUtility.BuildAndExpression(criteria.Filter, exp);
        }


        protected int GetCount(CamlQueryCriteria criteria, ClientContext ctx, Web web, List list)
        {
            Int32 count;
            try
            {
                ValidateLanguage(criteria, criteria.ListName);
                if (list == null)
                {
                    // With no list passed in, the list name is tried as a GUID and otherwise
                    // treated as a title.
                    list = Guid.TryParse(criteria.ListName, out Guid id)
                        ? web.Lists.GetById(id)
                        : web.Lists.GetByTitle(criteria.ListName);
                }
                var q = new CamlQuery();
                var request = CamlQueryRequestBuilder.Build(criteria, 0);
                q.ViewXml = request.QueryText;
                Log.Debug("BaseService.GetCount Query View XML = " + q.ViewXml);

                if (!string.IsNullOrEmpty(criteria.FolderServerRelativeUrl))
                {
                    ctx.Load(list, l => l.ParentWebUrl);
                    ctx.ExecuteQuery("BaseService.GetCount");
                    // Under a non-root parent web, any copy of the web URL is removed from the
                    // folder path before it is added back once as a prefix. For example, with web
                    // "/sites/a", both "/sites/a/Lists/X" and "/Lists/X" become
                    // "/sites/a/Lists/X".
                    q.FolderServerRelativeUrl = list.ParentWebUrl != "/" ? (list.ParentWebUrl + criteria.FolderServerRelativeUrl.Replace(list.ParentWebUrl, "")) : criteria.FolderServerRelativeUrl;
                }
                Log.Debug("BaseService.GetCount Query FolderServerRelativeUrl = " + q.FolderServerRelativeUrl);

                var results = list.GetItems(q);
                ctx.Load(results);
                ctx.ExecuteQuery("BaseService.GetCount(2)");
                // The count is the number of items the query actually loaded.
                count = results.Count;
                Log.Debug($"BaseService.GetCount Count = {count}");
            }
            catch (ServerException e)
            {
                if (e.ServerErrorTypeName.Equals("Microsoft.SharePoint.SPQueryThrottledException", StringComparison.CurrentCultureIgnoreCase))
                {
                    // A throttled query does not fail the count; it returns 5000 instead, without
                    // logging.
                    count = 5000;
                }
                else
                {
                    // Other server errors are rethrown from here without logging, because a
                    // sibling catch block does not catch exceptions thrown inside this one.
                    throw;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }

            return count;
        }
    }
}
