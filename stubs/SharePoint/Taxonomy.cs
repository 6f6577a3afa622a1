// Stand-in for SharePoint CSOM / PnP written for this project: the managed metadata term store (one per host) and taxonomy fields, held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomySession : ClientObject
    {
        readonly ClientContext context;
        TaxonomySession(ClientContext context) { this.context = context; }
        internal override Site SiteRef => context.Site;

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context) => new TaxonomySession((ClientContext)context);
        TermStore Store => TermStore.For(new Uri(context.Site.Url).Host, context.Site);
        public TermStoreCollection TermStores => new TermStoreCollection(context.Site, new[] { Store });
        public TermStore GetDefaultSiteCollectionTermStore() => Store;
        public TermStore GetDefaultKeywordsTermStore() => Store;
    }

    public class TermStoreCollection : ClientObjectCollection<TermStore>
    {
        internal TermStoreCollection(Site site, IEnumerable<TermStore> stores) : base(site, () => stores) { }
        public TermStore GetById(Guid id) => this.FirstOrDefault(s => s.Id == id) ?? Site.Missing("Term store not found.", new TermStore { SiteColl = SiteColl });
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class TermStore : ClientObject
    {
        static readonly Dictionary<string, TermStore> stores = new Dictionary<string, TermStore>(StringComparer.OrdinalIgnoreCase);
        [JsonProperty] public Guid Id { get; internal set; } = Guid.NewGuid();
        /// <summary>
        /// The name is a fixed default in this stub, unlike SharePoint, where a term store takes
        /// its name from the managed metadata service it belongs to.
        /// </summary>
        [JsonProperty] public string Name { get; internal set; } = "Managed Metadata Service";
        /// <summary>
        /// The default language always starts at 1033 and has no public setter in this stub, unlike
        /// SharePoint, where DefaultLanguage can be set on the term store.
        /// </summary>
        [JsonProperty] public int DefaultLanguage { get; internal set; } = 1033;
        [JsonProperty] internal List<TermGroup> GroupList = new List<TermGroup>();
        [JsonProperty] internal TermSet Keywords;
        internal Site SiteColl;
        internal override Site SiteRef => SiteColl;

        internal static TermStore For(string host, Site site)
        {
            lock (stores)
            {
                if (!stores.TryGetValue(host, out var store))
                {
                    store = Client.Store.ReadJson<TermStore>(host + ".terms.json") ?? new TermStore();
                    if (store.Keywords == null)
                    {
                        var system = new TermGroup { Store = store, Name = "System", IsSystemGroup = true };
                        store.GroupList.Add(system);
                        store.Keywords = system.CreateTermSet("Keywords", Guid.NewGuid(), 1033);
                    }
                    stores[host] = store;
                }
                store.SiteColl = site;
                return store;
            }
        }

        internal static void SaveFor(string host)
        {
            lock (stores) if (stores.TryGetValue(host, out var store)) Client.Store.WriteJson(host + ".terms.json", store);
        }

        public TermGroupCollection Groups => new TermGroupCollection(this);
        public TermSet KeywordsTermSet => Keywords;

        /// <summary>The group that belongs to a site collection; made on first use if asked.</summary>
        public TermGroup GetSiteCollectionGroup(Site currentSite, bool createIfMissing)
        {
            var g = GroupList.FirstOrDefault(x => x.SiteCollectionId == currentSite.Id);
            if (g == null && createIfMissing)
                GroupList.Add(g = new TermGroup { Store = this, Name = "Site Collection - " + currentSite.Url.Split(new[] { "://" }, StringSplitOptions.None).Last().Replace('/', '-'), SiteCollectionId = currentSite.Id });
            return g ?? Site.Missing("Specified argument was out of the range of valid values.", new TermGroup { Store = this });
        }

        internal IEnumerable<Term> AllTerms() => GroupList.SelectMany(g => g.Sets).SelectMany(s => s.GetAllTerms());
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class TermGroup : ClientObject
    {
        [JsonProperty] internal TermStore Store;
        [JsonProperty] public Guid Id { get; internal set; } = Guid.NewGuid();
        [JsonProperty] public string Name { get; set; }
        [JsonProperty] internal bool IsSystemGroup { get; set; }
        [JsonProperty] internal Guid SiteCollectionId;
        [JsonProperty] internal List<TermSet> Sets = new List<TermSet>();
        internal override Site SiteRef => Store.SiteColl;

        public TermSetCollection TermSets => new TermSetCollection(this);

        /// <summary>
        /// The lcid argument is ignored in this stub, so the name is kept with no language. In
        /// SharePoint it sets the language of the new term set's name. The set also joins the group
        /// at once.
        /// </summary>
        public TermSet CreateTermSet(string name, Guid newTermSetId, int lcid)
        {
            var set = new TermSet { Group = this, Id = newTermSetId, Name = name };
            Sets.Add(set);
            return set;
        }
    }

    public class TermGroupCollection : ClientObjectCollection<TermGroup>
    {
        readonly TermStore store;
        internal TermGroupCollection(TermStore store) : base(store.SiteColl, () => store.GroupList) { this.store = store; }
        public TermGroup GetByName(string name) => this.FirstOrDefault(g => g.Name == name) ?? Site.Missing("Specified argument was out of the range of valid values.", new TermGroup { Store = store });
    }

    public class TermSetCollection : ClientObjectCollection<TermSet>
    {
        readonly TermGroup group;
        internal TermSetCollection(TermGroup group) : base(group.Store.SiteColl, () => group.Sets) { this.group = group; }
        public TermSet GetById(Guid id) => this.FirstOrDefault(s => s.Id == id) ?? Site.Missing("Specified argument was out of the range of valid values.", new TermSet { Group = group });
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class TermSet : ClientObject
    {
        [JsonProperty] internal TermGroup Group;
        [JsonProperty] public Guid Id { get; internal set; }
        [JsonProperty] public string Name { get; set; }
        [JsonProperty] internal List<Term> Children = new List<Term>();
        internal override Site SiteRef => Group.Store.SiteColl;

        public TermCollection Terms => new TermCollection(SiteRef, () => Children);
        public TermCollection GetAllTerms() => new TermCollection(SiteRef, () => Children.SelectMany(t => t.Self()).ToList());

        /// <summary>
        /// The new term joins the set at once, and its name becomes the default label for lcid.
        /// This stub does not check the name. SharePoint refuses a name with characters it
        /// disallows, such as a semicolon or a pipe, and a default label that a sibling term
        /// already uses. Here such names are stored as given, and these characters also split
        /// PathOfTerm and TaxonomyFieldValue strings.
        /// </summary>
        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            var term = new Term { Set = this, Id = newTermId, Name = name };
            term.LabelList.Add(new Label { Value = name, Language = lcid, IsDefaultForLanguage = true });
            Children.Add(term);
            return term;
        }
    }

    [JsonObject(MemberSerialization.OptIn, IsReference = true)]
    public class Term : ClientObject
    {
        [JsonProperty] internal TermSet Set;
        [JsonProperty] internal Term ParentTerm;
        [JsonProperty] public Guid Id { get; internal set; }
        [JsonProperty] public string Name { get; set; }
        [JsonProperty] public bool IsAvailableForTagging { get; set; } = true;
        [JsonProperty] internal List<Term> Children = new List<Term>();
        [JsonProperty] internal List<Label> LabelList = new List<Label>();
        internal override Site SiteRef => Set.SiteRef;

        internal IEnumerable<Term> Self() => new[] { this }.Concat(Children.SelectMany(c => c.Self()));
        public string PathOfTerm => ParentTerm == null ? Name : ParentTerm.PathOfTerm + ";" + Name;
        public TermCollection Terms => new TermCollection(SiteRef, () => Children);
        public LabelCollection Labels => new LabelCollection(SiteRef, LabelList);
        public LabelCollection GetAllLabels(int lcid) => new LabelCollection(SiteRef, LabelList.Where(l => l.Language == lcid).ToList());

        /// <summary>
        /// As with a term set, the stub does not check the name or look for a sibling with the same
        /// default label under this term, while SharePoint makes both checks.
        /// </summary>
        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            var term = new Term { Set = Set, ParentTerm = this, Id = newTermId, Name = name };
            term.LabelList.Add(new Label { Value = name, Language = lcid, IsDefaultForLanguage = true });
            Children.Add(term);
            return term;
        }

        public Label CreateLabel(string labelName, int lcid, bool isDefault)
        {
            if (isDefault) LabelList.Where(l => l.Language == lcid).ToList().ForEach(l => l.IsDefaultForLanguage = false);
            var label = new Label { Value = labelName, Language = lcid, IsDefaultForLanguage = isDefault };
            LabelList.Add(label);
            return label;
        }

        public void DeleteObject() { if (ParentTerm != null) ParentTerm.Children.Remove(this); else Set.Children.Remove(this); }
    }

    public class TermCollection : ClientObjectCollection<Term>
    {
        internal TermCollection(Site site, Func<IEnumerable<Term>> source) : base(site, source) { }
    }

    public class Label : ClientObject
    {
        public string Value { get; set; }
        public int Language { get; set; }
        internal bool IsDefaultForLanguage { get; set; }
    }

    public class LabelCollection : ClientObjectCollection<Label>
    {
        internal LabelCollection(Site site, List<Label> labels) : base(site, () => labels) { }
    }

    // ---- taxonomy fields and values ----

    public class TaxonomyFieldValue
    {
        public string Label { get; set; }
        public string TermGuid { get; set; }
        public int WssId { get; set; } = -1;

        /// <summary>Reads "Label|guid" or "wssid;#Label|guid".</summary>
        internal static TaxonomyFieldValue Parse(string s)
        {
            var wss = -1;
            var parts = s.Split(new[] { ";#" }, StringSplitOptions.None);
            if (parts.Length > 1 && int.TryParse(parts[0], out wss)) s = parts[1]; else wss = -1;
            var bar = s.LastIndexOf('|');
            return new TaxonomyFieldValue { Label = bar < 0 ? s : s.Substring(0, bar), TermGuid = bar < 0 ? "" : s.Substring(bar + 1), WssId = wss };
        }

        public override string ToString() => $"{WssId};#{Label}|{TermGuid}";
    }

    public class TaxonomyFieldValueCollection : List<TaxonomyFieldValue>
    {
        /// <summary>Reads "Label|guid;Label2|guid2" or "-1;#Label|guid;#-1;#Label2|guid2".</summary>
        public TaxonomyFieldValueCollection(ClientRuntimeContext context, string fieldValue, Field creatingField)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            if (fieldValue.Contains(";#"))
            {
                var p = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
                for (var i = 0; i + 1 < p.Length; i += 2) Add(TaxonomyFieldValue.Parse(p[i] + ";#" + p[i + 1]));
            }
            else foreach (var v in fieldValue.Split(';').Where(x => x.Length > 0)) Add(TaxonomyFieldValue.Parse(v));
        }

        public override string ToString() => string.Join(";#", this.Select(v => v.ToString()));
    }

    public class TaxonomyField : FieldLookup
    {
        public Guid SspId { get => Guid.TryParse(Attr("SspId"), out var g) ? g : Guid.Empty; set => Attr("SspId", value.ToString()); }
        public Guid TermSetId { get => Guid.TryParse(Attr("TermSetId"), out var g) ? g : Guid.Empty; set => Attr("TermSetId", value.ToString()); }
        public Guid AnchorId { get => Guid.TryParse(Attr("AnchorId"), out var g) ? g : Guid.Empty; set => Attr("AnchorId", value.ToString()); }
        public string TargetTemplate { get => Attr("TargetTemplate"); set => Attr("TargetTemplate", value); }

        public void SetFieldValueByValue(ListItem item, TaxonomyFieldValue taxValue)
        {
            Resolve(item, taxValue);
            item[InternalName] = taxValue;
        }

        public void SetFieldValueByValueCollection(ListItem item, TaxonomyFieldValueCollection taxValueCollection)
        {
            foreach (var v in taxValueCollection) Resolve(item, v);
            item[InternalName] = taxValueCollection;
        }

        /// <summary>Fills in the label from the term store and the id from the site's hidden taxonomy list, adding the term there as SharePoint does.</summary>
        void Resolve(ListItem item, TaxonomyFieldValue v)
        {
            var host = new Uri(SiteColl.Url).Host;
            var term = Guid.TryParse(v.TermGuid, out var id) ? TermStore.For(host, SiteColl).AllTerms().FirstOrDefault(t => t.Id == id) : null;
            if (string.IsNullOrEmpty(v.Label) && term != null) v.Label = term.Name;
            var root = SiteColl.RootWeb;
            var hidden = root.ListList.FirstOrDefault(l => l.Title == "TaxonomyHiddenList")
                ?? root.Lists.Add(new ListCreationInformation { Title = "TaxonomyHiddenList", TemplateType = 100, Url = "Lists/TaxonomyHiddenList" });
            hidden.Hidden = true;
            var row = hidden.Items.FirstOrDefault(i => string.Equals(i["IdForTerm"] as string, v.TermGuid, StringComparison.OrdinalIgnoreCase));
            if (row == null)
            {
                row = hidden.AddItem(new ListItemCreationInformation());
                row["Title"] = v.Label;
                row["IdForTerm"] = v.TermGuid;
                row["IdForTermSet"] = (term?.Set.Id ?? TermSetId).ToString();
                row["IdForTermStore"] = SspId.ToString();
                row.Update();
            }
            v.WssId = row.Id;
        }
    }
}
