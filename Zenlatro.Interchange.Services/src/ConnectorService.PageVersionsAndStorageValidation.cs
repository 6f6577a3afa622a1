/*
 * Keeps a per-site XML cache file of page objects, page versions and widget instances in step with
 * page data, and builds validation reports for storage and configuration settings. Each cache
 * method builds the file path from the site's unique id and loads the XML through
 * GetXmlFromCacheFile. It then edits nodes found by XPath on PageId, PageVersionId or
 * WidgetInstanceId attributes and writes the whole document back with SaveFileContent, passing the
 * page-objects cache key. The two CachePageObjects overloads and CachePages remove the in-memory
 * cache entry and then go through WritePageObjectsToCache, which either rebuilds the document or
 * patches it in place. The two Validate methods collect one ValidateSetting entry per check into a
 * ValidateSettings result and report caught failures as Fail entries instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using Newtonsoft.Json;
using Zenlatro.Common;
using Zenlatro.Common.Utilities;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Queue;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Services
{
    public partial class ConnectorService : BaseService, IConnectorService
    {
        /// <summary>
        /// Rebuilds every cached PageVersion node whose PageVersionId matches, under whichever page
        /// it sits, so that it carries the given widget list. Returns false only when the cache
        /// file could not be loaded. Zero matches still rewrites the file and returns true.
        /// </summary>
        public bool UpdatePageVersionWidgetsInCache(string pageVersionId, List<PageWidgetItem> pageVersionWidgets, string uniqueId)
        {
            // The file name joins a fixed prefix with uniqueId, so each site id maps to one file;
            // for example, id abc gives pageobjectscache-abc.xml in the temp upload path. Every
            // cache method here builds the same name, and the names must stay identical for the
            // methods to share a file.
            var outputfilename = CommonUtility.CombinePathWithTempUploadPath("pageobjectscache-" + uniqueId + ".xml", true);
            var xmlDoc = GetXmlFromCacheFile(outputfilename);

            TraceEvents.Log.Debug("UpdatePageVersionWidgetsInCache xmlDoc.InnerText => " + xmlDoc?.InnerText);
            // A null document means there is no usable cache file, and nothing is written in that
            // case.
            if (xmlDoc == null)
            {
                return false;
            }

            // Select page version nodes
            var pvNodes = xmlDoc.SelectNodes($"//PageVersion[@PageVersionId='{pageVersionId}']");

            TraceEvents.Log.Debug($"UpdatePageVersionWidgetsInCache => //PageVersion[@PageVersionId='{pageVersionId}'] ==> {pvNodes.Count} nodes found");

            for (int i = 0; i < pvNodes.Count; i++)
            {
                // The node's attributes are copied by name onto a fresh PageVersion through
                // SetProperty. The rebuilt node keeps the old attribute values, while its widgets
                // are replaced wholesale by pageVersionWidgets.
                var pageVersion = new PageVersion();
                foreach (XmlAttribute attr in pvNodes[i].Attributes)
                {
                    pageVersion.SetProperty(attr.Name, attr.Value);
                }
                pageVersion.PageWidgets = pageVersionWidgets;

                TraceEvents.Log.Debug("UpdatePageVersionPropertiesInCache => PageId = " + pageVersion.PageId + " / Version = " + pageVersion.PageVersionId + " / new version " + JsonConvert.SerializeObject(pageVersion));

                // Remove the old version
                var parentNode = pvNodes[i].ParentNode;
                // The parent is captured before removal because a detached node no longer has one.
                // The new node is appended to that same parent, so it ends up last among its
                // siblings rather than at the old position.
                parentNode.RemoveChild(pvNodes[i]);

                TraceEvents.Log.Debug("UpdatePageVersionPropertiesInCache => PageId = " + pageVersion.PageId + " / Version = " + pageVersion.PageVersionId + " / removed old version node");

                // Attach the new one
                parentNode.AppendChild(pageVersion.CreatePageVersionNode(xmlDoc));

                TraceEvents.Log.Debug("UpdatePageVersionPropertiesInCache => PageId = " + pageVersion.PageId + " / Version = " + pageVersion.PageVersionId + " / attached new version node");
            }

            TraceEvents.Log.Debug("UpdatePageVersionWidgetsInCache => added page version node " + pageVersionId);

            var cacheKeys = new string[] { InterChangeKeys.GetPageObjectsCacheKey(uniqueId) };
            // The document is saved only after all matches are processed, so an exception midway
            // leaves the file as it was.
            SaveFileContent(xmlDoc, outputfilename, cacheKeys);

            return true;
        }

        /// <summary>
        /// Replaces the version of one page, or adds it when absent, under the first PageObject
        /// node with that PageId (made when the page has none).
        /// </summary>
        public bool AddOrReplacePageVersionInCache(PageVersion pageVersion, string uniqueId)
        {
            var outputfilename = CommonUtility.CombinePathWithTempUploadPath("pageobjectscache-" + uniqueId + ".xml", true);
            var xmlDoc = GetXmlFromCacheFile(outputfilename);

            TraceEvents.Log.Debug("AddOrReplacePageVersionInCache xmlDoc.InnerText => " + xmlDoc?.InnerText);
            if (xmlDoc == null)
            {
                return false;
            }

            // Select parent nodes; a page not cached yet gets its PageObject node here
            var rootNode = xmlDoc.SelectNodes($"//PageObject[@PageId='{pageVersion.PageId}']")[0]
                ?? xmlDoc.DocumentElement.AppendChild(new PageWidgetMap { Page = new PageObject { PageId = pageVersion.PageId } }.CreatePageObjectNode(xmlDoc));

            // Select page version nodes
            var pvNodes = xmlDoc.SelectNodes($"//PageVersion[@PageId='{pageVersion.PageId}' and @PageVersionId='{pageVersion.PageVersionId}']");

            TraceEvents.Log.Debug($"CachePageVersion => //PageVersion[@PageId='{pageVersion.PageId}' and @PageVersionId='{pageVersion.PageVersionId}'] ==> {pvNodes.Count} nodes found");

            // Removal goes through rootNode, the first PageObject for this PageId, so matching
            // versions are expected to be its direct children.
            for (int i = 0; i < pvNodes.Count; i++)
            {
                rootNode.RemoveChild(pvNodes[i]);
                TraceEvents.Log.Debug($"CachePageVersionWidgets => remove pvNode[{i}] for version {pageVersion.PageVersionId}");
            }

            // Appending happens even when no old node matched, which makes this an add as well as
            // a replace.
            rootNode.AppendChild(pageVersion.CreatePageVersionNode(xmlDoc));

            TraceEvents.Log.Debug("CachePageVersionWidgets => added page version node " + pageVersion.PageVersionId);

            var cacheKeys = new string[] { InterChangeKeys.GetPageObjectsCacheKey(uniqueId) };
            SaveFileContent(xmlDoc, outputfilename, cacheKeys);

            return true;
        }

        /// <summary>
        /// Deletes every PageVersion node with this PageVersionId from all pages in the cache file
        /// and saves the file. Returns false only when the file could not be loaded, so true does
        /// not mean any node was found.
        /// </summary>
        public bool RemovePageVersionFromCache(string pageVersionId, string uniqueId)
        {
            var outputfilename = CommonUtility.CombinePathWithTempUploadPath("pageobjectscache-" + uniqueId + ".xml", true);
            var xmlDoc = GetXmlFromCacheFile(outputfilename);

            TraceEvents.Log.Debug("RemovePageVersionFromCache xmlDoc.InnerText => " + xmlDoc?.InnerText);
            if (xmlDoc == null)
            {
                return false;
            }

            // Select page version nodes
            var pvNodes = xmlDoc.SelectNodes($"//PageVersion[@PageVersionId='{pageVersionId}']");

            TraceEvents.Log.Debug($"RemovePageVersionFromCache => //PageVersion[@PageVersionId='{pageVersionId}'] ==> {pvNodes.Count} nodes found");

            for (int i = 0; i < pvNodes.Count; i++)
            {
                // Each node is detached through its own parent, because matches may sit under
                // different PageObject nodes.
                var parentNode = pvNodes[i].ParentNode;
                parentNode.RemoveChild(pvNodes[i]);
                TraceEvents.Log.Debug($"RemovePageVersionFromCache => remove pvNode[{i}] for version {pageVersionId}");
            }

            TraceEvents.Log.Debug("RemovePageVersionFromCache => removed page version node " + pageVersionId);

            var cacheKeys = new string[] { InterChangeKeys.GetPageObjectsCacheKey(uniqueId) };
            SaveFileContent(xmlDoc, outputfilename, cacheKeys);

            return true;
        }

        /// <summary>
        /// Rewrites the cached widget instances of one page so that they carry the given properties
        /// and the virtual id. The site comes from siteUrl, or from the current site address when
        /// siteUrl is null or empty. Any exception is logged and swallowed, so the caller gets no
        /// signal of failure.
        /// </summary>
        public void CachePageWidgetInstancesAsModel(string pageId, string widgetInstanceId, string virtualWidgetInstanceId, string siteUrl, string widgetProps)
        {
            try
            {
                var currSiteAddress = CoreUtility.ResolveSiteAddress("", true);
                var uniqueId = string.Empty;
                if (string.IsNullOrEmpty(siteUrl))
                {
                    uniqueId = CommonUtility.GetUniqueId(currSiteAddress);
                }
                else
                {
                    uniqueId = CommonUtility.GetUniqueId(siteUrl);
                }

                TraceEvents.Log.Info("CachePageWidgetInstancesAsModel() - uniqueId: " + uniqueId);

                var outputfilename = CommonUtility.CombinePathWithTempUploadPath("pageobjectscache-" + uniqueId + ".xml", true);
                // No null check follows, so a missing cache file makes SelectNodes throw, and the
                // catch below logs it.
                var xmlDoc = GetXmlFromCacheFile(outputfilename);
                // Select page version nodes
                var pvNodes = xmlDoc.SelectNodes($"//PageWidgets[@PageId='{pageId}']/WidgetInstance[@WidgetInstanceId='{widgetInstanceId}']");
                TraceEvents.Log.Debug($"Found Nodes ({pvNodes.Count}) nodes for pageId = {pageId} and widgetInstanceId = {widgetInstanceId}. Setting vWId = {virtualWidgetInstanceId}");
                // WidgetInstanceId itself is overwritten with the virtual id, so a later call with
                // the original widgetInstanceId no longer matches these nodes. Each matched node
                // must already have all three attributes; a missing one throws, and the nodes
                // updated before it are not saved.
                for (var i = 0; i < pvNodes.Count; i++)
                {
                    pvNodes[i].Attributes["WidgetProperties"].Value = widgetProps;
                    pvNodes[i].Attributes["WidgetInstanceId"].Value = virtualWidgetInstanceId;
                    pvNodes[i].Attributes["VirtualWidgetInstanceId"].Value = virtualWidgetInstanceId;
                }

                var cacheKeys = new string[] { InterChangeKeys.GetPageObjectsCacheKey(uniqueId) };
                SaveFileContent(xmlDoc, outputfilename, cacheKeys);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("CachePageWidgetInstancesAsModel() - Error detail: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Reloads page data and writes it to the site's cache file, with an empty uniqueId falling
        /// back to the root site's id. With a pageId the existing file is patched; without one the
        /// file is rebuilt from all pages returned. Returns false when an exception is caught.
        /// </summary>
        public bool CachePageObjects(string uniqueId, string pageId = null, string pageType = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(uniqueId))
                {
                    var url = ContentTypeServiceInstance.GetRootSiteUrl();
                    uniqueId = CommonUtility.GetUniqueId(url);
                }
                var pagesCacheKey = InterChangeKeys.GetPageObjectsCacheKey(uniqueId);
                // The in-memory entry under the page-objects key is dropped before the file is
                // rewritten.
                AppManager.Caching.Remove(pagesCacheKey);
                bool partialUpdate = false;
                if (!string.IsNullOrEmpty(pageId))
                {
                    partialUpdate = true;
                }
                var currentConfigs = GetConfigurationFromCache(uniqueId);
                // When no IsSubsitePageDeliveryMode entry exists, Convert.ToBoolean receives null
                // and gives false. That value is inverted for GetDataForPage, so the default
                // passes true. A text value other than true or false throws, and the catch below
                // handles it.
                var isSubsitePageDeliveryMode = Convert.ToBoolean(currentConfigs.Where(x => x.Title == "IsSubsitePageDeliveryMode")?.FirstOrDefault()?.Value);
                var pages = new PageManagementService().GetDataForPage(pageId, pageType, !isSubsitePageDeliveryMode);

                // WritePageObjectsToCache catches and logs its own errors, so reaching the return
                // does not confirm that the file was written.
                WritePageObjectsToCache(pages, uniqueId, partialUpdate);
                return true;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("CachePageObjects() - Error detail: " + ex.InnerException?.Message);
                return false;
            }
        }

        /// <summary>
        /// Patches the cache with one page object. The in-memory entry is dropped first and the
        /// update is always partial, so the other pages in the file are kept.
        /// </summary>
        public void CachePageObjects(PageWidgetMap pageObject, string uniqueId)
        {
            try
            {
                TraceEvents.Log.Debug("CachePageObjects called => " + JsonConvert.SerializeObject(pageObject));
                // The log line above runs before this check, and serializing null gives the text
                // null. The ArgumentNullException thrown here is caught by the handler below, so
                // callers only get a log entry.
                if (pageObject == null)
                {
                    throw new ArgumentNullException(nameof(pageObject));
                }
                var pagesCacheKey = InterChangeKeys.GetPageObjectsCacheKey(uniqueId);
                TraceEvents.Log.Info("cachepageobjects pagesCacheKey => " + pagesCacheKey + " , uniqueId => " + uniqueId);
                AppManager.Caching.Remove(pagesCacheKey);
                bool partialUpdate = true;
                WritePageObjectsToCache(new List<PageWidgetMap> { pageObject }, uniqueId, partialUpdate);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("CachePageObjects() - Error detail: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Recaches each page by id, one partial update per item. The status of each
        /// CachePageObjects call is ignored, so the method returns true even when pages fail. An
        /// empty list does nothing and returns true.
        /// </summary>
        public bool CachePages(List<PageObject> pageObject)
        {
            foreach (PageObject item in pageObject)
            {

                // The site address and unique id are resolved again on every iteration, with the
                // same arguments each time.
                var currSiteAddress = CoreUtility.ResolveSiteAddress("", true);
                var uniqueId = CommonUtility.GetUniqueId(currSiteAddress);
                var status = CachePageObjects(uniqueId, item.PageId);
            }

            return true;
        }

        /// <summary>
        /// Writes page objects into the site's XML cache file. When partialUpdate is false, or no
        /// file exists, a new document with a PageObjects root is built from pageObjects alone and
        /// replaces the file. Otherwise the existing nodes for the incoming pages are cleared and
        /// fresh nodes are appended. Errors are logged and not rethrown.
        /// </summary>
        private static void WritePageObjectsToCache(List<PageWidgetMap> pageObjects, string uniqueId, bool partialUpdate = false)
        {
            try
            {
                var outputfilename = CommonUtility.CombinePathWithTempUploadPath("pageobjectscache-" + uniqueId + ".xml", true);
                var xmlDoc = GetXmlFromCacheFile(outputfilename);

                TraceEvents.Log.Info("WritePageObjectsToCache xmlDoc.InnerText => " + xmlDoc?.InnerText);
                TraceEvents.Log.Debug($"WritePageObjectsToCache => partialUpdate => {partialUpdate}");

                // A null document forces the rebuild path even for a partial update, so the first
                // partial write for a site creates the file.
                if (!partialUpdate || xmlDoc == null)
                {
                    xmlDoc = new XmlDocument();
                    var rootNode = xmlDoc.CreateElement("PageObjects");

                    foreach (var pageObject in pageObjects)
                    {
                        var pageNode = pageObject.CreatePageObjectNode(xmlDoc);
                        rootNode.AppendChild(pageNode);
                    }
                    xmlDoc.AppendChild(rootNode);
                }
                else
                {
                    foreach (var pageObject in pageObjects)
                    {
                        var pageNodes = xmlDoc.SelectNodes($"//PageObject[@PageId='{pageObject.PageId}']");

                        // We need to remove the page node only in case of full sync when we get a page object
                        if (pageObject.Page != null)
                        {
                            // Old PageObject nodes are removed only when Page is set. With Page
                            // null the old nodes stay, and the node appended further down sits
                            // beside them.
                            for (int i = 0; i < pageNodes.Count; i++)
                            {
                                pageNodes[i].ParentNode.RemoveChild(pageNodes[i]);
                            }
                        }

                        TraceEvents.Log.Info($"WritePageObjectsToCache => (pageObject.Page?.Versions != null) == {(pageObject.Page?.Versions != null)}");
                        if (pageObject.Page?.Versions != null)
                        {
                            foreach (var pageVersion in pageObject.Page.Versions)
                            {
                                // Any PageVersion nodes that were inside the removed PageObject
                                // nodes are already detached, so this document-wide search catches
                                // matching ones placed elsewhere.
                                var pvNodes = xmlDoc.SelectNodes($"//PageVersion[@PageId='{pageObject.PageId}' and @PageVersionId='{pageVersion.PageVersionId}']");

                                TraceEvents.Log.Info($"WritePageObjectsToCache => //PageVersion[@PageId='{pageObject.PageId}' and @PageVersionId='{pageVersion.PageVersionId}'] ==> {pvNodes.Count} nodes found");

                                TraceEvents.Log.Info($"WritePageObjectsToCache => page versions for page [{pvNodes.Count}]");
                                for (int i = 0; i < pvNodes.Count; i++)
                                {
                                    pvNodes[i].ParentNode.RemoveChild(pvNodes[i]);
                                }
                                TraceEvents.Log.Info("WritePageObjectsToCache => page versions for page removed");

                                // A version that brings widgets clears every PageWidgets node for
                                // the whole page, not only for this version. For example, two
                                // versions that each have widgets trigger the same removal twice,
                                // and the second finds nothing.
                                if (pageVersion.PageWidgets != null)
                                {
                                    var pwNodes = xmlDoc.SelectNodes($"//PageWidgets[@PageId='{pageObject.PageId}']");

                                    TraceEvents.Log.Info($"WritePageObjectsToCache => page widgets for version [{pwNodes.Count}]");
                                    for (int i = 0; i < pwNodes.Count; i++)
                                    {
                                        pwNodes[i].ParentNode.RemoveChild(pwNodes[i]);
                                    }
                                    TraceEvents.Log.Info("WritePageObjectsToCache => page widgets for page version removed");
                                }
                            }
                        }

                    }

                    // SelectSingleNode with a bare name looks only at the document's top level, so
                    // it finds the root only when the root is named PageObjects. Otherwise
                    // rootNode is null and the append throws, which the catch logs without saving.
                    var rootNode = xmlDoc.SelectSingleNode("PageObjects");

                    TraceEvents.Log.Debug($"WritePageObjectsToCache => rootNode == null => {rootNode == null}");

                    // New nodes are appended for every incoming page object after all removals, so
                    // they land at the end of the root in input order.
                    foreach (var pageObject in pageObjects)
                    {
                        var pageNode = pageObject.CreatePageObjectNode(xmlDoc);
                        rootNode.AppendChild(pageNode);
                    }
                }
                var cacheKeys = new string[] { InterChangeKeys.GetPageObjectsCacheKey(uniqueId) };
                // Both the rebuild and the patch path save here with the same single cache key.
                SaveFileContent(xmlDoc, outputfilename, cacheKeys);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("WritePageObjectsToCache() - Error detail: " + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Checks the configured remote storage connection string and the Table, Blob and Queue
        /// clients built from it, adding one entry per check. Only a parse failure skips the client
        /// checks. Each client check has its own try, so one failing does not stop the others.
        /// ValidationStatus is not set here, so callers read the status on each entry.
        /// </summary>
        public ValidateSettings ValidateAzureConnectionString()
        {
            Microsoft.Azure.Storage.CloudStorageAccount storageAccount;
            Microsoft.Azure.Cosmos.Table.CloudStorageAccount cosmosStorageAccount;
            ValidateSettings validateSetting = new ValidateSettings();
            List<ValidateSetting> validateSettingsList = new List<ValidateSetting>();
            ValidateSetting validateSettingItem = null;
            CloudTableClient storageAccountTable = null;
            Microsoft.Azure.Storage.Blob.CloudBlobClient blobClient = null;
            Microsoft.Azure.Storage.Queue.CloudQueueClient queueClient = null;
            try
            {
                // Connect to Storage Account
                validateSettingItem = new ValidateSetting();
                // TryParse returns false on a malformed string instead of throwing, which leads to
                // the single Fail entry in the else branch.
                if (Microsoft.Azure.Storage.CloudStorageAccount.TryParse(AppSettings.RemoteStorageConnection, out storageAccount))
                {
                    validateSettingItem = new ValidateSetting()
                    {
                        key = "Azure Storage Connection",
                        value = "Storage connection string parsed successfully.",
                        status = "Success"
                    };
                    validateSettingsList.Add(item: validateSettingItem);

                    //Connect to Azure Table
                    try
                    {
                        // The Table client comes from a separate account type in the Cosmos Table
                        // library, so the string is parsed a second time. Parse throws on failure,
                        // and that check's own catch records it.
                        cosmosStorageAccount = Microsoft.Azure.Cosmos.Table.CloudStorageAccount.Parse(AppSettings.RemoteStorageConnection);
                        storageAccountTable = cosmosStorageAccount.CreateCloudTableClient();
                        validateSettingItem = new ValidateSetting()
                        {
                            key = "Table Service",
                            value = "Successfully connected to Table service.",
                            status = "Success"
                        };
                        validateSettingsList.Add(item: validateSettingItem);
                    }
                    catch (Exception tableEx)
                    {
                        validateSettingItem = new ValidateSetting()
                        {
                            key = "Table Service",
                            value = "Failed to connect Table service.",
                            status = "Fail",
                            message = tableEx.Message
                        };
                        validateSettingsList.Add(item: validateSettingItem);
                    }

                    //Connect to Blob Service
                    try
                    {
                        // The entry records whether a client object could be created from the
                        // parsed account.
                        blobClient = storageAccount.CreateCloudBlobClient();
                        validateSettingItem = new ValidateSetting()
                        {
                            key = "Blob Service ",
                            value = "Successfully connected to Blob service.",
                            status = "Success"
                        };
                        validateSettingsList.Add(item: validateSettingItem);
                    }
                    catch (Exception BlobServiceEx)
                    {
                        validateSettingItem = new ValidateSetting()
                        {
                            key = "Blob Service",
                            value = "Failed to connect Blob service.",
                            status = "Fail",
                            message = BlobServiceEx.Message
                        };
                        validateSettingsList.Add(item: validateSettingItem);
                    }

                    //Connect to Queue Storage
                    try
                    {
                        queueClient = storageAccount.CreateCloudQueueClient();
                        validateSettingItem = new ValidateSetting()
                        {
                            key = "Queue Service",
                            value = "Successfully connected to Queue service.",
                            status = "Success"
                        };
                        validateSettingsList.Add(item: validateSettingItem);
                    }
                    catch (Exception queueServiceEx)
                    {
                        validateSettingItem = new ValidateSetting()
                        {
                            key = "Queue Service",
                            value = "Failed to connect Queue service.",
                            status = "Fail",
                            message = queueServiceEx.Message
                        };
                        validateSettingsList.Add(item: validateSettingItem);
                    }
                }
                else
                {
                    validateSettingItem = new ValidateSetting()
                    {
                        key = "Azure Storage Connection",
                        value = "Failed to parse storage connection string.",
                        status = "Fail",
                        message = "Failed to connect Azure Storage Service."
                    };
                    validateSettingsList.Add(item: validateSettingItem);
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers anything the inner ones do not. It adds one general Fail
                // entry after whatever entries were already collected.
                validateSettingItem = new ValidateSetting()
                {
                    key = "Azure Storage Connection",
                    value = "Failed to validate storage connection string.",
                    status = "Fail",
                    message = ex.Message
                };
                validateSettingsList.Add(item: validateSettingItem);
            }

            validateSetting.ValidationResults = validateSettingsList;
            validateSetting.ValidationMessage = string.Empty;
            return validateSetting;

        }

        /// <summary>
        /// Compares the configuration read by GetDigispaceConfiguration with the cached
        /// configuration for the site. It reports each key whose value differs, that exists only in
        /// the list, or that exists only in the cache. Title and value comparisons ignore case. Any
        /// exception becomes a single Fail entry, and its message becomes ValidationMessage.
        /// </summary>
        public ValidateSettings ValidateDigispaceConfiguration()
        {
            ValidateSettings validateSetting = new ValidateSettings();
            List<ValidateSetting> validateSettingsList = new List<ValidateSetting>();
            ValidateSetting validateSettingItem = null;

            try
            {
                // On a delivery site the comparison uses the central site's cache, resolved from
                // the current address.
                var currSiteAddress = CoreUtility.IsDeliverySite() ? ConfigurationServiceInstance.ResolveCentralSiteUrl(CoreUtility.ResolveSiteAddress("", true)) : CoreUtility.ResolveSiteAddress("", true);
                var uniqueId = CommonUtility.GetUniqueId(currSiteAddress);
                var listConfiguration = GetDigispaceConfiguration();
                var cacheConfiguration = GetConfigurationFromCache(uniqueId);
                var excludedKeys = new List<string>() { "InstrumentationKey", "AppInsightAppId", "UserPreferedLanguageId" };
                // Only the cached side is filtered, so these three titles never count as cached
                // entries in the comparisons and counts below.
                cacheConfiguration.RemoveAll(x => excludedKeys.Any(y => y.Equals(x.Title, StringComparison.InvariantCultureIgnoreCase)));
                // A list entry counts as a mismatch unless some cached entry has the same title
                // and the same value. For example, list Theme=Dark matches cache Theme=dark, while
                // cache Theme=Light flags it. A null list value is compared as the empty string.
                var missingInCacheOrValueDiffer = listConfiguration.Where(item => !cacheConfiguration.Any(item2 => item2.Title.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase)
                            && item2.Value.Equals(item.Value?.ToString() ?? string.Empty, StringComparison.InvariantCultureIgnoreCase))).ToList();

                // An empty cached list returns early with Fail and leaves ValidationResults
                // unassigned.
                if (cacheConfiguration != null && cacheConfiguration.Count > 0)
                {
                    foreach (var item in missingInCacheOrValueDiffer)
                    {
                        var cachedItems = cacheConfiguration.Where(i => i.Title.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase)).ToList();
                        // The message is HTML with bold labels and a line break. It shows the list
                        // value and the first cached value for that key, or an empty value when
                        // the key is not cached.
                        var message = $"<b>List Value:</b> {item.Value} <br/>" +
                                      $"<b>Cached Value:</b> { (cachedItems.Any() ? cachedItems.First().Value : string.Empty)}";

                        // A cached entry under the key means the value differs; no entry means the
                        // key was added to the list only.
                        if (cachedItems.Any())
                        {

                            validateSettingItem = new ValidateSetting()
                            {
                                key = item.Key,
                                value = message,
                                status = "Fail",
                                message = "Digispace configuration cache is not up to date."
                            };
                        }
                        else
                        {
                            validateSettingItem = new ValidateSetting()
                            {
                                key = item.Key,
                                value = message,
                                status = "Fail",
                                message = "Digispace configuration cache is not up to date. The added value is present in the list but not in the cache."
                            };
                        }

                        validateSettingsList.Add(item: validateSettingItem);
                    }
                }
                else
                {
                    validateSetting.ValidationMessage = "Digispace configuration cache file do not exists.";
                    validateSetting.ValidationStatus = "Fail";
                    return validateSetting;
                }
                // With no mismatches and equal counts, the cache is reported up to date. When
                // mismatches exist, ValidationStatus and ValidationMessage stay unset, and only
                // the Fail entries describe the state.
                if (missingInCacheOrValueDiffer.Count == 0)
                {
                    if (listConfiguration.Count.Equals(cacheConfiguration.Count))
                    {
                        validateSetting.ValidationMessage = "Digispace configuration cache is up to date.";
                        validateSetting.ValidationStatus = "Success";
                    }
                    // Every list entry matched but the cache holds more entries, so the extra
                    // cached ones are searched for in the opposite direction. For example, list
                    // {A=1, B=2} against cache {A=1, B=2, C=3} reports C as present in the cache
                    // but not in the list. A list longer than the cache with no mismatches hits
                    // neither branch.
                    if (listConfiguration.Count < cacheConfiguration.Count)
                    {
                        var misssingFromList = cacheConfiguration.Where(item =>
                                    !listConfiguration.Any(item2 => item2.Key.Equals(item.Title, StringComparison.InvariantCultureIgnoreCase)
                                                                 && item2.Value.Equals(item.Value, StringComparison.InvariantCultureIgnoreCase))).ToList();
                        foreach (var item in misssingFromList)
                        {
                            var configList = listConfiguration.Where(i => i.Key.Equals(item.Title, StringComparison.InvariantCultureIgnoreCase)).ToList();
                            var message = $"<b>List Value:</b> {(configList.Any() ? configList.First().Value : string.Empty)} <br/>" +
                                          $"<b>Cached Value:</b> {item.Value}";
                            // A list entry with the same key means the value differs; no such
                            // entry means the key exists only in the cache.
                            if (configList.Any())
                            {
                                validateSettingItem = new ValidateSetting()
                                {
                                    key = item.Title,
                                    value = message,
                                    status = "Fail",
                                    message = "Digispace configuration cache is not up to date."
                                };
                            }
                            else
                            {
                                validateSettingItem = new ValidateSetting()
                                {
                                    key = item.Title,
                                    value = message,
                                    status = "Fail",
                                    message = "Digispace configuration cache is not up to date. The removed value is present in the cache but not in the list."
                                };
                            }
                            validateSettingsList.Add(item: validateSettingItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                validateSettingItem = new ValidateSetting()
                {
                    key = "Digispace Configuration",
                    value = "Failed to validate Digispace Configuration.",
                    status = "Fail",
                    message = ex.Message
                };
                validateSettingsList.Add(item: validateSettingItem);
                validateSetting.ValidationMessage = ex.Message;
            }
            // Results are assigned on every path except the early return for an empty cache.
            validateSetting.ValidationResults = validateSettingsList;
            return validateSetting;
        }

    }
}
