/*
 * Provides SharePoint list operations for sites: bulk approval of list items, lookup of root-web
 * list ids for multilingual use, attaching a language content type to lists, comparing the
 * deployed provisioning assembly's version with the newest version recorded for a site, appending
 * provisioning errors to a CSV file, and XLIFF translation export and import. Each SharePoint
 * method opens its own ClientContext from GetClientContext and disposes it when done. Export runs
 * a Search per criteria, writes the hits into an XlfDocument and uploads it to the XLIFF list.
 * Import downloads an XLIFF file, groups its title fields by language, merges shared info fields,
 * then updates items through ItemTransformer and publishes the list. Several methods log
 * exceptions through TraceEvents and swallow them.
 */
using Zenlatro.Common;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Xliff20;
using Zenlatro.Logging;
using Microsoft.SharePoint.Client;
using File = System.IO.File;
using ItemRequest = Zenlatro.Interchange.Core.Entities.Requests.ItemRequest;

namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        /// <summary>
        /// In some cases items get stuck in "unpublished" state, which means that they won't be visible even if they are referenced. This method approves the items that are stuck.
        /// </summary>
        public void ApproveListItems(string listName, string siteId = "")
        {
            // Any failure is logged and swallowed, so the caller gets no sign that approval did
            // not happen.
            try
            {
                using (ClientContext context = GetClientContext())
                {
                    // An empty siteId uses the context's default web; otherwise the web is
                    // resolved by id.
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);
                    var list = web.Lists.GetByTitle(listName);
                    context.Load(list);
                    // The current user is ensured on the web so its numeric Id can be written into
                    // the Editor field below.
                    var author = context.Web.EnsureUser(GetCurrentUser().LoginName);
                    context.Load(author);

                    // The empty Query has no filter, and RowLimit caps this single request at 5000
                    // items.
                    var camlQuery = new CamlQuery() { ViewXml = $"<View><Query></Query><RowLimit>5000</RowLimit></View>" };
                    var listItemsCollection = list.GetItems(camlQuery);
                    context.Load(listItemsCollection);
                    // One round trip loads the list, the author and the items together; author.Id
                    // is only readable after it.
                    context.ExecuteQuery("ContentTypeService.ApproveListItems");

                    List<ListItem> itemsToApprove = new List<ListItem>();
                    foreach (ListItem item in listItemsCollection)
                    {
                        // Each item gets the current user as Editor and moderation status 0, and
                        // Update only queues the change on the client.
                        item["Editor"] = author.Id;
                        item["_ModerationStatus"] = 0;
                        item.Update();
                    }
                    // All queued item updates are sent to the server in this one batch.
                    context.ExecuteQuery("ContentTypeService.ApproveListItems(2)");
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
        }
        /// <summary>
        /// Returns one entry keyed by the root web id. Its value holds the ids of whichever of the
        /// widget properties, page data and generic HTML lists exist, in that order. The value is
        /// empty if none exist, and exceptions are not caught here.
        /// </summary>
        private Dictionary<string, List<string>> GetAdditionalListsForMultiLingual()
        {
            Dictionary<string, List<string>> siteLists = new Dictionary<string, List<string>>();
            List<string> listIds = new List<string>();
            using (ClientContext context = GetClientContext())
            {
                var rootWeb = GetRootWeb(context);
                // Only Id is loaded, because it is needed just for the log line and the dictionary
                // key.
                context.Load(rootWeb, r => r.Id);
                context.ExecuteQuery("ContentTypeService.GetAdditionalListsForMultiLingual");
                TraceEvents.Log.Info($"GetAdditionalListsForMultiLingual url => {context.Url} , rootWeb.Id.ToString() => {rootWeb.Id}");
                if (rootWeb.ListExists(InterChangeKeys.WidgetPropertiesList))
                {
                    // Each existing list is loaded in its own round trip so that its Id is filled
                    // before it is added.
                    var widgetPropertyList = GetSpListByLocation(InterChangeKeys.WidgetPropertiesList, ref rootWeb);
                    context.Load(widgetPropertyList);

                    context.ExecuteQuery("ContentTypeService.GetAdditionalListsForMultiLingual(1)");
                    listIds.Add(widgetPropertyList.Id.ToString());

                }
                if (rootWeb.ListExists(InterChangeKeys.PageDataList))
                {
                    var pageDataList = GetSpListByLocation(InterChangeKeys.PageDataList, ref rootWeb);

                    context.Load(pageDataList);

                    context.ExecuteQuery("ContentTypeService.GetAdditionalListsForMultiLingual(2)");
                    listIds.Add(pageDataList.Id.ToString());
                }
                if (rootWeb.ListExists(InterChangeKeys.GenericHtmlList))
                {
                    var genericHtmlList = GetSpListByLocation(InterChangeKeys.GenericHtmlList, ref rootWeb);
                    context.Load(genericHtmlList);

                    context.ExecuteQuery("ContentTypeService.GetAdditionalListsForMultiLingual(3)");
                    listIds.Add(genericHtmlList.Id.ToString());
                }

                siteLists.Add(rootWeb.Id.ToString(), listIds);
            }

            return siteLists;
        }
        /// <summary>
        /// Each entry of listIds may match a visible content type by name or id, compared
        /// case-insensitively. Entries with no match, or whose match already has variation fields,
        /// are skipped; the others get the ZenlatroLanguage content type associated by their Name.
        /// </summary>
        public void AddLanguageColumnsToLists(int defaultLanguageId, string languageCode, List<string> listIds, string siteId = null)
        {
            var contentTypes = GetAll(new Interchange.Core.Entities.ContentTypeRequest()
            {
                Hidden = false,
                IncludeFields = true
            }, siteId);

            foreach (string listName in listIds)
            {
                ListResponse list = contentTypes.FirstOrDefault(current => string.Equals(current.Name, listName, StringComparison.CurrentCultureIgnoreCase) || string.Equals(current.Id, listName, StringComparison.CurrentCultureIgnoreCase));
                if (list == null || list.VariationFieldsExist)
                {
                    continue;
                }
                ListServiceInstance.AssociateContentTypeWithList(list.Name, "ZenlatroLanguage", siteId, false);
            }
        }
        public bool IsVersionUpToDateForSite(string siteId = null)
        {
            var filename = HostingEnvironment.ApplicationPhysicalPath+"bin\\Zenlatro.SiteProvisioning.Common.dll";
            var actualVersion = CoreUtility.GetVersions(filename);
            // If the lookup fails, this holds the fallback version returned by
            // GetcurrentVersionForSite rather than raising an error.
            var currentVersionForSite = GetcurrentVersionForSite(siteId);
            var v1 = new Version(actualVersion["ProductVersion"]);
            var v2 = new Version(currentVersionForSite);
            var result = v1.CompareTo(v2);

            return result == 0;
        }
        /// <summary>
        /// Reads the Version field of the newest VersionHistory_AK item, ordered by Created
        /// descending with a row limit of 1, and trims newline characters from both ends.
        /// </summary>
        public string GetcurrentVersionForSite(string siteId = null)
        {
            try
            {
                using (ClientContext context = GetClientContext())
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(context) : GetWebById(context, siteId);
                    var list = web.Lists.GetByTitle("VersionHistory_AK");
                    context.Load(list);
                    context.ExecuteQuery("ContentTypeService.GetcurrentVersionForSite");

                    var camlQuery = new CamlQuery() { ViewXml = "<View><Query><OrderBy><FieldRef Name=\"Created\" Ascending=\"FALSE\" /></OrderBy></Query><RowLimit>1</RowLimit></View>" };
                    var listItemsCollection = list.GetItems(camlQuery);
                    context.Load(listItemsCollection);
                    context.ExecuteQuery("ContentTypeService.GetcurrentVersionForSite(2)");

                    // With no items, or a null Version value, an exception is thrown here or
                    // below, and the catch returns the fallback.
                    var listItem = listItemsCollection[0];

                    var version = listItem["Version"];

                    return version.ToString().Trim('\n', '\r');
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
                // Fixed value returned on any failure, so callers always get a parseable version
                // string.
                return "3.0.0000.0000";
            }
        }
        /// <summary>
        /// Appends one row to fileName.csv under TempUploadPath, writing the header only when the
        /// file does not exist yet. Only errorMessage is escaped.
        /// </summary>
        public void SaveSiteProvisionerLogsInFile(string fileName, string errorMessage, string siteId, string stepName, string stepType, string assetDirectory, string siteName = "")
        {
            var csv = new StringBuilder();

            // Embedded quotes are doubled before any wrapping, so a"b,c becomes "a""b,c" after the
            // next step.
            if (errorMessage.Contains("\""))
            {
                errorMessage = errorMessage.Replace("\"", "\"\"");
            }
            if (errorMessage.Contains(",") || errorMessage.Contains(Environment.NewLine))
            {
                errorMessage = "\"" + errorMessage + "\"";
            }

            string path = fileName+".csv";
            string folderPath = Path.Combine(AppSettings.TempUploadPath, path);

            if (!File.Exists(folderPath))
            {
                csv.Append("Date,ErrorMessage,SiteId,SiteName,StepName,StepType,AssetDirectory");
            }
            // The line break goes before the row. A new file gets header, break, row; an existing
            // file gets break, row. Each row therefore starts a new line and the file never ends
            // with a break.
            csv.AppendLine();
            // DateTime.Now is formatted with the current culture of the running thread.
            csv.Append($"{DateTime.Now},{errorMessage},{siteId},{siteName},{stepName},{stepType},{assetDirectory}");

            if (File.Exists(folderPath))
            {
                File.AppendAllText(folderPath, csv.ToString());
            }
            else
            {
                File.WriteAllText(folderPath, csv.ToString());
            }
        }

        /// <summary>
        /// The work runs on a thread-pool thread, with SetHttpContext called first inside it.
        /// Returns the local path of the last document saved, or an empty string if nothing was
        /// exported.
        /// </summary>
        public async Task<string> ExportForTranslation(List<CamlQueryCriteria> exportCriterias, string srcLang, string trgLang, Zenlatro.Common.Entities.Paging paging)
        {
            return await Task.Run(() =>
            {
                SetHttpContext();
                ClientContext context = null;
                string fileName = "";
                try
                {
                    context = GetClientContext();
                    var web = GetWeb(context);
                    foreach (CamlQueryCriteria exportCriteria in exportCriterias)
                    {
                        // The requested field names are captured before AkId is appended, so AkId
                        // is fetched for the unit id but never exported as a translation unit.
                        List<string> selectFields = exportCriteria.SelectFields.Select(p => p.Name).ToList();
                        // The caller's criteria objects are modified: paging is overwritten and
                        // AkId is added to their select fields.
                        exportCriteria.Paging = paging;
                        exportCriteria.SelectFields.Add(new NumericPropertyExpression("AkId"));
                        var response = Search(exportCriteria, context, web);
                        if (response.RelevantResults.Count == 0)
                        {
                            // An empty result ends the whole export at once. Later criteria are
                            // skipped, and the file name of the previously uploaded document (or
                            // "") is returned.
                            return fileName;
                        }

                        XlfDocument document = new XlfDocument(srcLang, trgLang, exportCriteria.ListName, exportCriteria.ListName);
                        foreach (Interchange.Core.Entities.Item.Item result in response.RelevantResults)
                        {
                            List<Tuple<string, string, string>> transUnits = new List<Tuple<string, string, string>>();

                            // Pairs each item field with each selected name and keeps exact
                            // matches. Each tuple holds the field name, and the value as both
                            // source and target text, in the item's field order.
                            transUnits.AddRange(result.Fields.SelectMany(field => selectFields, (field, s) => new {field, s}).Where(a => a.s == a.field.Name).Select(a => new Tuple<string, string, string>(a.field.Name, a.field.Value.ToString(), a.field.Value.ToString())).ToList());
                            // Unit ids combine item Id and AkId, e.g. item 12 with AkId 345 gives
                            // "12:345".
                            document.File.AddTransUnit(result.Id + ":" + result.AkId, transUnits);
                        }

                        document.Save();
                        fileName = document.FileName;
                        // The upload needs only the file name, while the FileStream needs the full
                        // local path.
                        var fileNameWithExt = Path.GetFileName(fileName); // add for translations list - only filename is required
                        using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                        {
                            Upload(AppSettings.XliffList, fileNameWithExt, new List<ItemField>(), fs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, and the file name set so far is still
                    // returned.
                    TraceEvents.Log.Error(ex);
                }
                finally
                {
                    // The context is created inside the try, so it may be null here.
                    context?.Dispose();
                }

                return fileName;
            });
        }

        /// <summary>
        /// translationFileName is parsed as a query string and only its name value is used, e.g.
        /// "name=doc.xml&amp;x=1" gives "doc.xml". Only a ".xml" extension, compared
        /// case-sensitively, is processed; in every other case the method still returns true.
        /// </summary>
        public async Task<bool> ImportFromTranslation(string translationFileName)
        {
            int defaultLanguageId = GetDefaultLanguageId();
            var idValueMapper = new Dictionary<int, int>();
            using (ClientContext context = GetClientContext())
            {
                var web = context.Web;
                context.Load(context.Site);
                context.Load(web, p => p.Id, p => p.ServerRelativeUrl);
                context.ExecuteQuery();
                NameValueCollection myCollection = HttpUtility.ParseQueryString(translationFileName);
                string name = myCollection.Get("name");

                if (!string.IsNullOrEmpty(name))
                {
                    var extention = Path.GetExtension(name);
                    if (extention == ".xml")
                    {
                        // The site id is the only key ever added to updatableItemsMap, so all
                        // imported fields are grouped under this one site.
                        var targetFolderName = context.Site.Id.ToString();
                        var xliff = await DownloadXliffTranslation(translationFileName);
                        List<ItemField> commonItemFields = null;
                        var targetLang = xliff.Attribute("targetLanguages").Value;
                        var targetLangId = GetLanguageCode(targetLang);
                        var sourceLangId = GetLangIDForWebURL(web.ServerRelativeUrl);
                        List<string> languageCodes = GetLanguageCodes().Values.ToList();

                        Dictionary<string, List<ItemField>> updatableItems = new Dictionary<string, List<ItemField>>();
                        Dictionary<string, Dictionary<string, List<ItemField>>> updatableItemsMap = new Dictionary<string, Dictionary<string, List<ItemField>>>();
                        // Visits the root and its descendants that carry targetLanguages or whose
                        // local name is one of the known language codes.
                        foreach (var element in xliff.DescendantsAndSelf().Where(p => p.Attribute("targetLanguages") != null || languageCodes.Contains(p.Name.LocalName)))
                        {
                            if (element.Attribute("targetLanguages") != null)
                            {
                                // The element with targetLanguages collects the info elements
                                // named list, languageCode and id as the fields shared by every
                                // language. If no such element is visited, commonItemFields stays
                                // null.
                                commonItemFields = xliff.Descendants().Where(p => p.Name.LocalName == "info" && (p.Attribute("name")?.Value == "list" || p.Attribute("name")?.Value == "languageCode" || p.Attribute("name")?.Value == "id")).Select(p => new ItemField { Id = p.Attribute("name").Value, Value = p.Value }).ToList();
                                continue;
                            }

                            // Element names other than source and target keep langId 0, so their
                            // fields are grouped under the key "0".
                            int langId = 0;
                            switch (element.Name.LocalName)
                            {
                                case "source":
                                    langId = sourceLangId;
                                    break;
                                case "target":
                                    langId = targetLangId;
                                    break;
                            }

                            // Fetch-or-create for both levels; the writes below store the newly
                            // created dictionary and list back in the map.
                            var targetFields = updatableItemsMap.ContainsKey(targetFolderName) ? updatableItemsMap[targetFolderName] : new Dictionary<string, List<ItemField>>();
                            var langFields = targetFields.ContainsKey(langId.ToString()) ? targetFields[langId.ToString()] : new List<ItemField>();

                            foreach (var elementChilds in element.Elements())
                            {

                                // Only children named "title" are imported.
                                if (elementChilds.Attribute("name") == null || elementChilds.Attribute("name").Value != "title")
                                    continue;

                                langFields.Add(new ItemField()
                                {
                                    Id = elementChilds.Attribute("name").Value,
                                    Value = elementChilds.Value
                                });
                            }

                            if (!targetFields.ContainsKey(langId.ToString()))
                                targetFields.Add(langId.ToString(), langFields);
                            else
                                targetFields[langId.ToString()] = langFields;

                            if (!updatableItemsMap.ContainsKey(targetFolderName))
                                updatableItemsMap.Add(targetFolderName, targetFields);
                            else
                                updatableItemsMap[targetFolderName] = targetFields;
                        }
                        // Ends up holding the value of the list info field, which is later passed
                        // to PublishAll. First throws if that field is missing.
                        string listName = "";
                        foreach (var item in updatableItemsMap.Keys)
                        {
                            var languageFields = updatableItemsMap[item];
                            foreach (var languageCode in languageFields.Keys)
                            {
                                var fields = languageFields[languageCode];
                                listName = commonItemFields.Where(p => p.Id == "list").Select(p => p.Value.ToString()).First();
                                // The shared info fields are appended to each language's title
                                // fields before duplicates are removed.
                                fields.AddRange(commonItemFields);
                                fields = RemoveDuplicates(fields);

                                var itemRequest = new ItemRequest
                                {
                                    Fields = fields,
                                    IsTranslationImport = true,
                                    IsPublish = true,
                                    SiteID = item
                                };

                                // One update is sent per language group, all flagged as a
                                // published translation import and using the default language id
                                // read at the start.
                                var updateItemResult = await ItemTransformer.UpdateItem(itemRequest, defaultLanguageId);
                            }
                        }

                        // Publishing happens once, after all updates, using the list name taken
                        // from the info fields.
                        var publishResult = await ItemTransformer.PublishAll(listName, "");
                    }
                }
            }

            // Reaching this point always yields true; exceptions from the import propagate to the
            // caller instead.
            return await Task.Run(() =>
            {
                return true;
            });
        }
    }
}
