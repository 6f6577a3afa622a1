/*
 * Writes template text into the asset library through the SharePoint client object model, finds
 * nested template folders, rewrites slash-separated paths between list names and root folder
 * names, and gathers the users of named site groups. SaveTemplateHtml buffers the text, can check
 * its MIME content, checks whether the file already exists and whether the user may edit, checks
 * out when needed, uploads with overwrite and checks back in. GetListRootFolder loads a list's
 * root folder and passes its name to MapListNameToRootFolder. The three public methods each open
 * and dispose their own ClientContext; GetTemplateFolder works on a context that the caller
 * supplies.
 */
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Interchange.Core.Utilities;
using AutoMapper;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zenlatro.Logging;
using Zenlatro.Common.Utilities;
using Zenlatro.Common;
using Zenlatro.Interchange.Core.CustomException;
using Microsoft.SharePoint.Client.Search.Query;
using Newtonsoft.Json;
using Microsoft.SharePoint.Client.Publishing;

namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        /// <summary>
        /// Runs several ExecuteQuery round trips in order: list settings and current user, file
        /// existence, permissions, upload plus checkout state, then check-in. Any failure before
        /// the upload throws and leaves the library unchanged.
        /// </summary>
        public void SaveTemplateHtml(TemplateListItem model)
        {
            // An empty configured URL falls back to the default context; otherwise a context is
            // created for that site collection.
            string url = GetSiteCollectionUrlForViews();
            TraceEvents.Log.Debug("ContentTypeService.SaveTemplateHtml " + model.Path);
            using (ClientContext ctx = String.IsNullOrEmpty(url) ? GetClientContext() : CreateClientContext(url))
            {
                //Upload/save the file.
                var stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                writer.Write(model.TemplateHTML);
                writer.Flush();
                // Rewinds the buffer after flushing so the MIME check and the upload both read the
                // template from its first byte.
                stream.Position = 0;
                var fileExtensionFromPath = Path.GetExtension(model.Path);
                //DX-10041 Regression -  Error will popup for Interestlists>Viewtemplates>filelibrary(Managed views>DX-10041 ViewExported.js -> HeaderView.js)
                if (AppSettings.IncludeFileExtToMIMEChecks.Contains(fileExtensionFromPath.ToLower()) && model.EnableMIMECheckValidation && AppSettings.GetEnableMIMECheck())
                {
                    // Runs only when the extension is in the configured list and both the model
                    // flag and the app setting are on; a failed check throws before any SharePoint
                    // call.
                    if (!MimeUtility.Check(stream, model.Path))
                    {
                        throw new AuthorFileTypeBlocked("Invalid file content detected in " + model.Path + ". Please upload valid file.");
                    }
                }
                var web = ctx.Web;
                var list = web.Lists.GetByTitle(CoreUtility.GetAssetLibraryName());

                // Loads the current user and the list's versioning, permission and checkout
                // settings in one batch, because the steps below read them.
                ctx.Load(web.CurrentUser);
                ctx.Load(list, l => l.EnableVersioning, l => l.EnableMinorVersions, l => l.EffectiveBasePermissions, l => l.ForceCheckout);
                // The existence probe below cannot be batched here: a missing file makes
                // ExecuteQuery throw, and that error must be caught on its own.
                ctx.ExecuteQuery("ContentTypeService.SaveTemplateHtml");
                Microsoft.SharePoint.Client.File spfile = ctx.Web.GetFileByServerRelativeUrl(model.Path);
                try
                {
                    // A FileNotFoundException from the server means the upload will create a new
                    // file, so spfile is set to null to mark it; any other server error is
                    // rethrown.
                    ctx.Load(spfile, fl => fl.ServerRelativeUrl, fl => fl.CheckedOutByUser, fl => fl.CheckOutType);
                    ctx.ExecuteQuery("ContentTypeService.SaveTemplateHtml(2)");
                }
                catch (ServerException e)
                {
                    if (e.ServerErrorTypeName == "System.IO.FileNotFoundException")
                    {
                        spfile = null;
                    }
                    else
                    {
                        throw;
                    }
                }
                // Holds "major" when the library has versioning and "no" otherwise.
                // EnableMinorVersions is loaded but does not change this value.
                var chckoutType = list.EnableVersioning ? "major" : "no";

                // Without EditListItems for the current login the method throws the
                // InvalidOperationException further down.
                var canEdit = list.GetUserEffectivePermissions(web.CurrentUser.LoginName);
                ctx.ExecuteQuery("ContentTypeService.SaveTemplateHtml(3)");
                var type = canEdit.Value.Has(PermissionKind.EditListItems);
                if (type)
                {
                    // Overwrite lets Files.Add replace an existing file at the same path instead
                    // of failing.
                    FileCreationInformation newFile = new FileCreationInformation
                    {
                        Url = model.Path,
                        ContentStream = stream,
                        Overwrite = true // Set flag
                    };
                    if (spfile != null) {
                        // An existing file that is not checked out is checked out first when the
                        // library forces checkout or keeps versions. The CheckOut call is queued
                        // and runs in the same batch as the upload.
                        if (spfile.CheckOutType == CheckOutType.None)
                        {
                            if (list.ForceCheckout || chckoutType.Equals("major") || chckoutType.Equals("minor"))
                            {
                                spfile.CheckOut();
                            }
                        }
                        else
                        {
                            // Is this file already checked out by someone else?
                            if (spfile.CheckedOutByUser != null && spfile.CheckedOutByUser.Id != web.CurrentUser.Id)
                            {
                                // A file checked out by the current user is uploaded without a new
                                // checkout. One checked out by someone else stops the save here.
                                throw new AuthorFileIsCheckedOut("File is already checked out by another user.");
                            }
                        }
                    }
                    //update the file from the path here
                    string[] pathTovieFolders = model.Path.Split(new[] { '/' });
                    // Drops the file name to get the parent folder, e.g.
                    // "/sites/a/Assets/Views/HeaderView.js" becomes "/sites/a/Assets/Views".
                    pathTovieFolders = pathTovieFolders.Take(pathTovieFolders.Count() - 1).ToArray();
                    Folder uploadFolder = web.GetFolderByServerRelativeUrl(string.Join("/", pathTovieFolders));

                    Microsoft.SharePoint.Client.File uploadFile = uploadFolder.Files.Add(newFile);
                    uploadFolder.Update();

                    uploadFolder.Context.Load(uploadFile, f => f.CheckedOutByUser, fl => fl.CheckOutType);
                    // Sends the queued checkout and upload, then reads whether the uploaded file
                    // ended up checked out.
                    uploadFolder.Context.ExecuteQuery("ContentTypeService.SaveTemplateHtml(4)");
                    // A versioned library gets a major check-in. A library that only forces
                    // checkout gets an overwrite check-in. Otherwise the file stays checked out.
                    if (uploadFile.CheckOutType != CheckOutType.None)
                    {
                        var comment = "Template update";
                        if (chckoutType.Equals("major"))
                        {
                            uploadFile.CheckIn(comment, CheckinType.MajorCheckIn);
                        }
                        else if (chckoutType.Equals("minor"))
                        {
                            uploadFile.CheckIn(comment, CheckinType.MinorCheckIn);
                        }
                        else if (list.ForceCheckout)
                        {
                            uploadFile.CheckIn(comment, CheckinType.OverwriteCheckIn);
                        }
                    }
                    // Sends the queued check-in. When none was queued, this round trip sends
                    // nothing.
                    uploadFile.Context.ExecuteQuery("ContentTypeService.SaveTemplateHtml(5)");
                    if (spfile == null)
                    {
                        //We are not clearing this for existing files. IViewManager.GetViewManagerInfo will get it from the cache.
                        AppManager.Caching.RemoveAll(new[] { InterChangeKeys.GetViewManagerCacheKey() });
                    }
                }
                else
                {
                    throw new InvalidOperationException("You don't have required permissions.");
                }
            }
        }

        /// <summary>
        /// Walks down one folder name per level: with folders ["Views","Custom"] it matches "Views"
        /// under rootFolder, then "Custom" under that. Each level must carry the
        /// "vti_listservertemplate" property and costs two round trips. An empty array returns
        /// rootFolder itself, and any level without a match returns null.
        /// </summary>
        private static Folder GetTemplateFolder(Folder rootFolder, string[] folders, ClientContext ctx, List list)
        {
            Folder lastFolder;
            if (folders.Length == 0)
            {
                lastFolder = rootFolder;
            }
            else
            {
                ctx.Load(rootFolder, l => l.Properties, l => l.ServerRelativeUrl, l => l.Folders, l => l.Name);
                ctx.ExecuteQuery("ContentTypeService.GetTemplateFolder");
                if (rootFolder.Properties.FieldValues.ContainsKey("vti_listservertemplate"))
                {
                    FolderCollection folderCollection = rootFolder.Folders;
                    ctx.Load(folderCollection);
                    ctx.ExecuteQuery("ContentTypeService.GetTemplateFolder(2)");
                    if (folderCollection.Count > 0)
                    {
                        foreach (Folder folder in folderCollection)
                        {
                            // Names match case-insensitively under the current culture, and only
                            // the first matching subfolder is followed.
                            if (folder.Name.Equals(folders[0], StringComparison.CurrentCultureIgnoreCase))
                            {
                                folders = folders.Skip(1).ToArray();
                                lastFolder = GetTemplateFolder(folder, folders, ctx, list);
                                return lastFolder;
                            }
                        }
                    }
                }
                lastFolder = null;
            }
            return lastFolder;
        }
        /// <summary>
        /// Replaces only the first segment equal to rootFolder (ordinal, case-sensitive) with
        /// listName, e.g. "/s/Lib/x" with rootFolder "Lib" and listName "Library" gives
        /// "/s/Library/x". If no segment matches, the path is only given a leading slash.
        /// </summary>
        static string MapRootFolderToListName(string folderPath, string listName, string rootFolder)
        {
            TraceEvents.Log.Debug(@"ContentTypeService.MapRootFolderToListName (" + folderPath + ", " + listName + ", " + rootFolder + ")");
            // Starting from SharePoint 2013 SP1 if the uploaded document set is using List Name as the top level folder name.
            // Therefore mapping this to Root Folder if not so that the uploaded document sets are detected and set view and properties.
            string[] folders = folderPath.Split(new[] { '/' });
            for (int i = 0; i < folders.Length; i++)
            {
                if (folders[i].Equals(rootFolder))
                {
                    folders[i] = listName;
                    break;
                }
            }
            string fixedPath = String.Join(@"/", folders);
            if (!fixedPath.StartsWith("/")) fixedPath = "/" + fixedPath;
            TraceEvents.Log.Debug(@"ContentTypeService.MapRootFolderToListName Fixed Path = [" + fixedPath + "]");
            return fixedPath;
        }
        /// <summary>
        /// Reverse of MapRootFolderToListName: the first segment equal to listName becomes
        /// rootFolder, e.g. "/Library/x" gives "/Lib/x".
        /// </summary>
        static string MapListNameToRootFolder(string folderPath, string listName, string rootFolder)
        {
            TraceEvents.Log.Debug(@"ContentTypeService.MapListNameToRootFolder (" + folderPath + ", " + listName + ", " + rootFolder + ")");
            string[] folders = folderPath.Split(new[] { '/' });
            for (int i = 0; i < folders.Length; i++)
            {
                if (folders[i].Equals(listName))
                {
                    folders[i] = rootFolder;
                    break;
                }
            }
            string fixedPath = String.Join(@"/", folders);
            if (!fixedPath.StartsWith("/")) fixedPath = "/" + fixedPath;
            TraceEvents.Log.Debug(@"ContentTypeService.MapListNameToRootFolder Fixed Path = [" + fixedPath + "]");
            return fixedPath;
        }
        /// <summary>
        /// Keeps the path from the first segment equal to listName, e.g. "a/b/Docs/x" with "Docs"
        /// gives "/Docs/x". If no segment matches, FindIndex returns -1, Skip(-1) keeps every
        /// segment, and the path comes back with only a leading slash added.
        /// </summary>
        static string MakePathRelativeToSiteAddress(string folderPath, string listName)
        {
            TraceEvents.Log.Debug(@"ContentTypeService.MakePathRelativeToSiteAddress (" + folderPath + ", " + listName + ")");
            // When the files are uploaded using document libraries the listname will not be found from the folder path.
            // therefore mapping the anything before the listname to get the corrected path from site serving root.
            List<string> folders = folderPath.Split(new[] { '/' }).ToList<string>();
            int index = folders.FindIndex(listitem => listitem == listName);
            string fixedPath = String.Join(@"/", folders.Skip(index));
            if (!fixedPath.StartsWith("/")) fixedPath = "/" + fixedPath;
            TraceEvents.Log.Debug(@"ContentTypeService.MakePathRelativeToSiteAddress Fixed Path = [" + fixedPath + "]");
            return fixedPath;
        }
        public string GetListRootFolder(string folderPath)
        {
            TraceEvents.Log.Debug(@"ContentTypeService.GetListRootFolder (" + folderPath + ")");
            // A leading slash is added first so that segment 0 is empty and segment 1 is the list
            // name, e.g. "Docs/x" becomes "/Docs/x", giving "Docs".
            if (!folderPath.StartsWith("/")) folderPath = "/" + folderPath;
            var listName = folderPath.Split(new[] { '/' })[1];
            using (ClientContext ctx = GetClientContext())
            {
                var web = GetWeb(ctx);
                var list = GetSpListByLocation(listName, ref web);
                // Only RootFolder.Name is used from this load, to rewrite the list-name segment of
                // the path.
                ctx.Load(list, l => l.Fields, l => l.Id, l => l.Title, l => l.RootFolder);
                ctx.ExecuteQuery("ContentTypeService.GetListRootFolder");
                return MapListNameToRootFolder(folderPath, listName, list.RootFolder.Name);
            }
        }
        /// <summary>
        /// Returns users from the named groups in name order, then in member order within each
        /// group. Groups whose membership the current user cannot view add nothing.
        /// </summary>
        public List<MappingUser> GetUsersInGroup(List<string> nameList)
        {
            List<MappingUser> users = new List<MappingUser>();
            List<Group> allGroups = new List<Group>();
            using (ClientContext ctx = GetClientContext())
            {
                Web web = GetWeb(ctx);

                GroupCollection groups = web.SiteGroups;
                // This filtered load has no effect on the lookup below, because GetByName fetches
                // each named group in its own round trip.
                ctx.Load(groups, s => s.Where(g => g.CanCurrentUserViewMembership));
                ctx.ExecuteQuery();

                for (int j = 0; j < nameList.Count; j++)
                {
                    Group group = groups.GetByName(nameList[j]);
                    ctx.Load(group, g => g.CanCurrentUserViewMembership, g => g.OnlyAllowMembersViewMembership);
                    ctx.ExecuteQuery();
                    // Groups that hide their membership from the current user are skipped silently
                    // instead of raising an error.
                    if (!group.CanCurrentUserViewMembership)
                    {
                        continue;
                    }
                    allGroups.Add(group);
                }

                for (int i = 0; i < allGroups.Count; i++)
                {
                    // Runs one round trip per visible group to load its members.
                    ctx.Load(allGroups[i].Users);
                    ctx.ExecuteQuery();
                    foreach (User pUser in allGroups[i].Users)
                    {
                        MappingUser newUser = AutoMapperConfig.AkMapper.Map<MappingUser>(pUser);
                        // List.Contains uses MappingUser's Equals, so users in several groups are
                        // merged only as far as that equality treats the mapped objects as equal.
                        if (!users.Contains(newUser))
                        {
                            users.Add(newUser);
                        }
                    }
                }
            }
            return users;
        }
    }
}
