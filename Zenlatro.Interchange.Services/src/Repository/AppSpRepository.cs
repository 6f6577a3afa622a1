/*
 * Serves app configuration, each user's saved app order and list field metadata from SharePoint.
 * GetList flattens the configured apps into one list. GetAppOrder returns the cached order for a
 * user or loads it from the order list, filtered by user and current site, and then caches it.
 * SavePositions replaces that user's rows in the order list and removes the "AppOrder" and
 * "AppAllowedList" cache entries, so the next GetAppOrder reloads from SharePoint. GetFields and
 * GetTypeFields turn SharePoint field properties into TemplateField descriptions, dropping hidden
 * and system fields.
 */
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Types;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces.Repository;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Logging;
using ACT = Zenlatro.Common.Entities.Query.Expressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ACE = Zenlatro.Common.Entities;
using ACEnums = Zenlatro.Common.Enums;
using ACEQuery = Zenlatro.Common.Entities.Query;
using SP = Microsoft.SharePoint.Client;
using Zenlatro.Common;

namespace Zenlatro.Interchange.Services.Repository
{
    /// <summary>
    /// Reads go through ContentTypeServiceInstance and the cache. Writes to the order list go
    /// through a SharePoint client context obtained from the base service.
    /// </summary>
    public class AppSpRepository : BaseService, IAppRepository
    {
        /// <summary>
        /// Get apps
        /// </summary>
        /// <returns>List of App headers</returns>
        public List<AppConfiguration> GetList(Criteria criteria)
        {
            // Context.Config must be valid before Apps is read, so the assertion comes before any
            // use of the configuration.
            TraceEvents.Log.Debug("AppSpRepository.GetList");
            var results = new List<AppConfiguration>();

            //Check config is null or not 
            AssertConfigValid(Context.Config);

            TraceEvents.Log.Debug("AppSpRepository.GetList Administrator Group=>" + Context.Config.AdministratorGroup);

            // This loop only logs the app keys and does not change the result.
            foreach (var singleItem in Context.Config.Apps)
            {
                TraceEvents.Log.Debug("AppSpRepository.GetList Looping Through APP=>" + singleItem.Key);
            }

            // Apps maps each key to a list of configurations. Each list is appended in dictionary
            // order, so two keys holding 2 and 3 apps give a result of 5.
            foreach (var singleItem in Context.Config.Apps.Values)
            {
                TraceEvents.Log.Debug($"AppSpRepository.GetList Adding apps=>{singleItem.Count}");
                results.AddRange(singleItem);
            }

            TraceEvents.Log.Debug($"AppSpRepository.GetList Return list=>{results.Count}");

            return results;
        }

