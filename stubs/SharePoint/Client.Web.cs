// Stand-in for SharePoint CSOM / PnP written for this project: site collections, webs, lists, users, groups and permissions, held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A site collection: its webs, users, groups, role definitions and admins.</summary>
    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class Site : ClientObject
    {
        ClientContext home;
        internal Site() { }
        internal Site(string url)
        {
            Url = url.TrimEnd('/');
            Id = Guid.NewGuid();
            RootWeb = new Web(this, null, Url, "");
            foreach (var rt in new[] { RoleType.Reader, RoleType.Contributor, RoleType.Editor, RoleType.WebDesigner, RoleType.Administrator })
                RoleDefs.Add(new RoleDefinition(this, rt));
            Admins.Add(Store.SystemLogin);
            var system = EnsureUser(Store.SystemLogin);
            system.Title = "System Account";
            foreach (var (suffix, role) in new[] { (" Owners", RoleType.Administrator), (" Members", RoleType.Editor), (" Visitors", RoleType.Reader) })
            {
                var g = AddGroup(RootWeb.Title + suffix);
                g.Owner = system;
                RootWeb.Assignments.Add(new RoleAssignment(this, g.Id, RoleDefs.First(r => r.RoleTypeKind == role)));
            }
        }

        [JsonProperty] public Guid Id { get; internal set; }
        [JsonProperty] public string Url { get; internal set; }
        [JsonProperty] public Web RootWeb { get; internal set; }
        public string ServerRelativeUrl => new Uri(Url).AbsolutePath;
        internal override Site SiteRef => this;
        internal ClientContext Home => home ??= new ClientContext(this);

        [JsonProperty] internal List<User> Users = new List<User>();
        [JsonProperty] internal List<Group> Groups = new List<Group>();
        [JsonProperty] internal List<RoleDefinition> RoleDefs = new List<RoleDefinition>();
        [JsonProperty] internal List<string> Admins = new List<string>();
        [JsonProperty] internal int NextPrincipalId = 1;

        public Web OpenWeb(string strUrl) => AllWebs().FirstOrDefault(w => string.Equals(w.Prefix, strUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) ?? Missing("Web not found.", new Web(this, RootWeb, Url + "/_missing", ""));
        public Web OpenWebById(Guid gWebId) => AllWebs().FirstOrDefault(w => w.Id == gWebId) ?? Missing("Web not found.", new Web(this, RootWeb, Url + "/_missing", ""));

        internal IEnumerable<Web> AllWebs()
        {
            var stack = new Stack<Web>(new[] { RootWeb });
            while (stack.Count > 0) { var w = stack.Pop(); yield return w; foreach (var c in w.SubWebs) stack.Push(c); }
        }

        /// <summary>What a lookup of a missing object gives: a detached stand-in, and an error for the next ExecuteQuery.</summary>
        internal static T Missing<T>(string message, T placeholder) where T : ClientObject
        {
            ClientRuntimeContext.Fail(message);
            placeholder.ServerObjectIsNull = true;
            return placeholder;
        }

        internal string Login(string login)
        {
            // Claims logins and plain logins name the same account: i:0#.f|membership|a@b is a@b.
            var i = login?.LastIndexOf('|') ?? -1;
            return (i >= 0 ? login.Substring(i + 1) : login ?? "").ToLowerInvariant();
        }

        internal User FindUser(string loginOrEmail)
        {
            var key = Login(loginOrEmail);
            return Users.FirstOrDefault(u => Login(u.LoginName) == key || string.Equals(u.Email, loginOrEmail, StringComparison.OrdinalIgnoreCase));
        }

        internal User EnsureUser(string login)
        {
            var u = FindUser(login);
            if (u != null) return u;
            var name = Login(login);
            u = new User(this) { Id = NextPrincipalId++, LoginName = login, Title = name.Split('@')[0].Split('\\').Last(), Email = name.Contains("@") ? name : "" };
            Users.Add(u);
            return u;
        }

        internal Group AddGroup(string title)
        {
            var g = new Group(this) { Id = NextPrincipalId++, Title = title, LoginName = title };
            Groups.Add(g);
            return g;
        }

        internal Principal Principal(int id) => (Principal)Users.FirstOrDefault(u => u.Id == id) ?? Groups.FirstOrDefault(g => g.Id == id);

        /// <summary>The user the thread's context acts as; the first user other than the system account to act on a site becomes its owner (a site admin).</summary>
        internal User Current
        {
            get
            {
                var user = EnsureUser(ClientRuntimeContext.Active is ClientContext c && c.Site == this ? c.LoginName : Store.SystemLogin);
                if (Admins.Count == 1 && user.LoginName != Store.SystemLogin) user.IsSiteAdmin = true;
                return user;
            }
        }

        /// <summary>What a login may do on an object: its own or its nearest parent's role assignments, for the user and its groups; site admins may do all.</summary>
        internal BasePermissions Effective(string login, SecurableObject on)
        {
            var user = FindUser(login);
            if (user == null) return new BasePermissions();
            if (user.IsSiteAdmin) return BasePermissions.Full;
            while (!on.HasUniqueRoleAssignments && on.ParentSecurable != null) on = on.ParentSecurable;
            var result = new BasePermissions();
            foreach (var ra in on.Assignments)
                if (ra.PrincipalId == user.Id || Groups.Any(g => g.Id == ra.PrincipalId && g.MemberIds.Contains(user.Id)))
                    foreach (var rd in ra.Bindings) result.Mask |= rd.BasePermissions.Mask;
            return result;
        }
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class SecurableObject : ClientObject
    {
        [JsonProperty] internal Site SiteColl;
        [JsonProperty] internal bool Unique;
        [JsonProperty] internal List<RoleAssignment> Assignments = new List<RoleAssignment>();
        internal override Site SiteRef => SiteColl;
        internal virtual SecurableObject ParentSecurable => null;
        public bool HasUniqueRoleAssignments => Unique || ParentSecurable == null;
        public RoleAssignmentCollection RoleAssignments => new RoleAssignmentCollection(this);
        public BasePermissions EffectiveBasePermissions => SiteColl.Effective(SiteColl.Current.LoginName, this);
        public ClientResult<BasePermissions> GetUserEffectivePermissions(string userName) => new ClientResult<BasePermissions>(SiteColl.Effective(userName, this));

        /// <summary>
        /// clearSubscopes is ignored here, so child objects that already have their own assignments
        /// keep them; SharePoint resets those children to inherit when it is true.
        /// </summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            if (HasUniqueRoleAssignments) return;
            var from = ParentSecurable;
            while (!from.HasUniqueRoleAssignments) from = from.ParentSecurable;
            Unique = true;
            Assignments = copyRoleAssignments ? from.Assignments.Select(a => new RoleAssignment(SiteColl, a.PrincipalId, a.Bindings.ToArray())).ToList() : new List<RoleAssignment>();
        }

        public void ResetRoleInheritance()
        {
            if (ParentSecurable == null) return;
            Unique = false;
            Assignments = new List<RoleAssignment>();
        }
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public partial class Web : SecurableObject
    {
        internal Web() { }
        internal Web(Site site, Web parent, string url, string template)
        {
            SiteColl = site; ParentWeb = parent; Url = url.TrimEnd('/'); WebTemplate = template;
            Id = Guid.NewGuid();
            Title = Url.Split('/').Last();
            MasterUrl = CustomMasterUrl = Prefix + "/_catalogs/masterpage/seattle.master";
            FieldList = new List<Field>();
            if (parent == null) foreach (var ct in ContentType.BuiltIn()) { ct.SiteColl = site; ct.Web = this; ContentTypeList.Add(ct); }
        }

        [JsonProperty] public Guid Id { get; internal set; }
        [JsonProperty] public string Title { get; set; }
        [JsonProperty] public string Description { get; set; }
        [JsonProperty] public string Url { get; internal set; }
        [JsonProperty] public string WebTemplate { get; internal set; }
        [JsonProperty] public Guid AppInstanceId { get; internal set; }
        [JsonProperty] public string MasterUrl { get; set; }
        [JsonProperty] public string CustomMasterUrl { get; set; }
        [JsonProperty] internal int Language = 1033;
        /// <summary>
        /// Only the web's single Language value, where SharePoint lists every UI language enabled
        /// on the web.
        /// </summary>
        public IEnumerable<int> SupportedUILanguageIds => new[] { Language };
        [JsonProperty] internal Web ParentWeb;
        [JsonProperty] internal List<Web> SubWebs = new List<Web>();
        [JsonProperty] internal List<List> ListList = new List<List>();
        [JsonProperty] internal List<Field> FieldList = new List<Field>();
        [JsonProperty] internal List<ContentType> ContentTypeList = new List<ContentType>();
        [JsonProperty] internal Dictionary<string, object> Properties = new Dictionary<string, object>();

        internal override SecurableObject ParentSecurable => ParentWeb;
        public string ServerRelativeUrl
        {
            get => new Uri(Url).AbsolutePath.TrimEnd('/') is var p && p.Length == 0 ? "/" : new Uri(Url).AbsolutePath.TrimEnd('/');
            set => Url = new Uri(new Uri(Url), value).ToString().TrimEnd('/');
        }
        internal string Prefix => ServerRelativeUrl.TrimEnd('/');
        public PropertyValues AllProperties => new PropertyValues(Properties);
        public ListCollection Lists => new ListCollection(this);
        public FieldCollection Fields => new FieldCollection(SiteColl, this, null, FieldList);
        public FieldCollection AvailableFields => new FieldCollection(SiteColl, this, null, null);
        internal IEnumerable<Field> AllFields() => ParentWeb == null ? FieldList : FieldList.Concat(ParentWeb.AllFields());
        public ContentTypeCollection ContentTypes => new ContentTypeCollection(this, null);
        internal IEnumerable<ContentType> AllContentTypes() => ParentWeb == null ? ContentTypeList : ContentTypeList.Concat(ParentWeb.AllContentTypes());
        public User CurrentUser => SiteColl.Current;
        public UserCollection SiteUsers => new UserCollection(SiteColl, () => SiteColl.Users, null);
        public GroupCollection SiteGroups => new GroupCollection(SiteColl, () => SiteColl.Groups);
        public RoleDefinitionCollection RoleDefinitions => new RoleDefinitionCollection(SiteColl);
        /// <summary>
        /// Picked by title suffix among all the site's groups, not from the web's recorded group
        /// associations as in SharePoint; the owner group below is found the same way.
        /// </summary>
        public Group AssociatedVisitorGroup => SiteColl.Groups.FirstOrDefault(g => g.Title.EndsWith(" Visitors"));
        public Group AssociatedOwnerGroup => SiteColl.Groups.FirstOrDefault(g => g.Title.EndsWith(" Owners"));
        public RegionalSettings RegionalSettings { get; } = new RegionalSettings();
        public List SiteUserInfoList => UserInfo();
        [JsonProperty] internal Folder RootFolderObj;
        public Folder RootFolder => RootFolderObj ??= new Folder(this, null, ServerRelativeUrl) { Exists = true, WelcomePage = "default.aspx" };

        /// <summary>
        /// Any login string yields a user, added on first use with a title and email taken from the
        /// login; SharePoint resolves the name and fails for an account it cannot find.
        /// </summary>
        public User EnsureUser(string logonName) => SiteColl.EnsureUser(logonName);
        /// <summary>
        /// Does nothing, because setters here change the store at once, so there is no queued
        /// change for Update to send as there is in CSOM.
        /// </summary>
        public void Update() { }
        public List GetListById(Guid guid) => ListList.FirstOrDefault(l => l.Id == guid) ?? Site.Missing("List does not exist.", List.Detached(this, guid.ToString()));

        public List GetCatalog(int typeCatalog)
        {
            var l = ListList.FirstOrDefault(x => x.BaseTemplate == typeCatalog);
            if (l != null) return l;
            var name = typeCatalog == (int)ListTemplateType.MasterPageCatalog ? "masterpage" : typeCatalog == 113 ? "wp" : typeCatalog.ToString();
            l = Lists.Add(new ListCreationInformation { Title = typeCatalog == (int)ListTemplateType.MasterPageCatalog ? "Master Page Gallery" : typeCatalog == 113 ? "Web Part Gallery" : "Catalog " + name, TemplateType = typeCatalog, Url = "_catalogs/" + name });
            // The master page gallery of a publishing site holds page layouts.
            if (typeCatalog == (int)ListTemplateType.MasterPageCatalog) l.ContentTypes.AddExistingContentType(SiteColl.RootWeb.ContentTypeList.First(c => c.Name == "Page Layout"));
            return l;
        }

        List UserInfo() => ListList.FirstOrDefault(l => l.BaseTemplate == 112) ?? Lists.Add(new ListCreationInformation { Title = "User Information List", TemplateType = 112, Url = "_catalogs/users" });

        /// <summary>
        /// The query's filters are ignored: direct subwebs are kept only when the current user has
        /// ViewListItems on them.
        /// </summary>
        public WebCollection GetSubwebsForCurrentUser(SubwebQuery query)
        {
            var me = SiteColl.Current.LoginName;
            return new WebCollection(SiteColl, () => SubWebs.Where(w => w.SiteColl.Effective(me, w).Has(PermissionKind.ViewListItems)));
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            var url = Store.Path(serverRelativeUrl);
            var slash = url.LastIndexOf('/');
            var folder = slash < 0 ? null : FindFolder(url.Substring(0, slash));
            var file = folder?.FileList.FirstOrDefault(f => string.Equals(f.Name, url.Substring(slash + 1), StringComparison.OrdinalIgnoreCase));
            return file ?? new File { FolderAt = folder, Name = url.Substring(slash + 1), Exists = false, SiteColl = SiteColl };
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            var url = Store.Path(serverRelativeUrl);
            return FindFolder(url) ?? new Folder(this, null, url) { Exists = false };
        }

        internal Folder FindFolder(string url)
        {
            url = Store.Path(url).TrimEnd('/');
            if (string.Equals(url, Prefix, StringComparison.OrdinalIgnoreCase)) return RootFolder;
            foreach (var l in ListList)
            {
                var root = l.Root;
                if (string.Equals(root.ServerRelativeUrl, url, StringComparison.OrdinalIgnoreCase)) return root;
                if (url.StartsWith(root.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
                {
                    var f = root;
                    foreach (var part in url.Substring(root.ServerRelativeUrl.Length + 1).Split('/'))
                        if ((f = f.FolderList.FirstOrDefault(x => string.Equals(x.Name, part, StringComparison.OrdinalIgnoreCase))) == null) break;
                    if (f != null) return f;
                }
            }
            return SubWebs.Select(w => w.FindFolder(url)).FirstOrDefault(f => f != null);
        }

        /// <summary>Grants access to a document or a web: each person picked gets the role given by "role:1073741826" (read) or "role:1073741827" (edit), or joins the group named.</summary>
        public static SharingResult ShareObject(ClientRuntimeContext context, string url, string peoplePickerInput, string roleValue, int groupId, bool propagateAcl, bool sendEmail, bool includeAnonymousLinkInEmail, string emailSubject, string emailBody, bool useSimplifiedRoles)
        {
            var site = ((ClientContext)context).Site;
            var web = site.AllWebs().FirstOrDefault(w => string.Equals(w.Url, url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            SecurableObject target = web;
            if (web == null)
            {
                var path = Store.Path(url);
                var file = site.AllWebs().Select(w => w.GetFileByServerRelativeUrl(path)).FirstOrDefault(f => f.Exists);
                if (file == null) return new SharingResult { StatusCode = SharingOperationStatusCode.ObjectNotSupported };
                target = file.ListItemAllFields;
            }
            // propagateAcl, sendEmail, includeAnonymousLinkInEmail, emailSubject, emailBody and
            // useSimplifiedRoles are ignored and no mail is sent; peoplePickerInput must be a JSON
            // array whose entries carry a Key holding a login.
            var people = Newtonsoft.Json.Linq.JArray.Parse(peoplePickerInput);
            var role = roleValue != null && roleValue.EndsWith("3") ? RoleType.Editor : RoleType.Reader;
            target.BreakRoleInheritance(true, false);
            foreach (var p in people)
            {
                var user = site.EnsureUser((string)p["Key"]);
                var group = site.Groups.FirstOrDefault(g => g.Id == groupId);
                if (group != null) { if (!group.MemberIds.Contains(user.Id)) group.MemberIds.Add(user.Id); }
                else target.Assignments.Add(new RoleAssignment(site, user.Id, site.RoleDefs.First(r => r.RoleTypeKind == role)));
            }
            return new SharingResult { StatusCode = SharingOperationStatusCode.CompletedSuccessfully };
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(Site site, Func<IEnumerable<Web>> source) : base(site, source) { }
    }

    /// <summary>
    /// Carries no settings, unlike the CSOM class with its template and configuration filters.
    /// </summary>
    public class SubwebQuery { }

    public class PropertyValues : ClientObject
    {
        internal PropertyValues(Dictionary<string, object> values) { FieldValues = values; }
        public Dictionary<string, object> FieldValues { get; }
        public object this[string fieldName] { get => FieldValues.TryGetValue(fieldName, out var v) ? v : null; set => FieldValues[fieldName] = value; }
    }

    public class RegionalSettings : ClientObject
    {
        public TimeZone TimeZone { get; } = new TimeZone();
    }

    /// <summary>The web's time zone: the machine's local zone.</summary>
    public class TimeZone : ClientObject
    {
        public string Description => TimeZoneInfo.Local.DisplayName;
        /// <summary>
        /// Bias comes from the local zone's base offset, so UTC+01:00 gives -60. StandardBias is
        /// fixed at 0, and DaylightBias at -60 whenever the zone has daylight saving, whatever that
        /// zone's real rules are.
        /// </summary>
        public TimeZoneInformation Information => new TimeZoneInformation
        {
            Bias = -(int)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes,
            StandardBias = 0,
            DaylightBias = TimeZoneInfo.Local.SupportsDaylightSavingTime ? -60 : 0
        };
    }

    public class TimeZoneInformation
    {
        public int Bias { get; set; }
        public int DaylightBias { get; set; }
        public int StandardBias { get; set; }
    }

    // ---- principals and permissions ----

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class Principal : ClientObject
    {
        [JsonProperty] internal Site SiteColl;
        internal override Site SiteRef => SiteColl;
        [JsonProperty] public int Id { get; internal set; }
        [JsonProperty] public string LoginName { get; internal set; }
        [JsonProperty] public string Title { get; set; }
        public virtual PrincipalType PrincipalType => PrincipalType.User;
    }

    public class User : Principal
    {
        internal User() { }
        internal User(Site site) { SiteColl = site; }
        [JsonProperty] public string Email { get; set; }
        public bool IsSiteAdmin
        {
            get => SiteColl.Admins.Any(a => SiteColl.Login(a) == SiteColl.Login(LoginName));
            set { SiteColl.Admins.RemoveAll(a => SiteColl.Login(a) == SiteColl.Login(LoginName)); if (value) SiteColl.Admins.Add(LoginName); }
        }
        public UserIdInfo UserId => new UserIdInfo { NameId = SiteColl.Login(LoginName) };
        public GroupCollection Groups => new GroupCollection(SiteColl, () => SiteColl.Groups.Where(g => g.MemberIds.Contains(Id)));
        /// <summary>
        /// Empty, for the same reason as Web.Update.
        /// </summary>
        public void Update() { }
    }

    public class UserIdInfo
    {
        internal string NameId;
    }

    public class Group : Principal
    {
        internal Group() { }
        internal Group(Site site) { SiteColl = site; }
        public override PrincipalType PrincipalType => PrincipalType.SharePointGroup;
        [JsonProperty] public string Description { get; set; }
        [JsonProperty] internal List<int> MemberIds = new List<int>();
        [JsonProperty] internal int OwnerId;
        [JsonProperty] public bool OnlyAllowMembersViewMembership { get; set; } = true;
        public Principal Owner { get => SiteColl.Principal(OwnerId); set => OwnerId = value.Id; }
        public bool CanCurrentUserViewMembership
        {
            get
            {
                var me = SiteColl.Current;
                return !OnlyAllowMembersViewMembership || me.IsSiteAdmin || MemberIds.Contains(me.Id) || OwnerId == me.Id;
            }
        }
        public UserCollection Users => new UserCollection(SiteColl, () => SiteColl.Users.Where(u => MemberIds.Contains(u.Id)), this);
        /// <summary>
        /// Empty, for the same reason as Web.Update.
        /// </summary>
        public void Update() { }
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        readonly Group group;
        internal UserCollection(Site site, Func<IEnumerable<User>> source, Group group) : base(site, source) { this.group = group; }
        public User AddUser(User user) { if (group != null && !group.MemberIds.Contains(user.Id)) group.MemberIds.Add(user.Id); return user; }
        public User GetByEmail(string emailAddress) => this.FirstOrDefault(u => string.Equals(u.Email, emailAddress, StringComparison.OrdinalIgnoreCase)) ?? Site.Missing("User cannot be found.", new User(SiteColl));
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        internal GroupCollection(Site site, Func<IEnumerable<Group>> source) : base(site, source) { }
        public Group GetByName(string name) => this.FirstOrDefault(g => string.Equals(g.Title, name, StringComparison.OrdinalIgnoreCase)) ?? Site.Missing("Group cannot be found.", new Group(SiteColl));
    }

    public enum RoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }

    public enum PermissionKind
    {
        ViewListItems = 1, AddListItems = 2, EditListItems = 3, DeleteListItems = 4, OpenItems = 6, ViewVersions = 7, DeleteVersions = 8,
        ManageLists = 12, AddAndCustomizePages = 19, ManagePermissions = 26, BrowseUserInfo = 28, ManageWeb = 31
    }

    public class BasePermissions
    {
        [JsonProperty] internal ulong Mask;
        internal static BasePermissions Full => new BasePermissions { Mask = ulong.MaxValue };
        internal static BasePermissions Of(params PermissionKind[] kinds) => new BasePermissions { Mask = kinds.Aggregate(0UL, (m, k) => m | 1UL << ((int)k - 1)) };
        public bool Has(PermissionKind perm) => (Mask & 1UL << ((int)perm - 1)) != 0;
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class RoleDefinition : ClientObject
    {
        [JsonProperty] internal Site SiteColl;
        internal override Site SiteRef => SiteColl;
        internal RoleDefinition() { }
        internal RoleDefinition(Site site, RoleType type)
        {
            // Each role carries only a few permission kinds, so Read here lacks kinds such as Open
            // and ViewPages that SharePoint's Read role grants.
            SiteColl = site; RoleTypeKind = type; Id = 1073741824 + (int)type;
            var read = new[] { PermissionKind.ViewListItems, PermissionKind.OpenItems, PermissionKind.ViewVersions, PermissionKind.BrowseUserInfo };
            var contribute = read.Concat(new[] { PermissionKind.AddListItems, PermissionKind.EditListItems, PermissionKind.DeleteListItems, PermissionKind.DeleteVersions }).ToArray();
            switch (type)
            {
                case RoleType.Reader: Name = "Read"; BasePermissions = BasePermissions.Of(read); break;
                case RoleType.Contributor: Name = "Contribute"; BasePermissions = BasePermissions.Of(contribute); break;
                case RoleType.Editor: Name = "Edit"; BasePermissions = BasePermissions.Of(contribute.Concat(new[] { PermissionKind.ManageLists }).ToArray()); break;
                case RoleType.WebDesigner: Name = "Design"; BasePermissions = BasePermissions.Of(contribute.Concat(new[] { PermissionKind.ManageLists, PermissionKind.AddAndCustomizePages }).ToArray()); break;
                default: Name = "Full Control"; BasePermissions = BasePermissions.Full; break;
            }
        }
        [JsonProperty] internal int Id;
        [JsonProperty] public string Name { get; set; }
        [JsonProperty] public RoleType RoleTypeKind { get; internal set; }
        [JsonProperty] internal BasePermissions BasePermissions;
    }

    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
        internal RoleDefinitionCollection(Site site) : base(site, () => site.RoleDefs) { }
        public RoleDefinition GetByType(RoleType roleType) => SiteColl.RoleDefs.FirstOrDefault(r => r.RoleTypeKind == roleType) ?? Site.Missing("Role definition not found.", SiteColl.RoleDefs.First());
    }

    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        readonly List<RoleDefinition> items;
        internal RoleDefinitionBindingCollection(List<RoleDefinition> items) { this.items = items; Source = () => items; }
        public RoleDefinitionBindingCollection(ClientRuntimeContext context) : this(new List<RoleDefinition>()) { }
        public void Add(RoleDefinition roleDefinition) => items.Add(roleDefinition);
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class RoleAssignment : ClientObject
    {
        [JsonProperty] internal Site SiteColl;
        [JsonProperty] internal int PrincipalId;
        [JsonProperty] internal List<RoleDefinition> Bindings = new List<RoleDefinition>();
        internal override Site SiteRef => SiteColl;
        internal RoleAssignment() { }
        internal RoleAssignment(Site site, int principalId, params RoleDefinition[] roles) { SiteColl = site; PrincipalId = principalId; Bindings.AddRange(roles); }
        public Principal Member => SiteColl.Principal(PrincipalId);
        public RoleDefinitionBindingCollection RoleDefinitionBindings => new RoleDefinitionBindingCollection(Bindings);
    }

    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
        readonly SecurableObject target;
        internal RoleAssignmentCollection(SecurableObject target) : base(target.SiteColl, () => Inherited(target)) { this.target = target; }
        /// <summary>Grants the roles to the principal on an object with its own permissions.</summary>
        public RoleAssignment Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            // There is no check that the target has its own permissions. On an inheriting object
            // the assignment is stored but unused, since RoleAssignments and Effective read the
            // parent's list, and a later BreakRoleInheritance replaces it. SharePoint rejects
            // adding to an object that inherits.
            var assignment = new RoleAssignment(target.SiteColl, principal.Id, roleBindings.ToArray());
            target.Assignments.Add(assignment);
            return assignment;
        }
        static List<RoleAssignment> Inherited(SecurableObject o) { while (!o.HasUniqueRoleAssignments) o = o.ParentSecurable; return o.Assignments; }
    }

    public class SharingResult : ClientObject
    {
        public SharingOperationStatusCode StatusCode { get; internal set; }
    }

    public enum SharingOperationStatusCode { CompletedSuccessfully = 0, ObjectNotSupported = -6 }

    public class AppInstance : ClientObject
    {
        public Guid Id { get; internal set; }
        public string Title { get; internal set; }
    }

    public class AppCatalog
    {
        /// <summary>The add-in instances of a web: none are installed in this stand-in's webs unless the web carries an AppInstanceId.</summary>
        public static ClientObjectList<AppInstance> GetAppInstances(ClientRuntimeContext context, Web web) =>
            new ClientObjectList<AppInstance>(web.SiteColl, web.AppInstanceId == Guid.Empty ? new AppInstance[0] : new[] { new AppInstance { Id = web.AppInstanceId, Title = web.Title } });
    }
}
