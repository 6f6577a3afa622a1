/*
 * Reads and writes SharePoint data through CSOM client contexts: it fetches a user's photo as
 * base64, checks whether a subsite can be opened, lists and caches content type names, resolves
 * and deletes web content, browses template folders, and writes taxonomy or text values onto a
 * list item. Each public method opens its own ClientContext in a using block and queues loads that
 * run only at ExecuteQuery, so every round trip is explicit. The only state kept across calls is
 * the application cache used for content type names. Some methods log failures and return a
 * default such as an empty string or false, while others let exceptions reach the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using AutoMapper;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Microsoft.SharePoint.Client.Taxonomy;
using System.Linq;
using System.Drawing;
using Zenlatro.Interchange.Core.Utilities;
using Zenlatro.Common;
using Zenlatro.Logging;
using Utility = Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        /// <summary>
        /// Static and readonly, so the reference is shared by all instances and cannot be
        /// reassigned, but the list contents can still be changed.
        /// </summary>
        private static readonly List<string> ReadonlyExclusion = new List<string> { "Photo", "Organization", "Email", "Tags", "SipAddress", "CreatedBy", "Modified", "Email" };

        /// <summary>
        /// An empty login name means the current user; the result is the photo's bytes as base64,
        /// or an empty string in S2S mode or on any failure.
        /// </summary>
        public string DownloadUserPicture(string loginNameWithoutPrefix = "")
        {
            string img = "";
            string pictureUrl = "";
            try
            {

                // Returns before opening any context, because the photo download needs a client
                // context that this auth mode does not provide.
                if (AppSettings.GetAuthMode(null) == "S2S") // Client Context needed to download User Photo
                    return "";

                using (ClientContext clientContext = GetClientContext())
                {
                    // The login name is split on '|' and only the last segment is kept, so "a|b|c"
                    // becomes "c"; a name with no '|' is used whole.
                    if (string.IsNullOrEmpty(loginNameWithoutPrefix))
                    {
                        var user = this.GetCurrentUser();
                        var windowsUser = user.LoginName.Split('|');
                        loginNameWithoutPrefix = windowsUser[windowsUser.Length - 1];
                    }
                    // size=L requests the large photo; the login name is inserted into the query
                    // string as is, without URL encoding.
                    pictureUrl = string.Format("/_layouts/15/userphoto.aspx?size=L&username={0}", loginNameWithoutPrefix);
                    var finfo = Microsoft.SharePoint.Client.File.OpenBinaryDirect(clientContext, pictureUrl);
                    // The stream is decoded as an image and then saved back in its own RawFormat,
                    // so the base64 holds bytes in the same image format the server sent.
                    Image returnImage = System.Drawing.Image.FromStream(finfo.Stream);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        returnImage.Save(ms, returnImage.RawFormat);
                        byte[] byteImage = ms.ToArray();
                        img = Convert.ToBase64String(byteImage);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged together with the requested URL and img stays empty, so
                // callers cannot tell a failure from S2S mode.
                TraceEvents.Log.Error($"Picture Url:{pictureUrl}; Exception:{ex}");
            }
            return img;
        }

        /// <summary>
        /// Returns true only when the web named by siteId loads without an exception; a GUID is
        /// opened by id, an https URL by its path, and anything else gives false.
        /// </summary>
        public bool CanAccessSubsite(string siteId)
        {
            try
            {
                using (ClientContext clContext = GetClientContext())
                {
                    // Queued here but sent with the first ExecuteQuery of whichever branch runs.
                    clContext.Load(clContext.Web);                   
                    //1. siteId is valid guid
                    if (Guid.TryParse(siteId, out Guid subSiteId))
                    {
                        // Logs the SubSite property, not the siteId being checked.
                        TraceEvents.Log.Debug("GetWeb TryParse subsite id: " + (string.IsNullOrEmpty(SubSite) ? "Subsite is null" : SubSite));

                        //This will throw exception if user does not have access
                        var web = clContext.Site.OpenWebById(subSiteId);
                        clContext.Load(web);                        
                        // A web the user cannot open makes ExecuteQuery throw, which the catch
                        // turns into false.
                        clContext.ExecuteQuery("ContentTypeService.CanAccessSubsite");
                    }
                    else
                    {
                        //2. siteId is a url
                        if (!siteId.ToLower().StartsWith("https://")) //Only make the query for url based site id
                        {
                            return false;
                        }
                        var scRoot = clContext.Web;
                        // Loads only the title, id and server-relative URL of the context's web
                        // before the subsite is opened.
                        clContext.Load(scRoot, w => w.Title, w => w.Id, w => w.ServerRelativeUrl);
                        clContext.ExecuteQuery("ContentTypeService.CanAccessSubsite(2)");

                        // Opens the web at the address passed in, so the check is on that web.
                        var subsite = clContext.Site.OpenWeb(Uri.UnescapeDataString(new Uri(siteId).AbsolutePath));
                        clContext.Load(subsite);
                        clContext.ExecuteQuery("ContentTypeService.CanAccessSubsite(3)");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex.ToString());
                // Covers bad URLs, unknown webs and access denial alike.
                return false; //Not able to access, return false
            }
        }


        /// <summary>
        /// Cached per site: with no siteId the key comes from the root's piped site/web id,
        /// otherwise from siteId itself.
        /// </summary>
        public List<string> GetSiteContentType(string siteId = null)
        {
            var key = InterChangeKeys.GetSiteContentTypeCacheKey(string.IsNullOrEmpty(siteId) ? Utility.CoreUtility.GetPipedSiteIdWebIdForRoot() : siteId);

            var contentTypes = AppManager.Caching.Get<List<string>>(key, false);
            // A cached list, even an empty one, is returned without contacting SharePoint.
            if (contentTypes != null) return contentTypes;

            contentTypes = new List<string>();
            // Uses an app-only context when the user service says the application context applies,
            // otherwise the user's context.
            using (ClientContext client = UserServiceInstance.UseApplicationContext() ? GetAppOnlyClientContext() : GetClientContext())
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(client) : GetWebById(client, siteId);

                var cTypes = web.ContentTypes;
                client.Load(cTypes);
                client.ExecuteQuery("ContentTypeService.GetListsByContentType");

                // Names are collected in the order the collection returns them; duplicates are
                // kept.
                foreach (ContentType cType in cTypes)
                {
                    contentTypes.Add(cType.Name);
                }
            }

            // The list is cached even when empty, so later calls for the same key return it until
            // the cache drops it.
            AppManager.Caching.Add(key, contentTypes, false);

            return contentTypes;
        }

        public string GetUrlById(string siteId)
        {
            // Accepts the piped site/web form and keeps only the web id.
            siteId = CoreUtility.GetWebIdFromPipedFormat(siteId);
            using (ClientContext clientContext = GetClientContext())
            {
                // new Guid throws FormatException for a non-GUID id, and nothing here catches it.
                Web webById = clientContext.Site.OpenWebById(new Guid(siteId));
                clientContext.Load(webById);
                clientContext.ExecuteQuery("ContentTypeService.GetUrlById");

                // Url is the web's absolute URL.
                return webById.Url;
            }
        }

        /// <summary>
        /// The web is loaded for siteId, and the file is resolved against that web.
        /// </summary>
        public void DeleteFile(string filePath, string siteId = "")
        {
            using (ClientContext clientContext = GetClientContext())
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(clientContext) : GetWebById(clientContext, siteId);

                // First round trip loads the web itself before the file is looked up.
                clientContext.Load(web);
                clientContext.ExecuteQuery("ContentTypeService.DeleteFile");

                // filePath must be server-relative.
                var file = web.GetFileByServerRelativeUrl(filePath);
                clientContext.Load(file);
                file.DeleteObject();
                // The load and the delete go in one batch; a missing file makes this call throw to
                // the caller.
                clientContext.ExecuteQuery("ContentTypeService.DeleteFile(2)");
            }
        }

        /// <summary>
        /// Returns only the immediate subfolders of the template folder, as folder items, and only
        /// when that folder's property bag marks it with vti_listservertemplate.
        /// </summary>
        public List<TemplateListItem> GetAllFolders(string listName, string templateFolderName, string[] traverseFolders, string siteCollectionUrl = "")
        {
            // An empty siteCollectionUrl uses the default context, otherwise a context for that
            // site collection.
            using (ClientContext clientContext = string.IsNullOrEmpty(siteCollectionUrl) ? GetClientContext() : CreateClientContext(siteCollectionUrl))
            {
                var retVal = new List<TemplateListItem>();

                var web = GetRootWeb(clientContext);

                // The web is passed by ref, so the helper may replace it with the web that holds
                // the list.
                var pagesLibrary = GetSpListByLocation(listName, ref web);

                clientContext.Load(pagesLibrary, _ => _.Fields, list => list.Id, _ => _.Title, _ => _.RootFolder);
                clientContext.ExecuteQuery("ContentTypeService.GetAllFolders");

                // The helper locates the template folder starting from the library's root folder,
                // using traverseFolders.
                var folder = GetTemplateFolder(pagesLibrary.RootFolder, traverseFolders, clientContext, pagesLibrary);
                clientContext.Load(folder, f => f.Properties, f => f.ServerRelativeUrl, f => f.Folders, f => f.Name);
                clientContext.ExecuteQuery("ContentTypeService.GetAllFolders(2)");

                // Without this property the folder is not treated as a template folder and the
                // result stays empty.
                if (folder.Properties.FieldValues.ContainsKey("vti_listservertemplate"))
                {
                    var folders = folder.Folders;
                    // Subfolders are requested sorted by name, so the result order follows folder
                    // names.
                    clientContext.Load(folders, folderss => folderss.OrderBy(f => f.Name));
                    clientContext.ExecuteQuery("ContentTypeService.GetAllFolders(3)");

                    if (folders.Count > 0)
                    {
                        foreach (var folderItem in folders)
                        {
                            retVal.Add(new TemplateListItem { Path = folderItem.ServerRelativeUrl, IsFolder = true });
                        }
                    }
                }

                return retVal;
            }
        }

        /// <summary>
        /// Lists one level under folderUrl: matching subfolders first, then matching files, each
        /// group sorted by name.
        /// </summary>
        public List<TemplateListItem> GetFolderTemplates(string folderUrl, string siteCollectionUrl)
        {
            using (ClientContext clientContext = string.IsNullOrEmpty(siteCollectionUrl) ? GetClientContext() : CreateClientContext(siteCollectionUrl))
            {
                var retVal = new List<TemplateListItem>();

                var web = GetRootWeb(clientContext);

                // folderUrl is resolved as a server-relative URL against the root web.
                var currentFolder = web.GetFolderByServerRelativeUrl(folderUrl);
                clientContext.Load(currentFolder);
                clientContext.ExecuteQuery("ContentTypeService.GetFolderTemplates");

                var files = currentFolder.Files;
                var folders = currentFolder.Folders;
                clientContext.Load(folders, subfolders => subfolders.OrderBy(Subfolder => Subfolder.Name));
                clientContext.Load(files, fileList => fileList.OrderBy(file => file.Name));
                clientContext.ExecuteQuery("ContentTypeService.GetFolderTemplates(2)");

                foreach (var subFolder in folders)
                {

                    // The "/Templates/" check is case-sensitive and looks at the full
                    // server-relative path, not just the folder name.
                    if (subFolder.ServerRelativeUrl.Contains("/Templates/"))
                    {
                        retVal.Add(new TemplateListItem { Path = subFolder.ServerRelativeUrl, IsFolder = true });
                    }
                }

                foreach (var file in files)
                {
                    // Lower-casing makes ".HTML" match too, while ".htm" files are left out.
                    if (file.Name.ToLower().EndsWith(".html"))
                    {
                        retVal.Add(new TemplateListItem { Path = file.ServerRelativeUrl, IsFolder = false });
                    }
                }

                return retVal;
            }
        }

        public bool SetPersonasForItem(string listName, string personaNames, int itemId, ITermStoreService taxonomyService)
        {
            // Delegates with the column fixed to "Persona".
            return SetTermsForItem(listName, personaNames, itemId, taxonomyService, "Persona");
        }

        /// <summary>
        /// Returns true whenever no exception occurs, including when no field with that internal
        /// name exists, in which case nothing is written.
        /// </summary>
        public bool SetTermsForItem(string listName, string termNames, int itemId, ITermStoreService taxonomyService, string columnName)
        {
            var returnStatus = false;
            try
            {
                using (ClientContext clientContext = GetClientContext())
                {
                    var oList = ListServiceInstance.GetListByTitle(listName, clientContext);

                    var fields = oList.Fields;
                    clientContext.Load(fields);
                    // Fields and the item load in separate round trips; both must be loaded before
                    // the field lookup and the moderation status read below.
                    clientContext.ExecuteQuery("ContentTypeService.SetTermsForItem");

                    //Load the item by Id
                    ListItem oListItem = oList.GetItemById(itemId);
                    clientContext.Load(oListItem);
                    clientContext.ExecuteQuery("ContentTypeService.SetTermsForItem(2)");

                    // Matches the internal name exactly, with case, not the display name.
                    var spField = fields.FirstOrDefault(x => x.InternalName.Equals(columnName));
                    var isTermStore = false;

                    if (spField != null)
                    {
                        // The case-insensitive prefix test also matches the multi-value taxonomy
                        // type name.
                        if (spField.TypeAsString.ToLower().StartsWith("TaxonomyFieldType".ToLower()))
                        {
                            isTermStore = true;

                            var taxonomyField = spField as TaxonomyField;

                            if (taxonomyField != null)
                            {
                                var tNameList = new List<string>();
                                var globalGroupName = string.Empty;
                                if (!string.IsNullOrEmpty(termNames))
                                {
                                    // Splits on ';' and trims, so "a; b;;c" gives ["a","b","c"];
                                    // an entry of only spaces survives the split and becomes ""
                                    // after Trim.
                                    tNameList = termNames.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToList();
                                }

                                // A global term group name is resolved only on central or delivery
                                // sites and only for columns reported as global; otherwise it
                                // stays empty.
                                if (CoreUtility.IsCentralSite() || CoreUtility.IsDeliverySite())
                                {
                                    if (CheckIfGlobalTermObject(columnName))
                                    {
                                        globalGroupName = ConfigurationServiceInstance.ResolveCentralSiteUrl(ContentTypeServiceInstance.GetRootSiteUrl());
                                    }
                                }

                                TraceEvents.Log.Debug("SetTermsForItem GlobalGropuName : " + globalGroupName + "columnName " + columnName);

                                // Each returned pair is used as label (Key) and term id (Value);
                                // names with no match do not appear.
                                var readTermNames = taxonomyService.GetTermIds(tNameList, taxonomyField.TermSetId, taxonomyField.SspId, globalGroupName);
                                if (taxonomyField.AllowMultipleValues)
                                {
                                    var arrList = new List<string>();
                                    foreach (var kp in readTermNames)
                                    {
                                        // value should be "-1;#Label|Term ID" where -1 lets the list item id be auto-generated
                                        arrList.Add($"{"-1"};#{kp.Key}|{kp.Value}");
                                    }

                                    // Two terms give "-1;#Alpha|id1;#-1;#Beta|id2"; -1 asks for
                                    // the lookup id to be assigned by SharePoint.
                                    var taxValues = new TaxonomyFieldValueCollection(clientContext, string.Join(";#", arrList.ToArray()), taxonomyField);
                                    taxonomyField.SetFieldValueByValueCollection(oListItem, taxValues);
                                }
                                else
                                {
                                    // A single-value field takes only the first pair; when no term
                                    // matched, the field is left as it was.
                                    if (readTermNames.Count > 0)
                                    {
                                        var dict = readTermNames.First();
                                        var taxValue = new TaxonomyFieldValue
                                        {
                                            Label = dict.Key,
                                            TermGuid = dict.Value.ToString(),
                                            WssId = -1
                                        };
                                        taxonomyField.SetFieldValueByValue(oListItem, taxValue);
                                    }
                                }
                            }
                        }

                        // A column that is missing a taxonomy type, or a taxonomy-typed field that
                        // is not a TaxonomyField, falls through to here; the text goes into the
                        // column named by columnName.
                        if (!isTermStore)
                        {
                            // Stored as text trimmed; a null termNames stays null.
                            oListItem[columnName] = termNames?.Trim();
                        }
                        // The unboxing cast throws if the value is null or not an int, and the
                        // catch then makes the method return false.
                        var mereationLevel = (int)(oListItem["_ModerationStatus"]);
                        if (mereationLevel != (int)Zenlatro.Interchange.Core.Enums.SPModerationStatusType.Pending)
                        {
                            // Writes the current status back onto the item for every status except
                            // Pending, so it is set again before Update; Pending items are left
                            // untouched.
                            oListItem["_ModerationStatus"] = oListItem["_ModerationStatus"];
                        }

                        oListItem.Update();
                        // The field value and the update are sent together in this last round
                        // trip.
                        clientContext.ExecuteQuery("ContentTypeService.SetTermsForItem(3)");
                    }
                }

                returnStatus = true;
            }
            catch (Exception ex)
            {
                // Any failure in loading, term lookup or saving ends here and the method returns
                // false.
                TraceEvents.Log.Error(ex);
            }
            return returnStatus;
        }
    }
}
