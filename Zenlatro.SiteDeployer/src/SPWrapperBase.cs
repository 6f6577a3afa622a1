/*
 * Base class for the deployer's SharePoint services. Each instance copies the current site URL and
 * a few settings when it is built, then opens a fresh ClientContext per call through OpenContext.
 * Settings are appSettings entries under the "zenlatro:" prefix and, apart from those copied in
 * the constructors, are read again on every access. The list helpers all lead into QueryItems,
 * which builds a CAML filter from selector pairs. The token and display-template helpers rewrite
 * strings and widget JSON.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Caml;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.SiteDeployer.Common;

namespace Zenlatro.SiteDeployer
{
    /// <summary>
    /// Base of the deployer's services: opens the client context for the site being deployed
    /// (CurrentSiteUrl, set by the runner, or SpSiteUrlForContext) with the credentials from the
    /// deployer's config, and holds the helpers the services share.
    /// </summary>
    public class SPWrapperBase
    {
        /// <summary>
        /// Site the runner is deploying to; every service opens its context on it.
        /// </summary>
        public static string CurrentSiteUrl { get; set; }

        /// <summary>
        /// Read from config on every access, with defaults of 10 and 500; a non-numeric setting
        /// makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public static int SPContextRetryCount => Convert.ToInt32(Setting("SPContextRetryCount") ?? "10");
        public static int SPContextRetryInterval => Convert.ToInt32(Setting("SPContextRetryInterval") ?? "500");
        public static string SPContextUserAgentInformation => Setting("SPContextUserAgentInformation") ?? "NONISV|Zenlatro|SiteDeployer";
        public static readonly char[] TrimChars = { '/', '\\' };

        /// <summary>
        /// Shared by all instances; System.Random is not thread-safe, so GetRandomHexNumber locks
        /// on it before drawing bytes.
        /// </summary>
        private static readonly Random _random = new Random();

        protected SiteDeployerProperties _deployerProperties;
        protected string _sharepointUrl;
        protected string _centralUrl;
        protected bool _isSPA;

        public string EnvironmentPath { get; set; }
        public string SiteId { get; set; }
        public bool IsMultingualEnabled { get; set; }
        public int LanguageId { get; set; }
        /// <summary>
        /// When set, contexts are opened on this URL instead of the current site.
        /// </summary>
        public string SpSiteUrlForContext { get; set; }

        public SPWrapperBase()
        {
            // The URL is copied once here, so a service created before the runner moves
            // CurrentSiteUrl to the next site keeps opening contexts on the old one.
            _sharepointUrl = CurrentSiteUrl;
            _centralUrl = Setting("CentralSiteUrl");
            // Convert.ToBoolean accepts "true" or "false" in any case; any other text throws
            // FormatException.
            _isSPA = Convert.ToBoolean(Setting("IsSPA") ?? "false");
        }

        public SPWrapperBase(SiteDeployerProperties properties) : this()
        {
            _deployerProperties = properties;
            EnvironmentPath = properties.EnvironmentalPath;
            IsMultingualEnabled = properties.IsMultingualEnabled;
            // A missing or non-numeric LanguageId leaves languageId at 0; for example "1033" gives
            // 1033 but "en-us" gives 0.
            int.TryParse(properties.LanguageId, out var languageId);
            LanguageId = languageId;
        }

        private static string Setting(string name) => ConfigurationManager.AppSettings["zenlatro:" + name];

        /// <summary>
        /// Legacy (the default), Central or Delivery, from the DeploymentMode setting.
        /// </summary>
        private static string DeploymentMode => Setting("DeploymentMode") ?? "Legacy";
        /// <summary>
        /// Compared case-insensitively; a setting other than these three names makes all three
        /// flags false.
        /// </summary>
        public bool IsCentralMode => DeploymentMode.Equals("Central", StringComparison.InvariantCultureIgnoreCase);
        public bool IsDeliveryMode => DeploymentMode.Equals("Delivery", StringComparison.InvariantCultureIgnoreCase);
        public bool IsLegacyMode => DeploymentMode.Equals("Legacy", StringComparison.InvariantCultureIgnoreCase);
        public bool IsModernSite => Convert.ToBoolean(Setting("IsModernSite") ?? "false");
        public string AssetLibraryName => IsModernSite ? "Zenlatro Library" : "Style Library";

        public ClientContext GetConsoleClientContext()
        {
            return OpenContext(string.IsNullOrEmpty(SpSiteUrlForContext) ? _sharepointUrl : SpSiteUrlForContext);
        }

        private static ClientContext OpenContext(string url)
        {
            var ctx = new ClientContext(url);
            var userName = Setting("SPUserName");
            // Without SPUserName no credentials are set, so the context keeps its default
            // credentials.
            if (!string.IsNullOrEmpty(userName))
            {
                var password = new SecureString();
                // A missing SPPassword yields an empty SecureString rather than an exception.
                foreach (var c in Setting("SPPassword") ?? "")
                {
                    password.AppendChar(c);
                }
                ctx.Credentials = new SharePointOnlineCredentials(userName, password);
            }
            return ctx;
        }

        public Web GetWeb(ClientContext ctx)
        {
            return ctx.Web;
        }

        public Web GetRootWeb(ClientContext ctx)
        {
            return ctx.Site.RootWeb;
        }

        public SiteIdWebIdModel GetSiteIdFromUrl(string url)
        {
            // An empty url falls back to GetConsoleClientContext; either way the context is
            // disposed once both ids are read.
            using (var ctx = string.IsNullOrEmpty(url) ? GetConsoleClientContext() : OpenContext(url))
            {
                ctx.Load(ctx.Site, s => s.Id);
                ctx.Load(ctx.Web, w => w.Id);
                ctx.ExecuteQuery(string.Empty);
                return new SiteIdWebIdModel { SiteId = ctx.Site.Id.ToString(), WebId = ctx.Web.Id.ToString() };
            }
        }

        #region List items

        public ListItemCollection GetItemsFromList(ClientContext ctx, List list, List<string> columnNames)
        {
            return QueryItems(ctx, list, null, columnNames);
        }

        public ListItemCollection GetItemsFromList(ClientContext ctx, List list, Dictionary<string, string> selectors, Dictionary<string, string> columns)
        {
            // Only the keys of columns become view fields; their values are ignored, and a null
            // dictionary means no fields.
            return QueryItems(ctx, list, selectors, columns?.Keys);
        }

        public ListItemCollection GetItemsFromList(string listName, Dictionary<string, string> selectors, List<string> fields, bool useRootWeb)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var web = useRootWeb ? GetRootWeb(ctx) : GetWeb(ctx);
                var lists = ctx.LoadQuery(web.Lists);
                ctx.ExecuteQuery(string.Empty);
                // Titles are matched case-insensitively against every list of the chosen web;
                // QueryItems loads the items before the using block disposes the context.
                var list = lists.FirstOrDefault(l => l.Title.Equals(listName, StringComparison.InvariantCultureIgnoreCase));
                if (list == null)
                {
                    throw new InvalidOperationException("List " + listName + " does not exist");
                }
                return QueryItems(ctx, list, selectors, fields);
            }
        }

        /// <summary>
        /// Items matching every selector (an empty value matches a null column), with the given
        /// fields in the view.
        /// </summary>
        private ListItemCollection QueryItems(ClientContext ctx, List list, Dictionary<string, string> selectors, IEnumerable<string> fields)
        {
            var criteria = new CamlQueryCriteria();
            var expressions = new List<Expression>();
            foreach (var selector in selectors ?? new Dictionary<string, string>())
            {
                // A null or empty value becomes an IsNull test; other values are trimmed first, so
                // a selector value " Home " matches a column equal to "Home".
                expressions.Add(string.IsNullOrEmpty(selector.Value)
                    ? new StringPropertyExpression(selector.Key).IsNull()
                    : new StringPropertyExpression(selector.Key).EqualTo(selector.Value.Trim()));
            }
            criteria.Filter = Expression.And(expressions);
            foreach (var field in fields ?? Enumerable.Empty<string>())
            {
                criteria.SelectFields.Add(new StringPropertyExpression(field));
            }
            var query = new CamlQuery { ViewXml = CamlQueryRequestBuilder.Build(criteria, 5000).QueryText };
            var items = list.GetItems(query);
            ctx.Load(items);
            ctx.ExecuteQuery(string.Empty);
            return items;
        }

        #endregion List items

        #region Tokens

        /// <summary>
        /// Replaces each {ListId:Title} token with the id of the web's list of that title.
        /// </summary>
        public string ReplaceListIdTokens(string text)
        {
            // The title group runs up to the first closing brace, so "{ListId:Pages}" captures
            // "Pages"; case is ignored in "ListId" as well.
            var pattern = new Regex(@"\{ListId:([^}]+)\}", RegexOptions.IgnoreCase);
            if (string.IsNullOrEmpty(text) || !pattern.IsMatch(text))
            {
                return text;
            }
            using (var ctx = GetConsoleClientContext())
            {
                var lists = ctx.LoadQuery(GetWeb(ctx).Lists);
                ctx.ExecuteQuery(string.Empty);
                return pattern.Replace(text, m =>
                {
                    var list = lists.FirstOrDefault(l => l.Title.Equals(m.Groups[1].Value, StringComparison.InvariantCultureIgnoreCase));
                    // A token whose title names no list in the web is left in the text as written.
                    return list != null ? list.Id.ToString() : m.Value;
                });
            }
        }

        public string ReplaceTokens(string text, Dictionary<string, string> tokens)
        {
            // Tokens are applied one after another, so a later key can match text produced by an
            // earlier value; an empty key makes string.Replace throw, and a null value removes the
            // key.
            foreach (var token in tokens)
            {
                text = text.Replace(token.Key, token.Value);
            }
            return text;
        }

        public string ReplaceFirst(string text, string search, string replace)
        {
            // Ordinal search, first match only: ReplaceFirst("a-b-b", "b", "c") gives "a-c-b", and
            // when search is absent the text comes back unchanged.
            var position = text.IndexOf(search, StringComparison.Ordinal);
            return position < 0 ? text : text.Substring(0, position) + replace + text.Substring(position + search.Length);
        }

        public static string GetRandomHexNumber(int digits)
        {
            // Each byte gives two hex digits, so the byte count is rounded up and the result is
            // cut: digits 5 gives 3 bytes, 6 uppercase hex characters, and the first 5 are kept;
            // digits 0 gives an empty string.
            var buffer = new byte[(digits + 1) / 2];
            lock (_random)
            {
                _random.NextBytes(buffer);
            }
            var hex = string.Concat(buffer.Select(b => b.ToString("X2")));
            return hex.Substring(0, digits);
        }

        /// <summary>
        /// Fills the site id into the {SiteId} tokens of a widget's HTML.
        /// </summary>
        public string GetWidgetSnippet(string siteId, string html)
        {
            // A null siteId fills the tokens with an empty string; html itself must not be null.
            return html.Replace("{SiteId}", siteId ?? string.Empty);
        }

        #endregion Tokens

        #region Display template urls

        /// <summary>
        /// Strips the site URL and everything before "/{asset library}/", giving a URL relative to
        /// the site; empty when the library is not in the URL.
        /// </summary>
        public string MakeDisplayTemplateUrlRelative(string siteUrl, string templateUrl)
        {
            // Every occurrence of siteUrl is removed, not only a leading one; an empty siteUrl
            // leaves templateUrl as it is.
            var relativeTemplateUrl = siteUrl.Length > 0 ? templateUrl.Replace(siteUrl, "") : templateUrl;
            // The search runs on a URL-decoded, lower-cased copy, so the library name matches in
            // any case; with the Style Library, templateUrl "{site}/Style Library/x.js" and
            // siteUrl "{site}" give "/Style Library/x.js".
            var index = System.Web.HttpUtility.UrlDecode(relativeTemplateUrl).ToLower().IndexOf($"/{AssetLibraryName.ToLower()}/");
            return index != -1 ? relativeTemplateUrl.Substring(index) : string.Empty;
        }

        public List<WidgetInstancesItem> MakeDisplayTemplateUrlRelativeInParallel(string siteUrl, List<WidgetInstancesItem> widgetInstanceItems)
        {
            // Items are changed in place and the same list is returned; each iteration writes only
            // its own item, so no locking is needed.
            Parallel.ForEach(widgetInstanceItems, instance =>
            {
                if (string.IsNullOrEmpty(instance.WidgetProperties))
                {
                    return;
                }
                var properties = JObject.Parse(instance.WidgetProperties);
                // Only the first property whose name equals displaytemplateurl, in any case, is
                // rewritten.
                var url = properties.Properties().FirstOrDefault(p => p.Name.Equals("displaytemplateurl", StringComparison.CurrentCultureIgnoreCase));
                if (url != null && !string.IsNullOrEmpty(url.Value.ToString()))
                {
                    url.Value = MakeDisplayTemplateUrlRelative(siteUrl, url.Value.ToString());
                    // The JSON is rewritten only when the URL was non-empty; JObject.ToString
                    // emits indented JSON, and a URL outside the asset library becomes an empty
                    // string.
                    instance.WidgetProperties = properties.ToString();
                }
            });
            return widgetInstanceItems;
        }

        #endregion Display template urls
    }

    public class SiteIdWebIdModel
    {
        public string SiteId { get; set; }
        public string WebId { get; set; }
    }
}
