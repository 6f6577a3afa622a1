// Stand-in for SharePoint CSOM / PnP written for this project: the OfficeDevPnP.Core extension methods, modern pages and app manager over the in-memory SharePoint.
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Online.SharePoint.TenantAdministration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeDevPnP.Core.Entities;
using OfficeDevPnP.Core.Pages;

namespace Microsoft.SharePoint.Client
{
    /// <summary>PnP's extension methods on the client objects.</summary>
    public static class PnPExtensions
    {
        /// <summary>Runs the batch, trying again (after the delay) while the server answers that it is busy.</summary>
        public static void ExecuteQueryRetry(this ClientRuntimeContext clientContext, int retryCount = 10, int delay = 500, string userAgent = null)
        {
            // Any WebException is retried here, after the same fixed delay every time, and
            // userAgent is ignored; PnP retries only throttling answers (HTTP 429 and 503),
            // doubles the delay after each attempt and rethrows other errors at once.
            for (var attempt = 0; ; attempt++)
            {
                try { clientContext.ExecuteQuery(); return; }
                catch (System.Net.WebException) when (attempt < retryCount) { System.Threading.Thread.Sleep(delay); }
            }
        }

        public static bool WebExistsFullUrl(this ClientRuntimeContext context, string webFullUrl) => Store.Exists(webFullUrl);

        /// <summary>The bearer token the context sends: what its ExecutingWebRequest handlers put in the Authorization header.</summary>
        public static string GetAccessToken(this ClientRuntimeContext clientContext)
        {
            var header = clientContext.RaiseExecutingWebRequest().Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7) : header;
        }

        public static IList<SiteEntity> GetSiteCollections(this Tenant tenant) =>
            Store.OnHost(tenant.Host).Select(s => new SiteEntity { Title = s.RootWeb.Title, Url = s.Url }).ToList();

