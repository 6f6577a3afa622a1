// Stand-in for SharePoint CSOM / PnP written for this project: the registry of in-memory site collections by URL, saved to a folder when SHAREPOINT_STANDIN_DIR names one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Client
{
    static class Store
    {
        internal const string SystemLogin = "SHAREPOINT\\system";
        static readonly List<Site> sites = new List<Site>();
        static string Dir => Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_DIR");

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.None
        };

        internal static string Norm(string url) => url.Trim().TrimEnd('/').ToLowerInvariant();

        /// <summary>A server-relative path from an absolute or relative URL, unescaped.</summary>
        internal static string Path(string url)
        {
            if (url == null) return "";
            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https")) url = u.AbsolutePath;
            return Uri.UnescapeDataString(url).TrimEnd('/');
        }

        static string FileOf(string url) => System.IO.Path.Combine(Dir, new string(Norm(url).Replace("://", "_").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()) + ".json");

        /// <summary>The site collection holding the web at a URL, loaded or made new; the web itself comes out.</summary>
        internal static Site Open(string url, out Web web)
        {
            lock (sites)
            {
                var key = Norm(url);
                foreach (var candidate in Candidates(key))
                {
                    var site = sites.FirstOrDefault(s => Norm(s.Url) == candidate) ?? Load(candidate);
                    web = site?.AllWebs().FirstOrDefault(w => Norm(w.Url) == key);
                    if (web != null) return site;
                }
                var created = new Site(url.Trim().TrimEnd('/'));
                sites.Add(created);
                web = created.RootWeb;
                return created;
            }
        }

        static IEnumerable<string> Candidates(string key)
        {
            var start = key.IndexOf("//", StringComparison.Ordinal) + 2;
            for (var k = key; ; k = k.Substring(0, k.LastIndexOf('/')))
            {
                yield return k;
                if (k.LastIndexOf('/') <= start) yield break;
            }
        }

        internal static bool Exists(string url)
        {
            lock (sites)
            {
                var key = Norm(url);
                return Candidates(key).Select(c => sites.FirstOrDefault(s => Norm(s.Url) == c) ?? Load(c)).Any(s => s != null && s.AllWebs().Any(w => Norm(w.Url) == key));
            }
        }

        internal static Site Create(string url)
        {
            lock (sites)
            {
                var site = new Site(url.Trim().TrimEnd('/'));
                sites.RemoveAll(s => Norm(s.Url) == Norm(url));
                sites.Add(site);
                return site;
            }
        }

        /// <summary>Every site collection on a host (those saved in the folder too).</summary>
        internal static List<Site> OnHost(string host)
        {
            lock (sites)
            {
                if (Dir != null && Directory.Exists(Dir))
                    foreach (var f in Directory.GetFiles(Dir, "*.json"))
                        if (!sites.Any(s => FileOf(s.Url) == f) && !f.EndsWith(".terms.json")) { var s = Read(f); if (s != null) sites.Add(s); }
                return sites.Where(s => string.Equals(new Uri(s.Url).Host, host, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        static Site Load(string key)
        {
            if (Dir == null) return null;
            var site = Read(FileOf(key));
            if (site != null) sites.Add(site);
            return site;
        }

        static Site Read(string file)
        {
            if (!System.IO.File.Exists(file)) return null;
            var site = JsonConvert.DeserializeObject<Site>(System.IO.File.ReadAllText(file), settings);
            foreach (var web in site.AllWebs()) web.FieldList.ForEach(f => f.Container = web.FieldList);
            foreach (var list in site.AllWebs().SelectMany(w => w.ListList))
            {
                list.FieldList.ForEach(f => { f.ParentList = list; f.Container = list.FieldList; });
                foreach (var item in list.Items)
                    foreach (var k in item.Values.Keys.ToList())
                    {
                        var field = list.FieldList.FirstOrDefault(f => string.Equals(f.InternalName, k, StringComparison.OrdinalIgnoreCase));
                        var v = item.Values[k];
                        item.Values[k] = v is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : field != null && v is string ? field.Coerce(v, site) : v;
                    }
            }
            return site;
        }

        internal static T ReadJson<T>(string name) where T : class
        {
            var file = Dir == null ? null : System.IO.Path.Combine(Dir, name);
            return file != null && System.IO.File.Exists(file) ? JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(file), settings) : null;
        }

        internal static void WriteJson(string name, object value)
        {
            if (Dir == null) return;
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Dir, name), JsonConvert.SerializeObject(value, settings));
        }

        static readonly Dictionary<Site, DateTime> written = new Dictionary<Site, DateTime>();
        static readonly HashSet<Site> unsaved = new HashSet<Site>();

        static Store() { AppDomain.CurrentDomain.ProcessExit += (s, e) => { lock (sites) foreach (var site in unsaved.ToList()) Write(site); }; }

        /// <summary>Writes the context's site collection (and its host's term store) to the folder, if one is named: at once, or at the latest when the process ends if it was written less than a second ago.</summary>
        internal static void Save(ClientContext context)
        {
            if (Dir == null || context == null) return;
            lock (sites)
            {
                if (written.TryGetValue(context.Site, out var last) && (DateTime.UtcNow - last).TotalSeconds < 1) unsaved.Add(context.Site);
                else Write(context.Site);
            }
        }

        static void Write(Site site)
        {
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(FileOf(site.Url), JsonConvert.SerializeObject(site, settings));
            Taxonomy.TermStore.SaveFor(new Uri(site.Url).Host);
            written[site] = DateTime.UtcNow;
            unsaved.Remove(site);
        }
    }
}
