/*
 * Creates language copies of SharePoint list items, reads existing copies, finds the content lists
 * of each site and switches on multilingual fields and versioning for them. The quicklink and
 * slider paths both query items using the app template's visible or required fields. They clone
 * each item's fields, optionally machine translate them, stamp the target language and moderation
 * status, and add the copy. The quicklink path also relinks parent items among the new copies in a
 * second pass. GetListIdsForSites gathers list ids per site from configuration XML, and
 * EnableMultilingualVariationFields feeds that result into column creation and population.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        #region Language Content Variation

        /// <summary>
        /// To create quicklink variation
        /// </summary>
        /// <param name="listName"> Name of the quicklink list</param>
        /// <param name="appId"> Name of the quicklink app id</param>
        /// <param name="itemId"> Id of the quicklink item</param>
        /// <param name="languages"> Language col of the quicklink item</param>
        /// <param name="versionEnabled"> True if versioning is enabled</param>
        /// <param name="machineTranslator">True for performing machine translation</param>
        private async Task<bool> CreateQuicklinkVariation(string listName, string appId, int itemId, List<Language> languages, bool versionEnabled, bool machineTranslator = false)
        {
            // Get Child items for quicklinklist
            Dictionary<int, int> sourceParent = new Dictionary<int, int>();
            // Maps each source item id to the id of its new copy for the language being processed;
            // it is cleared after each language so mappings never cross languages.
            Dictionary<int, int> sourceToTarget = new Dictionary<int, int>();
            // Existing variations are read once, before the language loop, and are used only to
            // skip languages that already have a copy of this item.
            List<LanguageVariation> variations = GetContentVariations(listName, itemId);

            // Starts from the multilingual id fields; the template fields added below extend this
            // same SelectFields collection.
            CamlQueryCriteria criteria = new CamlQueryCriteria
            {
                ListName = listName,
                CheckAllowMultipleValuesField = false,
                Paging = new Common.Entities.Paging { PageSize = 500 },
                SelectFields = ExpressionUtility.SelectMultilingualIdFields()
            };

            // The app's template decides which extra fields are selected and therefore which
            // values the copies carry.
            Interchange.Core.Entities.App app = AppServiceInstance.GetItemFromAppId(appId, true, false);
            TemplateItem template = AppServiceInstance.GetFields(app);

            foreach (var field in template.Fields)
            {
                // Hidden fields are left out unless they are required, so a hidden required field
                // is still read and copied.
                if (field.IsHidden && !field.IsRequired) continue;
                criteria.SelectFields.Add(Common.Entities.Query.Expressions.GenericListPropertyExpression.GetStringProperty(field.Id));
            }

            List<Item> items = GetItems(criteria);

            foreach (var sourceItem in items)
            {
                // An item already recorded is skipped, so the first ParentItem seen for an id is
                // the one kept.
                if (sourceParent.ContainsKey(sourceItem.Id)) continue;

                // Items without a ParentItem field get no entry in sourceParent and are never
                // relinked later.
                ItemField parent = sourceItem.Fields.FirstOrDefault(x => x.Name.Equals("ParentItem"));
                if (parent == null) continue;
                // The ParentItem value is JSON; the LookupId of its first lookup value is taken as
                // the parent id, e.g. item 12 whose first LookupId is 7 gives sourceParent[12] =
                // 7.
                sourceParent.Add(sourceItem.Id, Convert.ToInt32(Serializer.JsonDeserialize<dynamic>(Convert.ToString(parent.Value)).LookupValues[0].LookupId.ToString()));
                // The parent field is dropped before cloning so copies are added without a parent;
                // the parent's copy has no id yet and is linked in the second pass.
                sourceItem.Fields.Remove(parent);
            }

            foreach (var lang in languages)
            {
                // A language that already has a variation of this item is skipped entirely,
                // including the parent relinking.
                if (variations.Any(p => p.AkLanguageId == lang.LanguageId))
                {
                    continue;
                }

                foreach (var item in items)
                {
                    // Read-only fields are stripped from the source item, then its fields are
                    // cloned so translation and language changes stay off the source, which is
                    // reused for the next language.
                    RemoveReadonlyFields(listName, item.Fields);
                    List<ItemField> fields = item.Fields.Clone().ToList();

                    if (machineTranslator)
                    {
                        // Only the fields picked for translation are sent to the translator, with
                        // the target language code; this runs before the language fields are
                        // reset.
                        List<ItemField> fieldsToBeTranslated = GetFieldsToBeTranslated(appId, fields);
                        ObjectFactory.Get<IMachineTranslatorService>().TranslateItemFields(fieldsToBeTranslated, lang.Code);
                    }

                    ResetLanguageIdAndCode(fields, lang);
                    SetModerationStatus(appId, versionEnabled, fields);
                    await Add(listName, fields);

                    // After Add, the ID value in the cloned fields is taken as the new copy's id;
                    // without an ID field the item gets no mapping and its copy is never relinked.
                    ItemField idField = fields.FirstOrDefault(p => p.Name.Equals("ID"));
                    if (idField == null) continue;
                    if (!sourceToTarget.ContainsKey(item.Id))
                        sourceToTarget.Add(item.Id, Convert.ToInt32(idField.Value));

                }

                // Second pass: for each copy, the source's parent id is looked up and then
                // converted to that parent's copy id; both lookups must succeed.
                foreach (var mapping in sourceToTarget)
                {
                    // Example: source 12 has parent 7, and copies are 12→40 and 7→35; then
                    // parentId becomes 7, then 35, and item 40 is updated with ParentItem 35.
                    if (!sourceParent.TryGetValue(mapping.Key, out int parentId)) continue;
                    // parentId is reused as the out variable, so after this line it holds the
                    // copy's id rather than the source parent id; a parent not copied for this
                    // language leaves the child without a parent.
                    if (!sourceToTarget.TryGetValue(parentId, out parentId)) continue;
                    List<ItemField> fields = new List<ItemField>
                    {
                        new ItemField("ParentItem", parentId),
                        new ItemField("AkLanguageId", lang.LanguageId),
                        new ItemField("AkLanguageCode", lang.Code)
                    };

                    // The update rewrites the language id and code together with the parent link
                    // on the copy.
                    await Update(listName, mapping.Value.ToString(), fields, false, false);
                }
                sourceToTarget.Clear();
            }



            // Returns true whenever it finishes; failures surface only as exceptions from the
            // called methods.
            return true;
        }

        /// <summary>
        /// Create slider quicklink variation
        /// </summary>
        /// <param name="listName">Name of the slider list</param>
        /// <param name="appId">AppId of the slider</param>
        /// <param name="languages">Language column of the slider item</param>
        /// <param name="versionEnabled">True if versioning is enbled</param>
        /// <param name="machineTranslator">True if enabling machine translation</param>
        private async Task<bool> CreateSliderVariation(string listName, string appId, List<Language> languages, bool versionEnabled, bool machineTranslator = false)
        {
            // Same query setup as the quicklink path, but for all items returned and with no
            // parent handling.
            CamlQueryCriteria criteria = new CamlQueryCriteria
            {
                ListName = listName,
                CheckAllowMultipleValuesField = false,
                Paging = new Common.Entities.Paging { PageSize = 500 },
                SelectFields = ExpressionUtility.SelectMultilingualIdFields()
            };
            Interchange.Core.Entities.App app = AppServiceInstance.GetItemFromAppId(appId, true, false);
            TemplateItem template = AppServiceInstance.GetFields(app);
            foreach (var field in template.Fields)
            {
                if (field.IsHidden && !field.IsRequired) continue;
                criteria.SelectFields.Add(Common.Entities.Query.Expressions.GenericListPropertyExpression.GetStringProperty(field.Id));
            }
            List<Item> items = GetItems(criteria);
            // Unlike the quicklink path, existing variations are not checked; each item not
            // already in a language is copied for it. Example: items in languages 1 and 2, with
            // languages [1, 2], yields the language 1 item copied to 2 and the language 2 item
            // copied to 1.
            foreach (var lang in languages)
            {
                foreach (var item in items)
                {
                    // An item already in this language is skipped, so it is not copied for that
                    // language.
                    if (item.AkLanguageId == lang.LanguageId)
                    {
                        continue;
                    }

                    RemoveReadonlyFields(listName, item.Fields);
                    // Cloning keeps the per-language translation and language stamping off the
                    // source item, which is reused for later languages.
                    List<ItemField> fields = item.Fields.Clone().ToList();
                    if (machineTranslator)
                    {
                        List<ItemField> fieldsToBeTranslated = GetFieldsToBeTranslated(appId, fields);
                        ObjectFactory.Get<IMachineTranslatorService>().TranslateItemFields(fieldsToBeTranslated, lang.Code);
                    }

                    ResetLanguageIdAndCode(fields, lang);
                    SetModerationStatus(appId, versionEnabled, fields);
                    await Add(listName, fields);
                }
            }

            return true;
        }

        /// <summary>
        /// To get all variations of a quicklink
        /// </summary>
        /// <param name="listName"> Name of the quicklink list</param>
        /// <param name="itemId">Item id of the quicklink item</param>
        /// <param name="siteId">Id of the site from which variation are requested</param>
        public List<LanguageVariation> GetContentVariations(string listName, int itemId, string siteId = null)
        {
            try
            {
                List<LanguageVariation> variations = new List<LanguageVariation>();
                // An empty list name returns an empty list without touching the cache.
                if (string.IsNullOrEmpty(listName)) return variations;

                // The cache key is built from the list name and item id only; a cached list is
                // returned before any SharePoint call.
                var cacheKey = InterChangeKeys.GetContentVariationKey(listName, itemId);
                variations = AppManager.Caching.Get<List<LanguageVariation>>(cacheKey, false);

                if (variations != null) return variations;

                variations = new List<LanguageVariation>();
                using (ClientContext context = GetClientContext())
                {
                    // With no siteId the current web is used, otherwise the web with that id.
                    Web web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);
                    // A list name that parses as a GUID is looked up by id, any other value by
                    // title.
                    List splist = Guid.TryParse(listName, out Guid parsedId)
                                            ? web.Lists.GetById(parsedId)
                                            : web.Lists.GetByTitle(listName);

                    // Only ItemCount is loaded first, so an empty list returns early and its empty
                    // result is not cached.
                    context.Load(splist, i => i.ItemCount);
                    context.ExecuteQuery("ContentTypeService.GetContentVariations");

                    var count = splist.ItemCount;
                    if (count <= 0) return variations;

                    ListItemCollection splistItems = null;
                    // A positive itemId queries the item whose ID equals it, e.g. 12 gives an Eq
                    // filter on ID 12; zero or negative ids read up to ten items instead.
                    if (itemId > 0)
                    {
                        var camlQuery = new CamlQuery { ViewXml = string.Format("<View><Query><Where><Eq><FieldRef Name=\"ID\" /><Value Type=\"Number\">{0}</Value></Eq></Where></Query></View>", itemId) };
                        splistItems = GetContentVariationItems(context, splist, itemId, camlQuery);
                    }

                    else
                    {
                        var camlQuery = new CamlQuery { ViewXml = "<View><RowLimit>10</RowLimit></View>" };
                        splistItems = GetContentVariationItems(context, splist, itemId, camlQuery);
                    }

                    // Each returned item becomes one variation; fields with null values convert to
                    // 0 or null under Convert.
                    foreach (ListItem item in splistItems)
                    {
                        variations.Add(new LanguageVariation
                        {
                            Id = Convert.ToInt32(item["ID"]),
                            AkId = Convert.ToInt32(item["AkId"]),
                            AkLanguageId = Convert.ToInt32(item["AkLanguageId"]),
                            AkLanguageCode = Convert.ToString(item["AkLanguageCode"])
                        });
                    }
                    // Results are cached only after a successful query on a non-empty list.
                    AppManager.Caching.Add(cacheKey, variations, false);
                }

                return variations;
            }
            catch (Exception exception)
            {
                // The error is logged and rethrown with its original stack trace.
                Log.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// To get the content apps of a site
        /// </summary>
        /// <param name="siteId"> Id of the target site</param>
        /// <param name="includeAppTypes">Name of the content apps</param>
        public List<string> GetContentAppIdsForSite(string siteId, string[] includeAppTypes)
        {
            List<string> contentAppIds = new List<string>();

            // The site id is normalised to the piped site and web form; the configuration is
            // loaded by that key, while the XPath below uses only the web id part.
            siteId = CoreUtility.GetPipedFormatSiteIdWebId(siteId);

            XmlDocument doc = new XmlDocument();
            doc.Load(AppManager.DssConfig.Get(siteId));

            XmlNodeList categoryApps = doc.SelectNodes("/configuration/sites/site[@id='" + CoreUtility.GetWebIdFromPipedFormat(siteId) + "']/apps");

            // Only apps groups whose type attribute is content, compared case-insensitively, are
            // read.
            foreach (XmlNode categoryApp in categoryApps.Cast<XmlNode>().Where(categoryApp => categoryApp.Attributes["type"].Value.Equals("content", StringComparison.InvariantCultureIgnoreCase)))
            {
                XmlNodeList xNodes = categoryApp.SelectNodes("app");
                if (xNodes == null) continue;
                foreach (XmlNode xNode in xNodes)
                {
                    var appType = xNode.Attributes["type"].Value;
                    // App types are matched exactly against includeAppTypes; other types are
                    // ignored.
                    if (!includeAppTypes.Contains(appType)) continue;
                    // The id attribute of the first location/list node is taken as the list id.
                    var listId = xNode.SelectNodes("location/list")[0].Attributes["id"].Value;
                    contentAppIds.Add(listId);
                }
            }

            return contentAppIds;
        }



        /// <summary>
        /// To get lists ids specific to the provided site or all sites if no site is provided
        /// </summary>
        /// <param name="siteId">site id of the site</param>
        public Dictionary<string, List<string>> GetListIdsForSites(string siteId = "", bool isAdditionalListsRequired = false)
        {
            Dictionary<string, List<string>> sitesContentApps = new Dictionary<string, List<string>>();
            List<string> subsites = new List<string>();

            using (ClientContext context = GetClientContext())
            {
                // An empty siteId walks the root site and all its subsites; a given siteId reads
                // only that site.
                if (String.IsNullOrEmpty(siteId))
                {
                    Web web = GetRootWeb(context);
                    // The root web's Id is loaded before GetRecursiveWebs walks the subsites from
                    // it.
                    context.Load(web, r => r.Id);
                    context.ExecuteQuery("ContentTypeService.GetListIdsForSites");

                    // Get Root Site Collection Apps
                    string rootSiteId = CoreUtility.GetSiteCollectionId(true);
                    List<string> siteCollectionCategoryAppIds = GetContentAppIdsForSite(rootSiteId, InterChangeKeys.VariationSupportedAppTypes);

                    // Sites with no matching lists are left out of the result.
                    if (siteCollectionCategoryAppIds.Count > 0)
                    {
                        sitesContentApps.Add(rootSiteId, siteCollectionCategoryAppIds);
                    }
                    if (isAdditionalListsRequired)
                    {
                        Dictionary<string, List<string>> siteAdditionalLists = GetAdditionalListsForMultiLingual();
                        MergeAdditionalListsForMultiLingual(sitesContentApps, siteAdditionalLists);
                    }
                    // Get Subsite Apps
                    GetRecursiveWebs(context, web, ref subsites);
                    foreach (string subsite in subsites)
                    {
                        string subSiteId = subsite.Split(',')[0];
                        List<string> subSiteCategoryAppIds = GetContentAppIdsForSite(subSiteId, InterChangeKeys.VariationSupportedAppTypes);
                        if (subSiteCategoryAppIds.Count > 0)
                        {
                            sitesContentApps.Add(subSiteId, subSiteCategoryAppIds);
                        }
                        // Additional lists are fetched and merged again after each subsite, not
                        // only once for the root.
                        if (isAdditionalListsRequired)
                        {
                            Dictionary<string, List<string>> siteAdditionalLists = GetAdditionalListsForMultiLingual();
                            MergeAdditionalListsForMultiLingual(sitesContentApps, siteAdditionalLists);
                        }
                    }

                }
                else
                {
                    // For a single site, its lists and any additional lists are gathered in the
                    // same way, without a subsite walk.
                    List<string> listIds = GetContentAppIdsForSite(siteId, InterChangeKeys.VariationSupportedAppTypes);
                    if (listIds.Count > 0)
                    {
                        sitesContentApps.Add(siteId, listIds);
                    }
                    if (isAdditionalListsRequired)
                    {
                        Dictionary<string, List<string>> siteAdditionalLists = GetAdditionalListsForMultiLingual();
                        MergeAdditionalListsForMultiLingual(sitesContentApps, siteAdditionalLists);
                    }
                }
            }
            return sitesContentApps;
        }

        /// <summary>
        /// Merges the additional lists into the result: an existing site key has the lists appended
        /// with duplicates kept, otherwise the additional list object itself is stored under the
        /// key.
        /// </summary>
        private static void MergeAdditionalListsForMultiLingual(Dictionary<string, List<string>> sitesContentApps, Dictionary<string, List<string>> additionalLists)
        {
            if (additionalLists.Count > 0)
            {
                foreach (var key in additionalLists.Keys)
                {
                    if (sitesContentApps.ContainsKey(key))
                    {
                        // Example: result {A: [l1]} merged with {A: [l2], B: [l3]} gives {A: [l1,
                        // l2], B: [l3]}.
                        sitesContentApps[key].AddRange(additionalLists[key]);
                    }
                    else
                    {
                        sitesContentApps.Add(key, additionalLists[key]);
                    }
                }
            }
        }

        public void EnableMultilingualVariationFields(int defaultLanguageId, string languageCode, string siteId = null, string stepName = null, string stepType = null, string assetDirectory = null, string fileName = null)
        {

            // Lists are gathered with additional lists included, before defaultLanguageId is
            // checked.
            Dictionary<string, List<string>> sitesAndListIds = GetListIdsForSites(siteId, true);

            // Nothing is done when no lists are found or the default language id is zero or
            // negative.
            if (sitesAndListIds.Count == 0 || defaultLanguageId <= 0) return;
            foreach (var siteAndListIds in sitesAndListIds)
            {
                // SiteId
                AddLanguageColumnsToLists(defaultLanguageId, languageCode, siteAndListIds.Value, siteAndListIds.Key);
                // Language columns are added for all of a site's lists before any of its lists are
                // populated.
                foreach (string listId in siteAndListIds.Value)
                {
                    // ListId
                    PopulateVariationFields(listId, defaultLanguageId, languageCode, siteAndListIds.Key, stepName, stepType, assetDirectory, fileName);
                }
            }

        }
        /// <summary>
        /// To set the list of content app to versioning
        /// </summary>
        /// <param name="listId"> Id of the target list</param>
        /// <param name="siteId">Id of the target site</param>
        public void EnableContentAppListsVersioning(string listId, string siteId)
        {
            using (ClientContext context = GetClientContext())
            {
                // With no siteId the current web is used, otherwise the web with that id;
                // GetSpListByLocation receives the web by reference.
                Web web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);
                var splist = GetSpListByLocation(listId, ref web);
                context.Load(splist);
                // Turns on versioning and content approval and limits draft visibility to
                // approvers; Update queues the change and ExecuteQuery sends it.
                splist.EnableVersioning = true;
                splist.EnableModeration = true;
                splist.DraftVersionVisibility = DraftVisibilityType.Approver;
                splist.Update();
                context.ExecuteQuery("ContentTypeService.EnableContentAppListsVersioning");
            }
        }
        #endregion



    }
}