        /// <summary>The master page gallery item of a page layout, by its file name (".aspx" may be left off).</summary>
        public static ListItem GetPageLayoutListItemByName(this Web web, string pageLayoutName)
        {
            var name = pageLayoutName.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) ? pageLayoutName : pageLayoutName + ".aspx";
            var gallery = web.SiteColl.RootWeb.GetCatalog((int)ListTemplateType.MasterPageCatalog);
            return gallery.Items.FirstOrDefault(i => i.FileObj != null && (string.Equals(i.FileObj.Name, name, StringComparison.OrdinalIgnoreCase)
                || i.FileObj.ServerRelativeUrl.EndsWith("/" + name.TrimStart('/'), StringComparison.OrdinalIgnoreCase)));
        }

        public static bool GroupExists(this Web web, string groupName) => web.SiteColl.Groups.Any(g => string.Equals(g.Title, groupName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The group is added to the site collection at once and updateAndExecuteQuery is ignored,
        /// whereas PnP with false leaves the change pending until the caller executes the context.
        /// </summary>
        public static Group AddGroup(this Web web, string groupName, string groupDescription, bool groupIsOwner, bool updateAndExecuteQuery = true, bool onlyAllowMembersViewMembership = true)
        {
            var g = web.SiteColl.AddGroup(groupName);
            g.Description = groupDescription;
            g.OnlyAllowMembersViewMembership = onlyAllowMembersViewMembership;
            g.OwnerId = groupIsOwner ? g.Id : web.SiteColl.Current.Id;
            return g;
        }

        public static ClientSidePage AddClientSidePage(this Web web, string pageName = "", bool alreadyPersist = false)
        {
            var page = new ClientSidePage(web) { PageName = pageName };
            if (alreadyPersist) page.Save();
            return page;
        }
    }

    public static class FieldAndContentTypeExtensions
    {
        public static Field GetFieldByName(this FieldCollection fields, string internalName) => fields.FirstOrDefault(f => string.Equals(f.InternalName, internalName, StringComparison.OrdinalIgnoreCase));

        public static ContentType GetContentTypeByName(this Web web, string name, bool searchInSiteHierarchy = false) =>
            (searchInSiteHierarchy ? web.AllContentTypes() : web.ContentTypeList).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public static bool ContentTypeExistsByName(this Web web, string contentTypeName, bool searchInSiteHierarchy = false) => web.GetContentTypeByName(contentTypeName, searchInSiteHierarchy) != null;

        public static ContentType CreateContentType(this Web web, string name, string id, string group) =>
            web.ContentTypes.Add(new ContentTypeCreationInformation { Name = name, Id = id, Group = group });

        /// <summary>Makes the list's copy of a content type (matched by id, parent id or name) the first, default one.</summary>
        public static void SetDefaultContentTypeToList(this List list, ContentType contentType)
        {
            var ct = list.ContentTypeList.FirstOrDefault(c => c.StringId == contentType.StringId || c.StringId.StartsWith(contentType.StringId + "00") || c.Name == contentType.Name);
            if (ct == null) return;
            list.ContentTypeList.Remove(ct);
            list.ContentTypeList.Insert(0, ct);
        }
    }

    public static class ListExtensions
    {
        public static string GetWebRelativeUrl(this List list) => list.Root.ServerRelativeUrl.Substring(list.Web.Prefix.Length).Trim('/');

        public static List GetListByTitle(this Web web, string listTitle) => web.ListList.FirstOrDefault(l => string.Equals(l.Title, listTitle, StringComparison.OrdinalIgnoreCase));

        public static bool ListExists(this Web web, string listTitle) => web.GetListByTitle(listTitle) != null;

        public static void AddPermissionLevelToGroup(this SecurableObject securableObject, string groupName, RoleType permissionLevel, bool removeExistingPermissionLevels = false)
        {
            var group = securableObject.SiteColl.Groups.FirstOrDefault(g => string.Equals(g.Title, groupName, StringComparison.OrdinalIgnoreCase));
            if (group == null) { ClientRuntimeContext.Fail("Group cannot be found."); return; }
            Grant(securableObject, group, permissionLevel, removeExistingPermissionLevels);
        }

        public static void AddPermissionLevelToUser(this SecurableObject securableObject, string loginName, RoleType permissionLevel, bool removeExistingPermissionLevels = false) =>
            Grant(securableObject, securableObject.SiteColl.EnsureUser(loginName), permissionLevel, removeExistingPermissionLevels);

        static void Grant(SecurableObject on, Principal who, RoleType level, bool replace)
        {
            on.BreakRoleInheritance(true, false);
            var ra = on.Assignments.FirstOrDefault(a => a.PrincipalId == who.Id);
            if (ra == null) on.Assignments.Add(ra = new RoleAssignment(on.SiteColl, who.Id));
            if (replace) ra.Bindings.Clear();
            var rd = on.SiteColl.RoleDefs.First(r => r.RoleTypeKind == level);
            if (!ra.Bindings.Contains(rd)) ra.Bindings.Add(rd);
        }
    }
}

namespace OfficeDevPnP.Core.Entities
{
    public class SiteEntity
    {
        public string Title { get; set; }
        public string Url { get; set; }
    }
}

namespace OfficeDevPnP.Core.Enums
{
    public enum AppCatalogScope { Tenant = 0, SiteCollection = 1 }
}

namespace OfficeDevPnP.Core.ALM
{
    using Microsoft.SharePoint.Client;
    using OfficeDevPnP.Core.Enums;

    public class AppMetadata
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>Apps are the packages in the site collection's app catalog library ("AppCatalog"); installing one records it in the site's properties.</summary>
    public class AppManager
    {
        readonly ClientContext context;
        public AppManager(ClientContext context) { this.context = context; }

        internal static IEnumerable<(Guid id, string title, ListItem item)> Catalog(Site site) =>
            site.RootWeb.ListList.Where(l => l.BaseTemplate == 336 || l.Title == "AppCatalog").SelectMany(l => l.Items).Where(i => i.FileObj != null)
                .Select(i => (i["GUID"] is Guid g ? g : Guid.Empty, (i["Title"] as string) is string t && t.Length > 0 ? t : System.IO.Path.GetFileNameWithoutExtension(i.FileObj.Name), i));

