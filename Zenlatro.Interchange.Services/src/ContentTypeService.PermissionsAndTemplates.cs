/*
 * Reads SharePoint data for the service: a flat field list for a named list, the current user's
 * effective permissions on the list behind an app or a named list, and HTML template files found
 * under a template folder. Each public method opens its own ClientContext in a using block, queues
 * loads and calls ExecuteQuery before reading anything, because CSOM properties hold no data until
 * the batch runs. Permission and template results are kept in Caching under keys built by
 * InterChangeKeys, so a repeat call for the same user, permissions and target skips the server.
 * The static constructor fills ReadonlyExclusion and configures AutoMapper before the type is
 * first used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Interfaces;
using Zenlatro.Logging;
using LinqKit;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using static Zenlatro.Common.AppManager;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Services.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using User = Microsoft.SharePoint.Client.User;


namespace Zenlatro.Interchange.Services
{
    public partial class ContentTypeService : BaseService, IContentTypeService
    {
        /// <summary>
        /// Each user field becomes two entries, one for its email and one for its display title.
        /// For example, a user field with InternalName "Author" and Title "Created By" gives
        /// "Author/EMail" named "Created By Email" and "Author/Title" named "Created By Title".
        /// Every other field gives one entry keyed by InternalName.
        /// </summary>
        public List<IdNameOther> GetListFields(string siteId, string listName)
        {
            TraceEvents.Log.Debug("ContentTypeService.GetListFields (" + siteId + ", " + listName + ")");
            var retVal = new List<IdNameOther>();
            using(ClientContext clientContext = GetClientContext())
            {
                var web = GetWebById(clientContext, siteId);

                var list = web.GetListByTitle(listName);
                // Fields must be loaded and the query executed before the loop, or CSOM throws
                // when the collection is read.
                clientContext.Load(list, l => l.Fields);
                clientContext.ExecuteQuery("ContentTypeService.GetListFields");

                // Keys are either an InternalName or InternalName/EMail, so a repeated field is
                // skipped and the first one seen keeps its place in the returned order.
                var existingIds = new Dictionary<string, IdNameOther>();
                foreach (var field in list.Fields)
                {
                    if (field.FieldTypeKind == FieldType.User)
                    {
                        var emailField = new IdNameOther(field.InternalName + "/EMail", field.Title + " Email",
                            field.Description + " Email");
                        var titleField = new IdNameOther(field.InternalName + "/Title", field.Title + " Title",
                            field.Description + " Title");
                        // Only the email id is checked, and the title entry is added with it, so
                        // the two always appear together.
                        if (!existingIds.ContainsKey(emailField.Id))
                        {
                            existingIds[emailField.Id] = emailField;
                            retVal.Add(emailField);
                            retVal.Add(titleField);
                        }
                    }
                    else
                    {
                        var formattedField = new IdNameOther(field.InternalName, field.Title, field.Description);
                        if (!existingIds.ContainsKey(field.InternalName))
                        {
                            existingIds[field.InternalName] = formattedField;
                            retVal.Add(formattedField);
                        }
                    }
                }
            }
            return retVal;
        }


        /// <summary>
        /// The delimiter check runs first, so a plain string such as "abc" returns false without
        /// parsing. "[1,2" fails that check, while "{a}" passes it but fails in JToken.Parse, and
        /// both return false. A null input throws at Trim.
        /// </summary>
        private bool IsValidJson(string strInput)
        {
            strInput = strInput.Trim();
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object
                (strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array
            {
                try
                {
                    var obj = JToken.Parse(strInput);
                    return true;
                }
                catch (JsonReaderException jex)
                {
                    Console.WriteLine(jex.Message);
                    // Exception in parsing json
                    return false;
                }
                catch (Exception ex) //some other exception
                {
                    Console.WriteLine(ex.ToString());
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs once, before the type is first used.
        /// </summary>
        static ContentTypeService()
        {
            ReadonlyExclusion = new List<string>();
            ReadonlyExclusion.Add("_ModerationStatus");
            AutoMapperConfig.Configure();
        }

        #region Permissions
        /// <summary>
        /// The cache key combines the requested permissions, the current login name and the app's
        /// InstanceId, so each user and app pair has its own cached answer.
        /// </summary>
        public bool DoesUserHavePermissionToApp(List<MappingPermissionKind> perms, App app, bool useRootWeb = false)
        {
            var mappingUser = GetCurrentUser();
            var key = InterChangeKeys.GetTypeKey(perms, mappingUser.LoginName, app.InstanceId);
            TraceEvents.Log.Debug("DoesUserHavePermissionToApp(List<MappingPermissionKind>,App):key=" + key+";loginName="+mappingUser.LoginName+";InstanceId="+app.InstanceId);
            var retVal = Caching.Get<bool?>(key);
            try
            {
                // Caching returns a nullable, so a cached false is told apart from a missing entry
                // and returned as well. This early return also skips the later Caching.Add.
                if (retVal != null) return retVal.Value;

                var listName = GetListName(app);
                TraceEvents.Log.Debug("DoesUserHavePermissionToApp(List<MappingPermissionKind>,App):listName=" + listName + ";instanceId=" + app.InstanceId+";appId="+app.Id);
                if (listName != null && listName.Trim().Length > 0)
                    using(ClientContext clientContext = GetClientContext())
                    {
                        // useRootWeb chooses the site collection's root web over the current web
                        // as the place to look for the list.
                        var web = useRootWeb ? GetRootWeb(clientContext) : GetWeb(clientContext);
                        // web is passed by ref, so the helper is able to replace it.
                        var list = GetSpListByLocation(listName, ref web);
                        clientContext.Load(list, l => l.EffectiveBasePermissions);
                        clientContext.ExecuteQuery("ContentTypeService.DoesUserHavePermissionToApp");
                        var permissions = list.EffectiveBasePermissions;
                        // Each permission kind is checked on its own, so the answer is true only when
                        // the user has all of them. With an empty perms list the answer is true.
                        retVal = perms.All(mpk => permissions.Has((PermissionKind) mpk));
                        TraceEvents.Log.Debug(string.Format("DoesUserHavePermissionToApp(List<MappingPermissionKind>,App):permissions.Value.Has((PermissionKind);retVal={0}",retVal));
                    }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("DoesUserHavePermissionToApp(List<MappingPermissionKind>,App):",ex);
            }
            // retVal is still null when the app has a blank list name or the lookup failed. False
            // is returned without caching, so the next call tries again.
            if (retVal == null)
            {
                return false;
            }
            Caching.Add(key, retVal.Value);
            return retVal.Value;
        }

        /// <summary>
        /// listId only goes into the cache key. The list itself is found by listName in the current
        /// web.
        /// </summary>
        public bool DoesUserHavePermissionToList(List<MappingPermissionKind> perms, string listId, string listName)
        {
            var mappingUser = GetCurrentUser();
            var key = InterChangeKeys.GetTypeKey(perms, mappingUser.LoginName, listId);
            TraceEvents.Log.Debug("DoesUserHavePermissionToApp(List<MappingPermissionKind>,string,string):key=" + key + ";loginName=" + mappingUser.LoginName + ";listId=" + listId+";listName="+listName);
            var retVal = Caching.Get<bool?>(key);
            try
            {
                if (retVal != null) return retVal.Value;
                if (listName != null && listName.Trim().Length > 0)
                    using(ClientContext clientContext = GetClientContext())
                    {
                        var web = GetWeb(clientContext);
                        var list = GetSpListByLocation(listName, ref web);
                        clientContext.Load(list, l => l.EffectiveBasePermissions);
                        clientContext.ExecuteQuery("ContentTypeService.DoesUserHavePermissionToList");
                        var permissions = list.EffectiveBasePermissions;

                        retVal = perms.All(mpk => permissions.Has((PermissionKind) mpk));
                    }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("DoesUserHavePermissionToApp(List<MappingPermissionKind>,string,string):",ex);
            }
            // A blank listName or a failed lookup returns false and caches nothing.
            if (retVal == null)
            {
                return false;
            }
            Caching.Add(key, retVal.Value);
            return retVal.Value;
        }

        /// <summary>
        /// Returns one flag per requested permission, in the same order as perms, rather than a
        /// single combined answer.
        /// </summary>
        public List<bool> DoesUserHavePermissionsToApp(List<MappingPermissionKind> perms, App app, bool useRootWeb = false)
        {
            var mappingUser = GetCurrentUser();
            TraceEvents.Log.Debug("(List<bool>)DoesUserHavePermissionsToApp(List<MappingPermissionKind>,App) => CurrentUser = " + mappingUser.LoginName + ";app.InstanceId = " + app.InstanceId);
            // The ":Permissions" suffix keeps this list result apart from the single bool that
            // DoesUserHavePermissionToApp caches for the same app.
            var key = InterChangeKeys.GetTypeKey(perms, mappingUser.LoginName, app.InstanceId+":Permissions");
            TraceEvents.Log.Debug("(List<bool>)DoesUserHavePermissionsToApp(List<MappingPermissionKind>,App) => cachekey = " + key);
            var retVals = Caching.Get<List<bool>>(key);
            // Only a caught exception clears this flag. When the app's list name is blank, retVals
            // stays null and that null is passed to Caching.Add and returned.
            bool isCachedOk = true;
            TraceEvents.Log.Debug(string.Format("(List<bool>)DoesUserHavePermissionsToApp(List<MappingPermissionKind>,App) => retVals is NULL = {0};retVals = {1}", retVals == null, retVals));
            try
            {
                if (retVals != null) return retVals;

                var listName = GetListName(app);
                TraceEvents.Log.Debug("(List<bool>)DoesUserHavePermissionsToApp(List<MappingPermissionKind>,App) => listName = " + listName);
                if (listName != null && listName.Trim().Length > 0)
                    using(ClientContext clientContext = GetClientContext())
                    {
                        var web = useRootWeb ? GetRootWeb(clientContext) : GetWeb(clientContext);
                        var list = GetSpListByLocation(listName, ref web);
                        clientContext.Load(list, l => l.EffectiveBasePermissions);
                        clientContext.ExecuteQuery("ContentTypeService.DoesUserHavePermissionToApp(2)");
                        var permissions = list.EffectiveBasePermissions;

                        retVals = new List<bool>();
                        foreach (var mpk in perms)
                        {
                            TraceEvents.Log.Debug(string.Format("(List<bool>)DoesUserHavePermissionsToApp(List<MappingPermissionKind>,App) =>permKind={0}", (int)mpk));
                            // The cast maps enum values by number. For example, a user who can
                            // view but not edit items, asked about view then edit, gets [true,
                            // false].
                            var hasPermission = permissions.Has((PermissionKind) mpk);
                            retVals.Add(hasPermission);
                        }
                    }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error("(List<bool>)DoesUserHavePermissionsToApp(List<MappingPermissionKind>,App):", ex);
                // After a failure, retVals may be null or partly filled. It is returned as it is
                // but not cached.
                isCachedOk = false;
            }
            if(isCachedOk)
            {
                Caching.Add(key, retVals);
            }
            TraceEvents.Log.Debug("(List<bool>)DoesUserHavePermissionsToApp(List<MappingPermissionKind>,App) => JsonConvert.SerializeObject of retVals = " + JsonConvert.SerializeObject(retVals));
            return retVals;
        }
        #endregion Permissions

        #region ContentTypes
        /// <summary>
        /// Retrieves a list of templates for the specified list
        /// </summary>
        public List<TemplateListItem> GetTemplates(string listName, string templateFolderName, string siteCollectionUrl)
        {
            // The cache key names the site, list and folder asked for, so each gets its own
            // templates.
            var cacheKey = InterChangeKeys.GetNoPrefix(InterChangeKeys.GetViewManagerCacheKey(),
                string.IsNullOrEmpty(siteCollectionUrl) ? SpCurrentSiteUrl : siteCollectionUrl, listName, templateFolderName);
            // The cache key depends on the site URL, list name and folder name.
            var retVal = Caching.Get<List<TemplateListItem>>(cacheKey);
            // An empty cached list counts as a miss, so a folder that yields no templates is
            // queried again on every call.
            var hasCache = retVal != null && retVal.Count > 0;

            if (!hasCache)
            {
                // With no siteCollectionUrl the default context is used, matching the site used in
                // the cache key.
                using (ClientContext clientContext = string.IsNullOrEmpty(siteCollectionUrl)
                    ? GetClientContext()
                    : CreateClientContext(siteCollectionUrl))
                {
                    var web = GetRootWeb(clientContext);
                    var list = GetSpListByLocation(listName, ref web);
                    clientContext.Load(list, l => l.Fields, l => l.Id, l => l.Title, l => l.RootFolder);
                    clientContext.ExecuteQuery("ContentTypeService.GetTemplates");
                    bool logDebug = false;
                    // The root folder name is compared with listName only to decide whether the
                    // path is logged below.
                    var docTemplateName = list.RootFolder.Name;
                    var folders = list.RootFolder.Folders;
                    clientContext.Load(folders);
                    clientContext.ExecuteQuery("ContentTypeService.GetTemplates(2)");
                    retVal = new List<TemplateListItem>();
                    if (!listName.Equals(docTemplateName))
                    {
                        logDebug = true;
                    }
                    // The caller's folder name, "content" and "templates" are passed in that order
                    // as candidate folder names.
                    var templateFolder = GetTemplateFolder(list.RootFolder, new[] {templateFolderName, "content", "templates"}, clientContext, list);
                    clientContext.Load(templateFolder, l => l.Properties, l => l.ServerRelativeUrl,
                        l => l.Folders, l => l.Name);
                    clientContext.ExecuteQuery("ContentTypeService.GetTemplates(3)");
                    // The folder's contents are read only when its property bag has
                    // vti_listservertemplate. Otherwise an empty list is cached and returned.
                    if (templateFolder.Properties.FieldValues.ContainsKey("vti_listservertemplate"))
                    {
                        string siteFile = templateFolder.ServerRelativeUrl;
                        if (logDebug)
                        {
                            TraceEvents.Log.Debug("ContentTypeService.GetListFolders Fixing Path [" + siteFile + "]");
                        }
                        var templateFolders = templateFolder.Folders;
                        // The OrderBy in the load expression makes the subfolders come back sorted
                        // by name.
                        clientContext.Load(templateFolders, folderCollection => folderCollection.OrderBy(folder => folder.Name));
                        clientContext.ExecuteQuery("ContentTypeService.GetTemplates(4)");

                        var files = templateFolder.Files;
                        clientContext.Load(files, fileCollection => fileCollection.OrderBy(file => file.Name));
                        clientContext.ExecuteQuery("ContentTypeService.GetTemplates(5)");

                        if (templateFolders.Count > 0)
                        {
                            // Entries for subfolders go in first, then the HTML files at this
                            // level are appended after them.
                            retVal = GetTemplateListFilesFolders(clientContext, list, templateFolders, retVal);
                        }
                        if (files.Count > 0)
                        {
                            foreach (var file in files)
                            {
                                // The match ignores case and accepts only ".html". For example,
                                // "Main.HTML" is included and "main.htm" is skipped.
                                if (file.Name.ToLower().EndsWith(".html"))
                                {
                                    retVal.Add(new TemplateListItem
                                    {
                                        Path = file.ServerRelativeUrl,
                                        IsFolder = false
                                    });
                                }
                            }
                        }
                    }
                    // The result is cached even when it is empty, but that empty entry is treated
                    // as a miss on the next call.
                    Caching.Add(cacheKey, retVal);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the full text of one template file, read from the site collection used for views
        /// when one is set, or else from the default context.
        /// </summary>
        public string GetTemplateHtml(string templateUrl)
        {
            string retVal;
            // A relative or malformed templateUrl throws UriFormatException here.
            var templateUri = new Uri(templateUrl);
            string siteCollectionUrl = GetSiteCollectionUrlForViews();

            using (ClientContext clientContext = string.IsNullOrEmpty(siteCollectionUrl) ? GetClientContext() : CreateClientContext(siteCollectionUrl))
            {
                var file = clientContext.Web.GetFileByServerRelativeUrl(templateUri.AbsolutePath);
                clientContext.Load(file);
                // The stream has no data until ExecuteQuery runs, so reading has to wait until
                // after that call.
                ClientResult<Stream> data = file.OpenBinaryStream();
                clientContext.ExecuteQuery("ContentTypeService.GetTemplateHtml");
                // StreamReader detects the encoding from a byte order mark and otherwise reads the
                // file as UTF-8.
                using (var reader = new StreamReader(data.Value))
                {
                    retVal = reader.ReadToEnd();
                }
            }

            return retVal;
        }
        #endregion ContentTypes
    }
}
