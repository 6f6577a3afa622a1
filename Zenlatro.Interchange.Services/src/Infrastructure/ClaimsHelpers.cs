/*
 * Signs a user in to SharePoint through a claims identity provider and keeps the resulting cookie
 * jar for CSOM requests. For a form sign-in, GetRedirectedUrl follows SharePoint's redirects to
 * the provider's page. SignIn then posts the credentials there and scrapes the returned form.
 * SignInWithToken posts that token to SharePoint and keeps the jar only if a FedAuth cookie came
 * back. The jar goes into the session under a per-class key and, when asked, into that class's
 * static IdCache; group claims share one session key. SpHighTrustHelper only tests Windows
 * credentials with a single query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;
using Zenlatro.Common;
using Zenlatro.Interchange.Core;

namespace Zenlatro.Infrastructure.SharePoint.Authentication
{
    /// <summary>
    /// Claims sign-in to SharePoint: the identity provider's token is posted to SharePoint's
    /// /_trust/ endpoint and the FedAuth cookies it sets are attached to every CSOM request.
    /// A signed-in user's cookies stay in the session, or in IdCache under a token identifier
    /// (mail add-in); the group claims of the token stay in the session.
    /// </summary>
    public abstract class ClaimsHelperBase
    {
        /// <summary>
        /// Shared by all helper classes, so CachedGroupClaims returns the groups of the most recent
        /// successful sign-in by any provider in the session.
        /// </summary>
        private const string GroupClaimsKey = "zenlatro:claims:groups";
        protected readonly string Host;

        protected ClaimsHelperBase(string host)
        {
            // Trimming the trailing slash keeps Host + "/_trust/" and the Authenticate.aspx path
            // free of a double slash.
            Host = host.TrimEnd('/');
        }

        /// <summary>Null when no sign-in succeeded or none is cached.</summary>
        public CookieContainer CookieContainer { get; protected set; }

        /// <summary>
        /// One key per concrete class, so ADFS and PING jars in the same session do not overwrite
        /// each other.
        /// </summary>
        private string SessionKey => "zenlatro:claims:" + GetType().Name;

        /// <summary>
        /// Null when there is no session state or nothing stored yet.
        /// </summary>
        protected static List<string> CachedGroupClaims => AppManager.SessionState?.Get<List<string>>(GroupClaimsKey);

        public void clientContext_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            // Meant for ClientContext.ExecutingWebRequest; while CookieContainer is null, requests
            // go out without a cookie jar.
            e.WebRequestExecutor.WebRequest.CookieContainer = CookieContainer;
        }

        protected void FromSession()
        {
            // Reads the jar SignInWithToken stored under this class's key; null without session
            // state.
            CookieContainer = AppManager.SessionState?.Get<CookieContainer>(SessionKey);
        }

        protected void FromCache(Dictionary<string, CookieContainer> idCache, string id)
        {
            // A null or unknown id leaves CookieContainer null.
            CookieContainer = id != null && idCache.TryGetValue(id, out var jar) ? jar : null;
        }

        /// <summary>
        /// Signs in on the provider's form and hands its token to SharePoint; the cookies go to the
        /// id cache when a token identifier is given, else to the session.
        /// </summary>
        protected void SignIn(string userName, string password, string userField, string passwordField, string extraFields,
            Dictionary<string, CookieContainer> idCache, bool useCache, string tokenIdentifier)
        {
            // One jar collects both the provider's and SharePoint's cookies across the two posts.
            var jar = new CookieContainer();
            // extraFields is appended as is, so it must start with '&' and be encoded already; for
            // ADFS the body is UserName=...&Password=...&AuthMethod=FormsAuthentication.
            var html = Send(GetRedirectedUrl(), jar, userField + "=" + HttpUtility.UrlEncode(userName) + "&" + passwordField + "=" +
                                                     HttpUtility.UrlEncode(password) + extraFields);
            // The pattern needs name before value inside the tag; a missing input gives an empty
            // string, because Groups[1] is then empty.
            string Input(string name) => HttpUtility.HtmlDecode(Regex.Match(html, "name=\"" + name + "\"[^>]*value=\"([^\"]*)\"").Groups[1].Value);
            // The first form's action, which is where the token is posted on.
            var action = HttpUtility.HtmlDecode(Regex.Match(html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
            // No form or no token means the credentials were refused or the page differs; the
            // helper stays signed out with CookieContainer unchanged.
            if (string.IsNullOrEmpty(action) || string.IsNullOrEmpty(Input("wresult")))
            {
                return;
            }
            SignInWithToken(action, Input("wa"), Input("wctx"), Input("wresult"), jar);
            // Cached only when the token post produced a jar; an existing entry under the same
            // identifier is replaced.
            if (CookieContainer != null && useCache && !string.IsNullOrEmpty(tokenIdentifier))
            {
                idCache[tokenIdentifier] = CookieContainer;
            }
        }

        /// <summary>Posts a WS-Federation sign-in response to SharePoint's trust endpoint.</summary>
        protected void SignInWithToken(string trustUrl, string wa, string wctx, string wresult, CookieContainer jar = null)
        {
            // The token constructor of ADFSClaimsHelper passes no jar, so a fresh one is used.
            jar = jar ?? new CookieContainer();
            Send(trustUrl, jar, "wa=" + HttpUtility.UrlEncode(wa) + "&wresult=" + HttpUtility.UrlEncode(wresult) + "&wctx=" + HttpUtility.UrlEncode(wctx));
            // Success is judged only by a FedAuth cookie for Host; without it nothing is stored
            // and CookieContainer keeps its earlier value.
            if (jar.GetCookies(new Uri(Host))["FedAuth"] == null)
            {
                return;
            }
            CookieContainer = jar;
            AppManager.SessionState?.Put(SessionKey, jar);
            // Groups are parsed from the same token and stored under the shared key.
            AppManager.SessionState?.Put(GroupClaimsKey, GroupsOf(wresult));
        }

        /// <summary>
        /// The sign-in page SharePoint sends an anonymous visitor to: redirects are followed until
        /// they leave the SharePoint host.
        /// </summary>
        public string GetRedirectedUrl()
        {
            var url = Host + "/_layouts/15/Authenticate.aspx?Source=%2F";
            // At most 10 hops; after that the last URL reached is returned.
            for (var hop = 0; hop < 10; hop++)
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                // Redirects are followed by hand so that each Location can be checked for a change
                // of host.
                request.AllowAutoRedirect = false;
                using (var response = Respond(request))
                {
                    var location = response.Headers["Location"];
                    // No Location means this page ends the chain.
                    if (string.IsNullOrEmpty(location))
                    {
                        return url;
                    }
                    // Location may be relative, so it is resolved against the current URL.
                    url = new Uri(new Uri(url), location).ToString();
                    // Leaving the SharePoint host (compared without case) means the provider's
                    // sign-in page was reached, which is the page SignIn posts to.
                    if (!string.Equals(new Uri(url).Host, new Uri(Host).Host, StringComparison.OrdinalIgnoreCase))
                    {
                        return url;
                    }
                }
            }
            return url;
        }

        private static string Send(string url, CookieContainer jar, string form)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.CookieContainer = jar;
            request.ContentType = "application/x-www-form-urlencoded";
            var body = Encoding.UTF8.GetBytes(form);
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (var response = Respond(request))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Returns the body whatever the status, since Respond also yields error responses.
                return reader.ReadToEnd();
            }
        }

        private static HttpWebResponse Respond(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>The values of the token's group and role attributes.</summary>
        private static List<string> GroupsOf(string wresult)
        {
            try
            {
                // SAML 2 names the attribute in Name and SAML 1.1 in AttributeName, so both are
                // read. A name ending in "/Group" or "Role" matches; one ending in "roles" does
                // not.
                return XDocument.Parse(wresult).Descendants()
                    .Where(e => e.Name.LocalName == "Attribute" &&
                                Regex.IsMatch((string)e.Attribute("Name") ?? (string)e.Attribute("AttributeName") ?? "", "(groups?|role)$", RegexOptions.IgnoreCase))
                    .SelectMany(e => e.Elements().Where(v => v.Name.LocalName == "AttributeValue").Select(v => v.Value))
                    .ToList();
            }
            catch (System.Xml.XmlException)
            {
                // Token text that is not XML yields no groups rather than failing the sign-in.
                return new List<string>();
            }
        }
    }

    public class ADFSClaimsHelper : ClaimsHelperBase
    {
        /// <summary>
        /// Static, so shared by every instance and request in the process, and separate from the
        /// other helpers' caches.
        /// </summary>
        public static readonly Dictionary<string, CookieContainer> IdCache = new Dictionary<string, CookieContainer>();

        /// <summary>
        /// Restores a jar stored by an earlier sign-in in this session.
        /// </summary>
        public ADFSClaimsHelper(string host) : base(host) { FromSession(); }

        /// <summary>
        /// Restores the jar cached under the given identifier.
        /// </summary>
        public ADFSClaimsHelper(string host, string uniqueUserIdentification) : base(host) { FromCache(IdCache, uniqueUserIdentification); }

        public ADFSClaimsHelper(string host, string userName, string password, bool useCache = false, string tokenIdentifier = null) : base(host)
        {
            // Form sign-in; the jar is cached only when useCache is true and tokenIdentifier is
            // non-empty.
            SignIn(userName, password, "UserName", "Password", "&AuthMethod=FormsAuthentication", IdCache, useCache, tokenIdentifier);
        }

        /// <summary>Signs in with the WS-Federation response the browser brought back from ADFS.</summary>
        public ADFSClaimsHelper(string host, string wa, string wctx, string wresult) : base(host)
        {
            // Used when the browser brought the token back, so nothing is posted to the provider.
            SignInWithToken(Host + "/_trust/", wa, wctx, wresult);
        }

        /// <summary>
        /// Group claims of the last successful sign-in in this session, by any helper.
        /// </summary>
        public static List<string> GetCachedClaims() => CachedGroupClaims;
    }

    /// <summary>
    /// Same pattern as ADFSClaimsHelper with its own IdCache and form fields, but without a token
    /// constructor.
    /// </summary>
    public class PINGClaimsHelper : ClaimsHelperBase
    {
        public static readonly Dictionary<string, CookieContainer> IdCache = new Dictionary<string, CookieContainer>();

        public PINGClaimsHelper(string host) : base(host) { FromSession(); }

        public PINGClaimsHelper(string host, string uniqueUserIdentification) : base(host) { FromCache(IdCache, uniqueUserIdentification); }

        public PINGClaimsHelper(string host, string userName, string password, bool useCache = false, string tokenIdentifier = null) : base(host)
        {
            SignIn(userName, password, "pf.username", "pf.pass", "&pf.ok=clicked", IdCache, useCache, tokenIdentifier);
        }
    }

    public class SpOnlineClaimsHelper : ClaimsHelperBase
    {
        public static readonly Dictionary<string, CookieContainer> IdCache = new Dictionary<string, CookieContainer>();

        public SpOnlineClaimsHelper(string host, string sharepointAppId) : base(host) { FromSession(); }

        public SpOnlineClaimsHelper(string host, string uniqueUserIdentification, string sharepointAppId) : base(host) { FromCache(IdCache, uniqueUserIdentification); }

        public SpOnlineClaimsHelper(string host, string userName, string password, bool useCache = false, string tokenIdentifier = null, string sharepointAppId = null) : base(host)
        {
            // client_id is added only when an app id is given; otherwise no extra field is sent.
            SignIn(userName, password, "login", "passwd", string.IsNullOrEmpty(sharepointAppId) ? "" : "&client_id=" + HttpUtility.UrlEncode(sharepointAppId),
                IdCache, useCache, tokenIdentifier);
        }

        /// <summary>
        /// The same shared session value that ADFSClaimsHelper.GetCachedClaims returns.
        /// </summary>
        public static List<string> GroupClaims => CachedGroupClaims;
    }

    /// <summary>
    /// Windows (NTLM) sign-in for the high-trust add-in: the credentials are tried on the site and
    /// a success is recorded in the session.
    /// </summary>
    public class SpHighTrustHelper
    {
        private readonly string _host;
        private readonly NetworkCredential _credential;

        public SpHighTrustHelper(string host, string domain, string userName, string password)
        {
            _host = host;
            _credential = new NetworkCredential(userName, password, domain);
        }

        /// <summary>
        /// Each call makes a live query for the web with these credentials. Success sets the
        /// session flag, and a later failure does not clear it.
        /// </summary>
        public bool IsLoggedIn()
        {
            try
            {
                using (var ctx = new ClientContext(_host) { Credentials = _credential })
                {
                    ctx.Load(ctx.Web);
                    ctx.ExecuteQuery();
                }
                AppManager.SessionState.Put(InterChangeKeys.AuthHighTrustLoggedIn, true);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including refused credentials or an unreachable site, is logged and
                // reported as false.
                Zenlatro.Logging.TraceEvents.Log.Error("SpHighTrustHelper.IsLoggedIn", ex);
                return false;
            }
        }
    }
}