        internal static List<Guid> Installed(Web web) =>
            (web.Properties.TryGetValue("PnPInstalledApps", out var v) ? (string)v : "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

        /// <summary>
        /// The scope argument is ignored and only the current site collection's catalog library is
        /// read, whereas PnP's AppManager queries the tenant or the site collection app catalog as
        /// the scope says.
        /// </summary>
        public List<AppMetadata> GetAvailable(AppCatalogScope scope = AppCatalogScope.Tenant) =>
            Catalog(context.Site).Select(a => new AppMetadata { Id = a.id, Title = a.title }).ToList();

        /// <summary>
        /// Installing only records the id in the web's PnPInstalledApps property and ignores scope;
        /// PnP asks the server to install the package on the web.
        /// </summary>
        public bool Install(Guid id, AppCatalogScope scope = AppCatalogScope.Tenant)
        {
            if (!Catalog(context.Site).Any(a => a.id == id)) throw new Exception("App not found in the app catalog.");
            var installed = Installed(context.Web);
            if (!installed.Contains(id)) installed.Add(id);
            context.Web.Properties["PnPInstalledApps"] = string.Join(";", installed);
            return true;
        }
    }
}

namespace OfficeDevPnP.Core.Pages
{
    using Microsoft.SharePoint.Client;
    using OfficeDevPnP.Core.ALM;

    public enum CanvasSectionTemplate { OneColumn = 0, TwoColumn = 1, TwoColumnLeft = 2, TwoColumnRight = 3, ThreeColumn = 4 }

    public class CanvasSection
    {
        internal CanvasSection(CanvasSectionTemplate template, float order)
        {
            Template = template; Order = order;
            var n = template == CanvasSectionTemplate.OneColumn ? 1 : template == CanvasSectionTemplate.ThreeColumn ? 3 : 2;
            Columns = Enumerable.Range(0, n).Select(i => new CanvasColumn { Section = this, Order = i }).ToList();
        }
        public CanvasSectionTemplate Template { get; }
        public float Order { get; }
        public List<CanvasColumn> Columns { get; }
    }

    public class CanvasColumn
    {
        internal CanvasSection Section { get; set; }
        public int Order { get; internal set; }
    }

    public class CanvasControl
    {
        public CanvasColumn Column { get; internal set; }
        public int Order { get; internal set; }
        public Type Type => GetType();
    }

    public class ClientSideComponent
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ClientSideWebPart : CanvasControl
    {
        public ClientSideWebPart() { }
        public ClientSideWebPart(ClientSideComponent component) { Component = component; }
        internal ClientSideComponent Component { get; set; }
        public JObject Properties { get; private set; } = new JObject();
        public string PropertiesJson { get => Properties.ToString(Formatting.None); set => Properties = JObject.Parse(value ?? "{}"); }
    }

    /// <summary>A modern page: a file in the web's Site Pages library whose content is the page canvas as JSON.</summary>
    public class ClientSidePage
    {
        readonly Web web;
        internal ClientSidePage(Web web) { this.web = web; }

        public string PageName { get; set; }
        public List<CanvasSection> Sections { get; } = new List<CanvasSection>();
        public List<CanvasControl> Controls { get; } = new List<CanvasControl>();
        bool CommentsDisabled, HeaderRemoved;

        public void AddSection(CanvasSectionTemplate sectionTemplate, float order)
        {
            Sections.Add(new CanvasSection(sectionTemplate, order));
            Sections.Sort((a, b) => a.Order.CompareTo(b.Order));
        }

        public void AddControl(CanvasControl control, CanvasColumn column, int order)
        {
            control.Column = column; control.Order = order;
            Controls.Add(control);
        }

        public void DisableComments() => CommentsDisabled = true;
        public void RemovePageHeader() => HeaderRemoved = true;

        /// <summary>The client-side components that the packages installed on the web declare, by their title: an .sppkg is a zip whose ClientSideAssets/*manifest.json files each declare one component.</summary>
        public IEnumerable<ClientSideComponent> AvailableClientSideComponents(string name = null) =>
            AppManager.Catalog(web.SiteColl).Where(a => AppManager.Installed(web).Contains(a.id)).SelectMany(a => Declared(a.item.FileObj.Content))
                .Where(c => name == null || c.Name == name).ToList();

