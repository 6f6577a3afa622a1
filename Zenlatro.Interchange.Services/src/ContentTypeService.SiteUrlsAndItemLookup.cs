/*
 * Resolves SharePoint site ids and URLs and looks up single list items for the content type
 * service. Each site lookup opens a client context, loads the site or a web, runs one query and
 * reads the result. GetRootSiteId, GetPipedRootSiteId, GetServerUrl, GetRootSiteUrl and
 * DoesSiteHasSubSites store their result in AppManager.Caching, so later calls skip the server
 * round trip. Item lookups build a CamlQueryCriteria with a filter, select fields and a language,
 * hand it to GetItems, and return the first match or null. GetItemFromAppId and
 * GetItemFromListName share the same field selection and differ in how the list is named and how
 * the item filter is chosen.
 */
#region Namespaces
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Common;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities;
using AutoMapper;
using Contracts = Zenlatro.Interchange.Core.Entities;
using SP = Zenlatro.Interchange.Core.Entities.Item;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client.UserProfiles;
using System.Web;
using IContentTypeService = Zenlatro.Interchange.Core.Interfaces.IContentTypeService;
using Microsoft.SharePoint.Client.WorkflowServices;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client.Taxonomy;
#endregion

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// Content type service for SharePoint
    /// </summary>
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        /// <summary>
        /// Returns the site collection Id as a string, cached under a root-site key that has no
        /// language part.
        /// </summary>
        public string GetRootSiteId()
        {
            string returnValue;
            var cacheKey = InterChangeKeys.GetWithRootSiteIdNoLanguage("GetRootSiteId");

            // Check the cached value
            returnValue = AppManager.Caching.Get<string>(cacheKey);
            // A cached null or empty string counts as a miss, so the server is queried again.
            if (!string.IsNullOrEmpty(returnValue)) return returnValue;

            using (ClientContext sourceContext = GetClientContext())
            {
                var sourceWeb = GetRootWeb(sourceContext);

                // Only the Site object is loaded here, and its Id is read only after ExecuteQuery
                // has filled it.
                sourceContext.Load(sourceContext.Site);
                sourceContext.ExecuteQuery("ContentTypeService.GetRootSiteId");

                returnValue = sourceContext.Site.Id.ToString();
                AppManager.Caching.Add(cacheKey, returnValue);
                return returnValue;
            }
        }
        /// <summary>
        /// Builds a combined site-and-web identifier with CoreUtility.GetPipedFormatSiteIdWebId
        /// from the site collection Id and the root web Id, and caches it separately from
        /// GetRootSiteId.
        /// </summary>
        public string GetPipedRootSiteId()
        {
            string returnValue;
            var cacheKey = InterChangeKeys.GetWithRootSiteIdNoLanguage("GetPipedRootSiteId");

            // Check the cached value
            returnValue = AppManager.Caching.Get<string>(cacheKey);
            if (!string.IsNullOrEmpty(returnValue)) return returnValue;

            using (ClientContext sourceContext = GetClientContext())
            {
                var sourceWeb = GetRootWeb(sourceContext);

                sourceContext.Load(sourceContext.Site);
                sourceContext.ExecuteQuery("ContentTypeService.GetPipedRootSiteId");

                // Braces are stripped from the web Id text before the two ids are combined.
                returnValue = CoreUtility.GetPipedFormatSiteIdWebId(sourceContext.Site.Id.ToString(), sourceWeb.Id.ToString().Replace("{", "").Replace("}", ""));
                AppManager.Caching.Add(cacheKey, returnValue);
                return returnValue;
            }
        }
        /// <summary>
        /// Lists the subwebs of the context web that the current user can see, as entries of the
        /// form "formattedId,relativeUrl"; nothing is cached.
        /// </summary>
        public List<string> GetSubWebs()
        {
            try
            {
                List<string> webList = new List<string>();
                using (ClientContext sourceContext = GetClientContext())
                {
                    var sourceWeb = GetWeb(sourceContext);
                    SubwebQuery subwebQuery = new SubwebQuery();
                    var subwebs = sourceWeb.GetSubwebsForCurrentUser(subwebQuery);
                    sourceContext.Load(subwebs);
                    sourceContext.ExecuteQuery("ContentTypeService.GetSubWebs");
                    foreach (var subweb in subwebs)
                    {
                        // Webs with a non-empty AppInstanceId are app webs and are left out.
                        if (subweb.AppInstanceId == Guid.Empty)
                        {
                            // The leading slash is trimmed, so "/sites/hr" is stored as
                            // "sites/hr".
                            webList.Add(FormattedSiteId(subweb) + "," + subweb.ServerRelativeUrl.TrimStart('/'));
                        }
                    }
                }
                return webList;
            }
            catch (Exception ex)
            {
                // The full exception is logged, and the bare throw keeps the original stack trace
                // for the caller.
                Log.Error(ex.ToString());
                throw;

            }
        }

        /// <summary>
        /// Returns a four-entry list whose positions matter to callers: [0] "True" or "False" for
        /// whether the root web has subwebs, [1] the current web's server-relative URL, [2] the
        /// current site id, [3] the root web's server-relative URL.
        /// </summary>
        private List<string> DoesSiteHasSubSites()
        {
            List<string> isSubSite = new List<string>();
            {
                try
                {
                    // The cache key includes the current user's login name because subweb
                    // visibility depends on the user.
                    var cacheKey = AppCachingKeys.GetWithSiteIdNoLanguage("DoesSiteHasSubSites", GetCurrentUser().LoginName);
                    var cacheWebInfo = AppManager.Caching.Get<List<string>>(cacheKey);
                    // new Guid throws FormatException if the current site id is not a GUID, and
                    // the catch below logs and rethrows it.
                    var currentSiteId = new Guid(CoreUtility.GetCurrentSiteId(false));

                    // A cached empty list is treated as a miss, the same as no entry.
                    if (cacheWebInfo != null && cacheWebInfo.Count > 0)
                    {
                        isSubSite = cacheWebInfo;
                        return isSubSite;
                    }


                    using (ClientContext sourceContext = GetClientContext())
                    {
                        var rootWeb = GetRootWeb(sourceContext);
                        sourceContext.Load(rootWeb, website => website.Title, website => website.Id, website => website.ServerRelativeUrl);
                        // The first query loads only the root web's title, id and server-relative
                        // URL.
                        sourceContext.ExecuteQuery("ContentTypeService.DoesSiteHasSubSites");


                        SubwebQuery subwebQuery = new SubwebQuery();
                        var subswebs = rootWeb.GetSubwebsForCurrentUser(subwebQuery);
                        // The current web is opened by id inside the same site collection, so one
                        // context can serve both webs.
                        Web web = sourceContext.Site.OpenWebById(currentSiteId);
                        sourceContext.Load(subswebs);
                        sourceContext.Load(web, website => website.Title, website => website.ServerRelativeUrl);
                        // The subweb collection and the current web load together in one second
                        // round trip.
                        sourceContext.ExecuteQuery("ContentTypeService.DoesSiteHasSubSites(2)");

                        // Subwebs are counted as the current user sees them, so a user with no
                        // access to any subweb gets "False".
                        isSubSite.Add((subswebs.Count >= 1).ToString());
                        isSubSite.Add(web.ServerRelativeUrl);
                        isSubSite.Add(currentSiteId.ToString());
                        isSubSite.Add(rootWeb.ServerRelativeUrl);
                    }
                    AppManager.Caching.Add(cacheKey, isSubSite);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                    throw;
                }
            }
            return isSubSite;
        }

        /// <summary>
        /// Loads the context web's time zone information and maps it into the interchange
        /// TimeZoneInformation entity with AutoMapper.
        /// </summary>
        public SP.TimeZoneInformation GetWebTimeZoneInformation()
        {
            ClientContext ctx = GetClientContext();

            var web = ctx.Web;
            ctx.Load(web, w => w.RegionalSettings.TimeZone.Information);
            ctx.ExecuteQuery("ContentTypeService.GetWebTimeZoneInformation");

            return AutoMapperConfig.AkMapper.Map<SP.TimeZoneInformation>(web.RegionalSettings.TimeZone.Information);
        }
        /// <summary>
        /// Synchronous wrapper that runs DoesListExistsAsync on the thread pool and blocks on
        /// Result, so any failure reaches the caller wrapped in an AggregateException.
        /// </summary>
        public bool DoesListExists(string listName, string id = "", string siteId = "")
        {
            var outPutTask = Task.Run(async () =>
            {
                // SetHttpContext runs inside the delegate, so it takes effect on the worker thread
                // that does the check.
                SetHttpContext();
                return await DoesListExistsAsync(listName, id, siteId);
            });
            return outPutTask.Result;
        }

        /// <summary>
        /// Runs CheckIfListExists on a thread-pool thread and calls SetHttpContext first on that
        /// thread.
        /// </summary>
        public async Task<bool> DoesListExistsAsync(string listName, string id = "", string siteId = "")
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                return CheckIfListExists(listName, id, siteId);
            });
        }  
        /// <summary>
        /// Returns the scheme-and-host part of the root web URL, cached under a root-site key.
        /// </summary>
        public string GetServerUrl()
        {
            var cacheKey = InterChangeKeys.GetWithRootSiteIdNoLanguage("GetServerUrl");

            // Check the cached value
            var returnValue = AppManager.Caching.Get<string>(cacheKey);
            if (!string.IsNullOrEmpty(returnValue))
            {
                return returnValue;
            }
            
            using (ClientContext sourceContext = GetClientContext())
            {
                var rootWeb = sourceContext.Site.RootWeb;
                sourceContext.Load(rootWeb);
                sourceContext.ExecuteQuery("ContentTypeService.GetServerUrl");

                returnValue = rootWeb.ServerRelativeUrl != "/" ? rootWeb.Url.Replace(rootWeb.ServerRelativeUrl, "") : rootWeb.Url;
                
                AppManager.Caching.Add(cacheKey, returnValue);
                return returnValue;
            }
        }
        /// <summary>
        /// Returns the absolute URL of the root web. The cache key includes SpCurrentSiteUrl, so
        /// each current site URL gets its own entry.
        /// </summary>
        public string GetRootSiteUrl()
        {
            string returnValue;
            var cacheKey = InterChangeKeys.GetWithRootSiteIdNoLanguage("GetRootSiteUrl", SpCurrentSiteUrl);

            // Check the cached value
            returnValue = AppManager.Caching.Get<string>(cacheKey);
            if (!string.IsNullOrEmpty(returnValue)) return returnValue;

            using (ClientContext sourceContext = GetClientContext())
            {
                var sourceWeb = GetRootWeb(sourceContext);
                sourceContext.Load(sourceWeb);
                sourceContext.ExecuteQuery("ContentTypeService.GetRootSiteUrl");
                returnValue = sourceWeb.Url;
                AppManager.Caching.Add(cacheKey, returnValue);
                return returnValue;
            }
        }
        /// <summary>
        /// Returns the root web URL of the site collection used for views, which is never cached.
        /// </summary>
        public string GetSiteURLForViews()
        {
            var siteUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(GetSiteCollectionUrlForViews());

            // If the central site URL resolves to empty, the current context is used. Otherwise a
            // context is created for the resolved URL.
            using (ClientContext sourceContext = string.IsNullOrEmpty(siteUrl) ? GetClientContext() : CreateClientContext(siteUrl))
            {
                var sourceWeb = GetRootWeb(sourceContext);

                sourceContext.Load(sourceWeb);
                sourceContext.ExecuteQuery("ContentTypeService.GetSiteURLForViews");

                return sourceWeb.Url;
            }
        }
        /// <summary>
        /// Reports whether siteId matches the formatted id of the site collection's root web.
        /// </summary>
        public bool CheckIfRootSite(string siteId)
        {
            using (ClientContext sourceContext = GetClientContext())
            {
                var sourceWeb = sourceContext.Site.RootWeb;
                sourceContext.Load(sourceWeb);
                sourceContext.ExecuteQuery("ContentTypeService.CheckIfRootSite");
                // The comparison ignores case under the current culture, so a differently cased id
                // still counts as a match.
                return String.Equals(siteId, FormattedSiteId(sourceWeb), StringComparison.CurrentCultureIgnoreCase);
            }

        }
        /// <summary>
        /// Fetches one item by GUID UniqueId or by integer list Id and returns null when nothing
        /// matches.
        /// </summary>
        public Item GetItem(string listName, string uniqueId, HashSet<PropertyExpression> selectFields, int languageId = 0)
        {
            try
            {
                var query = new CamlQueryCriteria();

                Guid uid;
                // A GUID string filters on UniqueId. Any other text goes through Convert.ToInt32,
                // so "42" filters on Id equal to 42, a null id becomes 0, and non-numeric text
                // throws FormatException.
                Expression expression = Guid.TryParse(uniqueId, out uid) ? GenericListProperty.UniqueId.EqualTo(uid.ToString()) : GenericListProperty.Id.EqualTo(Convert.ToInt32(uniqueId));

                query.Filter = expression;
                query.ListName = listName;
                query.SelectFields = selectFields;
                // Only one row is requested because just the first match is returned.
                query.Paging.PageSize = 1;

                var items = GetItems(query);

                if (items != null && items.Count > 0)
                    return items[0];
                else
                    return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                throw;
            }
        }
        /// <summary>
        /// Loads one item of an app's list with every valid field of that list selected, then
        /// applies the app's field types to the item.
        /// </summary>
        public Item GetItemFromAppId(App app, string itemId, int languageId = 0, string siteId = null)
        {
            // itemId is parsed as Int64 before any query runs, so non-numeric text throws at once.
            var itemIdInt = Int64.Parse(itemId);

            var criteria = new CamlQueryCriteria();

            // The select list starts from the list schema, keeping only fields that ValidField
            // accepts, each selected as a string property.
            var fields = GetListResponse(app.Id, siteId).Properties;
            criteria.SelectFields = new HashSet<PropertyExpression>();
            fields.FindAll(ValidField).ForEach(field =>
            {
                var p = GenericListPropertyExpression.GetStringProperty(field.InternalName);
                criteria.SelectFields.Add(p);
            });

            //adding recurrence data and duration fields 
            //if we are using recurring events as a view data
            if (criteria.SelectFields.Contains(GenericListPropertyExpression.GetStringProperty("fRecurrence")) &&
                !criteria.SelectFields.Contains(GenericListPropertyExpression.GetStringProperty("RecurrenceData")))
            {
                // Duration is added with RecurrenceData because both come in only when the list
                // has fRecurrence and lacks RecurrenceData.
                criteria.SelectFields.Add(GenericListPropertyExpression.GetStringProperty("RecurrenceData"));
                criteria.SelectFields.Add(GenericListPropertyExpression.GetNumericProperty("Duration"));
            }

            // Getting timezone with the values (to be read on view layer)
            criteria.SelectFields.UnionWith(ExpressionUtility.SelectStringFields(new[] { "TimeZone", "XMLTZone" }));

            // Always select uniqueId for entity building on the client
            criteria.SelectFields.Add(GenericListProperty.UniqueId);

            var appConfigResponse = AppServiceInstance.GetItemConfiguration(app);
            // The list name comes from the first configured location with every slash removed, so
            // "/Events" becomes "Events". No locations means an index exception.
            var listName = appConfigResponse.Locations[0].Replace("/", "");
            Log.Debug($"ContentTypeService.GetItemFromAppId listName ({listName})");

            var isMultiLingual = ViewHelperUtility.IsMultiLingualActive();
            // Multilingual filtering applies only when multilingual support is active and the list
            // is not language neutral.
            isMultiLingual = isMultiLingual && !ViewHelperUtility.IsListLanguageNeutral(listName);
            Log.Debug($"ContentTypeService.GetItemFromAppId isMultilingual ({isMultiLingual})");

            Expression expression = null;

            //when getting data by Id of non AK system generated list, need to take app list name to find the related AkId
            //to avoid duplication of apps with same listing name. These cases only happens for item view functionality
            if (isMultiLingual)
            {
                // On a multilingual list the item's AkId stands in for its Id. If AkId comes back
                // empty, Int64.Parse below throws.
                var itemAkId = GetLanguageAkIdByItemId(listName, itemId);
                Log.Debug($"ContentTypeService.GetItemFromAppId itemAkId ({itemAkId})");

                expression = GenericListProperty.AkId.EqualTo(Int64.Parse(itemAkId));
            }
            else
            {
                expression = GenericListProperty.Id.EqualTo(itemIdInt);
            }

            criteria.Filter = expression;

            criteria.LanguageId = languageId;

            // The query targets app.Id as the list name, while the AkId lookup above used the
            // configured location name.
            criteria.ListName = app.Id;
            ValidateLanguage(criteria, criteria.ListName);
            var items = GetItems(criteria, siteId);

            // No matching item returns null before any template lookup.
            if (items.Count <= 0) return null;

            // When the app has a field template, its property types are copied onto the item.
            var templateItem = AppServiceInstance.GetFields(app);
            var item = items[0];

            if (templateItem != null)
            {
                CoreUtility.PopulatePropertyTypes(item, templateItem, true);
            }

            return item;
        }
        /// <summary>
        /// Reads the AkId column of the item with the given ID from listName and returns it as
        /// text.
        /// </summary>
        public string GetLanguageAkIdByItemId(string listName, string itemId)
        {
            string AkId = string.Empty;
            try
            {
                var filters = new Dictionary<string, string> { { "ID", itemId } };
                var fieldNames = new List<string>() {"ID", "AkId" };
                var listItems = ListServiceInstance.GetItemsFromList(listName, filters, fieldNames, false, true, 1000);

                // Each returned row overwrites AkId, so the last row wins. No rows or a null AkId
                // leave the empty string.
                foreach (ListItem item in listItems)
                {
                    AkId = item["AkId"] == null ? string.Empty : item["AkId"].ToString();
                }
            }
            catch (Exception ex)
            {
                // The logged AkId is whatever value was assigned before the failure, often still
                // empty.
                Log.Error($"Error getting AkId for item > {AkId} -> item id -> {itemId} -> Exception -> { ex}");
                throw;
            }
            return AkId;
        }
        /// <summary>
        /// Same lookup as GetItemFromAppId but for a list named directly. It passes siteUrl through
        /// to the schema and item queries and always filters on the list Id.
        /// </summary>
        public Item GetItemFromListName(string listName, string itemId, int languageId = 0, string siteId = null,string siteUrl=null)
        {
            var itemIdInt = Int64.Parse(itemId);
            var criteria = new CamlQueryCriteria();

            var fields = GetListResponse(listName, siteId,siteUrl).Properties;
            criteria.SelectFields = new HashSet<PropertyExpression>();
            fields.FindAll(ValidField).ForEach(field =>
            {
                var p = GenericListPropertyExpression.GetStringProperty(field.InternalName);
                criteria.SelectFields.Add(p);
            });

            //adding recurrence data and duration fields 
            //if we are using recurring events as a view data
            if (criteria.SelectFields.Contains(GenericListPropertyExpression.GetStringProperty("fRecurrence")) &&
                !criteria.SelectFields.Contains(GenericListPropertyExpression.GetStringProperty("RecurrenceData")))
            {
                criteria.SelectFields.Add(GenericListPropertyExpression.GetStringProperty("RecurrenceData"));
                criteria.SelectFields.Add(GenericListPropertyExpression.GetNumericProperty("Duration"));
            }

            // Getting timezone with the values (to be read on view layer)
            criteria.SelectFields.UnionWith(ExpressionUtility.SelectStringFields(new[] { "TimeZone", "XMLTZone" }));

            // Always select uniqueId for entity building on the client
            criteria.SelectFields.Add(GenericListProperty.UniqueId);

            // There is no AkId translation here, so multilingual lists are matched on the raw Id.
            Expression expression = GenericListProperty.Id.EqualTo(itemIdInt);

            criteria.Filter = expression;

            criteria.LanguageId = languageId;

            criteria.ListName = listName;
            ValidateLanguage(criteria, criteria.ListName);
            var items = GetItems(criteria, siteId,siteUrl);

            if (items.Count <= 0) return null;

            // Field types come from the list's own template, found by list name and siteId.
            var templateItem = AppServiceInstance.GetFieldsForList(listName, siteId);
            var item = items[0];

            if (templateItem != null)
            {
                CoreUtility.PopulatePropertyTypes(item, templateItem, true);
            }

            return item;
        }
    }
}
