/*
 * Reads the site-visible languages from a SharePoint list, uploads base64 images into a library's
 * DigitalWorkPlaceHub/Images folder with check-out and check-in handling, and keeps an on-disk XML
 * file of page objects behind an in-memory cache. GetPageObjectsFromCache serves the in-memory
 * list when the cache has one. Otherwise it parses pageobjectscache-{uniqueId}.xml into pages,
 * versions and widget instances and caches the result. The two Update methods rewrite nodes in
 * that same file. They then go through SaveFileContent, which writes the file and removes the
 * matching memory cache key, so the next read rebuilds from the saved file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Diagnostics;
using System.Resources;
using System.Xml;
using System.Web.Security;

using System.Net.NetworkInformation;
using System.DirectoryServices;
using System.ServiceProcess;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.Client.WorkflowServices;
using Microsoft.SharePoint.Client.UserProfiles;
using OfficeDevPnP.Core.AppModelExtensions;
using OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml.Publishing;
using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers.TokenDefinitions;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client.Search.Query;
using Microsoft.SharePoint.Client.Search.Administration;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Security;
using System.Collections;
using System.Xml.Serialization;
using RestSharp;
using System.Dynamic;


using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers;
using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers.TokenDefinitions;

using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.File;

using LinqKit;
using Newtonsoft.Json.Linq;

using System.Net.Http;
using System.Net.Http.Headers;


using Zenlatro.Common;
using Zenlatro.Common.Utilities;
using Zenlatro.Common.Entities;
using Zenlatro.Infrastructure.Caching;
using static Zenlatro.Logging.TraceEvents;


using CoreEntities = Zenlatro.Interchange.Core.Entities;
using CoreInterfaces = Zenlatro.Interchange.Core.Interfaces;
using CoreUtilities = Zenlatro.Interchange.Core.Utilities;


namespace Zenlatro.Interchange.Services
{
    public partial class ConnectorService : BaseService, CoreInterfaces.IConnectorService
    {
        /// <summary>
        /// Reads the language list filtered on SiteVisible = "1" and maps each item to a Language.
        /// On a delivery site the query targets the central site URL resolved from the root site;
        /// otherwise null is passed for the site URL. A missing field becomes 0 for the
        /// Convert.ToInt32 fields, false for the Convert.ToBoolean fields and an empty string for
        /// text. Boolean fields must read "True" or "False" in any case, because other text makes
        /// Convert.ToBoolean throw FormatException.
        /// </summary>
        private List<CoreEntities.Language> GetSiteVisibleLanguages()
        {
            List<CoreEntities.Language> listOfLanguages = new List<CoreEntities.Language>();
            var items = ListServiceInstance.GetItemsFromList(Interchange.Core.InterChangeKeys.LaguageListName, new Dictionary<string, string> { { "SiteVisible", "1" } },
                                                new List<string> { "ID", "Title", "LanguageId", "LanguageCode", "Direction", "IsActive", "SiteVisible", "IsDefault", "Fallback" },
                                                true, true, 1000, CoreUtilities.CoreUtility.IsDeliverySite() ? ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl()) : null);
            foreach (ListItem item in items)
            {
                listOfLanguages.Add(new CoreEntities.Language()
                {
                    Id = Convert.ToInt32(item["ID"]?.ToString()),
                    Name = item["Title"]?.ToString() ?? string.Empty,
                    LanguageId = Convert.ToInt32(item["LanguageId"]?.ToString()),
                    Code = item["LanguageCode"]?.ToString() ?? string.Empty,
                    Direction = item["Direction"]?.ToString() ?? string.Empty,
                    IsActive = Convert.ToBoolean(item["IsActive"]?.ToString()),
                    IsSiteVisible = Convert.ToBoolean(item["SiteVisible"]?.ToString()),
                    IsDefault = Convert.ToBoolean(item["IsDefault"]?.ToString()),
                    FallBack = item["Fallback"]?.ToString() ?? string.Empty
                });
            }
            return listOfLanguages;
        }

        private static string GetFileContent(string fullPath)
        {
            return AppManager.FileService.ReadAllText(fullPath);
        }

        /// <summary>
        /// The whole document's OuterXml replaces the file content. The cache keys are removed only
        /// after the write, so a reader that misses the cache rebuilds from the new file rather
        /// than the old one.
        /// </summary>
        private static void SaveFileContent(XmlDocument xmlDoc, string fullPath, string[] removeCacheKeys = null)
        {
            Log.Info("SaveFileContent fullPath => " + fullPath);
            AppManager.FileService.WriteAllText(xmlDoc.OuterXml, fullPath);
            if (removeCacheKeys != null && removeCacheKeys.Length > 0)
                AppManager.Caching.RemoveAll(removeCacheKeys);
            Log.Info("SaveFileContent Done");
        }
        /// <summary>
        /// Returns an empty string without touching SharePoint when fileName is null or empty.
        /// Otherwise it returns "/{asset library}/DigitalWorkPlaceHub/Images/{fileName}" after the
        /// upload, or throws. Every exception is logged and rethrown.
        /// </summary>
        public string SaveImageFile(string listName, string fileName, string imageData)
        {
            string imageUrl = "";
            try
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    // Rejects names that climb out of the Images folder, such as "../x.png" or
                    // "a/%2e%2e/x.png", before any server call is made.
                    if (HasParentSegment(fileName))
                        throw new ArgumentException("Invalid file name.", nameof(fileName));
                    using (ClientContext context = GetClientContext())
                    {
                        Web web = GetWeb(context);

                        // Everything up to and including the first comma is dropped, so a data-URL
                        // prefix such as "data:image/png;base64," is removed. With no comma,
                        // IndexOf returns -1, the start index becomes 0 and the whole string is
                        // decoded.
                        string base64Data = imageData.Substring(imageData.IndexOf(',') + 1);
                        byte[] imageBytes = Convert.FromBase64String(base64Data);

                        MemoryStream stream = new MemoryStream();
                        stream.Write(imageBytes, 0, imageBytes.Length);
                        // Rewinds the stream so the upload reads the image from its first byte and
                        // not from the end left by Write.
                        stream.Position = 0;

                        var list = web.Lists.GetByTitle(listName);
                        // Versioning flags, permissions, the root folder URL and the current user
                        // are loaded in one round trip. Everything later depends on these values.
                        context.Load(list,
                                l => l.EnableVersioning,
                                l => l.EnableMinorVersions,
                                l => l.EffectiveBasePermissions,
                                l => l.ForceCheckout);
                        context.Load(list.RootFolder,
                                x => x.ServerRelativeUrl);
                        context.Load(web.CurrentUser);
                        context.ExecuteQuery("ConnectorService.SaveImageFile");

                        var checkInFile = context.Web.GetFileByServerRelativeUrl(list.RootFolder.ServerRelativeUrl + "/DigitalWorkPlaceHub/Images/" + fileName);
                        // Loading a file that does not exist raises a ServerException. A
                        // FileNotFoundException type means a new upload and is recorded as a null
                        // checkInFile; any other server error propagates.
                        try
                        {
                            context.Load(checkInFile, fl => fl.ServerRelativeUrl,
                           fl => fl.CheckedOutByUser,
                           fl => fl.CheckOutType);
                            context.ExecuteQuery("ConnectorService.SaveImageFile(2)");
                        }
                        catch (Microsoft.SharePoint.Client.ServerException ex)
                        {
                            if (ex.ServerErrorTypeName == "System.IO.FileNotFoundException")
                            {
                                checkInFile = null;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        // checkInType is "major" when the list has versioning enabled and "no"
                        // otherwise; it selects the check-out and check-in branches below.
                        string checkInType = list.EnableVersioning ? "major" : "no";
                        var effectivePermissions = list.GetUserEffectivePermissions(web.CurrentUser.LoginName);
                        // The permission result is only readable after this ExecuteQuery has sent
                        // the request.
                        context.ExecuteQuery("ConnectorService.SaveImageFile(3)");

                        //Check if user has edit permission
                        var hasPermissions = effectivePermissions.Value.Has(PermissionKind.EditListItems);
                        if (hasPermissions)
                        {
                            FileCreationInformation fi = new FileCreationInformation
                            {
                                Url = list.RootFolder.ServerRelativeUrl + "/DigitalWorkPlaceHub/Images/" + fileName,
                                ContentStream = stream,
                                Overwrite = true
                            };
                            // For an existing file that nobody has checked out, a check-out is
                            // queued when the list forces check-out or versions files. It is sent
                            // with the upload's ExecuteQuery. A file checked out by another user
                            // stops the upload. A file checked out by the current user, or one
                            // with no CheckedOutByUser, proceeds.
                            if (checkInFile != null)
                            {
                                //If file exist and it is not checked out
                                if (checkInFile.CheckOutType == CheckOutType.None)
                                {
                                    //Check out file if force checkout or versioning is enabled
                                    if (list.ForceCheckout || checkInType.Equals("major") || checkInType.Equals("minor"))
                                    {
                                        checkInFile.CheckOut();
                                    }
                                }
                                else //If file is checked out, check if it is chceck out by the same user or not
                                {

                                    if (checkInFile.CheckedOutByUser != null && checkInFile.CheckedOutByUser.Id != web.CurrentUser.Id)
                                    {
                                        throw new Interchange.Core.CustomException.AuthorFileIsCheckedOut("File is already checked out by another user.");
                                    }
                                }
                            }
                            // Passing "Images/" + fileName makes EnsureFolders create Images plus
                            // any subfolders named in fileName. For example, "logos/a.png" ensures
                            // DigitalWorkPlaceHub, then Images, then logos, while the last segment
                            // "a.png" is treated as the file.
                            EnsureFolders(web, list.RootFolder.ServerRelativeUrl, "DigitalWorkPlaceHub", "Images/" + fileName);
                            var imageFolder = web.GetFolderByServerRelativeUrl(list.RootFolder.ServerRelativeUrl + "/DigitalWorkPlaceHub/Images");

                            var uploadFile = imageFolder.Files.Add(fi);
                            imageFolder.Update();
                            // This ExecuteQuery sends the upload, with Overwrite set, together
                            // with any check-out queued above.
                            imageFolder.Context.ExecuteQuery("ConnectorService.SaveImageFile(4)");

                            // The check-out state is reloaded after the upload because the
                            // check-in below is only attempted while the uploaded file is still
                            // checked out.
                            context.Load(uploadFile,
                                fl => fl.CheckOutType
                                );
                            context.ExecuteQuery("ConnectorService.SaveImageFile(5)");
                            if (checkInType.Equals("major") && !(uploadFile.CheckOutType == CheckOutType.None))
                            {
                                uploadFile.CheckIn("Site Logo updated", CheckinType.MajorCheckIn);
                            }
                            else if (checkInType.Equals("minor") && !(uploadFile.CheckOutType == CheckOutType.None))
                            {
                                uploadFile.CheckIn("Site Logo updated", CheckinType.MinorCheckIn);
                            }
                            else if (list.ForceCheckout && !(uploadFile.CheckOutType == CheckOutType.None))
                            {
                                uploadFile.CheckIn("Site Logo updated", CheckinType.OverwriteCheckIn);
                            }
                            // Sends whichever check-in was queued. When no branch matched, this
                            // query carries nothing and the file stays as uploaded.
                            uploadFile.Context.ExecuteQuery("ConnectorService.SaveImageFile(6)");
                            // The returned path is built from the asset library name, not from the
                            // list's server-relative URL that was used for the upload.
                            imageUrl = "/" + CoreUtilities.CoreUtility.GetAssetLibraryName() + "/DigitalWorkPlaceHub/Images/" + fileName;
                        }
                        else
                            throw new System.InvalidOperationException("You don't have required permissions.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
            return imageUrl;
        }

        /// <summary>
        /// Unescapes the path first, so an encoded "%2E%2E" is caught. It splits on both '/' and
        /// '\' and trims each segment, so " .. " also counts. For example, "a\\..\\b" gives the
        /// segments "a", "..", "b" and returns true.
        /// </summary>
        private static bool HasParentSegment(string path)
        {
            return Uri.UnescapeDataString(path)
                .Split('/', '\\')
                .Any(s => s.Trim() == "..");
        }

        /// <summary>
        /// Ensures fileFolder under filePath, then walks the folder segments of fileName in order,
        /// with each one nested under the previous. The final segment is taken to be the file name
        /// and is skipped.
        /// </summary>
        private void EnsureFolders(Web web, string filePath, string fileFolder, string fileName)
        {
            Log.Debug("FileService=>EnsureFolders: filePath: " + filePath + " fileFolder: " + fileFolder + " fileName:" + fileName);
            //ensure full path
            var folder = EnsureFolder(web, filePath, fileFolder);

            //ensure sub folders
            IEnumerable<string> folders = fileName.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            //remove the filename itself
            folders = folders.Take(folders.Count() - 1).ToArray();

            var currentFolder = folder;
            foreach (string f in folders)
            {
                // Passing the previous folder as the parent is what nests each segment; the loop
                // order must follow the path from outer to inner.
                currentFolder = EnsureFolder(web, filePath, f, currentFolder);
            }
        }

        /// <summary>
        /// Forwards to the four-argument overload with null as its last argument.
        /// </summary>
        private Folder EnsureFolder(Web web, string listUrl, string folderUrl)
        {
            return EnsureFolder(web, listUrl, folderUrl, null);
        }
        /// <summary>
        /// Copies only From, To, CC, Subject and Body; every other EmailProperties member keeps its
        /// default.
        /// </summary>
        private EmailProperties MapEmailProperties(EmailProps emailProperties)
        {
            EmailProperties props = new EmailProperties();
            props.From = emailProperties.From;
            props.To = emailProperties.To;
            props.CC = emailProperties.CC;
            props.Subject = emailProperties.Subject;
            props.Body = emailProperties.Body;

            return props;
        }

        /// <summary>
        /// On a cache miss, builds the list from the XML file and caches it with a dependency built
        /// from the file path. The cache entry is added only when the file could be read. A null
        /// document yields an empty list that is not cached, so later calls read the file again.
        /// Callers always get the result of ListExtension.Clone, never the cached list object
        /// itself.
        /// </summary>
        public List<CoreEntities.Connector.PageWidgetMap> GetPageObjectsFromCache(string uniqueId, string userPersonas)
        {
            string pageObjectsCacheKeyName = Interchange.Core.InterChangeKeys.GetPageObjectsCacheKey(uniqueId);
            var pageObjectsList = AppManager.Caching.Get<List<CoreEntities.Connector.PageWidgetMap>>(pageObjectsCacheKeyName, false);
            if (pageObjectsList == null)
            {
                try
                {
                    string xmlPath = CommonUtility.CombinePathWithTempUploadPath($"pageobjectscache-{uniqueId}.xml", true);
                    XmlDocument xmlDoc = GetXmlFromCacheFile(xmlPath);
                    pageObjectsList = new List<CoreEntities.Connector.PageWidgetMap>();
                    if (xmlDoc != null)
                    {
                        var pNodes = xmlDoc.SelectNodes("//PageObject");
                        foreach (XmlElement pNode in pNodes)
                        {
                            try
                            {
                                var page = new CoreEntities.Connector.PageObject();
                                // Persona is kept on the map entry as PagePersona, besides being
                                // applied to the page like every other attribute.
                                var pagePersona = pNode.Attributes["Persona"]?.Value;
                                foreach (XmlAttribute attribute in pNode.Attributes)
                                    page.SetProperty(attribute.Name, attribute.Value);
                                // Versions are searched across the whole document by PageId, not
                                // only among this node's children.
                                var pvNodes = xmlDoc.SelectNodes($"//PageVersion[@PageId='{page.PageId}']");
                                Log.Debug($"GetPageObjectsFromCache => PageId = {page.PageId}, versions count = {pvNodes?.Count}");
                                foreach (XmlElement pvNode in pvNodes)
                                {
                                    var version = new CoreEntities.Connector.PageVersion();
                                    var instances = new List<CoreEntities.Connector.PageWidgetItem>();
                                    foreach (XmlAttribute attribute in pvNode.Attributes)
                                        version.SetProperty(attribute.Name, attribute.Value);
                                    Log.Debug($"GetPageObjectsFromCache => PageId = {version.PageId} / Version = {version.PageVersionId} / Active = {version.IsActive}");
                                    // Widget instances are matched on both PageId and
                                    // PageVersionId, so each version gets only its own widgets.
                                    var wiNodes = xmlDoc.SelectNodes($"//WidgetInstance[@PageId='{page.PageId}' and @PageVersionId='{version.PageVersionId}']");
                                    foreach (XmlElement wiNode in wiNodes)
                                    {
                                        var instance = new CoreEntities.Connector.PageWidgetItem();
                                        foreach (XmlAttribute attribute in wiNode.Attributes)
                                            instance.SetProperty(attribute.Name, attribute.Value);
                                        // An instance is dropped only when its WidgetInstanceId is
                                        // non-blank and another instance already added has the
                                        // same WidgetInstanceId and VirtualWidgetInstanceId. For
                                        // example, two W1/V1 rows keep one, W1/V1 with W1/V2 keeps
                                        // both, and blank ids are never merged.
                                        if (string.IsNullOrWhiteSpace(instance.WidgetInstanceId) || !instances.Any(x => x.WidgetInstanceId == instance.WidgetInstanceId && x.VirtualWidgetInstanceId == instance.VirtualWidgetInstanceId))
                                        {
                                            instances.Add(instance);
                                            Log.Debug("GetPageObjectsFromCache => PageId = " + version.PageId + " / Version = " + version.PageVersionId + " / WidgetInstanceId = " + instance.WidgetInstanceId + " / VirtualWidgetInstanceId = " + instance.VirtualWidgetInstanceId);
                                        }
                                    }
                                    version.PageWidgets = instances;
                                    page.Versions.Add(version);
                                }
                                pageObjectsList.Add(new CoreEntities.Connector.PageWidgetMap() { PageId = page.PageId, Page = page, PagePersona = pagePersona });
                            }
                            catch (Exception e)
                            {
                                Log.Error($"GetPageObjectsFromCache() - Error detail: {e}");
                            }
                        }
                        AppManager.Caching.Add(pageObjectsCacheKeyName, pageObjectsList, new CacheDependencyParam(xmlPath), false);
                    }
                }
                catch (Exception ex)
                {
                    pageObjectsList.Clear();
                    Log.Error("GetPageObjectsFromCache() - Error detail: " + ex.InnerException?.Message);
                }
            }
            return (List<CoreEntities.Connector.PageWidgetMap>)Interchange.Core.ListExtension.Clone<CoreEntities.Connector.PageWidgetMap>(pageObjectsList);
        }

        /// <summary>
        /// Returns false only when the cache file cannot be read. Otherwise it rewrites every
        /// PageObject node with this pageId, saves the file, invalidates the memory cache and
        /// returns true, even when no node matched. The page properties are required to be non-null
        /// once a node matches.
        /// </summary>
        public bool UpdatePagePropertiesInCache(string pageId, Dictionary<string, string> pageProperties, string uniqueId)
        {
            string xmlPath = CommonUtility.CombinePathWithTempUploadPath($"pageobjectscache-{uniqueId}.xml", true);
            XmlDocument xmlDoc = GetXmlFromCacheFile(xmlPath);
            Log.Debug("UpdatePagePropertiesInCache xmlDoc.InnerText => " + xmlDoc?.InnerText);
            // If the cache file could not be read, xmlDoc is null and nothing is updated.
            if (xmlDoc == null)
            {
                return false;
            }
            var pNodes = xmlDoc.SelectNodes($"//PageObject[@PageId='{pageId}']");
            foreach (XmlNode pNode in pNodes)
            {
                Log.Debug($"UpdatePagePropertiesInCache => pNodes Count {pNodes?.Count}");
                var page = new CoreEntities.Connector.PageWidgetMap() { Page = new CoreEntities.Connector.PageObject() };
                var versions = new List<CoreEntities.Connector.PageVersion>();
                foreach (XmlAttribute attribute in pNode.Attributes)
                    page.Page.SetProperty(attribute.Name, attribute.Value);
                // Overrides are applied after the node's own attributes, so they win. For example,
                // a node with Title="A" and pageProperties {Title:"B"} is rebuilt with Title "B".
                foreach (string key in pageProperties.Keys)
                    page.Page.SetProperty(key, pageProperties[key]);
                // Unlike the read path, versions are looked up only as direct children of this
                // page node, and widgets under each version's PageWidgets element.
                var pvNodes = pNode.SelectNodes($"PageVersion[@PageId='{pageId}']");

                for (int i = 0; i < pvNodes.Count; i++)
                {
                    Log.Error($"UpdatePagePropertiesInCache => pvNodes Count {pNodes?.Count}");
                    var pvNode = pvNodes[i];
                    var version = new CoreEntities.Connector.PageVersion();
                    var instances = new List<CoreEntities.Connector.PageWidgetItem>();
                    foreach (XmlAttribute attribute in pvNode.Attributes)
                        version.SetProperty(attribute.Name, attribute.Value);
                    Log.Debug($"UpdatePagePropertiesInCache => PageId = {version.PageId} / Version = {version.PageVersionId} / Active = {version.IsActive}");
                    var wiNodes = pvNode.SelectNodes($"PageWidgets/WidgetInstance[@PageId='{version.PageId}' and @PageVersionId='{version.PageVersionId}']");
                    foreach (XmlElement wiNode in wiNodes)
                    {
                        var instance = new CoreEntities.Connector.PageWidgetItem();
                        foreach (XmlAttribute attribute in wiNode.Attributes)
                            instance.SetProperty(attribute.Name, attribute.Value);
                        // As in the read path, instances without an id are always kept.
                        if (string.IsNullOrWhiteSpace(instance.WidgetInstanceId) || !instances.Any(x => x.WidgetInstanceId == instance.WidgetInstanceId && x.VirtualWidgetInstanceId == instance.VirtualWidgetInstanceId))
                        {
                            instances.Add(instance);
                            Log.Debug("UpdatePagePropertiesInCache => PageId = " + version.PageId + " / Version = " + version.PageVersionId + " / WidgetInstanceId = " + instance.WidgetInstanceId + " / VirtualWidgetInstanceId = " + instance.VirtualWidgetInstanceId);
                        }
                    }
                    version.PageWidgets = instances;
                    Log.Debug($"UpdatePagePropertiesInCache => PageId = {version.PageId} / Version = {version.PageVersionId} / set instances {instances.Count}");
                    Log.Debug("UpdatePagePropertiesInCache => PageId = " + version.PageId + " / Version = " + version.PageVersionId + " / new version " + Newtonsoft.Json.JsonConvert.SerializeObject(version));
                    page.Page.Versions.Add(version);
                    Log.Debug("UpdatePagePropertiesInCache => PageId = " + version.PageId + " / Version = " + version.PageVersionId + " / attached new version node");
                }

                // The parent must be captured before RemoveChild, since a removed node no longer
                // has a parent. The rebuilt page is appended last, so it moves to the end of its
                // parent's children.
                var parentNode = pNode.ParentNode;
                parentNode.RemoveChild(pNode);

                var elPage = CacheXmlExtensions.CreatePageObjectNode(page, xmlDoc);
                parentNode.AppendChild(elPage);
            }
            Log.Debug("UpdatePagePropertiesInCache => updated page node " + pageId);
            // Removing the same key that GetPageObjectsFromCache uses forces the next read to
            // rebuild from the file saved here.
            string[] keysToInvalidate = { Interchange.Core.InterChangeKeys.GetPageObjectsCacheKey(uniqueId) };
            SaveFileContent(xmlDoc, xmlPath, keysToInvalidate);
            return true;
       }
        /// <summary>
        /// Rewrites every PageVersion node whose PageVersionId matches, wherever it sits in the
        /// document. The node keeps its own attributes and widgets, but takes name, description,
        /// priority group and IsActive from pageVersion. Returns false only when the cache file
        /// cannot be read.
        /// </summary>
        public bool UpdatePageVersionPropertiesInCache(CoreEntities.Connector.PageVersion pageVersion, string uniqueId)
        {
            string xmlPath = CommonUtility.CombinePathWithTempUploadPath($"pageobjectscache-{uniqueId}.xml", true);
            XmlDocument xmlDoc = GetXmlFromCacheFile(xmlPath);
            Log.Debug("UpdatePageVersionPropertiesInCache xmlDoc.InnerText => " + xmlDoc?.InnerText);
            if (xmlDoc == null)
            {
                return false;
            }
            var pvNodes = xmlDoc.SelectNodes($"//PageVersion[@PageVersionId='{pageVersion.PageVersionId}']");
            for (int i = 0; i < pvNodes.Count; i++)
            {
                var pvNode = pvNodes[i];
                var version = new CoreEntities.Connector.PageVersion();
                var instances = new List<CoreEntities.Connector.PageWidgetItem>();
                foreach (XmlAttribute attribute in pvNode.Attributes)
                    version.SetProperty(attribute.Name, attribute.Value);
                Log.Debug($"UpdatePageVersionPropertiesInCache => PageId = {version.PageId} / Version = {version.PageVersionId} / Active = {version.IsActive}");
                var wiNodes = pvNode.SelectNodes($"PageWidgets/WidgetInstance[@PageId='{version.PageId}' and @PageVersionId='{version.PageVersionId}']");
                foreach (XmlElement wiNode in wiNodes)
                {
                    var instance = new CoreEntities.Connector.PageWidgetItem();
                    foreach (XmlAttribute attribute in wiNode.Attributes)
                        instance.SetProperty(attribute.Name, attribute.Value);
                    if (string.IsNullOrWhiteSpace(instance.WidgetInstanceId) || !instances.Any(x => x.WidgetInstanceId == instance.WidgetInstanceId && x.VirtualWidgetInstanceId == instance.VirtualWidgetInstanceId))
                    {
                        instances.Add(instance);
                        Log.Debug("UpdatePageVersionPropertiesInCache => PageId = " + version.PageId + " / Version = " + version.PageVersionId + " / WidgetInstanceId = " + instance.WidgetInstanceId + " / VirtualWidgetInstanceId = " + instance.VirtualWidgetInstanceId);
                    }
                }
                // Activating a version first sets IsActive to "False" on every version of the same
                // page and priority group, including the node being replaced. The rebuilt node
                // still ends up active because version.IsActive is overwritten afterwards. For
                // example, with v1 active and v2 in the same group, activating v2 leaves v1 False
                // and v2 True. Deactivating leaves the other versions untouched.
                if (pageVersion.IsActive)
                {
                    var otherVersions = xmlDoc.SelectNodes($"//PageVersion[@PageId='{pageVersion.PageId}' and @PageVersionPriorityGroup='{pageVersion.PageVersionPriorityGroup}']");
                    foreach (XmlElement ov in otherVersions)
                    {
                        ov.SetAttribute("IsActive", "False");
                    }
                }
                version.PageWidgets = instances;
                Log.Debug($"UpdatePageVersionPropertiesInCache => PageId = {version.PageId} / Version = {version.PageVersionId} / set instances {instances.Count}");
                version.PageVersionName = pageVersion.PageVersionName;
                version.PageVersionDescription = pageVersion.PageVersionDescription;
                version.PageVersionPriorityGroup = pageVersion.PageVersionPriorityGroup;
                version.IsActive = pageVersion.IsActive;
                Log.Debug("UpdatePageVersionPropertiesInCache => PageId = " + version.PageId + " / Version = " + version.PageVersionId + " / new version " + Newtonsoft.Json.JsonConvert.SerializeObject(version));
                // The old node is removed and the rebuilt one is appended to the same parent, so
                // the version moves to the end of that parent's children.
                var parentNode = pvNode.ParentNode;
                parentNode.RemoveChild(pvNode);
                Log.Debug("UpdatePageVersionPropertiesInCache => PageId = " + version.PageId + " / Version = " + version.PageVersionId + " / removed old version node");
                parentNode.AppendChild(CacheXmlExtensions.CreatePageVersionNode(version, xmlDoc));
                Log.Debug("UpdatePageVersionPropertiesInCache => PageId = " + version.PageId + " / Version = " + version.PageVersionId + " / attached new version node");
            }
            Log.Debug("UpdatePageVersionPropertiesInCache => updated page version node " + pageVersion.PageVersionId);

            // Invalidates the page-objects key for this uniqueId after writing, so readers rebuild
            // from the updated file.
            string[] keysToInvalidate = { Interchange.Core.InterChangeKeys.GetPageObjectsCacheKey(uniqueId) };
            SaveFileContent(xmlDoc, xmlPath, keysToInvalidate);
            return true;
        }

       
    }
}