        /// <summary>
        /// Components come only from manifests inside installed packages, so the built-in web parts
        /// that PnP's AvailableClientSideComponents gets from the server are never listed here.
        /// </summary>
        static List<ClientSideComponent> Declared(byte[] package)
        {
            using (var zip = new ZipArchive(new System.IO.MemoryStream(package)))
                return zip.Entries.Where(e => e.FullName.StartsWith("ClientSideAssets/") && e.Name.EndsWith("manifest.json"))
                    .Select(e => { using (var r = new System.IO.StreamReader(e.Open())) return JObject.Parse(r.ReadToEnd()); })
                    .Select(m => new ClientSideComponent { Id = (string)m["id"], Name = (string)m["preconfiguredEntries"]?[0]?["title"]?["default"] ?? (string)m["alias"] }).ToList();
        }

        static List SitePages(Web web) => web.ListList.FirstOrDefault(l => l.BaseTemplate == 119) ?? web.Lists.Add(new ListCreationInformation { Title = "Site Pages", TemplateType = 119, Url = "SitePages" });
        static string FileName(string name) => name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) ? name : name + ".aspx";

        /// <summary>
        /// The canvas is written as JSON in the file body, while PnP stores the page canvas as HTML
        /// in the page item's CanvasContent1 field, so Load can read back only pages that this Save
        /// wrote.
        /// </summary>
        public void Save(string pageName = null)
        {
            PageName = pageName ?? PageName;
            var canvas = new JObject
            {
                ["CommentsDisabled"] = CommentsDisabled, ["HeaderRemoved"] = HeaderRemoved,
                ["Sections"] = new JArray(Sections.Select(s => new JObject { ["Template"] = s.Template.ToString(), ["Order"] = s.Order })),
                ["Controls"] = new JArray(Controls.OfType<ClientSideWebPart>().Select(c => new JObject
                {
                    ["Section"] = Sections.IndexOf(c.Column.Section), ["Column"] = c.Column.Order, ["Order"] = c.Order,
                    ["ComponentId"] = c.Component?.Id, ["ComponentName"] = c.Component?.Name, ["Properties"] = c.Properties
                }))
            };
            var file = SitePages(web).Root.AddFile(FileName(PageName), Encoding.UTF8.GetBytes(canvas.ToString(Formatting.None)), true);
            if (file.Item != null && file.Item["Title"] == null) { file.Item["Title"] = System.IO.Path.GetFileNameWithoutExtension(PageName); file.Item.Update(); }
        }

        public static ClientSidePage Load(ClientRuntimeContext cc, string pageName)
        {
            var web = ((ClientContext)cc).Web;
            var file = SitePages(web).Root.FileList.FirstOrDefault(f => string.Equals(f.Name, FileName(pageName), StringComparison.OrdinalIgnoreCase));
            if (file == null) throw new ArgumentException($"Page {pageName} does not exist in the Site Pages library.");
            var canvas = JObject.Parse(Encoding.UTF8.GetString(file.Content));
            var page = new ClientSidePage(web) { PageName = pageName, CommentsDisabled = (bool)canvas["CommentsDisabled"], HeaderRemoved = (bool)canvas["HeaderRemoved"] };
            foreach (var s in canvas["Sections"]) page.AddSection((CanvasSectionTemplate)Enum.Parse(typeof(CanvasSectionTemplate), (string)s["Template"]), (float)s["Order"]);
            foreach (var c in canvas["Controls"])
                page.AddControl(new ClientSideWebPart(new ClientSideComponent { Id = (string)c["ComponentId"], Name = (string)c["ComponentName"] }) { PropertiesJson = c["Properties"].ToString() },
                    page.Sections[(int)c["Section"]].Columns[(int)c["Column"]], (int)c["Order"]);
            return page;
        }
    }
}

namespace OfficeDevPnP.Core
{
    /// <summary>Namespaces of PnP that are imported but none of whose types are used.</summary>
    static class Unused { }
}
namespace OfficeDevPnP.Core.AppModelExtensions { static class Unused { } }
namespace OfficeDevPnP.Core.Diagnostics { static class Unused { } }
namespace OfficeDevPnP.Core.Entities.SearchModel { static class Unused { } }
namespace OfficeDevPnP.Core.Framework.ChangeTracking { static class Unused { } }
namespace OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers { static class Unused { } }
namespace OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers.TokenDefinitions { static class Unused { } }
namespace OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml { static class Unused { } }
namespace OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml.Publishing { static class Unused { } }
namespace OfficeDevPnP.Core.Framework.TimerJobs { static class Unused { } }
namespace OfficeDevPnP.Core.Utilities { static class Unused { } }
