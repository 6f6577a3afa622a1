/*
 * Serves page-building and social features from SharePoint through the client object model. The
 * layout and page-type readers fetch rows from configuration lists on the central site and copy
 * their text columns into plain entity objects. They log any failure and return whatever was
 * gathered up to that point. Icon maps and management apps are read once and then served from the
 * application cache under fixed keys. The other public methods each open their own ClientContext,
 * queue their work and send it with ExecuteQuery: folder and file checks, likes, sharing,
 * following, email and a page-layout lookup. Two private helpers gather persona-enabled lists per
 * web and read a language file as text.
 */
namespace Zenlatro.Interchange.Services
{

    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using Zenlatro.Common;
    using Zenlatro.Common.Entities;
    using Zenlatro.Common.Enums;
    using Zenlatro.Infrastructure.Caching;
    using Zenlatro.Interchange.Core;
    using Zenlatro.Interchange.Core.Entities;
    using Zenlatro.Interchange.Core.Entities.Connector;
    using Zenlatro.Interchange.Core.Interfaces;
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.Social;
    using Microsoft.SharePoint.Client.Taxonomy;
    using Microsoft.SharePoint.Client.Utilities;
    using Newtonsoft.Json;
    using Zenlatro.Interchange.Services.Instructions;
    using System.Web;
    using Microsoft.Office.Server.ReputationModel;
    using Zenlatro.Logging;
    using Microsoft.SharePoint.Client.UserProfiles;

    #endregion