        /// <summary>
        /// Get app order from the current user.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public List<string> GetAppOrder(string userId)
        {
            // This empty list is what the caller gets when the order list does not exist on the
            // site.
            var userAppOrder = new List<string>();

            //Get Site Id
            var siteId = CoreUtility.GetCurrentSiteId();

            //Get the cache key
            var cacheKey = AppCachingKeys.GetWithSiteId("AppOrder", userId);

            //Check list exist
            if (!ContentTypeServiceInstance.DoesListExists(AppSettings.AppOrderListName))
                return userAppOrder;

            //Check the object is null or not
            AssertConfigValid(Context.Config);

            //Get from Cache
            userAppOrder = AppManager.Caching.Get<List<string>>(cacheKey, false);

            // A null value means a cache miss. A cached empty list is not null, so it is returned
            // without querying SharePoint again.
            if (userAppOrder != null)
                return userAppOrder;

            //Get from SharePoint
            lock (_lock)
            {
                // The cache lookup set the variable to null, so a new list is needed before rows
                // are added.
                userAppOrder = new List<string>();
                var query = new ACEQuery.CamlQueryCriteria
                {
                    ListName = AppSettings.AppOrderListName,
                    FetchCount = false,
                };

                // Only AppId is fetched, because that is the only value the result needs.
                query.SelectFields.Add(ACEQuery.Expressions.GenericListPropertyExpression.GetStringProperty("AppId"));

                // Rows come back in ascending SortOrder, and that sequence becomes the order of
                // the returned list.
                query.OrderBy = new List<ACE.SortOrder>
                {
                    new ACE.SortOrder(ACEQuery.Expressions.GenericListPropertyExpression.GetStringProperty("SortOrder"), ACEnums.SortDirection.Ascending)
                };

                // Both conditions are joined with And below, so only rows for this user on the
                // current site are returned.
                var queryExpressions = new List<ACEQuery.Expressions.Expression>
                {
                    new ACEQuery.Expressions.StringPropertyExpression("UserId").EqualTo(userId),
                    new ACEQuery.Expressions.StringPropertyExpression("SiteId").EqualTo(siteId)
                };


                query.Filter = ACT.Expression.And(queryExpressions);

                var response = ContentTypeServiceInstance.Search(query);

                // A null response returns the empty list without caching it, so a later call will
                // query again.
                if (response == null)
                    return userAppOrder;

                // The loop runs up to ResultRowsCount but skips any index beyond RelevantResults,
                // so the smaller of the two counts decides how many rows are read.
                for (var i = 0; i < response.ResultRowsCount; i++)
                {
                    if (i >= response.RelevantResults.Count)
                        continue;

                    // The field id is matched without regard to case, and the break keeps only the
                    // first AppId per row. Rows sorted 0, 1, 2 holding "A", "B" and "C" give ["A",
                    // "B", "C"].
                    foreach (var field in response.RelevantResults[i].Fields.Where(field => field.Id.Equals("AppId", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        userAppOrder.Add(field.Value.ToString());
                        break;
                    }
                }

                //Add to cache
                AppManager.Caching.Add(cacheKey, userAppOrder, false);
            }

            return userAppOrder;
        }

        /// <summary>
        /// Set Positions
        /// </summary>
        /// <param name="idList">App folder list</param>
        public void SavePositions(string userId, List<string> idList)
        {
            // SavePositions first deletes the user's existing rows for this site, then inserts one
            // row per id.
            AssertConfigValid(Context.Config);

            //Check list exist
            if (!ContentTypeServiceInstance.DoesListExists(AppSettings.AppOrderListName))
                return;

            var query = new ACEQuery.CamlQueryCriteria();

            query.SelectFields.Add(ACEQuery.Expressions.GenericListPropertyExpression.GetStringProperty("AppId"));

            query.ListName = AppSettings.AppOrderListName;
            query.OrderBy = new List<ACE.SortOrder>
            {
                new ACE.SortOrder(ACEQuery.Expressions.GenericListPropertyExpression.GetStringProperty("SortOrder"), ACEnums.SortDirection.Ascending)
            };

            var queryExpressions = new List<ACEQuery.Expressions.Expression>
            {
                new ACEQuery.Expressions.StringPropertyExpression("UserId").EqualTo(userId),
                new ACEQuery.Expressions.StringPropertyExpression("SiteId").EqualTo(CoreUtility.GetCurrentSiteId())
            };


            query.Filter = ACT.Expression.And(queryExpressions);

            // This query uses the same user and site filter as GetAppOrder, so it finds exactly
            // the rows that GetAppOrder would read.
            var response = ContentTypeServiceInstance.Search(query);

            if (response != null)
            {
                var userApps = new List<string>();
                // The loop collects the item ids of existing rows, bounded by both ResultRowsCount
                // and RelevantResults.Count.
                for (var i = 0; i < response.ResultRowsCount && i < response.RelevantResults.Count; i++)
                {
                    userApps.Add(response.RelevantResults[i].Id.ToString());
                }

                if (userApps.Count > 0)
                {
                    // Delete is skipped when nothing matched, so a user with no saved order goes
                    // straight to inserting.
                    ContentTypeServiceInstance.Delete(AppSettings.AppOrderListName, userApps.ToArray());
                }
            }

            var apiCntx = GetClientContext();

            // The using block disposes the client context after all items are written.
            using (apiCntx)
            {
                var list = apiCntx.Web.Lists.GetByTitle(AppSettings.AppOrderListName);
                // Each id gets its index as SortOrder. For ["X", "Y"], X is stored with 0 and Y
                // with 1, which GetAppOrder reads back in that order.
                for (var i = 0; i < idList.Count; i++)
                {
                    var appId = idList[i];
                    var itemCreateInfo = new SP.ListItemCreationInformation();
                    var oListItem = list.AddItem(itemCreateInfo);
                    // SortId gets a new Guid for every row, so rows for the same app are still
                    // distinct.
                    oListItem["SortId"] = Guid.NewGuid();
                    oListItem["UserId"] = userId;
                    oListItem["AppId"] = appId;
                    oListItem["Title"] = appId;
                    oListItem["SortOrder"] = i;
                    oListItem["SiteId"] = CoreUtility.GetCurrentSiteId();
                    oListItem.Update();
                    // ExecuteQuery runs inside the loop, so each item is sent in its own round
                    // trip.
                    apiCntx.ExecuteQuery();
                }
            }

            // Both cache entries are removed after the write, so the next reads load the new order
            // instead of the old cached one.
            AppManager.Caching.Remove(AppCachingKeys.GetWithSiteId("AppAllowedList", userId));
            var cacheKey = AppCachingKeys.GetWithSiteId("AppOrder", userId);
            AppManager.Caching.Remove(cacheKey);
        }

        public List<TemplateField> GetFields(string listName, string siteId = "", string appType = "author")
        {
            // appType defaults to "author". For "author" or "slider", the FileLeafRef field is
            // left out of the results.
            var isApp = appType.Equals("author", StringComparison.InvariantCultureIgnoreCase);
            var isAppSlider = appType.Equals("slider", StringComparison.InvariantCultureIgnoreCase);
            var isAuthorOrSliderApp = isApp || isAppSlider;

            var listfields = new List<TemplateField>();
            var properties = ContentTypeServiceInstance.GetListResponse(listName, siteId).Properties;

            // Read-only fields are dropped unless they are Calculated. Computed and Attachments
            // fields are always left out.
            foreach (var field in properties
                .FindAll(x => !x.Hidden
                              && (!x.ReadOnlyField || x.TypeDisplayName == "Calculated")
                              && x.TypeDisplayName != "Computed"
                              && x.TypeDisplayName != "Attachments"
                              && (!isAuthorOrSliderApp || !x.InternalName.Equals("FileLeafRef", StringComparison.InvariantCultureIgnoreCase)))
                     )

            {
                // When SharePoint gives no DefaultValue, the default is taken from the field's
                // schema XML instead.
                var templateField = new TemplateField
                {
                    Id = field.InternalName,
                    Name = field.Title,
                    Type = GetTypeFromSharePoint(field),
                    IsRequired = field.Required,
                    SchemaXml = field.SchemaXml,
                    DefaultValue = !string.IsNullOrEmpty(field.DefaultValue) ? field.DefaultValue : CoreUtility.GetDefaultSchemaValue(field.SchemaXml),
                    Description = field.Description,
                    IsHidden = field.Hidden,
                };

                if (templateField.Type == typeof(Text))
                {
                    templateField.MaxLength = CoreUtility.GetFieldValue(field.SchemaXml, "MaxLength");
                }

                // Currency fields also collect the RichText attribute, along with the Min, Max and
                // Decimals attributes below and the LCID attribute.
                if ((templateField.Type == typeof(RichText)) || (templateField.Type == typeof(Currency)))
                {
                    templateField.RichTextMode = CoreUtility.GetFieldValue(field.SchemaXml, "RichText");
                }

                if ((templateField.Type == typeof(Number)) || (templateField.Type == typeof(Currency)))
                {
                    templateField.Minimum = CoreUtility.GetFieldValue(field.SchemaXml, "Min");
                    templateField.Maximum = CoreUtility.GetFieldValue(field.SchemaXml, "Max");
                    templateField.Decimals = CoreUtility.GetFieldValue(field.SchemaXml, "Decimals");
                }

                if (templateField.Type == typeof(Currency))
                {
                    templateField.LCID = CoreUtility.GetFieldValue(field.SchemaXml, "LCID");
                }

                if (templateField.Type == typeof(Number))
                {
                    templateField.Percentage = CoreUtility.GetFieldValue(field.SchemaXml, "Percentage");
                }


                // Choice, Radio, MultiChoice and TaskOutcome fields get their choices from the
                // schema. Lookup fields get theirs from the list the lookup points to.
                if (templateField.Type == typeof(Choice) || templateField.Type == typeof(Radio) || templateField.Type == typeof(MultiChoice) || templateField.Type == typeof(TaskOutcome))
                {
                    templateField.Choices = GetChoiceValues(field.SchemaXml);
                    templateField.AllowFillIn = CoreUtility.GetAllowFillIn(field.SchemaXml);
                }
                else if (templateField.Type == typeof(Lookup))
                {
                    // The WebId attribute from the schema is passed along with the list name and
                    // field id to fetch the lookup values.
                    var web = ExtractWebReference(templateField.SchemaXml);
                    templateField.Choices = ContentTypeServiceInstance.GetFieldLookup(web, listName, templateField.Id, siteId);
                }
                else if (templateField.Type == typeof(UserSelector))
                {
                    templateField.AllowMulti = CoreUtility.GetAllowMulti(field.SchemaXml);
                }

                listfields.Add(templateField);
            }

            var calculatedFormulas = new List<string>();

            // Only the calculated field titled "FriendlyUrl" is read. Its formula feeds the
            // FriendlyUrlSearch field.
            foreach (var field in properties.FindAll(x => x.TypeDisplayName.Equals("Calculated", StringComparison.InvariantCultureIgnoreCase)))
            {

                if (field.Title != "FriendlyUrl") continue;

                //get SchemaXml for corresponding field
                var schemaXml = field.SchemaXml;
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(schemaXml);

                var itemAttributeElement = xmlDoc.DocumentElement;
                // SelectNodes looks only at direct Formula children of the root element.
                var formula = itemAttributeElement.SelectNodes("Formula");
                if (formula == null) continue;

                if (formula.Count <= 0) continue;

                var formulavalue = formula[0].InnerText;
                formulavalue.Replace("&amp;", "&");
                // The formula is split on '&' and '='. A formula "=A&B" gives "", "A" and "B", and
                // the empty piece is skipped below, leaving ["A", "B"].
                var words = formulavalue.Split('&', '=');

                foreach (var word in words)
                {
                    if (string.IsNullOrEmpty(word)) continue;

                    calculatedFormulas.Add(word);
                }
            }

            if (listfields != null)
            {
                // The collected words are attached to the FriendlyUrlSearch field, matched without
                // regard to case. If no such field is in the list, they are dropped.
                var item = listfields
                    .Where(C => C.Id.Equals("FriendlyUrlSearch", StringComparison.InvariantCultureIgnoreCase))
                    .FirstOrDefault();

                if (item != null)
                {
                    item.CalculatedFormula = calculatedFormulas;
                }
            }

            return listfields;
        }

        /// <summary>
        /// Unlike GetFields, this excludes every read-only field, including Calculated ones, and
        /// sets only the id, name, type and schema.
        /// </summary>
        public List<TemplateField> GetTypeFields(string typeName, string appType)
        {
            var isApp = appType.Equals("author", StringComparison.InvariantCultureIgnoreCase);
            var isAppSlider = appType.Equals("slider", StringComparison.InvariantCultureIgnoreCase);
            var isAuthorOrSliderApp = isApp || isAppSlider;

            var listFields = new List<TemplateField>();
            var result = ContentTypeServiceInstance.GetContentType(typeName);
            // The "as" cast gives null if the Properties entry is not a List of SPPropertyInfo.
            var properties = result["Properties"] as List<SPPropertyInfo>;

            foreach (var field in properties
                     .FindAll(x => !x.Hidden
                                   && !x.ReadOnlyField
                                   && x.TypeDisplayName != "Computed"
                                   && x.TypeDisplayName != "Attachments"
                                   && (!isAuthorOrSliderApp || !x.InternalName.Equals("FileLeafRef", StringComparison.InvariantCultureIgnoreCase)))
                    )
            {
                listFields.Add(new TemplateField
                {
                    Id = field.InternalName,
                    Name = field.Title,
                    Type = GetTypeFromSharePoint(field),
                    SchemaXml = field.SchemaXml,
                });
            }

            return listFields;
        }

        /// <summary>
        /// Extract the webId from schemaxml for lookup fields.
        /// </summary>
        /// <param name="schemaXml"></param>
        /// <returns></returns>
        private string ExtractWebReference(string schemaXml)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(schemaXml);
            // This returns null when the root element has no WebId attribute.
            return xmlDoc.FirstChild.Attributes["WebId"]?.Value;
        }

        /// <summary>
        /// This lock belongs to each repository instance. It serializes loads in GetAppOrder only
        /// among callers that share the same instance.
        /// </summary>
        private readonly object _lock = new object();
    }
}
