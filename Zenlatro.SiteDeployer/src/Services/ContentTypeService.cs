/*
 * Manages display-template files in a SharePoint asset library through the client object model.
 * EnsureTemplatesFolder splits a template's path into folder segments and passes them to
 * EnsureFolders, which walks down from the library's root folder and creates each missing folder,
 * one level per server round trip. SaveTemplateHtml uploads a template's HTML into the same
 * library. It checks the user's edit permission, checks out an existing file when the library's
 * settings require it, and checks the uploaded file back in. Each public method opens and disposes
 * its own ClientContext, so no SharePoint objects carry over between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenlatro.SiteDeployer.Interfaces;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using System.IO;
using Zenlatro.Interchange.Core.Entities;

namespace Zenlatro.SiteDeployer.Services
{
    public class ContentTypeService : SPWrapperBase, IContentTypeService
    {
        public void EnsureTemplatesFolder(Zenlatro.Interchange.Core.Entities.TemplateListItem file)
        {
            // The path is made relative to the site collection URL and then unescaped, so encoded
            // characters such as %20 become the literal folder names that are compared on the
            // server.
            string url = Uri.UnescapeDataString(MakeDisplayTemplateUrlRelative(GetSiteCollectionUrlForViews(), file.Path));
            var tokens = url.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            // The first segment is dropped because folder creation starts at the library's
            // RootFolder. The last segment is kept and later read as the file name, e.g.
            // ["lib","A","B","t.html"] becomes ["A","B","t.html"].
            var folderTokens = tokens.Skip(1).ToArray();

            using (ClientContext context = GetConsoleClientContext())
            {
                Web web = GetWeb(context);
                Console.WriteLine("EnsureTemplatesFolder " + AssetLibraryName);
                List library = web.Lists.GetByTitle(AssetLibraryName);

                context.Load(library,
                    l => l.EnableVersioning,
                    l => l.EnableMinorVersions,
                    l => l.EffectiveBasePermissions,
                    l => l.ForceCheckout);

                // EnsureFolders builds each child folder's URL from this ServerRelativeUrl.
                context.Load(library.RootFolder, x => x.ServerRelativeUrl);

                context.ExecuteQuery(string.Empty);

                EnsureFolders(web, folderTokens, library.RootFolder);
            }
        }

        /// <summary>
        /// Recursive: each call ensures folderTokens[0] under parentFolder and recurses on the
        /// rest. It stops when one token remains, since that token is the file name. For
        /// ["A","B","t.html"] it ensures A, then B inside A, then stops. Callers must pass at least
        /// one token.
        /// </summary>
        private void EnsureFolders(Web web, string[] folderTokens, Folder parentFolder)
        {
            if (folderTokens.Length == 1)
                return;

            // Reloads the parent URL so the child path below can be built from it on every level
            // of recursion.
            web.Context.Load(parentFolder, x => x.ServerRelativeUrl);
            web.Context.ExecuteQuery(string.Empty);

            Folder folder = null;
            string folderServerRelativeUrl = parentFolder.ServerRelativeUrl + "/" + folderTokens[0];
            // The try, catch and finally are sent as one server-side batch. The try looks up the
            // folder. If the server fails because it is missing, the catch adds it under the
            // parent. The finally fetches it again by URL, so folder ends up as the existing or
            // the new folder either way.
            ExceptionHandlingScope scope = new ExceptionHandlingScope(web.Context);
            using (scope.StartScope())
            {
                using (scope.StartTry())
                {
                    folder = web.GetFolderByServerRelativeUrl(folderServerRelativeUrl);
                    web.Context.Load(folder);
                }
                using (scope.StartCatch())
                {
                    Console.WriteLine("SiteCreatorBase=>Add Folder: folderUrl: " + folderTokens[0]);
                    folder = parentFolder.Folders.Add(folderTokens[0]);
                    web.Context.Load(folder);
                }
                using (scope.StartFinally())
                {
                    folder = web.GetFolderByServerRelativeUrl(folderServerRelativeUrl);
                    web.Context.Load(folder);
                }
            }
            // Runs the whole scope in a single round trip; the folder object is only usable after
            // this.
            web.Context.ExecuteQuery(string.Empty);
            EnsureFolders(web, folderTokens.Skip(1).ToArray(), folder);
        }

        /// <summary>
        /// Returns the stored _sharepointUrl as is, with no server call.
        /// </summary>
        public string GetSiteCollectionUrlForViews()
        {
            return _sharepointUrl;
        }

        public string GetSiteURLForViews()
        {
            using (ClientContext context = GetConsoleClientContext())
            {
                Web web = GetWeb(context);
                context.Load(web);
                context.ExecuteQuery(string.Empty);
                return web.Url;
            }
        }

        public void SaveTemplateHtml(Zenlatro.Interchange.Core.Entities.TemplateListItem model)
        {
            Console.WriteLine("Saving to Path " + model.Path);
            using (ClientContext context = GetConsoleClientContext())
            {
                // The HTML is written to memory, flushed and rewound to position 0 so the upload
                // reads the whole content from the start.
                MemoryStream stream = new MemoryStream();
                StreamWriter sw = new StreamWriter(stream);
                sw.Write(model.TemplateHTML);
                sw.Flush();
                stream.Position = 0;

                Web web = context.Web;
                List list = web.Lists.GetByTitle(AssetLibraryName);
                // The current user is loaded for its login name (permission check) and its Id
                // (check-out owner comparison).
                context.Load(web.CurrentUser);
                context.Load(list,
                    l => l.EnableVersioning,
                    l => l.EnableMinorVersions,
                    l => l.EffectiveBasePermissions,
                    l => l.ForceCheckout);

                context.ExecuteQuery(string.Empty);


                // Checks whether the file already exists. A server FileNotFoundException marks it
                // as new by setting file to null. Other server errors are rethrown. Other
                // exception types are caught and leave file as it was.
                Microsoft.SharePoint.Client.File file = context.Web.GetFileByServerRelativeUrl(model.Path);
                try
                {
                    context.Load(file,
                        fl => fl.ServerRelativeUrl,
                        fl => fl.CheckedOutByUser,
                        fl => fl.CheckOutType);
                    context.ExecuteQuery(string.Empty);
                }
                catch (ServerException ex)
                {
                    if (ex.ServerErrorTypeName == "System.IO.FileNotFoundException")
                    {
                        file = null;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception e)
                {

                }

                // Enabled versioning maps to "major", otherwise "no"; this string drives the
                // check-out and check-in choices below.
                string minorVersioned = (list.EnableVersioning) ? "major" : "no";
                // The effective permissions are only available after the ExecuteQuery that
                // follows.
                var permissions = list.GetUserEffectivePermissions(web.CurrentUser.LoginName);
                context.ExecuteQuery(string.Empty);

                bool hasEditPerms = permissions.Value.Has(PermissionKind.EditListItems);
                System.Console.WriteLine(string.Format("Does user have edit permissions on? {0} => {1}", model.Path, hasEditPerms));
                if (hasEditPerms)
                {
                    // Overwrite = true lets the upload replace an existing file at the same URL.
                    FileCreationInformation newFile = new FileCreationInformation
                    {
                        Url = model.Path,
                        ContentStream = stream,
                        Overwrite = true
                    };

                    try
                    {
                        if (file != null)
                        {
                            // check out the file if needed
                            if (file.CheckOutType == CheckOutType.None)
                            {
                                // An existing, not checked-out file is checked out only when the
                                // library forces checkout or versioning is on.
                                if (list.ForceCheckout || minorVersioned.Equals("major") || minorVersioned.Equals("minor"))
                                {
                                    try
                                    {
                                        file.CheckOut();
                                    }
                                    catch (Exception cex)
                                    {
                                        // Some times file is checked-out and it says, file not check-out. Its a hack but it works
                                    }
                                }
                            }
                            else
                            {
                                // A check-out held by another user is only logged; the upload
                                // still goes ahead.
                                if (file.CheckedOutByUser != null && file.CheckedOutByUser.Id != web.CurrentUser.Id)
                                {
                                    System.Console.WriteLine("File is already checked out by another user.");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }

                    // The target folder is the path minus its last segment, e.g.
                    // "/sites/a/lib/Search/t.html" gives "/sites/a/lib/Search". The empty first
                    // element from the leading slash restores that slash on Join.
                    var folders = model.Path.Split('/');
                    folders = folders.Take(folders.Count() - 1).ToArray();
                    Folder uploadFolder = web.GetFolderByServerRelativeUrl(String.Join("/", folders));

                    //file is checked out, is a new file or doesnt have editing rights
                    Microsoft.SharePoint.Client.File uploadFile = uploadFolder.Files.Add(newFile);
                    // CheckOutType is loaded with the upload so the check-in branches below can
                    // read it after ExecuteQuery.
                    uploadFolder.Context.Load(uploadFile, f => f.CheckOutType);
                    uploadFolder.Update();
                    uploadFolder.Context.ExecuteQuery(string.Empty);

                    //Uploading Approval in progress issue fix.It will uncheckout file and put in approval state
                    if (uploadFile.CheckOutType != CheckOutType.None && minorVersioned.Equals("major"))
                    {
                        // A checked-out file in a versioned library is checked in as a major
                        // version.
                        uploadFile.CheckIn("Template update", CheckinType.MajorCheckIn);
                    }
                    else if (uploadFile.CheckOutType != CheckOutType.None && minorVersioned.Equals("minor"))
                    {
                        uploadFile.CheckIn("Template update", CheckinType.MinorCheckIn);
                    }
                    else if (list.ForceCheckout)
                    {
                        // When neither branch above applies and the library forces checkout, the
                        // file is checked in with OverwriteCheckIn.
                        uploadFile.CheckIn("Template update", CheckinType.OverwriteCheckIn);
                    }

                    // Sends whichever check-in was queued above.
                    uploadFile.Context.ExecuteQuery(string.Empty);
                }
                else
                {
                    // Without EditListItems nothing is uploaded, and the caller gets this
                    // exception.
                    throw new InvalidOperationException("You don't have required permissions.");
                }
            }
        }

        public string GetUrlById(string siteId)
        {
            using (ClientContext context = GetConsoleClientContext())
            {
                // siteId must be a GUID string; new Guid throws on null or badly formatted input
                // before any server call. The web is looked up inside the context's site
                // collection.
                Web web = context.Site.OpenWebById(new Guid(siteId));
                context.Load(web);
                context.ExecuteQuery(string.Empty);
                return web.Url;
            }
        }
    }
}