    public partial class ConnectorService : BaseService, IConnectorService
    {
        /// <summary>
        /// Reads saved layouts from the central site's saved-layouts list, optionally narrowed to
        /// rows whose PageLayoutTitle equals layoutName. Failures are logged and swallowed, so
        /// callers get an empty or partly filled list rather than an exception.
        /// </summary>
        public List<SavedLayout> GetSavedLayouts(string layoutName = null)
        {
            var pageLayouts = new List<SavedLayout>();
            try
            {
                var columnNames = new List<string> { "Title", "PageLayoutId", "PageLayoutTitle", "PageLayout", "SPPageLayoutId" };
                // Both stay null when no layout name is given, so the list read is made with no
                // field/value pair.
                string fieldname = null, searchValue = null;
                if (!string.IsNullOrEmpty(layoutName))
                {
                    fieldname = "PageLayoutTitle";
                    searchValue = layoutName;
                }
                ListService instructionList = new ListService();
                // The ListService is pointed at the central site URL before reading, so the lookup
                // does not depend on the current web.
                instructionList.SpCurrentSiteUrl = new ConfigurationService().ResolveCentralSiteUrl(string.Empty);
                var pageList = instructionList.GetItemsFromList(InterChangeKeys.SavedLayoutsList, fieldname, searchValue, columnNames);
                foreach (ListItem listItem in pageList)
                {
                    pageLayouts.Add(new SavedLayout()
                    {
                        PageLayoutId = listItem["PageLayoutId"]?.ToString(),
                        PageLayoutTitle = listItem["PageLayoutTitle"]?.ToString(),
                        PageLayout = listItem["PageLayout"]?.ToString(),
                        SPPageLayoutId = listItem["SPPageLayoutId"]?.ToString(),
                    });
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return pageLayouts;
        }

        /// <summary>
        /// Writes the non-empty fields of a page back to the row whose ID equals page.Id in the
        /// list named by page.PageTypeListName. It returns true once the update call returns, and
        /// false when anything throws, including a null page.
        /// </summary>
        public bool UpdatePageObject(PageObject page)
        {
            try
            {
                string fieldname = "ID";
                string searchValue = page.Id;
                // Only non-empty values are added, so blank properties leave the existing column
                // values unchanged instead of clearing them.
                var columns = new Dictionary<string, string>();
                //Kindly note that the following columns are the only available ones currently. 
                if (!string.IsNullOrEmpty(page.PageId))
                {
                    columns.Add("PageId", page.PageId);
                }
                if (!string.IsNullOrEmpty(page.PageTitle))
                {
                    columns.Add("PageTitle", page.PageTitle);
                }
                if (!string.IsNullOrEmpty(page.PageUrl))
                {
                    columns.Add("PageUrl", page.PageUrl);
                }
                if (!string.IsNullOrEmpty(page.PageProperties))
                {
                    columns.Add("PageProperties", page.PageProperties);
                }
                // fill up pageTypeData
                if (!string.IsNullOrEmpty(page.PageTypeData))
                {
                    // PageTypeData must be a flat JSON object of string values, for example
                    // {"Category":"News"}, which adds a Category column with value News. A key
                    // that repeats one already added, such as PageId, makes Dictionary.Add throw
                    // and the method returns false.
                    var propertiesValue = JsonConvert.DeserializeObject<Dictionary<string, string>>(page.PageTypeData);
                    foreach (string value in propertiesValue.Keys)
                    {
                        columns.Add(value, propertiesValue[value]);
                    }
                }
                // A single update carries all collected columns for the row matched by ID.
                ListServiceInstance.UpdateListContent(page.PageTypeListName, fieldname, searchValue, columns);
                return true;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads every row of the container-layouts list on the central site with no filter,
        /// mapping each to a ContainerLayout; errors are logged and the partial list is returned.
        /// </summary>
        public List<ContainerLayout> GetContainerLayouts()
        {
            var layouts = new List<ContainerLayout>();
            try
            {
                var columnNames = new List<string> { "Title", "LayoutId", "LayoutTitle", "LayoutClass", "LayoutZones", "LayoutTemplate" };

                ListService instructionList = new ListService();
                instructionList.SpCurrentSiteUrl = new ConfigurationService().ResolveCentralSiteUrl(string.Empty);
                var pageList = instructionList.GetItemsFromList(InterChangeKeys.ContainerLayoutsList, null, null, columnNames);
                foreach (ListItem listItem in pageList)
                {
                    layouts.Add(new ContainerLayout()
                    {
                        LayoutId = listItem["LayoutId"]?.ToString(),
                        LayoutTitle = listItem["LayoutTitle"]?.ToString(),
                        LayoutClass = listItem["LayoutClass"]?.ToString(),
                        LayoutZones = listItem["LayoutZones"]?.ToString(),
                        LayoutTemplate = listItem["LayoutTemplate"]?.ToString()
                    });
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return layouts;
        }

        /// <summary>
        /// Reads page layouts from the central site through the shared ListServiceInstance. Unlike
        /// the other readers here, it passes the site URL and a true flag as arguments rather than
        /// setting SpCurrentSiteUrl on a new ListService.
        /// </summary>
        public List<PageLayout> GetPageLayouts()
        {
            var pageLayouts = new List<Interchange.Core.Entities.PageLayout>();
            try
            {
                var columnNames = new List<string> { "Title", "PageLayoutId", "PageLayoutTitle", "PageLayoutImage", "PageLayoutTemplate", "SPPageLayoutId", "DisplayOrder" };
                var siteCollectionUrl = ConfigurationServiceInstance.ResolveCentralSiteUrl(string.Empty);
                var pageList = ListServiceInstance.GetItemsFromList(InterChangeKeys.PageLayoutsList, null, null, columnNames, true, siteCollectionUrl);
                foreach (ListItem listItem in pageList)
                {
                    pageLayouts.Add(new Interchange.Core.Entities.PageLayout()
                    {
                        PageLayoutId = listItem["PageLayoutId"]?.ToString(),
                        PageLayoutTitle = listItem["PageLayoutTitle"]?.ToString(),
                        PageLayoutImage = listItem["PageLayoutImage"]?.ToString(),
                        PageLayoutTemplate = listItem["PageLayoutTemplate"]?.ToString(),
                        SPPageLayoutId = listItem["SPPageLayoutId"]?.ToString(),
                        DisplayOrder = listItem["DisplayOrder"]?.ToString()
                    });
                }
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return pageLayouts;
        }

        /// <summary>
        /// Reads all page-type definitions from the central site's page-types list; useRootWeb is
        /// passed straight through to the list read.
        /// </summary>
        public List<PageTypeObject> GetPageTypes(bool useRootWeb)
        {
            var pageTypes = new List<PageTypeObject>();
            try
            {
                var columnNames = new List<string> { "PageType", "ReferenceList", "Description", "PageTypeDefinition", "AdditionalSelectColumns" };

                ListService instructionList = new ListService();
                instructionList.SpCurrentSiteUrl = new ConfigurationService().ResolveCentralSiteUrl(string.Empty);
                var pageList = instructionList.GetItemsFromList(InterChangeKeys.PageTypesList, null, null, columnNames, useRootWeb);
                foreach (ListItem listItem in pageList)
                {
                    pageTypes.Add(new PageTypeObject()
                    {
                        PageType = listItem["PageType"]?.ToString(),
                        ReferenceList = listItem["ReferenceList"]?.ToString(),
                        Description = listItem["Description"]?.ToString(),
                        PageTypeDefinition = listItem["PageTypeDefinition"]?.ToString(),
                        AdditionalSelectColumns = listItem["AdditionalSelectColumns"]?.ToString()
                    });
                }


            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
            return pageTypes;
        }

        /// <summary>
        /// Returns the app icon map, loading it from appicons.json under ~/content/icons on a cache
        /// miss. It relies on HttpContext.Current, so it needs to run inside a web request.
        /// </summary>
        public Dictionary<string, string> GetAppIcons()
        {
            var key = "zenlatro:appicons";
            var icons = AppManager.Caching.Get<Dictionary<string, string>>(key);

            if (icons == null)
            {
                // GetFiles with the exact file name as pattern finds at most that file in the
                // folder, and FirstOrDefault gives null when it is absent.
                var existing = System.IO.Directory.GetFiles(HttpContext.Current.Server.MapPath("~/content/icons"), "appicons.json").FirstOrDefault();

                // A missing file yields an empty dictionary, which is cached as well, so the
                // folder is not searched again while that cache entry lasts.
                icons = existing != null ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(existing)) : new Dictionary<string, string>();

                AppManager.Caching.Add(key, icons);
            }

            return icons;
        }

        /// <summary>
        /// Same cache-then-file pattern as GetAppIcons, using a separate cache key and
        /// widgeticons.json.
        /// </summary>
        public Dictionary<string, string> GetWidgetIcons()
        {
            var key = "zenlatro:widgeticons";
            var icons = AppManager.Caching.Get<Dictionary<string, string>>(key);

            if (icons == null)
            {
                var existing = System.IO.Directory.GetFiles(HttpContext.Current.Server.MapPath("~/content/icons"), "widgeticons.json").FirstOrDefault();

                icons = existing != null ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(existing)) : new Dictionary<string, string>();

                AppManager.Caching.Add(key, icons);
            }

            return icons;
        }

        /// <summary>
        /// Ensures a folder named folderName under filePath and returns its server-relative URL, or
        /// an empty string when EnsureFolder returns null.
        /// </summary>
        public string CreateFolder(string filePath, string folderName)
        {
            var createdFolderUrl = string.Empty;

            using (ClientContext clientContext = GetClientContext())
            {
                var web = GetWeb(clientContext);
                var createdFolder = EnsureFolder(web, filePath, folderName);
                if (createdFolder != null)
                {
                    createdFolderUrl = createdFolder.ServerRelativeUrl;
                }
            }

            return createdFolderUrl;
        }

        /// <summary>
        /// Sets or clears the current user's like on one list item. The list is looked up by title
        /// first because Reputation.SetLike takes the list id, which costs a second round trip.
        /// </summary>
        public void SetLike(string listName, int itemId, bool like)
        {
            using (ClientContext clientContext = GetClientContext())
            {
                List list = clientContext.Web.Lists.GetByTitle(listName);
                clientContext.Load(list, l => l.Id);
                // This first ExecuteQuery is needed so list.Id holds a value before it is passed
                // on.
                clientContext.ExecuteQuery();
                Guid listId = list.Id;
                Reputation.SetLike(clientContext, listId.ToString(), itemId, like);
                // SetLike only queues the change; this call sends it to the server.
                clientContext.ExecuteQuery();
            }

        }

        /// <summary>
        /// Reports whether a file exists at a server-relative URL. Any exception during the load,
        /// for example a missing file or a bad path, is caught, and the method then returns false.
        /// </summary>
        public bool FileExist(string relativeURL)
        {
            using (ClientContext clientContext = GetClientContext())
            {
                Web web = clientContext.Web;
                var file = web.GetFileByServerRelativeUrl(relativeURL);
                bool fileExist = false;
                try
                {
                    clientContext.Load(file);
                    clientContext.ExecuteQuery();
                    fileExist = file.Exists;
                }
                catch (Exception ex)
                {
                    //do nothing
                }
                return fileExist;
            }
        }

        /// <summary>
        /// Folder counterpart of FileExist: any exception during the load makes the result false.
        /// </summary>
        public bool FolderExist(string relativeURL)
        {
            using (ClientContext clientContext = GetClientContext())
            {
                Web web = clientContext.Web;
                var folder = web.GetFolderByServerRelativeUrl(relativeURL);
                bool folderExist = false;
                try
                {
                    clientContext.Load(folder);
                    clientContext.ExecuteQuery();
                    folderExist = folder.Exists;
                }
                catch (Exception ex)
                {
                    //do nothing
                }
                return folderExist;
            }
        }

        /// <summary>
        /// Shares a document or site with the people and role given in the request. It returns true
        /// only when the status code is CompletedSuccessfully; other status codes return false, and
        /// exceptions are logged and rethrown.
        /// </summary>
        public bool ShareObject(ShareObjectRequest request)
        {
            using (ClientContext clientContext = GetClientContext())
            {
                Web web = clientContext.Web;
                bool shared = false;
                try
                {
                    // The email subject and body are passed as empty strings and simplified roles
                    // are turned off; the other settings come straight from the request.
                    SharingResult sharingResult = Web.ShareObject(clientContext, request.Url, request.PeoplePickerInput,
                        request.RoleValue, request.GroupId, request.PropagateAcl, request.SendEmail,
                        request.IncludeAnonymousLinkInEmail, string.Empty, string.Empty, false);
                    clientContext.Load(sharingResult);
                    clientContext.ExecuteQuery();
                    TraceEvents.Log.Error("ConnectorService.ShareObject.SharingResult =>" + sharingResult.StatusCode.ToString());
                    if (sharingResult != null && sharingResult.StatusCode == SharingOperationStatusCode.CompletedSuccessfully)
                    {
                        shared = true;
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error("ConnectorService.ShareObject =>" + ex.Message);
                    throw ex;
                }
                return shared;
            }
        }

        /// <summary>
        /// Follows the content at request.ContentUrl for the current user and returns the name of
        /// the follow result: "Ok", "AlreadyFollowing" or "LimitReached". Any other result throws,
        /// and that exception is logged and rethrown.
        /// </summary>
        public string FollowObject(FollowObjectRequest request)
        {
            using (ClientContext clientContext = GetClientContext())
            {
                try
                {
                    // The enum name is only used in the error message when the follow fails.
                    var contentType = Enum.GetName(typeof(ContentTypes), request.ContentType);
                    SocialFollowingManager socialFollowingManager = new SocialFollowingManager(clientContext);
                    var actor = new SocialActorInfo();
                    actor.ContentUri = request.ContentUrl;
                    // The cast is by number, so ContentTypes values must line up with
                    // SocialActorType. A request value of 1, for example, becomes
                    // SocialActorType.Document.
                    actor.ActorType = (SocialActorType)request.ContentType;
                    ClientResult<SocialFollowResult> result = socialFollowingManager.Follow(actor);
                    clientContext.ExecuteQuery();
                    TraceEvents.Log.Error("ConnectorService.FollowObject.FollowingResult =>" + result.Value.ToString());
                    switch (result.Value)
                    {
                        case SocialFollowResult.Ok:
                            return SocialFollowResult.Ok.ToString();
                        case SocialFollowResult.AlreadyFollowing:
                            return SocialFollowResult.AlreadyFollowing.ToString();
                        case SocialFollowResult.LimitReached:
                            return SocialFollowResult.LimitReached.ToString();
                        default:
                            throw new Exception("Unable to follow the " + contentType);
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error("ConnectorService.FollowObject =>" + ex.Message);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Sends an email through SharePoint's Utility.SendEmail. It either returns true or throws,
        /// because any failure is logged and rethrown before the return is reached.
        /// </summary>
        public bool SendEmail(EmailProps emailProperties)
        {
            using (ClientContext clientContext = GetClientContext())
            {
                Web web = clientContext.Web;
                bool emailSent = false;
                try
                {
                    // The two debug lines log sender, recipients and subject before and after
                    // mapping, so a difference between them shows in the log. String.Join requires
                    // To to be non-null here.
                    TraceEvents.Log.Debug("2. From: " + emailProperties.From + ", To: " + String.Join(",", emailProperties.To) + " Sub: " + emailProperties.Subject);

                    var emailProps = MapEmailProperties(emailProperties);

                    TraceEvents.Log.Debug("3. From: " + emailProps.From + ", To: " + String.Join(",", emailProps.To) + " Sub: " + emailProps.Subject);

                    // Utility.SendEmail only queues the request; the mail goes out on the
                    // following ExecuteQuery.
                    Utility.SendEmail(clientContext, emailProps);
                    emailSent = true;
                    clientContext.ExecuteQuery();
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error("ConnectorService.SendEmail =>" + ex.Message);
                    throw ex;
                }
                return emailSent;
            }
        }

        /// <summary>
        /// Checks whether the given id is the id of the one-column page layout in the Master Page Gallery
        /// </summary>
        public bool ValidatePageLayout(string layoutId)
        {
            // Looks up DigitalWorkspace1ColumnPageLayout.aspx in the Master Page Gallery and
            // compares the ID of the first match with layoutId.
            using (ClientContext clientContext = GetClientContext())
            {
                Web web = clientContext.Web;
                List<ListItem> allItemList = new List<ListItem>();
                bool layoutFound = false;
                try
                {
                    clientContext.ExecuteQuery();
                    //Check for PageLayout Master page
                    List masterPagesLibrary = clientContext.Web.Lists.GetByTitle("Master Page Gallery");
                    CamlQuery camlQuery = new CamlQuery();
                    // RecursiveAll makes the query search subfolders of the gallery too. The Where
                    // clause matches on the file name (FileLeafRef), and only that field is
                    // requested.
                    camlQuery.ViewXml = "<View Scope='RecursiveAll'>\r\n" +
                        "\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0<Query>\r\n" +
                        "\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0<Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='File'>DigitalWorkspace1ColumnPageLayout.aspx</Value></Eq></Where>\r\n" +
                        "\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0</Query>\r\n" +
                        "\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0<ViewFields>\r\n" +
                        "\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0<FieldRef Name='FileLeafRef' />\r\n" +
                        "\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0</ViewFields>\r\n" +
                        "\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0\u00A0</View>";
                    ListItemCollection listItemCollection = null;
                    listItemCollection = masterPagesLibrary.GetItems(camlQuery);
                    clientContext.Load(listItemCollection);
                    clientContext.ExecuteQuery();
                    allItemList.AddRange(listItemCollection.ToList());

                    if (allItemList != null && allItemList.Count() > 0)
                    {
                        // When several files share the name, only the first returned item is
                        // checked.
                        ListItem listItem = allItemList[0];
                        string id = Convert.ToString(listItem["ID"]);
                        // The comparison is an exact string match: an item with ID 42 matches "42"
                        // but not "042" or " 42", and a null layoutId never matches.
                        if (id.Equals(layoutId))
                        {
                            layoutFound = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceEvents.Log.Error("ConnectorService.ValidatePageLayout =>" + ex.Message);
                    throw ex;
                }
                return layoutFound;
            }

        }

        /// <summary>
        /// Return the persona enabled lists of each web of a delivery site, by web url
        /// </summary>
        private Dictionary<string, List<string>> GetPersonaEnabledListsForSite(string deliveryUrl)
        {
            // Keys are lower-cased web URLs, so two entries that differ only in letter case
            // collapse into one and the first one read wins.
            var personaEnabledLists = new Dictionary<string, List<string>>();

            ContentTypeService _contentTypeServiceInstance = new ContentTypeService();
            PersonaService _personaServiceInstance = new PersonaService();

            _contentTypeServiceInstance.SpCurrentSiteUrl = deliveryUrl;
            _personaServiceInstance.SpCurrentSiteUrl = deliveryUrl;
            // Each entry is expected in the form "webId,webUrl". The split happens before the try
            // block, so an entry with no comma ends the whole call with an exception instead of
            // being skipped.
            var allWebs = _contentTypeServiceInstance.GetAllWebsForSite();
            foreach (var siteWeb in allWebs)
            {
                var webId = siteWeb.Split(',')[0];
                // For example, "abc,/sites/HR" gives web id "abc" and key "/sites/hr".
                var webUrl = siteWeb.Split(',')[1].ToLower();
                try
                {
                    if (!personaEnabledLists.ContainsKey(webUrl))
                    {
                        var listPersona = _personaServiceInstance.GetPersonaEnabledList(webId);
                        personaEnabledLists.Add(webUrl, listPersona);
                    }
                }
                catch (Exception ex)
                {
                    // A web whose persona lookup fails is logged and skipped, so one bad web does
                    // not lose the results already gathered for the others.
                    TraceEvents.Log.Error($"ConnectorService.GetDigispaceConfiguration(PersonaEnabledLists) => SKIPPING DELIVERY SITE => {deliveryUrl} => WEBURL => {webUrl} => ERROR => {ex}");
                }
            }
            return personaEnabledLists;
        }

        /// <summary>
        /// Reads a file as text from SharePoint, using the given site collection context or the
        /// default one when siteCollectionUrl is empty.
        /// </summary>
        private string GetLanguageFile(string siteCollectionUrl, string fullPath)
        {
            var result = string.Empty;
            var uri = new Uri(fullPath);
            using (ClientContext clientContext = string.IsNullOrEmpty(siteCollectionUrl) ? GetClientContext() : CreateClientContext(siteCollectionUrl))
            {
                var oWeb = clientContext.Web;
                Microsoft.SharePoint.Client.File templateFile = oWeb.GetFileByServerRelativeUrl(uri.AbsolutePath);
                clientContext.Load(templateFile);
                // Load and OpenBinaryStream are only queued; the single ExecuteQuery below fetches
                // both, and only after it returns does fileStream.Value hold data.
                var fileStream = templateFile.OpenBinaryStream();
                clientContext.ExecuteQuery("ContentTypeService.GetTemplateHtml");
                // StreamReader reads with UTF-8 by default and honours a byte-order mark if the
                // file has one.
                using (StreamReader sr = new StreamReader(fileStream.Value))
                {
                    result = sr.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// _allManagementApps is cached. Will retrieve all apps in one trip and apply site id filter directly from cached list
        /// </summary>
        public List<App> GetConfiguredManagementAppsAll(string siteId)
        {
            // All management apps sit under the cache key built from an empty string; the same key
            // must be used when the cache is refilled below.
            List<App> apps = AppManager.Caching.Get<List<App>>(InterChangeKeys.GetAllManagementAppsCacheKey(""));
            if (apps == null)
            {
                // On a miss, the app service loads every management app into the cache, and the
                // list is then read back from the cache.
                AppServiceInstance.CacheAllManagementApps("");
                apps = AppManager.Caching.Get<List<App>>(InterChangeKeys.GetAllManagementAppsCacheKey(""));
            }
            // Filtering uses exact SiteId equality and ToList builds a new list, so the cached
            // list itself keeps all apps for later calls.
            apps = apps.Where(app => app.SiteId == siteId).ToList();
            return apps;
        }
    }
}
