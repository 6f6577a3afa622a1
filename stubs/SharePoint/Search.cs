// Stand-in for SharePoint CSOM / PnP written for this project: keyword (KQL) search over the in-memory items and people, user profiles and following.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public enum SortDirection { Ascending = 0, Descending = 1, FQLFormula = 2 }

    public class StringCollection : List<string> { }

    public class SortCollection : List<KeyValuePair<string, SortDirection>>
    {
        public void Add(string strProperty, SortDirection direction) => Add(new KeyValuePair<string, SortDirection>(strProperty, direction));
    }

    public class KeywordQuery : Query
    {
        /// <summary>The result source of people ("Local People Results").</summary>
        internal static readonly Guid PeopleSource = new Guid("B09A7990-05EA-4AF9-81EF-EDFAB16C4E31");
        readonly ClientContext context;
        public KeywordQuery(ClientRuntimeContext context) { this.context = (ClientContext)context; }
        internal override Site SiteRef => context.Site;
        internal ClientContext ClientContext => context;

        public string QueryText { get; set; }
        public int RowLimit { get; set; } = 10;
        public int RowsPerPage { get; set; }
        public int StartRow { get; set; }
        public Guid SourceId { get; set; }
        public bool EnableSorting { get; set; } = true;
        public bool TrimDuplicates { get; set; } = true;
        public string Refiners { get; set; }
        public StringCollection RefinementFilters { get; } = new StringCollection();
        public StringCollection SelectProperties { get; } = new StringCollection();
        public SortCollection SortList { get; } = new SortCollection();
    }

    public class SearchExecutor : ClientObject
    {
        readonly ClientContext context;
        public SearchExecutor(ClientRuntimeContext context) { this.context = (ClientContext)context; }
        internal override Site SiteRef => context.Site;

        public ClientResult<ResultTableCollection> ExecuteQuery(Query query)
        {
            var q = (KeywordQuery)query;
            var watch = Stopwatch.StartNew();
            var docs = q.SourceId == KeywordQuery.PeopleSource ? Index.People(context) : Index.Items(context);
            var match = Kql.Parse(q.QueryText ?? "*");
            var hits = docs.Where(d => match(d) && q.RefinementFilters.All(f => Refine(f, d))).ToList();
            if (q.EnableSorting && q.SortList.Count > 0)
            {
                IOrderedEnumerable<Dictionary<string, object>> sorted = null;
                foreach (var s in q.SortList)
                {
                    Func<Dictionary<string, object>, object> key = d => d.TryGetValue(s.Key, out var v) ? v : null;
                    sorted = sorted == null
                        ? (s.Value == SortDirection.Descending ? hits.OrderByDescending(key, Kql.Order) : hits.OrderBy(key, Kql.Order))
                        : (s.Value == SortDirection.Descending ? sorted.ThenByDescending(key, Kql.Order) : sorted.ThenBy(key, Kql.Order));
                }
                hits = sorted.ToList();
            }
            // Without a sort list the hits keep the store's order; SharePoint search orders them
            // by relevance ranking.
            var page = hits.Skip(q.StartRow).Take(q.RowLimit).Select(d => Row(d, q.SelectProperties)).ToList();
            var tables = new ResultTableCollection();
            // TrimDuplicates is never read, so no result is trimmed and
            // TotalRowsIncludingDuplicates always equals TotalRows, unlike SharePoint, which
            // removes near-duplicate results when it is true.
            tables.Add(new ResultTable { TableType = "RelevantResults", ResultRows = page, RowCount = page.Count, TotalRows = hits.Count, TotalRowsIncludingDuplicates = hits.Count });
            if (!string.IsNullOrEmpty(q.Refiners))
            {
                var rows = new List<IDictionary<string, object>>();
                foreach (var name in q.Refiners.Split(',').Select(r => r.Trim()).Where(r => r.Length > 0))
                    foreach (var g in hits.Where(d => d.ContainsKey(name) && d[name] != null).GroupBy(d => Convert.ToString(d[name], CultureInfo.InvariantCulture)))
                        rows.Add(new Dictionary<string, object>
                        {
                            ["RefinerName"] = name, ["RefinementName"] = g.Key, ["RefinementValue"] = g.Key,
                            ["RefinementToken"] = "\"ǂǂ" + string.Concat(Encoding.UTF8.GetBytes(g.Key).Select(b => b.ToString("x2"))) + "\"", ["RefinementCount"] = (long)g.Count()
                        });
                tables.Add(new ResultTable { TableType = "RefinementResults", ResultRows = rows, RowCount = rows.Count, TotalRows = rows.Count, TotalRowsIncludingDuplicates = rows.Count });
            }
            tables.ElapsedTime = (int)watch.ElapsedMilliseconds;
            // The result is filled at once, before any ExecuteQuery call; in CSOM a ClientResult
            // gets its Value only after the context executes the batch.
            return new ClientResult<ResultTableCollection>(tables);
        }

        static IDictionary<string, object> Row(Dictionary<string, object> doc, List<string> select)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in new[] { "Title", "Path", "AccountName", "PreferredName", "WorkEmail", "ListId", "ListItemId", "SiteId", "WebId", "UniqueId", "LastModifiedTime", "Author", "contentclass" })
                if (doc.TryGetValue(k, out var v)) row[k] = v;
            foreach (var k in select) row[k] = doc.TryGetValue(k, out var v) ? v : null;
            return row;
        }

        /// <summary>A refinement filter such as Author:"ǂǂ4a6f65" or FileType:equals("docx"); several in one entry are alternatives.</summary>
        static bool Refine(string filter, Dictionary<string, object> doc)
        {
            var parts = Regex.Matches(filter, "([\\w-]+):(?:equals\\()?\"([^\"]*)\"\\)?");
            if (parts.Count == 0) return true;
            foreach (Match m in parts)
            {
                var want = m.Groups[2].Value;
                if (want.StartsWith("ǂǂ"))
                {
                    var hex = want.Substring(2);
                    want = Encoding.UTF8.GetString(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
                }
                if (doc.TryGetValue(m.Groups[1].Value, out var have) && string.Equals(Convert.ToString(have, CultureInfo.InvariantCulture), want, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }

    public class Query : ClientObject { }

    public class ResultTableCollection : List<ResultTable>
    {
        public int ElapsedTime { get; internal set; }
    }

    public class ResultTable
    {
        internal string TableType { get; set; }
        public IEnumerable<IDictionary<string, object>> ResultRows { get; internal set; }
        public int RowCount { get; internal set; }
        public int TotalRows { get; internal set; }
        public int TotalRowsIncludingDuplicates { get; internal set; }
    }

    /// <summary>What search sees: one property bag per list item the user may read, or per person.</summary>
    static class Index
    {
        /// <summary>
        /// The store is read live, so an item is found as soon as it exists, while SharePoint
        /// search finds it only after the item has been crawled into the index.
        /// </summary>
        internal static List<Dictionary<string, object>> Items(ClientContext context)
        {
            var me = context.Site.Current.LoginName;
            var docs = new List<Dictionary<string, object>>();
            foreach (var site in Client.Store.OnHost(new Uri(context.Site.Url).Host))
                foreach (var web in site.AllWebs())
                    foreach (var list in web.ListList.Where(l => !l.NoCrawl && !l.Hidden))
                        foreach (var item in list.Items.Where(i => i.FolderObj == null))
                        {
                            if (!site.Effective(me, item).Has(PermissionKind.ViewListItems)) continue;
                            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (var kv in item.Values) d[kv.Key] = kv.Value is DateTime || kv.Value is int || kv.Value is double || kv.Value is bool ? kv.Value : ListItem.Text(kv.Value);
                            var host = new Uri(site.Url).GetLeftPart(UriPartial.Authority);
                            d["Path"] = host + (item.FileObj != null ? item.FileObj.ServerRelativeUrl : list.Root.ServerRelativeUrl + "/DispForm.aspx?ID=" + item.Id);
                            d["ListId"] = list.Id.ToString();
                            d["ListItemId"] = item.Id.ToString();
                            d["SiteId"] = site.Id.ToString();
                            d["WebId"] = web.Id.ToString();
                            d["SPWebUrl"] = web.Url;
                            d["SPSiteUrl"] = site.Url;
                            d["UniqueId"] = item["GUID"]?.ToString();
                            d["ContentType"] = item.ContentType.Name;
                            d["LastModifiedTime"] = item["Modified"];
                            d["IsDocument"] = item.FileObj != null;
                            if (item.FileObj != null) { d["FileName"] = item.FileObj.Name; d["FileType"] = d["FileExtension"] = System.IO.Path.GetExtension(item.FileObj.Name).TrimStart('.'); if (!d.ContainsKey("Title") || d["Title"] as string == "") d["Title"] = item.FileObj.Name; }
                            d["contentclass"] = list.BaseTemplate == 106 ? "STS_ListItem_Events" : list.IsLibrary ? "STS_ListItem_DocumentLibrary" : "STS_ListItem_GenericList";
                            docs.Add(d);
                        }
            return docs;
        }

        internal static List<Dictionary<string, object>> People(ClientContext context) =>
            UserProfiles.PeopleManager.Profiles(context).Select(p => new Dictionary<string, object>(p.UserProfileProperties.ToDictionary(kv => kv.Key, kv => (object)kv.Value), StringComparer.OrdinalIgnoreCase)
            {
                ["Title"] = p.DisplayName, ["Path"] = p.PersonalUrl, ["contentclass"] = "urn:content-class:SPSPeople"
            }).ToList();
    }

    /// <summary>Keyword Query Language: words, "phrases", prefix*, Property:value, "Property"=value (also &lt;&gt; &lt; &gt; &lt;= &gt;=), IS [NOT] NULL, AND, OR, NOT and brackets.</summary>
    static class Kql
    {
        internal static readonly IComparer<object> Order = Comparer<object>.Create((a, b) =>
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is DateTime x && b is DateTime y) return x.CompareTo(y);
            if (Num(a, out var m) && Num(b, out var n)) return m.CompareTo(n);
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        });

        static bool Num(object v, out double d)
        {
            d = 0;
            return v != null && !(v is DateTime) && !(v is bool) && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        static readonly Regex token = new Regex("\\G\\s*(?:(?<open>\\()|(?<close>\\))|(?<op>AND|OR|NOT)(?=[\\s(])|(?<prop>\"[^\"]+\"|[\\w.-]+)\\s*(?<rel><>|<=|>=|:|=|<|>|\\s+IS\\s+NOT\\s+NULL|\\s+IS\\s+NULL)\\s*(?<val>\"[^\"]*\"|[^\\s()]*)|(?<word>\"[^\"]*\"|[^\\s()]+))", RegexOptions.Compiled);

        internal static Func<Dictionary<string, object>, bool> Parse(string text)
        {
            var tokens = new List<Match>();
            for (var m = token.Match(text); m.Success && m.Length > 0; m = token.Match(text, m.Index + m.Length)) tokens.Add(m);
            var pos = 0;
            return Or(tokens, ref pos) ?? (d => true);
        }

        static Func<Dictionary<string, object>, bool> Or(List<Match> t, ref int pos)
        {
            var left = And(t, ref pos);
            while (pos < t.Count && t[pos].Groups["op"].Value == "OR")
            {
                pos++;
                var l = left; var r = And(t, ref pos) ?? (d => true);
                left = d => l(d) || r(d);
            }
            return left;
        }

        static Func<Dictionary<string, object>, bool> And(List<Match> t, ref int pos)
        {
            Func<Dictionary<string, object>, bool> left = null;
            while (pos < t.Count && !t[pos].Groups["close"].Success && t[pos].Groups["op"].Value != "OR")
            {
                if (t[pos].Groups["op"].Value == "AND") { pos++; continue; }
                var r = Unary(t, ref pos);
                var l = left;
                left = l == null ? r : d => l(d) && r(d);
            }
            return left;
        }

        static Func<Dictionary<string, object>, bool> Unary(List<Match> t, ref int pos)
        {
            var m = t[pos++];
            if (m.Groups["op"].Value == "NOT") { var inner = Unary(t, ref pos); return d => !inner(d); }
            if (m.Groups["open"].Success)
            {
                var inner = Or(t, ref pos) ?? (d => true);
                if (pos < t.Count && t[pos].Groups["close"].Success) pos++;
                return inner;
            }
            if (m.Groups["prop"].Success)
            {
                var prop = m.Groups["prop"].Value.Trim('"');
                var rel = Regex.Replace(m.Groups["rel"].Value.Trim(), "\\s+", " ");
                var val = m.Groups["val"].Value.Trim('"').Replace("''", "'");
                if (rel == "IS NULL") return d => !d.TryGetValue(prop, out var v) || v == null || v as string == "";
                if (rel == "IS NOT NULL") return d => d.TryGetValue(prop, out var v) && v != null && v as string != "";
                return d => d.TryGetValue(prop, out var v) && v != null && Test(v, rel, val);
            }
            var word = m.Groups["word"].Value.Trim('"');
            if (word == "*" || word.Length == 0) return d => true;
            return d => d.Values.Any(v => v is string s && Words(s, word));
        }

        static bool Words(string s, string word) =>
            word.EndsWith("*") ? Regex.IsMatch(s, "\\b" + Regex.Escape(word.TrimEnd('*')), RegexOptions.IgnoreCase)
                               : Regex.IsMatch(s, "\\b" + Regex.Escape(word) + "\\b", RegexOptions.IgnoreCase);

        static bool Test(object have, string rel, string want)
        {
            if (rel == ":" && have is string s) return want == "*" || (want.Contains("/") ? s.StartsWith(want, StringComparison.OrdinalIgnoreCase) : Words(s, want));
            var c = have is DateTime d ? (DateTime.TryParse(want, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var w) ? d.CompareTo(w) : (int?)null)
                : Num(have, out var x) && double.TryParse(want, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? x.CompareTo(y)
                : have is bool b ? (b == (want == "1" || want.Equals("true", StringComparison.OrdinalIgnoreCase)) ? 0 : 1)
                : string.Compare(Convert.ToString(have, CultureInfo.InvariantCulture), want, StringComparison.OrdinalIgnoreCase);
            if (c == null) return false;
            switch (rel)
            {
                case ":": case "=": return c == 0;
                case "<>": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
                default: return false;
            }
        }
    }
}

namespace Microsoft.SharePoint.Client.Search.Administration
{
    /// <summary>Search administration: nothing of it is used; the namespace is imported.</summary>
    static class Unused { }
}

namespace Microsoft.SharePoint.Client.UserProfiles
{
    /// <summary>A user profile: made from the user's entry in the site collections of the host.</summary>
    public class PersonProperties : ClientObject
    {
        internal Site SiteColl;
        internal override Site SiteRef => SiteColl;
        public string AccountName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Email { get; internal set; }
        public string Title { get; internal set; }
        public string PictureUrl { get; internal set; }
        internal string PersonalUrl { get; set; }
        public Dictionary<string, string> UserProfileProperties { get; internal set; } = new Dictionary<string, string>();
    }

    public class PeopleManager : ClientObject
    {
        readonly ClientContext context;
        public PeopleManager(ClientRuntimeContext context) { this.context = (ClientContext)context; }
        internal override Site SiteRef => context.Site;

        internal static IEnumerable<PersonProperties> Profiles(ClientContext context) =>
            Client.Store.OnHost(new Uri(context.Site.Url).Host).SelectMany(s => s.Users.Where(u => u.LoginName != Client.Store.SystemLogin).Select(u => (s, u)))
                .GroupBy(x => x.s.Login(x.u.LoginName)).Select(g => Profile(g.First().s, g.First().u));

        static PersonProperties Profile(Site site, User u)
        {
            var account = u.LoginName.Contains("|") || u.LoginName.Contains("\\") ? u.LoginName : "i:0#.f|membership|" + u.LoginName;
            var p = new PersonProperties
            {
                SiteColl = site, AccountName = account, DisplayName = u.Title, Email = u.Email, Title = "",
                PersonalUrl = new Uri(site.Url).GetLeftPart(UriPartial.Authority) + "/person.aspx?accountname=" + Uri.EscapeDataString(account)
            };
            p.UserProfileProperties["AccountName"] = account;
            p.UserProfileProperties["PreferredName"] = u.Title;
            p.UserProfileProperties["WorkEmail"] = u.Email;
            p.UserProfileProperties["UserName"] = site.Login(u.LoginName);
            p.UserProfileProperties["SPS-UserPrincipalName"] = site.Login(u.LoginName);
            p.UserProfileProperties["SPS-TimeZone"] = TimeZoneInfo.Local.Id;
            return p;
        }

        public PersonProperties GetPropertiesFor(string accountName)
        {
            var key = context.Site.Login(accountName);
            return Profiles(context).FirstOrDefault(p => context.Site.Login(p.AccountName) == key || string.Equals(p.Email, accountName, StringComparison.OrdinalIgnoreCase))
                ?? new PersonProperties { SiteColl = context.Site, ServerObjectIsNull = true };
        }

        public PersonProperties GetMyProperties() => GetPropertiesFor(context.Site.Current.LoginName);

        public ClientResult<string> GetUserProfilePropertyFor(string accountName, string propertyName) =>
            new ClientResult<string>(GetPropertiesFor(accountName).UserProfileProperties.TryGetValue(propertyName, out var v) ? v : null);
    }
}

namespace Microsoft.SharePoint.Client.Social
{
    public enum SocialActorType { User = 0, Document = 1, Site = 2, Tag = 3 }
    public enum SocialFollowResult { Ok = 0, AlreadyFollowing = 1, LimitReached = 2, InternalError = 3 }

    public class SocialActorInfo
    {
        public SocialActorType ActorType { get; set; }
        public string ContentUri { get; set; }
        public string AccountName { get; set; }
    }

    /// <summary>What each user follows, per host (up to 500 items, as SharePoint allows).</summary>
    public class SocialFollowingManager : ClientObject
    {
        static readonly Dictionary<string, HashSet<string>> following = new Dictionary<string, HashSet<string>>();
        readonly ClientContext context;
        public SocialFollowingManager(ClientRuntimeContext context) { this.context = (ClientContext)context; }
        internal override Site SiteRef => context.Site;

        public ClientResult<SocialFollowResult> Follow(SocialActorInfo actor)
        {
            var key = new Uri(context.Site.Url).Host + "|" + context.Site.Login(context.Site.Current.LoginName);
            lock (following)
            {
                if (!following.TryGetValue(key, out var set)) following[key] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var what = actor.ActorType + ":" + (actor.ContentUri ?? actor.AccountName);
                if (set.Contains(what)) return new ClientResult<SocialFollowResult>(SocialFollowResult.AlreadyFollowing);
                if (set.Count >= 500) return new ClientResult<SocialFollowResult>(SocialFollowResult.LimitReached);
                set.Add(what);
                return new ClientResult<SocialFollowResult>(SocialFollowResult.Ok);
            }
        }
    }
}
