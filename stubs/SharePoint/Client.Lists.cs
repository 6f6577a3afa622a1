// Stand-in for SharePoint CSOM / PnP written for this project: lists, list items and CAML queries over them, held in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Microsoft.SharePoint.Client
{
    public enum ListTemplateType
    {
        InvalidType = -1, GenericList = 100, DocumentLibrary = 101, DiscussionBoard = 108, WebPartCatalog = 113, MasterPageCatalog = 116, WorkflowHistory = 140, AssetLibrary = 851
    }

    public enum BaseType { GenericList = 0, DocumentLibrary = 1, DiscussionBoard = 3 }
    public enum DraftVisibilityType { Reader = 0, Author = 1, Approver = 2 }
    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public int TemplateType { get; set; }
        public Guid TemplateFeatureId { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class List : SecurableObject
    {
        [JsonProperty] public Guid Id { get; internal set; }
        [JsonProperty] public string Title { get; set; }
        [JsonProperty] public string Description { get; set; }
        [JsonProperty] public int BaseTemplate { get; internal set; }
        [JsonProperty] public bool Hidden { get; set; }
        [JsonProperty] public bool ContentTypesEnabled { get; set; }
        [JsonProperty] public bool EnableAttachments { get; set; } = true;
        [JsonProperty] public bool EnableVersioning { get; set; }
        [JsonProperty] public bool EnableMinorVersions { get; set; }
        [JsonProperty] public bool EnableModeration { get; set; }
        [JsonProperty] public bool ForceCheckout { get; set; }
        [JsonProperty] public bool NoCrawl { get; set; }
        [JsonProperty] public bool DefaultItemOpenUseListSetting { get; set; }
        [JsonProperty] public DraftVisibilityType DraftVersionVisibility { get; set; }
        [JsonProperty] public int MajorVersionLimit { get; set; }
        [JsonProperty] public int MajorWithMinorVersionsLimit { get; set; }
        [JsonProperty] internal Web Web;
        [JsonProperty] internal Folder Root;
        [JsonProperty] internal List<ListItem> Items = new List<ListItem>();
        [JsonProperty] internal List<Field> FieldList = new List<Field>();
        [JsonProperty] internal List<ContentType> ContentTypeList = new List<ContentType>();
        [JsonProperty] internal List<string> DefaultViewFields = new List<string>();
        [JsonProperty] internal int NextId = 1;

        internal override SecurableObject ParentSecurable => Web;
        internal bool IsLibrary => BaseType == BaseType.DocumentLibrary;
        public BaseType BaseType => BaseTemplate == 108 ? BaseType.DiscussionBoard
            : new[] { 101, 109, 110, 111, 113, 114, 115, 116, 119, 121, 122, 123, 850, 851 }.Contains(BaseTemplate) ? BaseType.DocumentLibrary : BaseType.GenericList;
        public int TemplateType => BaseTemplate;
        public int ItemCount => Items.Count;
        public Web ParentWeb => Web;
        public string ParentWebUrl => Web.ServerRelativeUrl;
        public Folder RootFolder => Root;
        public FieldCollection Fields => new FieldCollection(SiteColl, Web, this, FieldList);
        public ContentTypeCollection ContentTypes => new ContentTypeCollection(Web, this);
        public View DefaultView => new View(DefaultViewFields);

        /// <summary>
        /// The body is empty here because the property setters already change the in-memory list.
        /// In CSOM, Update queues those changes, and they are sent when ExecuteQuery runs.
        /// </summary>
        public void Update() { }
        public void DeleteObject() => Web.ListList.Remove(this);
        public ListItem GetItemById(int id) => Items.FirstOrDefault(i => i.Id == id) ?? Site.Missing("Item does not exist. It may have been deleted by another user.", new ListItem(this, Root.ServerRelativeUrl));
        public ListItem GetItemById(string id) => GetItemById(int.Parse(id));

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            var folder = string.IsNullOrEmpty(parameters?.FolderUrl) ? Root : Web.FindFolder(parameters.FolderUrl) ?? Root;
            var item = new ListItem(this, folder.ServerRelativeUrl);
            if (parameters?.UnderlyingObjectType == FileSystemObjectType.Folder)
            {
                item.FolderObj = new Folder(Web, this, folder.ServerRelativeUrl + "/" + parameters.LeafName) { Exists = true, Item = item };
                // The new folder joins its parent folder at once, before the item's Update is
                // called. In CSOM, nothing is created until Update is sent with ExecuteQuery.
                folder.FolderList.Add(item.FolderObj);
                item.Values["Title"] = parameters.LeafName;
            }
            return item;
        }

        public ListItemCollection GetItems(CamlQuery query) => Caml.Run(this, query ?? CamlQuery.CreateAllItemsQuery());

        internal static List Detached(Web web, string title) => new List { SiteColl = web.SiteColl, Web = web, Title = title, Root = new Folder(web, null, web.Prefix + "/_missing/" + title) };

        internal ContentType DefaultContentType => ContentTypeList.FirstOrDefault() ?? Web.AllContentTypes().First(c => c.StringId == (IsLibrary ? "0x0101" : "0x01"));
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        readonly Web web;
        internal ListCollection(Web web) : base(web.SiteColl, () => web.ListList) { this.web = web; }

        public List GetByTitle(string title) =>
            web.ListList.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase))
            ?? Site.Missing($"List '{title}' does not exist at site with URL '{web.Url}'.", List.Detached(web, title));

        public List GetById(Guid id) => web.GetListById(id);
        public List GetById(string id) => web.GetListById(new Guid(id));

        public List Add(ListCreationInformation parameters)
        {
            if (web.ListList.Any(l => string.Equals(l.Title, parameters.Title, StringComparison.OrdinalIgnoreCase)))
            {
                ClientRuntimeContext.Fail($"A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.", "Microsoft.SharePoint.SPException", -2130575342);
                return web.ListList.First(l => string.Equals(l.Title, parameters.Title, StringComparison.OrdinalIgnoreCase));
            }
            var list = new List
            {
                SiteColl = web.SiteColl, Web = web, Id = Guid.NewGuid(), Title = parameters.Title, Description = parameters.Description,
                BaseTemplate = parameters.TemplateType == 0 ? (int)ListTemplateType.GenericList : parameters.TemplateType
            };
            var leaf = parameters.Url ?? (list.IsLibrary ? "" : "Lists/") + new string(parameters.Title.Where(char.IsLetterOrDigit).ToArray());
            list.Root = new Folder(web, list, web.Prefix + "/" + leaf.Trim('/')) { Exists = true };
            list.FieldList.AddRange(Field.Standard(list));
            var baseCt = web.AllContentTypes().First(c => c.StringId == (list.IsLibrary ? "0x0101" : "0x01"));
            list.ContentTypeList.Add(new ContentType { SiteColl = web.SiteColl, Web = web, List = list, StringId = baseCt.StringId + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant(), Name = baseCt.Name, FieldIds = { list.FieldList[0].Id } });
            list.DefaultViewFields.Add(list.IsLibrary ? "LinkFilename" : "LinkTitle");
            web.ListList.Add(list);
            return list;
        }
    }

    public class View : ClientObject
    {
        internal View(List<string> fields) { ViewFields = new ViewFieldCollection(fields); }
        public ViewFieldCollection ViewFields { get; }
        public void Update() { }
    }

    public class ViewFieldCollection : ClientObjectCollection<string>
    {
        readonly List<string> fields;
        internal ViewFieldCollection(List<string> fields) : base(null, () => fields) { this.fields = fields; }
        public void Add(string strField) { if (!fields.Contains(strField)) fields.Add(strField); }
        public void Remove(string strField) => fields.Remove(strField);
    }

    public class ListItemCreationInformation
    {
        /// <summary>
        /// These three properties are internal in this stub, so code outside the assembly cannot
        /// set them. CSOM makes FolderUrl, LeafName and UnderlyingObjectType public.
        /// </summary>
        internal string FolderUrl { get; set; }
        internal string LeafName { get; set; }
        internal FileSystemObjectType UnderlyingObjectType { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class ListItem : SecurableObject
    {
        internal ListItem() { }
        internal ListItem(List list, string folderUrl) { SiteColl = list.SiteColl; List = list; FolderUrl = folderUrl; }

        [JsonProperty] internal List List;
        [JsonProperty] internal string FolderUrl;
        [JsonProperty] internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        [JsonProperty] internal File FileObj;
        [JsonProperty] internal Folder FolderObj;
        [JsonProperty] internal List<KeyValuePair<string, byte[]>> Attachments = new List<KeyValuePair<string, byte[]>>();
        [JsonProperty] public int Id { get; internal set; }
        internal List<ListItem> LoadedIn;

        internal override SecurableObject ParentSecurable => List;
        public object this[string fieldName]
        {
            get => Values.TryGetValue(fieldName, out var v) ? v : null;
            set => Values[fieldName] = value;
        }
        public Dictionary<string, object> FieldValues => new Dictionary<string, object>(Values, StringComparer.OrdinalIgnoreCase);
        public FieldStringValues FieldValuesAsText => new FieldStringValues(Values.ToDictionary(kv => kv.Key, kv => Text(kv.Value), StringComparer.OrdinalIgnoreCase));
        public File File => FileObj ?? new File { Exists = false, SiteColl = SiteColl };
        public Folder Folder => FolderObj;
        public FileSystemObjectType FileSystemObjectType => FolderObj != null ? FileSystemObjectType.Folder : FileSystemObjectType.File;
        public string DisplayName => FileObj?.Name ?? FolderObj?.Name ?? this["Title"] as string;
        public ContentType ContentType => List.ContentTypes.FirstOrDefault(c => c.StringId == this["ContentTypeId"] as string) ?? List.DefaultContentType;
        public AttachmentCollection AttachmentFiles => new AttachmentCollection(this);

        internal static string Text(object v)
        {
            switch (v)
            {
                case null: return "";
                case bool b: return b ? "Yes" : "No";
                case DateTime d: return d.ToString(CultureInfo.CurrentCulture);
                case FieldLookupValue l: return l.LookupValue;
                case FieldUrlValue u: return u.Url;
                case TaxonomyFieldValue t: return t.Label;
                case string s: return s;
                case System.Collections.IEnumerable e: return string.Join("; ", e.Cast<object>().Select(Text));
                default: return Convert.ToString(v, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>Saves the item: a new one is given its id and joins the list; values are turned into the field's type; system fields are set.</summary>
        public void Update()
        {
            if (ServerObjectIsNull == true || List.ServerObjectIsNull == true) { ClientRuntimeContext.Fail("Item does not exist. It may have been deleted by another user."); return; }
            var me = SiteColl.Current;
            var now = DateTime.Now;
            if (Id == 0)
            {
                Id = List.NextId++;
                Values["Created"] = now;
                Values["Author"] = new FieldUserValue(me);
                Values["GUID"] = Guid.NewGuid();
                if (!Values.ContainsKey("ContentTypeId")) Values["ContentTypeId"] = List.DefaultContentType.StringId;
                List.Items.Add(this);
                if (FolderObj != null) { FolderObj.Item = this; Values["FSObjType"] = 1; }
            }
            foreach (var field in List.FieldList)
                if (Values.TryGetValue(field.InternalName, out var raw))
                    try { Values[field.InternalName] = field.Coerce(raw, SiteColl); }
                    catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { ClientRuntimeContext.Fail($"Invalid {field.TypeAsString} value \"{raw}\" for field {field.InternalName}."); }
            if (Values.TryGetValue("ContentType", out var ctName) && ctName is string name)
                Values["ContentTypeId"] = List.ContentTypeList.FirstOrDefault(c => c.Name == name)?.StringId ?? Values["ContentTypeId"];
            Values["ID"] = Id;
            Values["Modified"] = now;
            Values["Editor"] = new FieldUserValue(me);
            var leaf = FileObj?.Name ?? FolderObj?.Name ?? Id + "_.000";
            Values["FileLeafRef"] = leaf;
            Values["FileDirRef"] = FolderUrl;
            Values["FileRef"] = FolderUrl + "/" + leaf;
            if (!Values.ContainsKey("FSObjType")) Values["FSObjType"] = 0;
            Values["_UIVersionString"] = FileObj?.VersionLabel ?? "1.0";
        }

        /// <summary>
        /// This runs the full Update, so Modified and Editor are set again and a new item is added
        /// to the list. SharePoint's SystemUpdate saves changes to an existing item without
        /// changing Modified or Editor.
        /// </summary>
        internal void SystemUpdate() => Update();

        public void DeleteObject()
        {
            List.Items.Remove(this);
            LoadedIn?.Remove(this);
            if (FileObj != null) FileObj.FolderAt.FileList.Remove(FileObj);
            if (FolderObj != null)
            {
                List.Web.FindFolder(FolderUrl)?.FolderList.Remove(FolderObj);
                List.Items.RemoveAll(i => (i.FolderUrl + "/").StartsWith(FolderObj.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The item is deleted outright, and the Guid returned is freshly made and names no recycle
        /// bin entry. SharePoint moves the item to the recycle bin and returns that entry's id.
        /// </summary>
        public ClientResult<Guid> Recycle() { DeleteObject(); return new ClientResult<Guid>(Guid.NewGuid()); }
    }

    public class FieldStringValues : ClientObject
    {
        internal FieldStringValues(Dictionary<string, string> values) { FieldValues = values; }
        public Dictionary<string, string> FieldValues { get; }
        public string this[string fieldName] => FieldValues.TryGetValue(fieldName, out var v) ? v : null;
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(Site site, List<ListItem> items, ListItemCollectionPosition next) : base(site, () => items) { ListItemCollectionPosition = next; items.ForEach(i => i.LoadedIn = items); }
        public ListItemCollectionPosition ListItemCollectionPosition { get; }
    }

    public class ListItemCollectionPosition
    {
        public string PagingInfo { get; set; }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public string FolderServerRelativeUrl { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }
        public static CamlQuery CreateAllItemsQuery() => new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };
        public static CamlQuery CreateAllItemsQuery(int rowLimit, params string[] viewFields) =>
            new CamlQuery { ViewXml = $"<View Scope=\"RecursiveAll\"><ViewFields>{string.Concat(viewFields.Select(f => $"<FieldRef Name=\"{f}\"/>"))}</ViewFields><Query></Query><RowLimit>{rowLimit}</RowLimit></View>" };
    }

    /// <summary>Evaluates a CAML view (scope, folder, Where, OrderBy, RowLimit, paging) over a list's items.</summary>
    static class Caml
    {
        internal static ListItemCollection Run(List list, CamlQuery query)
        {
            var view = XElement.Parse(string.IsNullOrWhiteSpace(query.ViewXml) ? "<View/>" : query.ViewXml);
            if (view.Name.LocalName != "View") view = new XElement("View", view);
            var scope = (string)view.Attribute("Scope") ?? "";
            var folder = Store.Path(string.IsNullOrEmpty(query.FolderServerRelativeUrl) ? list.Root.ServerRelativeUrl : query.FolderServerRelativeUrl).TrimEnd('/');
            var recursive = scope.StartsWith("Recursive", StringComparison.OrdinalIgnoreCase);
            IEnumerable<ListItem> items = list.Items.Where(i =>
                recursive ? string.Equals(i.FolderUrl, folder, StringComparison.OrdinalIgnoreCase) || i.FolderUrl.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)
                          : string.Equals(i.FolderUrl, folder, StringComparison.OrdinalIgnoreCase));
            if (scope.Equals("Recursive", StringComparison.OrdinalIgnoreCase)) items = items.Where(i => i.FolderObj == null);
            if (scope.Equals("FilesOnly", StringComparison.OrdinalIgnoreCase)) items = items.Where(i => i.FolderObj == null);

            var q = view.Element("Query");
            var where = q?.Element("Where")?.Elements().FirstOrDefault();
            if (where != null) items = items.Where(i => Test(where, i));

            var orders = q?.Element("OrderBy")?.Elements("FieldRef").ToList() ?? new List<XElement>();
            var sorted = items.OrderBy(i => 0);
            foreach (var o in orders)
            {
                var name = (string)o.Attribute("Name");
                var desc = string.Equals((string)o.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                sorted = desc ? sorted.ThenByDescending(i => Sortable(Get(i, name, false)), Comparer.Instance) : sorted.ThenBy(i => Sortable(Get(i, name, false)), Comparer.Instance);
            }
            var all = sorted.ThenBy(i => i.Id).ToList();

            var start = 0;
            var paging = query.ListItemCollectionPosition?.PagingInfo;
            var limit = int.TryParse(view.Element("RowLimit")?.Value?.Trim(), out var n) && n > 0 ? n : int.MaxValue;
            if (!string.IsNullOrEmpty(paging))
            {
                var info = paging.Split('&').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "", StringComparer.OrdinalIgnoreCase);
                var at = info.TryGetValue("p_ID", out var id) ? all.FindIndex(i => i.Id.ToString() == id) : -1;
                if (info.ContainsKey("PagedPrev")) start = Math.Max(0, at - (limit == int.MaxValue ? at : limit));
                else if (at >= 0) start = at + 1;
            }
            var page = all.Skip(start).Take(limit).ToList();
            var next = start + page.Count < all.Count && page.Count > 0 ? new ListItemCollectionPosition { PagingInfo = $"Paged=TRUE&p_ID={page.Last().Id}" } : null;
            return new ListItemCollection(list.SiteColl, page, next);
        }

        class Comparer : IComparer<object>
        {
            internal static readonly Comparer Instance = new Comparer();
            public int Compare(object a, object b)
            {
                if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
                if (a is double x && b is double y) return x.CompareTo(y);
                if (a is DateTime d && b is DateTime e) return d.CompareTo(e);
                return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }

        static object Sortable(object v)
        {
            var s = Scalars(v).FirstOrDefault();
            return s is int || s is long || s is float || s is decimal ? Convert.ToDouble(s) : s is bool b ? (b ? 1.0 : 0.0) : s;
        }

        static object Get(ListItem item, string field, bool lookupId)
        {
            switch (field)
            {
                case "ID": return item.Id;
                case "LinkFilename": case "LinkFilenameNoMenu": field = "FileLeafRef"; break;
                case "LinkTitle": case "LinkTitleNoMenu": field = "Title"; break;
                case "ContentType": return item.ContentType.Name;
                case "ContentTypeId": return item["ContentTypeId"];
            }
            var v = item[field];
            return lookupId ? Ids(v) : v;
        }

        static object Ids(object v) => v is FieldLookupValue l ? l.LookupId : v is IEnumerable<FieldLookupValue> ls ? ls.Select(x => (object)x.LookupId).ToList() : v;

        /// <summary>The plain values a field value stands for: a lookup its text, a multi-value field each of its values.</summary>
        static IEnumerable<object> Scalars(object v)
        {
            switch (v)
            {
                case null: yield break;
                case string s: yield return s; break;
                case FieldLookupValue l: yield return l.LookupValue; if (l is FieldUserValue fu && !string.IsNullOrEmpty(fu.Email)) yield return fu.Email; break;
                case FieldUrlValue u: yield return u.Url; break;
                case TaxonomyFieldValue t: yield return t.Label; break;
                case Guid g: yield return g.ToString(); break;
                case System.Collections.IEnumerable e: foreach (var x in e) foreach (var y in Scalars(x)) yield return y; break;
                default: yield return v; break;
            }
        }

        static bool Test(XElement e, ListItem item)
        {
            var op = e.Name.LocalName;
            if (op == "And") return e.Elements().All(c => Test(c, item));
            if (op == "Or") return e.Elements().Any(c => Test(c, item));
            var fieldRef = e.Element("FieldRef");
            if (fieldRef == null) return true;
            var lookupId = string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            var values = Scalars(Get(item, (string)fieldRef.Attribute("Name"), lookupId)).ToList();
            switch (op)
            {
                case "IsNull": return values.Count == 0 || values.All(v => v is string s && s.Length == 0);
                case "IsNotNull": return !(values.Count == 0 || values.All(v => v is string s && s.Length == 0));
                case "In": return (e.Element("Values")?.Elements("Value") ?? Enumerable.Empty<XElement>()).Any(x => values.Any(v => Compare(v, x) == 0));
            }
            var value = e.Element("Value");
            if (value == null) return false;
            switch (op)
            {
                case "Eq": case "Includes": return values.Any(v => Compare(v, value) == 0);
                case "Neq": case "NotIncludes": return !values.Any(v => Compare(v, value) == 0);
                case "Gt": return values.Any(v => Compare(v, value) > 0);
                case "Lt": return values.Any(v => Compare(v, value) < 0);
                case "Geq": return values.Any(v => Compare(v, value) >= 0);
                case "Leq": return values.Any(v => Compare(v, value) <= 0);
                case "Contains": return values.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).IndexOf(value.Value, StringComparison.OrdinalIgnoreCase) >= 0);
                case "BeginsWith": return values.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).StartsWith(value.Value, StringComparison.OrdinalIgnoreCase));
                default: throw new ServerException($"Cannot complete this action. Unknown CAML element <{op}>.", "Microsoft.SharePoint.SPException", -2147024809);
            }
        }

        /// <summary>Compares an item's value with a CAML Value element, as the element's Type says.</summary>
        static int? Compare(object v, XElement value)
        {
            var type = (string)value.Attribute("Type") ?? "Text";
            var text = value.Value.Trim();
            switch (type)
            {
                case "Number": case "Integer": case "Counter": case "Currency": case "Lookup" when v is int:
                    if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)) return null;
                    try { return Convert.ToDouble(v, CultureInfo.InvariantCulture).CompareTo(n); } catch (FormatException) { return null; }
                case "Boolean":
                    var b = v is bool x ? x : v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt32(v) != 0;
                    return b == (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase)) ? 0 : 1;
                case "DateTime":
                    var today = value.Element("Today");
                    DateTime want;
                    if (today != null) want = DateTime.Today.AddDays((int?)today.Attribute("OffsetDays") ?? 0);
                    else if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out want)) return null;
                    var have = v is DateTime d ? d : DateTime.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var p) ? p : (DateTime?)null;
                    if (have == null) return null;
                    var withTime = string.Equals((string)value.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase);
                    return withTime ? have.Value.Ticks.CompareTo(want.Ticks) : have.Value.Date.CompareTo(want.Date);
                default:
                    return string.Compare(Convert.ToString(v, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    // ---- field values ----

    public class FieldLookupValue
    {
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
        public FieldUserValue() { }
        internal FieldUserValue(User u) { LookupId = u.Id; LookupValue = u.Title; Email = u.Email; }
        public string Email { get; set; }
    }

    public class FieldUrlValue
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }
}
