/*
 * SharePoint CSOM operations of the content type service, each opening its own ClientContext and
 * batching loads before an ExecuteQuery. It lists lists, folders, content types, users and groups;
 * searches items; uploads files with metadata and can then publish them; and walks template
 * folders and creates nested folders. It also compares and writes image fields, creates and seeds
 * language variations linked by a shared AkId, and downloads XLIFF translations. ItemTransformer
 * writes imported translations back by finding the variation with the same AkId and language code,
 * updating it when it exists and adding it otherwise. ItemRequest carries the fields of such a
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;
using Zenlatro.Common;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.CustomException;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Entities.Requests;
using static Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Services
{
    /// <summary>
    /// The list, file and variation work of the content type service.
    /// </summary>
    public partial class ContentTypeService
    {
        #region Lists and content types

        /// <summary>
        /// Without a siteId the web comes from GetWeb(ctx); with one it comes from GetWebById.
        /// </summary>
        public List<ListResponse> GetAll(ContentTypeRequest contentTypeRequest, string siteId = null)
        {
            using (ClientContext ctx = GetClientContext())
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                return ListResponses(ctx, web, contentTypeRequest);
            }
        }

        /// <summary>
        /// Lists and the web URL come back in one ExecuteQuery. Hidden lists are left out unless
        /// request.Hidden is set, and Properties is filled only when IncludeFields asks for it.
        /// </summary>
        private List<ListResponse> ListResponses(ClientContext ctx, Web web, ContentTypeRequest request)
        {
            var lists = ctx.LoadQuery(web.Lists.Include(l => l.Id, l => l.Title, l => l.Hidden, l => l.BaseType, l => l.BaseTemplate,
                l => l.RootFolder, l => l.EnableModeration, l => l.EnableVersioning, l => l.EnableAttachments, l => l.ItemCount, l => l.Fields));
            ctx.Load(web, w => w.Url);
            ctx.ExecuteQuery("ContentTypeService.GetAll");
            return lists.Where(l => request.Hidden || !l.Hidden).Select(l => new ListResponse
            {
                Name = l.Title,
                Id = l.Id.ToString(),
                RootFolderName = l.RootFolder.Name,
                BaseType = l.BaseType.ToString(),
                Template = l.BaseTemplate.ToString(),
                EnableModeration = l.EnableModeration,
                EnableVersioning = l.EnableVersioning,
                EnableAttachments = l.EnableAttachments,
                ItemCount = l.ItemCount,
                ServerUrl = web.Url,
                Properties = request.IncludeFields ? GetProperties(l.Fields) : null
            }).ToList();
        }

        /// <summary>The document libraries of the web.</summary>
        private List<ListResponse> GetAllById(string siteId)
        {
            // ListResponse carries BaseType as the enum's name, so the filter compares against the
            // text "DocumentLibrary".
            return GetAll(new ContentTypeRequest(), siteId).Where(l => l.BaseType == BaseType.DocumentLibrary.ToString()).ToList();
        }

        /// <summary>The folders of the list, below the given folder when one is named.</summary>
        public List<string> GetListFolders(string listName, string serverRelativeUrl = null)
        {
            using (ClientContext ctx = GetClientContext())
            {
                var web = GetWeb(ctx, listName);
                // GetSpListByLocation takes the web by ref and may replace it, so the web used for
                // the folder lookup below is the one it returns.
                var list = GetSpListByLocation(listName, ref web);
                // Without a serverRelativeUrl the folders argument is null, and the context
                // overload receives it as is.
                var folders = string.IsNullOrEmpty(serverRelativeUrl) ? null : web.GetFolderByServerRelativeUrl(serverRelativeUrl).Folders;
                return GetListFolders(ctx, list, folders);
            }
        }

        private List<SPPropertyInfo> GetProperties(FieldCollection fields)
        {
            // Each field is mapped one by one through AkMapper, in the collection's order.
            return fields.Select(field => AutoMapperConfig.AkMapper.Map<Field, SPPropertyInfo>(field)).ToList();
        }

        /// <summary>The web's content type with that id: its id, name, group and field names.</summary>
        public Dictionary<string, object> GetContentType(string typeId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                var contentTypes = GetWeb(ctx).ContentTypes;
                // All content types of the web are loaded, with their fields, in a single batch;
                // the match is then made in memory.
                ctx.Load(contentTypes, cts => cts.Include(ct => ct.StringId, ct => ct.Name, ct => ct.Group, ct => ct.Fields));
                ctx.ExecuteQuery("ContentTypeService.GetContentType");
                // The id is matched case-insensitively against StringId; no match returns null
                // rather than throwing.
                var contentType = contentTypes.FirstOrDefault(ct => ct.StringId.Equals(typeId, StringComparison.OrdinalIgnoreCase));
                if (contentType == null) return null;
                return new Dictionary<string, object>
                {
                    { "Id", contentType.StringId },
                    { "Name", contentType.Name },
                    { "Group", contentType.Group },
                    { "Fields", contentType.Fields.Select(f => f.InternalName).ToList() }
                };
            }
        }

        /// <summary>For the web (the root web with isRoot), the titles of the lists using the content type.</summary>
        public Dictionary<string, List<string>> GetListsByContentType(string contentTypeName, string siteId = null, bool isRoot = false)
        {
            using (ClientContext ctx = GetClientContext())
            {
                // isRoot takes precedence over siteId; with neither, the current web is used.
                var web = isRoot ? GetRootWeb(ctx) : string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                var lists = ctx.LoadQuery(web.Lists.Include(l => l.Title, l => l.ContentTypes));
                ctx.Load(web, w => w.Id);
                ctx.ExecuteQuery("ContentTypeService.GetListsByContentType");
                // The dictionary always has exactly one key, the formatted id of the web searched.
                // A list matches when any of its content types has the given name, compared
                // case-insensitively.
                return new Dictionary<string, List<string>>
                {
                    { FormattedSiteId(web), lists.Where(l => l.ContentTypes.Any(ct => ct.Name.Equals(contentTypeName, StringComparison.OrdinalIgnoreCase))).Select(l => l.Title).ToList() }
                };
            }
        }

        private bool CheckIfListExists(string listName, string id, string siteId)
        {
            using (ClientContext ctx = GetClientContext())
            {
                // Without a siteId the web is chosen from the list name.
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx, listName) : GetWebById(ctx, siteId);
                var lists = ctx.LoadQuery(web.Lists.Include(l => l.Id, l => l.Title));
                ctx.ExecuteQuery("ContentTypeService.CheckIfListExists");
                // When id parses as a GUID the list name is ignored and only ids are compared;
                // otherwise titles are compared case-insensitively.
                return Guid.TryParse(id, out var listId)
                    ? lists.Any(l => l.Id == listId)
                    : lists.Any(l => l.Title.Equals(listName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The site collection whose libraries hold the views (templates).</summary>
        public string GetSiteCollectionUrlForViews()
        {
            return GetRootSiteUrl();
        }

        public List<MappingUser> GetSiteUsers()
        {
            using (ClientContext ctx = GetClientContext())
            {
                var users = GetWeb(ctx).SiteUsers;
                ctx.Load(users);
                ctx.ExecuteQuery("ContentTypeService.GetSiteUsers");
                // Each site user is mapped through AkMapper after a single load of the collection.
                return users.Select(u => AutoMapperConfig.AkMapper.Map<User, MappingUser>(u)).ToList();
            }
        }

        public List<MappingGroup> GetSiteGroups(string siteId = null)
        {
            using (ClientContext ctx = GetClientContext())
            {
                // The groups come from the site of the web named by siteId, or of the current web.
                var groups = (string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId)).SiteGroups;
                ctx.Load(groups);
                ctx.ExecuteQuery("ContentTypeService.GetSiteGroups");
                return groups.Select(g => AutoMapperConfig.AkMapper.Map<Group, MappingGroup>(g)).ToList();
            }
        }

        #endregion

        #region Items

        /// <summary>The items matching the criteria, on the given site (by id or URL) or the current one.</summary>
        public List<Item> GetItems(CamlQueryCriteria criteria, string siteId = null, string siteURL = null)
        {
            // A siteURL opens a new context on that site. siteId then picks the web inside
            // whichever context was opened, or the list name picks it when siteId is empty.
            using (ClientContext ctx = string.IsNullOrEmpty(siteURL) ? GetClientContext() : CreateClientContext(siteURL))
            {
                var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx, criteria.ListName) : GetWebById(ctx, siteId);
                return Search(criteria, ctx, web).RelevantResults;
            }
        }

        /// <summary>The matching items, with LimitExceeded when there are more than the limit.</summary>
        public ItemData GetItems(CamlQueryCriteria criteria, int itemLimitToShowError, string siteId = null, string siteURL = null)
        {
            // All items come back either way. LimitExceeded is set only when the count is strictly
            // greater than the limit: with a limit of 100, 101 items set it and 100 do not.
            var items = GetItems(criteria, siteId, siteURL);
            return new ItemData { Items = items, LimitExceeded = items.Count > itemLimitToShowError };
        }

        /// <summary>
        /// Sets the plain field values on the item; image values become URL values and come back
        /// by field name (null when there are none) for their URLs to be completed after saving.
        /// </summary>
        private Dictionary<string, MappingFieldUrlValue> AssignTextFields(ListItem listItem, List<ItemField> fields)
        {
            // Collects the URL-valued fields so the caller can complete them after the item is
            // saved.
            var imageFields = new Dictionary<string, MappingFieldUrlValue>();
            // Fields marked Ignore, file fields, complex images and unnamed fields are left for
            // other code paths. Null values, unlike in Upload, are still written.
            foreach (var field in fields.Where(f => !f.Ignore && !f.IsFile && !f.IsComplexImage && !string.IsNullOrEmpty(f.Name)))
            {
                if (field.Value is MappingFieldUrlValue urlValue)
                {
                    // The list item gets the value produced by GetImageField, while the original
                    // URL value is kept in the returned map.
                    listItem[field.Name] = GetImageField(field);
                    imageFields[field.Name] = urlValue;
                }
                else
                {
                    listItem[field.Name] = field.Value;
                }
            }
            // Null rather than an empty map, so callers test for null to know whether any image
            // fields need work.
            return imageFields.Count > 0 ? imageFields : null;
        }

        /// <summary>Approves the item (and publishes its file, for a library).</summary>
        private void PublishWithTask(string listName, string itemId, List<ItemField> fields)
        {
            // Uses its own context, so it can run after the caller's context has been disposed, as
            // it is in Upload.
            using (ClientContext ctx = GetClientContext())
            {
                var web = GetWeb(ctx, listName);
                var list = GetSpListByLocation(listName, ref web);
                var item = list.GetItemById(itemId);
                ctx.Load(list, l => l.BaseType, l => l.EnableModeration);
                ctx.Load(item);
                ctx.ExecuteQuery("ContentTypeService.PublishWithTask");
                // A library file is published only when it is not already at the Published level.
                // For other lists, approval happens only when moderation is on; otherwise nothing
                // is changed.
                if (list.BaseType == BaseType.DocumentLibrary)
                {
                    ctx.Load(item.File, f => f.Level);
                    ctx.ExecuteQuery("ContentTypeService.PublishWithTask(2)");
                    if (item.File.Level != FileLevel.Published)
                    {
                        // Published with an empty comment; the change is sent by the final
                        // ExecuteQuery below.
                        item.File.Publish("");
                    }
                }
                else if (list.EnableModeration)
                {
                    // Approval is done by writing the moderation status field directly and saving
                    // the item.
                    item["_ModerationStatus"] = (int)Zenlatro.Interchange.Core.Enums.SPModerationStatusType.Approved;
                    item.Update();
                }
                // Sends the publish or the update queued above; when neither was queued the batch
                // is empty.
                ctx.ExecuteQuery("ContentTypeService.PublishWithTask(3)");
            }
        }

        /// <summary>
        /// Uploads the file into the library (the path is relative to the library unless it is
        /// server-relative), sets its metadata and publishes it when asked; its URL comes back.
        /// </summary>
        public string Upload(string libraryName, string serverRelativeUrl, List<ItemField> metadata, Stream stream, bool overwrite = false, bool isPublishAction = false, bool isFileType = false)
        {
            // Kept outside the using block so the publish step and the return can use them after
            // the context is closed.
            string url;
            int itemId;
            using (ClientContext ctx = GetClientContext())
            {
                var web = GetWeb(ctx, libraryName);
                var list = GetSpListByLocation(libraryName, ref web);
                ctx.Load(list.RootFolder, f => f.ServerRelativeUrl);
                ctx.Load(web.CurrentUser, u => u.Id);
                ctx.ExecuteQuery("ContentTypeService.Upload");
                // A path starting with "/" is used as it is; any other path is joined to the
                // library root. Example: root "/sites/a/Docs" and "x/y.docx" give
                // "/sites/a/Docs/x/y.docx".
                url = serverRelativeUrl.StartsWith("/") ? serverRelativeUrl : list.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/" + serverRelativeUrl;
                var existing = web.GetFileByServerRelativeUrl(url);
                // Loading Exists on a file object lets a missing file be detected without an
                // exception.
                ctx.Load(existing, f => f.Exists, f => f.CheckOutType, f => f.CheckedOutByUser);
                ctx.ExecuteQuery("ContentTypeService.Upload(2)");
                if (existing.Exists)
                {
                    if (!overwrite)
                    {
                        // An existing file without overwrite is rejected before anything is
                        // uploaded.
                        throw new AuthorFileExists("The file " + url + " already exists.");
                    }
                    // A file checked out by another user, compared by user id, blocks the upload
                    // even with overwrite on. A checkout by the current user does not.
                    if (existing.CheckOutType != CheckOutType.None && existing.CheckedOutByUser != null && existing.CheckedOutByUser.Id != web.CurrentUser.Id)
                    {
                        throw new AuthorFileIsCheckedOut("The file " + url + " is checked out for editing by " + existing.CheckedOutByUser.Title);
                    }
                }
                // The full URL is passed to the root folder's Files.Add, so the file may go into a
                // subfolder, which must already exist.
                var file = list.RootFolder.Files.Add(new FileCreationInformation { ContentStream = stream, Url = url, Overwrite = overwrite });
                var item = file.ListItemAllFields;
                // Null metadata counts as empty, and fields with a null value are skipped, so
                // existing values are not cleared.
                foreach (var field in (metadata ?? new List<ItemField>()).Where(f => !f.Ignore && !f.IsFile && f.Value != null && !string.IsNullOrEmpty(f.Name)))
                {
                    item[field.Name] = field.Value;
                }
                item.Update();
                ctx.Load(item, i => i.Id);
                // The upload, the metadata update and the id load go in this one batch; the stream
                // is read here, so it must stay open until this call.
                ctx.ExecuteQuery("ContentTypeService.Upload(3)");
                itemId = item.Id;
            }
            if (isPublishAction)
            {
                // Runs after the upload's context is closed and opens a new one.
                PublishWithTask(libraryName, itemId.ToString(), metadata);
            }
            // Cached data for the library is cleared after the upload, and after the publish when
            // there is one.
            ClearCacheKeysFor(libraryName);
            return url;
        }

        #endregion

        #region Templates and folders

        /// <summary>Each folder (as a folder entry) followed by its subfolders and its .html files.</summary>
        private List<TemplateListItem> GetTemplateListFilesFolders(ClientContext ctx, List list, FolderCollection folders, List<TemplateListItem> retVal)
        {
            // Depth-first walk, one round trip per folder. Example: folder A holding a.html and
            // subfolder B with b.html gives A, B, b.html, a.html, so a folder's own files come
            // after all of its subfolders.
            foreach (var folder in folders)
            {
                retVal.Add(new TemplateListItem { Path = folder.ServerRelativeUrl, IsFolder = true });
                var subFolders = folder.Folders;
                var files = folder.Files;
                // Subfolders and files are sorted by name on the server, so the output order is
                // stable.
                ctx.Load(subFolders, c => c.OrderBy(f => f.Name));
                ctx.Load(files, c => c.OrderBy(f => f.Name));
                ctx.ExecuteQuery("ContentTypeService.GetTemplateListFilesFolders");
                if (subFolders.Count > 0)
                {
                    GetTemplateListFilesFolders(ctx, list, subFolders, retVal);
                }
                // Only files whose lower-cased name ends in ".html" are listed, so "Index.HTML"
                // counts.
                retVal.AddRange(files.Where(f => f.Name.ToLower().EndsWith(".html")).Select(f => new TemplateListItem { Path = f.ServerRelativeUrl, IsFolder = false }));
            }
            // The same list that was passed in, now with the entries appended.
            return retVal;
        }

        /// <summary>Creates the nested folders below the root folder, one per path segment, when missing.</summary>
        private void EnsureFolders(Web web, string[] pathSegments, Folder rootFolder)
        {
            // Walks one segment at a time. Example: root "/sites/x/Lib" and segments a and b make
            // "/sites/x/Lib/a" and then "/sites/x/Lib/a/b" where missing. Existing folders match
            // by name, ignoring case.
            var ctx = web.Context;
            var current = rootFolder;
            foreach (var segment in pathSegments)
            {
                var folders = current.Folders;
                ctx.Load(current, f => f.ServerRelativeUrl);
                ctx.Load(folders);
                // Also sends the folder creation queued in the previous iteration, so the new
                // folder exists before it is read.
                ctx.ExecuteQuery();
                current = folders.FirstOrDefault(f => f.Name.Equals(segment, StringComparison.OrdinalIgnoreCase))
                          ?? folders.Add(current.ServerRelativeUrl.TrimEnd('/') + "/" + segment);
            }
            // Sends the creation queued for the last segment; with no segments the batch is empty.
            ctx.ExecuteQuery();
        }

        #endregion

        #region Images

        /// <summary>
        /// Immutable image data, used both to detect a change and to produce the value that is
        /// written.
        /// </summary>
        private class ImageInfoForUpdate
        {
            public ImageInfoForUpdate(string url, string description, string width, string height)
            {
                Url = url;
                Description = description;
                Width = width;
                Height = height;
            }

            public string Url { get; }
            public string Description { get; }
            public string Width { get; }
            public string Height { get; }

            /// <summary>The image as a publishing image field holds it.</summary>
            public string ToHtml() => "<img alt=\"" + HttpUtility.HtmlAttributeEncode(Description ?? "") + "\" src=\"" + HttpUtility.HtmlAttributeEncode(Url ?? "") + "\"" +
                                      (string.IsNullOrEmpty(Width) ? "" : " width=\"" + Width + "\"") + (string.IsNullOrEmpty(Height) ? "" : " height=\"" + Height + "\"") + " />";
        }

        /// <summary>Whether the new image differs from the field's current value.</summary>
        private bool CheckImageChanged(object imageField, ImageInfoForUpdate img, bool isPropertyBag)
        {
            // A field with no value counts as changed only when the new image has a URL.
            if (imageField == null) return !string.IsNullOrEmpty(img.Url);
            if (isPropertyBag && imageField is FieldUrlValue current)
            {
                // For a property-bag URL value only the URL and the description are compared;
                // width and height are ignored.
                return current.Url != img.Url || current.Description != img.Description;
            }
            // Otherwise the stored text is compared exactly with the markup ToHtml produces, so
            // any difference in spacing or attribute order counts as a change.
            return !string.Equals(imageField.ToString(), img.ToHtml(), StringComparison.Ordinal);
        }

        /// <summary>Writes the image: a URL value for a URL field, else the image markup.</summary>
        private void UpdateImageByClientContext(ClientContext ctx, ListItem listItem, Web web, ItemField field, ImageInfoForUpdate img)
        {
            // The choice is made by a case-sensitive Contains("Url") on the field type name. The
            // item is saved here in its own round trip.
            listItem[field.Name] = field.FieldType.Contains("Url")
                ? new FieldUrlValue { Url = img.Url, Description = img.Description }
                : img.ToHtml();
            listItem.Update();
            ctx.ExecuteQuery("ContentTypeService.UpdateImageByClientContext");
        }

        #endregion

        #region Profiles

        /// <summary>One profile key per user, in the user list's order (logins as claims).</summary>
        private static void PopulateProfileQuery(List<string> userList, Dictionary<string, PersonProperties> result)
        {
            // Duplicate logins collapse into one key. Each value starts as null, for the profile
            // lookup to fill.
            foreach (var user in userList)
            {
                // A login that already contains "|" is taken as a claim as it is; any other login
                // gets the membership claim prefix, so "user1" becomes "i:0#.f|membership|user1".
                result[user.Contains("|") ? user : "i:0#.f|membership|" + user] = null;
            }
        }

        #endregion

        #region Variations

        /// <summary>
        /// Copies the item (the whole list for a slider) into each target language that lacks a
        /// copy; all active languages when none are named.
        /// </summary>
        public async Task<bool> CreateContentVariations(string listName, string appId, int itemId, List<int> targetVariations = null, bool autoTranslate = false)
        {
            // The app decides the copy path. A null app or any type other than Slider (ignoring
            // case) takes the quick-link path.
            var app = AppServiceInstance.GetItemFromAppId(appId, true, false);
            // A null targetVariations means every active language; an empty list means none.
            var languages = AppServiceInstance.GetActiveLanguages()
                .Where(l => targetVariations == null || targetVariations.Contains(l.LanguageId)).ToList();
            // Versioning is read from the list with a matching name (ignoring case), and is false
            // when no list matches.
            var versionEnabled = GetAllLists().FirstOrDefault(l => l.Name.Equals(listName, StringComparison.OrdinalIgnoreCase))?.EnableVersioning ?? false;
            var created = string.Equals(app?.Type, "Slider", StringComparison.OrdinalIgnoreCase)
                ? await CreateSliderVariation(listName, appId, languages, versionEnabled, autoTranslate)
                : await CreateQuicklinkVariation(listName, appId, itemId, languages, versionEnabled, autoTranslate);
            // The cached variations of the item are dropped whichever path ran.
            AppManager.Caching.Remove(InterChangeKeys.GetContentVariationKey(listName, itemId));
            return created;
        }

        /// <summary>How many distinct source items (AkId) the criteria find in the list.</summary>
        public int GetSourceIdVariations(string listName, CamlQueryCriteria criteria)
        {
            // The caller's criteria object is changed in place to target this list.
            criteria.ListName = listName;
            // Only the items the query returns are counted, so any paging or row limit on the
            // criteria caps the result.
            return GetItems(criteria).Select(i => i.AkId).Distinct().Count();
        }

        /// <summary>
        /// The items of the criteria's query; for an item id, all the variations that share the
        /// item's AkId.
        /// </summary>
        private ListItemCollection GetContentVariationItems(ClientContext context, List splist, int itemId, CamlQuery camlQuery)
        {
            // Only the first row of this query decides which variation group is returned.
            var items = splist.GetItems(camlQuery);
            context.Load(items);
            context.ExecuteQuery("ContentTypeService.GetContentVariationItems");
            var first = items.FirstOrDefault();
            // Without a positive item id, or when the first row has no AkId, the plain query
            // result is returned.
            if (itemId <= 0 || first?["AkId"] == null) return items;
            // Fetches every language version in the group. Example: a first row with AkId 12
            // returns all items whose AkId is 12.
            var variations = splist.GetItems(new CamlQuery
            {
                ViewXml = string.Format("<View><Query><Where><Eq><FieldRef Name=\"AkId\" /><Value Type=\"Number\">{0}</Value></Eq></Where></Query></View>", Convert.ToInt32(first["AkId"]))
            });
            context.Load(variations);
            context.ExecuteQuery("ContentTypeService.GetContentVariationItems(2)");
            return variations;
        }

        /// <summary>Drops the fields the list does not let anyone write (and the item id).</summary>
        private void RemoveReadonlyFields(string listName, List<ItemField> fields)
        {
            // Names are compared case-insensitively; a list with no properties gives an empty set.
            var readOnly = new HashSet<string>((GetListResponse(listName).Properties ?? new List<SPPropertyInfo>())
                .Where(p => p.ReadOnlyField).Select(p => p.InternalName), StringComparer.OrdinalIgnoreCase);
            // The list is changed in place. A null name compares as empty, and "ID" is always
            // removed.
            fields.RemoveAll(f => readOnly.Contains(f.Name ?? "") || "ID".Equals(f.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The text fields marked for automatic translation, less those excluded by setting.</summary>
        private List<ItemField> GetFieldsToBeTranslated(string appId, List<ItemField> fields)
        {
            // Only fields holding string values can be translated; fields named in
            // ExcludeFieldsFromAutoTranslate are left out.
            return fields.Where(f => f.IsAutoTranslate && f.Value is string && !AppSettings.ExcludeFieldsFromAutoTranslate.Contains(f.Name)).ToList();
        }

        /// <summary>Copies go in pending approval when the list keeps versions.</summary>
        private void SetModerationStatus(string appId, bool versionEnabled, List<ItemField> fields)
        {
            // The fields list is passed through to be marked, in place, according to
            // versionEnabled.
            SetModerationStatusToPending(fields, versionEnabled);
        }

        /// <summary>
        /// Gives every item of the list without a language the default language, as its own
        /// variation group (AkId = its id); failures go to the provisioning log.
        /// </summary>
        private void PopulateVariationFields(string listId, int defaultLanguageId, string languageCode, string siteId, string stepName, string stepType, string assetDirectory, string fileName)
        {
            // Errors are caught, logged and written to the provisioning log file rather than
            // thrown, so the caller's provisioning carries on.
            try
            {
                using (ClientContext ctx = GetClientContext())
                {
                    var web = string.IsNullOrEmpty(siteId) ? GetWeb(ctx) : GetWebById(ctx, siteId);
                    var list = GetSpListByLocation(listId, ref web);
                    // All items of the list are loaded at once.
                    var items = list.GetItems(CamlQuery.CreateAllItemsQuery());
                    ctx.Load(items);
                    ctx.ExecuteQuery("ContentTypeService.PopulateVariationFields");
                    // An item counts as unassigned when its language id is null or not above 0;
                    // already assigned items keep their values.
                    foreach (var item in items.Where(i => i["AkLanguageId"] == null || Convert.ToInt32(i["AkLanguageId"]) <= 0))
                    {
                        // Each unassigned item becomes its own variation group, with AkId set to
                        // its own id.
                        item["AkId"] = item.Id;
                        item["AkLanguageId"] = defaultLanguageId;
                        item["AkLanguageCode"] = languageCode;
                        item.Update();
                    }
                    // All item updates go to the server in this single batch.
                    ctx.ExecuteQuery("ContentTypeService.PopulateVariationFields(2)");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                SaveSiteProvisionerLogsInFile(fileName, ex.Message, siteId, stepName, stepType, assetDirectory);
            }
        }

        #endregion

        #region Translation import

        private int GetDefaultLanguageId() => AppServiceInstance.GetDefaultLanguage().LanguageId;

        /// <summary>The language id of a language code, 0 when no active language has it.</summary>
        private int GetLanguageCode(string languageCode) =>
            AppServiceInstance.GetActiveLanguages().FirstOrDefault(l => l.Code.Equals(languageCode, StringComparison.OrdinalIgnoreCase))?.LanguageId ?? 0;

        /// <summary>The content language of a web: the site's default language.</summary>
        private int GetLangIDForWebURL(string webServerRelativeUrl) => GetDefaultLanguageId();

        /// <summary>
        /// ToDictionary throws ArgumentException if two active languages share a LanguageId.
        /// </summary>
        private Dictionary<int, string> GetLanguageCodes() => AppServiceInstance.GetActiveLanguages().ToDictionary(l => l.LanguageId, l => l.Code);

        /// <summary>The fields, each id once (the first wins).</summary>
        private static List<ItemField> RemoveDuplicates(List<ItemField> fields) => fields.GroupBy(f => f.Id).Select(g => g.First()).ToList();

        /// <summary>The translation file named in the query text ("name=..."), from the translations library.</summary>
        private async Task<XElement> DownloadXliffTranslation(string translationFileName)
        {
            // The text is parsed as a query string. Example: "name=fr.xlf&v=1" gives "fr.xlf";
            // text without a name key gives null.
            var name = HttpUtility.ParseQueryString(translationFileName).Get("name");
            return await Task.Run(() =>
            {
                // Runs on the Task.Run worker thread, before a client context is made there.
                SetHttpContext();
                using (ClientContext ctx = GetClientContext())
                {
                    var web = GetWeb(ctx, AppSettings.XliffList);
                    var list = GetSpListByLocation(AppSettings.XliffList, ref web);
                    ctx.Load(list.RootFolder, f => f.ServerRelativeUrl);
                    ctx.ExecuteQuery("ContentTypeService.DownloadXliffTranslation");
                    // OpenBinaryStream only queues the read; the stream's Value is usable only
                    // after the ExecuteQuery that follows.
                    var stream = web.GetFileByServerRelativeUrl(list.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/" + name).OpenBinaryStream();
                    ctx.ExecuteQuery("ContentTypeService.DownloadXliffTranslation(2)");
                    return XDocument.Load(stream.Value).Root;
                }
            });
        }

        /// <summary>
        /// A new transformer bound to this service is made on each access.
        /// </summary>
        private ItemTransformer ItemTransformer => new ItemTransformer(this);

        /// <summary>
        /// Null when no active language has that code, compared ignoring case.
        /// </summary>
        internal Language AppServiceLanguage(string languageCode) =>
            AppServiceInstance.GetActiveLanguages().FirstOrDefault(l => l.Code.Equals(languageCode, StringComparison.OrdinalIgnoreCase));

        #endregion
    }

    /// <summary>
    /// Writes imported translations: each request holds the translated fields of one item with
    /// the list, the language code and the unit id ("itemId:akId").
    /// </summary>
    internal class ItemTransformer
    {
        /// <summary>
        /// The service every lookup and write is routed through.
        /// </summary>
        private readonly ContentTypeService _service;

        public ItemTransformer(ContentTypeService service)
        {
            _service = service;
        }

        /// <summary>
        /// Updates the item's variation in the request's language, or adds it when the language has
        /// none yet.
        /// </summary>
        public async Task<bool> UpdateItem(ItemRequest request, int defaultLanguageId)
        {
            // The value of the request field whose Id matches, as text; null when there is no such
            // field or its value is null.
            string Common(string id) => request.Fields.FirstOrDefault(f => f.Id == id)?.Value?.ToString();
            var listName = Common("list");
            var languageCode = Common("languageCode");
            // Example: unit id "57:12" gives akId "12"; "12" alone gives "12". A missing id leaves
            // akId empty, and Convert.ToInt32 then throws FormatException.
            var unitId = (Common("id") ?? "").Split(':');
            var akId = unitId.Length > 1 ? unitId[1] : unitId[0];
            // The control entries list, languageCode and id are removed; every other field is
            // rebuilt from its Id and Value.
            var values = request.Fields.Where(f => f.Id != "list" && f.Id != "languageCode" && f.Id != "id")
                .Select(f => new ItemField(f.Id, f.Value)).ToList();

            // Both paging numbers are 1, so at most one match is asked for.
            var criteria = new CamlQueryCriteria { ListName = listName, Paging = new Zenlatro.Common.Entities.Paging(1, 1) };
            // The variation is matched on the shared AkId and the language code together.
            criteria.Filter = Zenlatro.Common.Entities.Query.Expressions.Expression.And(new List<Zenlatro.Common.Entities.Query.Expressions.Expression>
            {
                new Zenlatro.Common.Entities.Query.Expressions.NumericPropertyExpression("AkId").EqualTo(Convert.ToInt32(akId)),
                new Zenlatro.Common.Entities.Query.Expressions.StringPropertyExpression("AkLanguageCode").EqualTo(languageCode)
            });
            var variation = _service.GetItems(criteria, request.SiteID).FirstOrDefault();
            if (variation != null)
            {
                // An existing variation is updated in place; IsPublish decides whether the update
                // also publishes.
                return await _service.Update(listName, variation.Id.ToString(), values, request.IsPublish);
            }
            // An unknown language code falls back to the default language id and keeps the given
            // code.
            var language = _service.AppServiceLanguage(languageCode) ?? new Language { LanguageId = defaultLanguageId, Code = languageCode };
            // The new item joins the source item's variation group through the same AkId.
            values.Add(new ItemField("AkId", Convert.ToInt32(akId)));
            values.Add(new ItemField("AkLanguageId", language.LanguageId));
            values.Add(new ItemField("AkLanguageCode", language.Code));
            return await _service.Add(listName, values, request.SiteID);
        }

        /// <summary>Approves every pending item of the list.</summary>
        public Task<bool> PublishAll(string listName, string siteId)
        {
            // The approval runs on a thread-pool task; the result is always true, and a failure
            // surfaces as a faulted task.
            return Task.Run(() =>
            {
                _service.ApproveListItems(listName, siteId);
                return true;
            });
        }
    }
}

namespace Zenlatro.Interchange.Core.Entities.Requests
{
    /// <summary>An item write: its fields and how to apply them.</summary>
    public class ItemRequest
    {
        /// <summary>
        /// In a translation import this holds the control entries list, languageCode and id next to
        /// the translated fields.
        /// </summary>
        public List<Zenlatro.Interchange.Core.Entities.Item.ItemField> Fields { get; set; }
        public bool IsTranslationImport { get; set; }
        /// <summary>
        /// Passed on to Update, so an existing variation is published when it is written.
        /// </summary>
        public bool IsPublish { get; set; }
        /// <summary>
        /// Passed to the item lookup and to Add, to pick the site.
        /// </summary>
        public string SiteID { get; set; }
    }
}
