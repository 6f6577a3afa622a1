/*
 * Exposes facts about the current HTTP request and site behind IHttpUtility. Url, IsDomainNull,
 * OperationId and GetCurrentContext tolerate a missing HttpContext.Current; the other request
 * members dereference it directly, and Domain throws with the stack trace when it is absent. The
 * site members delegate to CoreUtility and ObjectFactory.
 */
using Zenlatro.Common.Interfaces;
using Zenlatro.Interchange.Core;
using Zenlatro.Interchange.Core.Factory;
using Zenlatro.Interchange.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace Zenlatro.Interchange.Services.State
{
    public class HttpContextUtility : IHttpUtility
    {
        public NameValueCollection QueryString => HttpContext.Current.Request.QueryString;

        public Uri Url => HttpContext.Current?.Request.Url;

        public bool IsDomainNull => HttpContext.Current == null;

        public string Domain
        {
            get
            {
                if (HttpContext.Current == null)
                    throw new Exception("Http null context.  Stack Trace:" + Environment.StackTrace);
                return HttpContext.Current?.Request.Url.DnsSafeHost;
            }
        }

        public bool IsLocal => HttpContext.Current.Request.IsLocal;

        public IEnumerable<KeyValuePair<string, string>> GetQueryNameValuePairs()
        {
            var pairs = new Dictionary<string, string>();
            // Request.Params merges query string, form, cookie and server variables, so more than
            // the query string comes back, and a key with several values yields them joined with
            // commas.
            var coll = HttpContext.Current.Request.Params;

            foreach (string k in coll)
            {
                pairs.Add(k, coll[k]);
            }

            return pairs;

        }

        public string MapPath(string path)
        {
            return HttpContext.Current.Server.MapPath(path);
        }

        public string ApplicationBaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A local request passes without the key being checked; any other request needs
        /// ValidateTrackerKey to accept the key.
        /// </summary>
        public bool IsValidBackgroundRequest(string key) =>
            IsLocal || InterChangeKeys.ValidateTrackerKey(key);

        // The site the request works on, as the cookies and the application context hold it.
        public string ContextSiteId => CoreUtility.GetCurrentSiteId();

        public string ContextSiteUrl => CoreUtility.ResolveSiteAddress();

        public string RootSiteId => CoreUtility.GetPipedSiteIdWebIdForRoot();

        public string ContextSiteCollectionId => CoreUtility.GetSiteCollectionId();

        public int ContextSiteLanguageId => ObjectFactory.GetContext().LanguageId;

        /// <summary>
        /// The request's correlation id (Request-Id header), null when it has none.
        /// </summary>
        public string OperationId => HttpContext.Current?.Request.Headers["Request-Id"];

        public object GetCurrentContext() => HttpContext.Current;
    }
}
